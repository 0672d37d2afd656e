using RenviDex.Desktop;
using Xunit;

namespace RenviDex.Tests {
    public class DeepLinkTests {
        private const string Workspace = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";
        private const string Connection = "9a8b7c6d-0000-4000-8000-123456789abc";

        [Fact]
        public void ReceiveHoldsALinkUntilTheViewIsReadyAndDropsARepeat() {
            string calendar = "renvidex://calendar/desktop?workspaceId=" + Workspace + "&google=connected";
            using (var ui = new Ui(show: false)) {
                ui.Window.Receive(calendar);
                ui.Open();
                Assert.Equal(Ui.Origin + "/w/" + Workspace + "/calendar?google=connected", ui.Core.Source);
                ui.Navigate("/home");
                ui.Window.Receive(calendar);
                ui.Window.Receive("renvidex://calendar/desktop?workspaceId=not-a-guid&google=connected");
                Ui.Settle();
                Assert.Equal(Ui.Origin + "/home", ui.Core.Source);
                ui.Window.Receive("renvidex://auth/callback?error=denied");
                Ui.Until(() => ui.Core.Source == Ui.Origin + "/auth/callback?error=denied&next=%2f");
            }
        }

        [Fact]
        public void AuthCallbacksKeepOnlyTheirResultAndASafeNext() {
            Assert.Equal("/auth/callback?code=a&error_description=b+c&next=%2fw%2f1",
                Policy.CallbackPath("renvidex://auth/callback?code=a&state=s&error_description=b%20c&next=/w/1"));
            Assert.Equal("/auth/callback?code=a&next=%2f", Policy.CallbackPath("renvidex://auth/callback?code=a&next=//evil.example"));
            Assert.Equal("/auth/callback?code=a&next=%2f", Policy.CallbackPath("renvidex://auth/callback?code=a&next=/%5Cevil.example"));
            Assert.Null(Policy.CallbackPath("renvidex://auth/callback?next=/w/1"));
        }

        [Fact]
        public void CalendarLinksNeedAWorkspaceAndAKnownResult() {
            Assert.Equal("/w/" + Workspace + "/calendar?google=error&connection=" + Connection + "&code=DESKTOP_CONNECTION_FAILED",
                Policy.CallbackPath("renvidex://calendar/desktop?workspaceId=" + Workspace + "&google=error&connection=" + Connection + "&code=x"));
            Assert.Equal("/w/" + Workspace + "/calendar?google=select",
                Policy.CallbackPath("renvidex://calendar/desktop?workspaceId=" + Workspace + "&google=select&connection=bad"));
            Assert.Null(Policy.CallbackPath("renvidex://calendar/desktop?workspaceId=" + Workspace + "&google=done"));
        }

        [Fact]
        public void OtherLinksAreRefused() {
            Assert.Null(Policy.CallbackPath("renvidex://settings/open?code=a"));
            Assert.Null(Policy.CallbackPath("https://renvidex.example/auth/callback?code=a"));
            Assert.Null(Policy.CallbackPath("renvidex://auth:8080/callback?code=a"));
            Assert.Null(Policy.CallbackPath("renvidex://user@auth/callback?code=a"));
            Assert.Null(Policy.CallbackPath("renvidex://auth/callback?code=a#x"));
            Assert.Null(Policy.CallbackPath("renvidex://auth/callback?code=" + new string('a', 8192)));
        }
    }
}
