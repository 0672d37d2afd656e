using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using RenviDex.Desktop;
using Xunit;

namespace RenviDex.Tests {
    public class PermissionTests {
        private static CoreWebView2PermissionRequestedEventArgs Answered(Task<CoreWebView2PermissionRequestedEventArgs> request) {
            Ui.Until(() => request.IsCompleted);
            return request.Result;
        }

        [Fact]
        public void NotificationsAreAllowedAndSavedOnlyByTheAllowButton() {
            using (var ui = new Ui()) {
                ui.Answer = form => {
                    form.Controls.OfType<Button>().Single(b => b.Text == "알림 허용").PerformClick();
                    return form.DialogResult;
                };
                var allowed = Answered(ui.Core.RequestPermission(Ui.Origin + "/", CoreWebView2PermissionKind.Notifications, true));
                Assert.Equal(CoreWebView2PermissionState.Allow, allowed.State);
                Assert.True(allowed.SavesInProfile);
                foreach (Keys key in new[] { Keys.Enter, Keys.Escape }) {
                    ui.Answer = form => {
                        typeof(Form).GetMethod("ProcessDialogKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { key });
                        return form.DialogResult;
                    };
                    var declined = Answered(ui.Core.RequestPermission(Ui.Origin + "/", CoreWebView2PermissionKind.Notifications, true));
                    Assert.Equal(CoreWebView2PermissionState.Deny, declined.State);
                    Assert.False(declined.SavesInProfile);
                }
                Assert.Equal(3, ui.Boxes.Count);
            }
        }

        [Fact]
        public void NotificationsAreNotAskedWithoutAGestureOrAVisibleWindow() {
            using (var ui = new Ui()) {
                Assert.Equal(CoreWebView2PermissionState.Deny,
                    Answered(ui.Core.RequestPermission(Ui.Origin + "/", CoreWebView2PermissionKind.Notifications, false)).State);
                ui.Window.Hide();
                Assert.Equal(CoreWebView2PermissionState.Deny,
                    Answered(ui.Core.RequestPermission(Ui.Origin + "/", CoreWebView2PermissionKind.Notifications, true)).State);
                Assert.Empty(ui.Boxes);
                Assert.False(Policy.CanRequestNotifications(Ui.Origin + "/", "https://other.example/", Ui.Origin, true));
            }
        }

        [Fact]
        public void OtherKindsGoToTheBrowserOrAreDeniedAndFramesMayNotAskForNotifications() {
            using (var ui = new Ui()) {
                Assert.Equal(CoreWebView2PermissionState.Default,
                    Answered(ui.Core.RequestPermission(Ui.Origin + "/", CoreWebView2PermissionKind.Camera, true)).State);
                Assert.Equal(CoreWebView2PermissionState.Deny,
                    Answered(ui.Core.RequestPermission(Ui.Origin + "/", CoreWebView2PermissionKind.Geolocation, true)).State);
                Assert.Equal(CoreWebView2PermissionState.Deny,
                    Answered(ui.Core.RequestPermission("https://other.example/", CoreWebView2PermissionKind.Camera, true)).State);
                CoreWebView2Frame child = ui.Core.CreateFrame().CreateChildFrame();
                var notifications = Answered(child.RequestPermission(Ui.Origin + "/", CoreWebView2PermissionKind.Notifications, true));
                Assert.Equal(CoreWebView2PermissionState.Deny, notifications.State);
                Assert.True(notifications.Handled);
                Assert.Equal(CoreWebView2PermissionState.Default,
                    Answered(child.RequestPermission(Ui.Origin + "/", CoreWebView2PermissionKind.Microphone, true)).State);
                Assert.Empty(ui.Boxes);
            }
        }
    }
}
