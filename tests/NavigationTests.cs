using Microsoft.Web.WebView2.Core;
using RenviDex.Desktop;
using Xunit;

namespace RenviDex.Tests {
    public class NavigationTests {
        [Fact]
        public void AppPagesLoadInPlaceAndOtherLinksLeaveTheView() {
            using (var ui = new Ui()) {
                ui.Navigate("/w/1");
                Assert.Equal(Ui.Origin + "/w/1", ui.Core.Source);
                ui.Core.Navigate("https://other.example/page");
                ui.Core.Navigate(Ui.Origin + "/auth/desktop/start?authorize=abc");
                Ui.Settle();
                Assert.Equal(new[] { Ui.OpenFailed, Ui.OpenFailed }, ui.Boxes.ConvertAll(b => b.Substring(0, Ui.OpenFailed.Length)));
                ui.Core.Navigate("ftp://files.example/x");
                ui.Core.Navigate("renvidex://calendar/desktop?workspaceId=3f2504e0-4f89-11d3-9a0c-0305e82c3301&google=select");
                Ui.Until(() => ui.Core.Source == Ui.Origin + "/w/3f2504e0-4f89-11d3-9a0c-0305e82c3301/calendar?google=select");
                Assert.Equal(2, ui.Boxes.Count);
            }
        }

        [Fact]
        public void NewWindowRequestsNeverOpenAWindow() {
            using (var ui = new Ui()) {
                Assert.True(ui.Core.RequestNewWindow(Ui.Origin + "/w/2", false).Handled);
                Ui.Until(() => ui.Core.Source == Ui.Origin + "/w/2");
                Assert.True(ui.Core.RequestNewWindow("https://other.example/", false).Handled);
                Ui.Settle();
                Assert.Empty(ui.Boxes);
                Assert.True(ui.Core.RequestNewWindow("mailto:help@renvidex.example", true).Handled);
                Ui.Settle();
                Assert.StartsWith(Ui.OpenFailed, Assert.Single(ui.Boxes));
            }
        }

        [Fact]
        public void OnlyTheAppOriginCountsAsTheApp() {
            Assert.True(Policy.IsAppUrl("https://renvidex.example/w/1?x=1", Ui.Origin));
            Assert.False(Policy.IsAppUrl("https://renvidex.example.evil.com/", Ui.Origin));
            Assert.False(Policy.IsAppUrl("https://user@renvidex.example/", Ui.Origin));
            Assert.False(Policy.IsAppUrl("https://renvidex.example:8443/", Ui.Origin));
            Assert.False(Policy.IsAppUrl("http://renvidex.example/", Ui.Origin));
        }

        [Fact]
        public void OnlyAnAuthorizedStartWithoutFragmentIsASignInStart() {
            Assert.True(Policy.IsAuthStartUrl(Ui.Origin + "/auth/desktop/start?authorize=abc", Ui.Origin));
            Assert.False(Policy.IsAuthStartUrl(Ui.Origin + "/auth/desktop/start?authorize=", Ui.Origin));
            Assert.False(Policy.IsAuthStartUrl(Ui.Origin + "/auth/desktop/start?authorize=abc#x", Ui.Origin));
            Assert.False(Policy.IsAuthStartUrl("https://other.example/auth/desktop/start?authorize=abc", Ui.Origin));
        }

        [Fact]
        public void OnlyWebAndMailLinksWithoutUserInfoAreExternal() {
            Assert.True(Policy.IsExternalUrl("mailto:help@renvidex.example"));
            Assert.False(Policy.IsExternalUrl("javascript:alert(1)"));
            Assert.False(Policy.IsExternalUrl("file:///etc/passwd"));
            Assert.False(Policy.IsExternalUrl("https://user:pass@other.example/"));
        }
    }
}
