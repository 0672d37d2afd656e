using System;
using System.IO;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using RenviDex.Desktop;
using Xunit;

namespace RenviDex.Tests {
    public class RecoveryTests {
        [Fact]
        public void AFailedNavigationShowsTheNoticeAndRetryReopensTheLastAppPage() {
            using (var ui = new Ui()) {
                ui.Navigate("/w/1/timer");
                ui.Navigate("/auth/signin");
                ui.Core.FailNavigation(Ui.Origin + "/w/2", CoreWebView2WebErrorStatus.OperationCanceled);
                Ui.Settle();
                Assert.False(ui.Notice.Visible);
                ui.Core.FailNavigation(Ui.Origin + "/w/2", CoreWebView2WebErrorStatus.CannotConnect);
                Ui.Until(() => ui.Notice.Visible && ui.Retry.Visible);
                Assert.StartsWith("RenviDex에 연결하지 못했습니다.", ui.Message);
                ui.Retry.PerformClick();
                Ui.Until(() => !ui.Notice.Visible);
                Assert.Equal(Ui.Origin + "/w/1/timer", ui.Core.Source);
            }
        }

        [Fact]
        public void AProcessFailureIsLoggedOnceAndRetryRebuildsTheViewOnTheSameProfile() {
            using (var ui = new Ui()) {
                ui.Navigate("/w/1");
                WebView2 failed = ui.View;
                ui.Core.FailProcess(CoreWebView2ProcessFailedKind.FrameRenderProcessExited);
                Assert.False(ui.Notice.Visible);
                ui.Core.FailProcess(CoreWebView2ProcessFailedKind.RenderProcessUnresponsive);
                ui.Core.FailProcess(CoreWebView2ProcessFailedKind.BrowserProcessExited);
                Assert.True(ui.Notice.Visible && ui.Retry.Visible);
                Assert.Contains(" process attempt=0 ", Assert.Single(File.ReadAllLines(Path.Combine(ui.Profile, "startup.log"))));
                ui.Retry.PerformClick();
                Ui.Until(() => ui.View != failed && ui.Core != null && !ui.Notice.Visible);
                Assert.True(failed.IsDisposed);
                Assert.Equal(Ui.Origin + "/w/1", ui.Core.Source);
            }
        }

        [Fact]
        public void AStartThatFailsIsLoggedAndShowsItsMessage() {
            string profile = Ui.NewFolder();
            // A file where the browser's user data folder belongs makes the environment fail.
            File.WriteAllText(Path.Combine(profile, "WebView2"), "");
            try {
                using (var ui = new Ui(profile: profile, show: false)) {
                    ui.Window.Show();
                    Ui.Until(() => ui.Retry.Visible);
                    Assert.StartsWith("RenviDex 화면을 시작하지 못했습니다.", ui.Message);
                    Assert.Contains(" environment attempt=1 IOException ", Assert.Single(File.ReadAllLines(Path.Combine(profile, "startup.log"))));
                    Assert.Null(ui.Core);
                }
            } finally {
                Directory.Delete(profile, true);
            }
        }

        [Fact]
        public void AMissingRuntimeShowsItsNoticeAndAsksBeforeOpeningTheDownloadPage() {
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "/nonexistent/webview2");
            try {
                using (var ui = new Ui(show: false)) {
                    ui.Answer = form => System.Windows.Forms.DialogResult.Yes;
                    ui.Window.Show();
                    Ui.Until(() => ui.Boxes.Count == 2);
                    Assert.StartsWith("Microsoft Edge WebView2 Runtime이 필요합니다.", ui.Message);
                    Assert.Equal("Microsoft 공식 WebView2 설치 페이지를 여시겠어요?", ui.Boxes[0]);
                    Assert.StartsWith(Ui.OpenFailed, ui.Boxes[1]);
                }
            } finally {
                Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
            }
        }

        [Fact]
        public void OnlyListedErrorsAreRetriedAndOnlyBeforeTheThirdAttempt() {
            var busy = new IOException("busy", unchecked((int)0x80070020));
            Assert.True(Startup.CanRetry(busy, 2));
            Assert.False(Startup.CanRetry(busy, Startup.MaxAttempts));
            Assert.False(Startup.CanRetry(new IOException("other"), 1));
        }

        [Fact]
        public void AccessDeniedGetsTheStorageMessageAndOtherErrorsTheirCode() {
            Assert.StartsWith("RenviDex의 저장 공간에 접근하지 못했습니다.", Startup.FailureMessage(new UnauthorizedAccessException()));
            Assert.StartsWith("RenviDex의 저장 공간에 접근하지 못했습니다.", Startup.FailureMessage(new IOException("denied", unchecked((int)0x80070005))));
            Assert.EndsWith("오류 코드: 80070020", Startup.FailureMessage(new IOException("busy", unchecked((int)0x80070020))));
        }

        [Fact]
        public void TheStartupLogKeepsTwentyLinesAndStartsOverAt16KiB() {
            string profile = Ui.NewFolder();
            string log = Path.Combine(profile, "startup.log");
            try {
                for (int attempt = 1; attempt <= 25; attempt++) Startup.Record(profile, "controller", new IOException(), attempt);
                string[] lines = File.ReadAllLines(log);
                Assert.Equal(20, lines.Length);
                Assert.Contains(" attempt=6 ", lines.First());
                Assert.Contains(" attempt=25 ", lines.Last());
                File.WriteAllText(log, new string('x', 16384));
                Startup.Record(profile, "settings", new IOException(), 1);
                Assert.Contains(" settings attempt=1 ", Assert.Single(File.ReadAllLines(log)));
            } finally {
                Directory.Delete(profile, true);
            }
        }
    }
}
