/*
 * Hosts a web app from a fixed origin inside a WinForms window through a WebView2 control, with a
 * full-window notice panel and retry button layered above it for loading and failure states. The
 * constructor restores saved bounds, builds the view and notice, and starts Initialize when the
 * form is shown. Initialize creates a WebView2 environment under the profile folder, configures
 * settings and event handlers, then navigates to a pending callback path or the last document
 * path, retrying with growing delays. Navigation, new-window and permission handlers keep app URLs
 * in the view and hand the rest to the default browser or block them. The shared flags loading and
 * restartRequired coordinate retries, callback delivery and recreation of the control after
 * process failures.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RenviDex.Desktop {
    internal sealed class MainWindow : Form {
        /// <summary>
        /// Replaced whenever ResetView runs, so handlers compare it with their captured activeView
        /// to ignore events from a discarded control.
        /// </summary>
        private WebView2 view;
        /// <summary>
        /// Completed by the environment's BrowserProcessExited event; ResetView waits on it before
        /// building a new control.
        /// </summary>
        private TaskCompletionSource<bool> browserExited;
        private readonly Panel notice = new Panel();
        private readonly Label message = new Label();
        private readonly Button retry = new Button();
        private readonly string origin;
        private readonly string profile;
        private readonly string browserArguments;
        /// <summary>
        /// Callback held until a successful Initialize navigates to it, then cleared.
        /// </summary>
        private string pendingCallback;
        /// <summary>
        /// Path of the last callback Receive accepted; a repeat of the same path is ignored.
        /// </summary>
        private string lastCallback;
        /// <summary>
        /// Path and query of the last successful app navigation outside /auth/, used by retry and
        /// restart; starts at the root.
        /// </summary>
        private string lastDocumentPath = "/";
        /// <summary>
        /// True while Initialize runs; blocks reentrant initialization and retry clicks, and makes
        /// Receive defer callbacks.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Set after any failure or crashed process; the next Initialize then disposes and
        /// recreates the view before creating an environment.
        /// </summary>
        private bool restartRequired;

        internal MainWindow(string origin, string profile, string browserArguments, string callback) {
            this.origin = origin;
            this.profile = profile;
            this.browserArguments = browserArguments;
            pendingCallback = callback;
            Text = "RenviDex";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            BackColor = Color.FromArgb(248, 250, 252);
            Font = new Font("맑은 고딕", 10F);
            MinimumSize = new Size(480, 480);
            Size = new Size(1280, 860);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            // Runs after the default size and position are set, so saved bounds override them;
            // profile is already assigned here because the file lives under it.
            RestoreBoundsFromDisk();

            // The view is added before the notice panel and sent to the back, so the notice covers
            // it until a navigation succeeds.
            CreateView();

            notice.Dock = DockStyle.Fill;
            notice.BackColor = BackColor;
            message.Dock = DockStyle.Fill;
            message.TextAlign = ContentAlignment.MiddleCenter;
            retry.Text = "다시 연결";
            retry.AccessibleName = "다시 연결";
            retry.Dock = DockStyle.Bottom;
            retry.Height = 48;
            retry.Visible = false;
            // A plain reload of lastDocumentPath is enough while the control is healthy; a broken
            // control or a failing Navigate call needs a full Initialize instead.
            retry.Click += (s, e) => {
                if (loading) return;
                if (restartRequired || view.CoreWebView2 == null) Initialize();
                else {
                    try {
                        notice.Hide();
                        view.CoreWebView2.Navigate(origin + lastDocumentPath);
                    } catch (Exception error) {
                        Startup.Record(profile, "reconnect", error, 0);
                        restartRequired = true;
                        Initialize();
                    }
                }
            };
            notice.Controls.Add(message);
            notice.Controls.Add(retry);
            Controls.Add(notice);
            ShowNotice("RenviDex를 여는 중…", false);
            // Initialization waits for the form to be shown; until then only the opening notice is
            // visible.
            Shown += (s, e) => Initialize();
            FormClosed += (s, e) => SaveBounds();
        }

        private void CreateView() {
            view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
            Controls.Add(view);
            view.SendToBack();
        }

        /// <summary>
        /// Takes and clears the exit signal first so the next Initialize installs a fresh one.
        /// After disposing the control it waits for whichever comes first, the old browser process
        /// exiting or 1500 ms; with no signal there is no wait. No new control is created if the
        /// form is closing.
        /// </summary>
        private async Task ResetView() {
            TaskCompletionSource<bool> exited = browserExited;
            browserExited = null;
            Controls.Remove(view);
            view.Dispose();
            if (exited != null) await Task.WhenAny(exited.Task, Task.Delay(1500));
            if (!IsDisposed && !Disposing) CreateView();
        }

        /// <summary>
        /// Each attempt optionally rebuilds the view, creates the environment, attaches the
        /// controller, configures it and navigates, then returns. phase names the step that threw
        /// so Startup.Record receives it. A failure sets restartRequired so the next attempt starts
        /// from a fresh control. The finally clears loading on every exit path.
        /// </summary>
        private async void Initialize() {
            if (loading || IsDisposed || Disposing) return;
            loading = true;
            ShowNotice("RenviDex를 여는 중…", false);
            try {
                for (int attempt = 1; attempt <= Startup.MaxAttempts; attempt++) {
                    string phase = "environment";
                    try {
                        if (restartRequired) {
                            await ResetView();
                            restartRequired = false;
                        }
                        // Every await can outlast the form, so disposal is checked after each one
                        // before touching controls.
                        if (IsDisposed || Disposing) return;
                        var options = new CoreWebView2EnvironmentOptions(browserArguments);
                        // A null browser folder makes WebView2 use the installed runtime; user
                        // data goes to a WebView2 folder under the profile.
                        CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(profile, "WebView2"), options);
                        if (IsDisposed || Disposing) return;
                        TaskCompletionSource<bool> exited = new TaskCompletionSource<bool>();
                        browserExited = exited;
                        // The lambda captures this attempt's own source, so an exit from an older
                        // environment cannot complete a newer signal.
                        environment.BrowserProcessExited += (s, e) => exited.TrySetResult(true);
                        phase = "controller";
                        await view.EnsureCoreWebView2Async(environment);
                        if (IsDisposed || Disposing) return;

                        phase = "settings";
                        CoreWebView2 core = view.CoreWebView2;
                        WebView2 activeView = view;
                        core.Settings.UserAgent += " " + Policy.Product;
                        core.Settings.AreHostObjectsAllowed = false;
                        core.Settings.IsWebMessageEnabled = false;
                        // Developer tools are enabled only when extra browser arguments were
                        // supplied.
                        core.Settings.AreDevToolsEnabled = browserArguments != null;
                        core.Settings.IsStatusBarEnabled = false;
                        core.Settings.IsBuiltInErrorPageEnabled = false;
                        core.Settings.IsPasswordAutosaveEnabled = false;
                        core.Settings.IsGeneralAutofillEnabled = false;
                        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                        core.Settings.IsPinchZoomEnabled = false;
                        core.Settings.IsZoomControlEnabled = false;
                        core.NavigationStarting += OnNavigation;
                        // A successful load hides the notice and records its path unless it is
                        // under /auth/, so a page whose source ends in /docs/a?x=1 stores
                        // "/docs/a?x=1". Canceled navigations, including those OnNavigation
                        // cancels, show no error.
                        core.NavigationCompleted += (s, e) => {
                            if (view != activeView || IsDisposed || Disposing) return;
                            if (e.IsSuccess) {
                                notice.Hide();
                                var current = new Uri(core.Source);
                                if (Policy.IsAppUrl(core.Source, origin) && !current.AbsolutePath.StartsWith("/auth/")) {
                                    lastDocumentPath = current.PathAndQuery;
                                }
                            } else if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) {
                                ShowNotice("RenviDex에 연결하지 못했습니다.\n인터넷 연결을 확인한 뒤 다시 연결해주세요.", true);
                            }
                        };
                        // No new window ever opens: app URLs load in this view, and other URLs go
                        // to the browser only when user-initiated and external.
                        core.NewWindowRequested += (s, e) => {
                            e.Handled = true;
                            if (Policy.IsAppUrl(e.Uri, origin)) core.Navigate(e.Uri);
                            else if (e.IsUserInitiated && Policy.IsExternalUrl(e.Uri)) OpenExternal(e.Uri);
                        };
                        // Requests from non-app URLs are denied. Notifications go to the app's own
                        // dialog, clipboard read, camera and microphone are left to the runtime's
                        // default handling, and every other kind is denied.
                        core.PermissionRequested += (s, e) => {
                            if (!Policy.IsAppUrl(e.Uri, origin)) {
                                e.State = CoreWebView2PermissionState.Deny;
                                return;
                            }
                            CoreWebView2PermissionKind permission = e.PermissionKind;
                            if (permission == CoreWebView2PermissionKind.Notifications) {
                                RequestNotificationPermission(activeView, e);
                            } else if (permission == CoreWebView2PermissionKind.ClipboardRead || permission == CoreWebView2PermissionKind.Camera || permission == CoreWebView2PermissionKind.Microphone) {
                                e.State = CoreWebView2PermissionState.Default;
                            } else {
                                e.State = CoreWebView2PermissionState.Deny;
                            }
                        };
                        // Notification requests from any subframe are denied without being saved;
                        // the guard reattaches itself to nested frames at every depth.
                        core.FrameCreated += (s, e) => GuardFramePermissions(e.Frame);
                        // Only browser exit, renderer exit and an unresponsive renderer trigger
                        // recovery; other failure kinds are ignored.
                        core.ProcessFailed += (s, e) => {
                            if (view != activeView || IsDisposed || Disposing) return;
                            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited ||
                                e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                                e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive) RequireRecovery();
                        };
                        // When CallbackPath returns null, for example because no callback is
                        // pending, the app reopens lastDocumentPath.
                        core.Navigate(origin + (Policy.CallbackPath(pendingCallback) ?? lastDocumentPath));
                        pendingCallback = null;
                        return;
                    } catch (WebView2RuntimeNotFoundException) {
                        if (IsDisposed || Disposing) return;
                        restartRequired = true;
                        ShowNotice("Microsoft Edge WebView2 Runtime이 필요합니다.\n설치 후 RenviDex를 다시 실행해주세요.", true);
                        if (MessageBox.Show("Microsoft 공식 WebView2 설치 페이지를 여시겠어요?", "RenviDex", MessageBoxButtons.YesNo) == DialogResult.Yes) {
                            OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/#download-section");
                        }
                        return;
                    } catch (Exception error) {
                        if (IsDisposed || Disposing) return;
                        Startup.Record(profile, phase, error, attempt);
                        restartRequired = true;
                        // When CanRetry refuses, the loop stops and the message from
                        // FailureMessage stays up with the retry button.
                        if (!Startup.CanRetry(error, attempt)) {
                            ShowNotice(Startup.FailureMessage(error), true);
                            return;
                        }
                    }
                    // Delays grow linearly: 300 ms after the first attempt, 600 ms after the
                    // second, and so on.
                    await Task.Delay(attempt * 300);
                    if (IsDisposed || Disposing) return;
                }
            } finally {
                loading = false;
            }
        }

        /// <summary>
        /// Idempotent through restartRequired, so several failure events record and notify once.
        /// The retry button then runs Initialize, which recreates the view.
        /// </summary>
        private void RequireRecovery() {
            if (restartRequired) return;
            restartRequired = true;
            Startup.Record(profile, "process", new InvalidOperationException(), 0);
            ShowNotice("화면 연결이 중단됐습니다.\n‘다시 연결’을 누르면 저장된 화면을 다시 엽니다.", true);
        }

        private void GuardFramePermissions(CoreWebView2Frame frame) {
            frame.PermissionRequested += (s, e) => {
                if (e.PermissionKind != CoreWebView2PermissionKind.Notifications) return;
                e.State = CoreWebView2PermissionState.Deny;
                e.SavesInProfile = false;
                e.Handled = true;
            };
            frame.FrameCreated += (s, e) => GuardFramePermissions(e.Frame);
        }

        /// <summary>
        /// The request starts as denied and unsaved, so every early return or failure leaves it
        /// denied. The dialog runs later through BeginInvoke under a deferral; before and after it,
        /// the view and document must be unchanged, otherwise the denial stands. The deferral is
        /// completed on every path.
        /// </summary>
        private void RequestNotificationPermission(WebView2 activeView, CoreWebView2PermissionRequestedEventArgs request) {
            request.State = CoreWebView2PermissionState.Deny;
            request.SavesInProfile = false;
            string document = activeView.CoreWebView2.Source;
            if (!Policy.CanRequestNotifications(request.Uri, document, origin, request.IsUserInitiated) || !Visible || WindowState == FormWindowState.Minimized) return;
            CoreWebView2Deferral deferral = request.GetDeferral();
            BeginInvoke(new Action(() => {
                try {
                    if (IsDisposed || Disposing || view != activeView || activeView.CoreWebView2.Source != document) return;
                    using (var prompt = new NotificationPermissionDialog(profile)) {
                        if (prompt.ShowDialog(this) == DialogResult.Yes && !IsDisposed && !Disposing && view == activeView && activeView.CoreWebView2.Source == document) {
                            request.State = CoreWebView2PermissionState.Allow;
                            request.SavesInProfile = true;
                        }
                    }
                } catch (System.Runtime.InteropServices.COMException) {
                } catch (InvalidOperationException) {
                } finally {
                    try { deferral.Complete(); } catch (System.Runtime.InteropServices.COMException) { }
                }
            }));
        }

        /// <summary>
        /// Auth start URLs are canceled and opened in the browser only when the current document
        /// belongs to the app. App URLs proceed. Everything else is canceled; callback URLs go to
        /// Receive, and external URLs open in the browser only from an app document.
        /// </summary>
        private void OnNavigation(object sender, CoreWebView2NavigationStartingEventArgs e) {
            if (Policy.IsAuthStartUrl(e.Uri, origin)) {
                e.Cancel = true;
                if (Policy.IsAppUrl(view.CoreWebView2.Source, origin)) OpenExternal(e.Uri);
                return;
            }
            if (Policy.IsAppUrl(e.Uri, origin)) return;
            e.Cancel = true;
            if (Policy.CallbackPath(e.Uri) != null) Receive(e.Uri);
            else if (Policy.IsAppUrl(view.CoreWebView2.Source, origin) && Policy.IsExternalUrl(e.Uri)) OpenExternal(e.Uri);
        }

        private void OpenExternal(string url) {
            // Rechecked here because it is also called directly; shell execution opens the URL
            // with the system's default handler.
            if (!Policy.IsExternalUrl(url)) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { MessageBox.Show(this, "기본 브라우저를 열지 못했습니다. Windows 기본 앱 설정을 확인해주세요.", "RenviDex"); }
        }

        /// <summary>
        /// Brings the window forward even for an ignored callback. While the view is not ready the
        /// whole callback is stored, since Initialize reapplies CallbackPath to it.
        /// </summary>
        internal void Receive(string callback) {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show();
            Activate();
            string path = Policy.CallbackPath(callback);
            if (path == null || path == lastCallback) return;
            lastCallback = path;
            if (loading || restartRequired || view.CoreWebView2 == null) pendingCallback = callback;
            else view.CoreWebView2.Navigate(origin + path);
        }

        /// <summary>
        /// Bringing the panel to the front puts it above the docked view.
        /// </summary>
        private void ShowNotice(string text, bool canRetry) {
            message.Text = text;
            retry.Visible = canRetry;
            notice.Show();
            notice.BringToFront();
        }

        /// <summary>
        /// The file holds x, y, width and height, plus an optional "maximized" line. Size is
        /// clamped between the minimum and the working area, then the position is shifted inside
        /// it: on a 1920x1040 area, saved 1800,100 at 600x500 becomes 1320,100. Any read or parse
        /// failure keeps the defaults.
        /// </summary>
        private void RestoreBoundsFromDisk() {
            try {
                string[] parts = File.ReadAllLines(Path.Combine(profile, "window.txt"));
                int x = int.Parse(parts[0]), y = int.Parse(parts[1]), width = int.Parse(parts[2]), height = int.Parse(parts[3]);
                Rectangle saved = new Rectangle(x, y, width, height);
                Rectangle screen = Screen.FromRectangle(saved).WorkingArea;
                width = Math.Min(Math.Max(width, MinimumSize.Width), screen.Width);
                height = Math.Min(Math.Max(height, MinimumSize.Height), screen.Height);
                Bounds = new Rectangle(Math.Max(screen.Left, Math.Min(x, screen.Right - width)),
                    Math.Max(screen.Top, Math.Min(y, screen.Bottom - height)),
                    width, height);
                StartPosition = FormStartPosition.Manual;
                if (parts.Length > 4 && parts[4] == "maximized") WindowState = FormWindowState.Maximized;
            } catch { }
        }

        private void SaveBounds() {
            try {
                // When maximized or minimized, RestoreBounds gives the normal-state rectangle, so
                // a later restore reopens at a usable size.
                Rectangle saved = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                File.WriteAllLines(Path.Combine(profile, "window.txt"),
                    new[] { saved.X.ToString(), saved.Y.ToString(), saved.Width.ToString(), saved.Height.ToString(),
                        WindowState == FormWindowState.Maximized ? "maximized" : "normal" });
            } catch { }
        }
    }
}
