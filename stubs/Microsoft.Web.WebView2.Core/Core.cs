// Stand-in for the Microsoft Edge WebView2 runtime (Microsoft.Web.WebView2.Core), a renderer that
// these machines lack. It renders nothing; it keeps the members that RenviDex calls and raises
// their events as the runtime does. The public methods marked "stand-in" let tests and tries
// raise what a page or the browser would start.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core {
    public class WebView2RuntimeNotFoundException : Exception {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions {
        // The stand-in starts no browser, so the arguments have nothing to act on.
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { }
    }

    public class CoreWebView2BrowserProcessExitedEventArgs : EventArgs { }

    public class CoreWebView2Environment {
        private int controls;

        public event EventHandler<CoreWebView2BrowserProcessExitedEventArgs> BrowserProcessExited;

        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
                string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) {
            await Task.Yield();
            string browser = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (browser != null && !Directory.Exists(browser))
                throw new WebView2RuntimeNotFoundException("No WebView2 browser in " + browser);
            // The folder must exist and take a write, so a folder that may not be written fails
            // here with that error and its own HResult.
            Directory.CreateDirectory(userDataFolder);
            File.WriteAllText(Path.Combine(userDataFolder, "stand-in.lock"), "");
            return new CoreWebView2Environment();
        }

        internal CoreWebView2 Attach() {
            controls++;
            return new CoreWebView2();
        }

        internal void Detach() {
            if (--controls == 0) BrowserProcessExited?.Invoke(this, new CoreWebView2BrowserProcessExitedEventArgs());
        }
    }

    public class CoreWebView2Settings {
        public string UserAgent { get; set; } = "Mozilla/5.0";
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, OperationCanceled }

    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, ClipboardRead }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2ProcessFailedKind {
        BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2Deferral {
        private readonly Action completed;

        internal CoreWebView2Deferral(Action completed) {
            this.completed = completed;
        }

        public void Complete() {
            completed();
        }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
        private readonly TaskCompletionSource<CoreWebView2PermissionRequestedEventArgs> done =
            new TaskCompletionSource<CoreWebView2PermissionRequestedEventArgs>();
        private bool deferred;

        internal CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind kind, bool userInitiated) {
            Uri = uri;
            PermissionKind = kind;
            IsUserInitiated = userInitiated;
        }

        public string Uri { get; }
        public CoreWebView2PermissionKind PermissionKind { get; }
        public bool IsUserInitiated { get; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; }
        public bool Handled { get; set; }

        public CoreWebView2Deferral GetDeferral() {
            deferred = true;
            return new CoreWebView2Deferral(() => done.TrySetResult(this));
        }

        // The request is answered when its handlers return, or later when a deferral completes.
        internal Task<CoreWebView2PermissionRequestedEventArgs> Answer() {
            if (!deferred) done.TrySetResult(this);
            return done.Task;
        }
    }

    public class CoreWebView2FrameCreatedEventArgs : EventArgs {
        public CoreWebView2Frame Frame { get; internal set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2Frame {
        private readonly CoreWebView2 core;

        internal CoreWebView2Frame(CoreWebView2 core) {
            this.core = core;
        }

        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2FrameCreatedEventArgs> FrameCreated;

        /// <summary>Stand-in: the frame's page creates a child frame.</summary>
        public CoreWebView2Frame CreateChildFrame() {
            var child = new CoreWebView2Frame(core);
            FrameCreated?.Invoke(this, new CoreWebView2FrameCreatedEventArgs { Frame = child });
            return child;
        }

        /// <summary>
        /// Stand-in: the frame asks for a permission. The frame's handlers see it first; unless
        /// they mark it Handled, the CoreWebView2's handlers see it next.
        /// </summary>
        public Task<CoreWebView2PermissionRequestedEventArgs> RequestPermission(string uri,
                CoreWebView2PermissionKind kind, bool userInitiated) {
            var e = new CoreWebView2PermissionRequestedEventArgs(uri, kind, userInitiated);
            PermissionRequested?.Invoke(this, e);
            return e.Handled ? e.Answer() : core.Ask(e);
        }
    }

    public class CoreWebView2 {
        private readonly SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();

        internal CoreWebView2() { }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2FrameCreatedEventArgs> FrameCreated;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void Navigate(string uri) {
            if (Start(uri)) return;
            Source = uri;
            Complete(true, CoreWebView2WebErrorStatus.Unknown);
        }

        /// <summary>Stand-in: a navigation to uri that starts and then fails with status.</summary>
        public void FailNavigation(string uri, CoreWebView2WebErrorStatus status) {
            if (!Start(uri)) Complete(false, status);
        }

        /// <summary>Stand-in: the page asks to open uri in a new window.</summary>
        public CoreWebView2NewWindowRequestedEventArgs RequestNewWindow(string uri, bool userInitiated) {
            var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri, IsUserInitiated = userInitiated };
            NewWindowRequested?.Invoke(this, e);
            return e;
        }

        /// <summary>
        /// Stand-in: the page asks for a permission. The task ends with the final answer, once a
        /// deferral that a handler took is completed.
        /// </summary>
        public Task<CoreWebView2PermissionRequestedEventArgs> RequestPermission(string uri,
                CoreWebView2PermissionKind kind, bool userInitiated) {
            return Ask(new CoreWebView2PermissionRequestedEventArgs(uri, kind, userInitiated));
        }

        /// <summary>Stand-in: the page creates a frame.</summary>
        public CoreWebView2Frame CreateFrame() {
            var frame = new CoreWebView2Frame(this);
            FrameCreated?.Invoke(this, new CoreWebView2FrameCreatedEventArgs { Frame = frame });
            return frame;
        }

        /// <summary>Stand-in: a browser process of the given kind fails.</summary>
        public void FailProcess(CoreWebView2ProcessFailedKind kind) {
            ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = kind });
        }

        internal Task<CoreWebView2PermissionRequestedEventArgs> Ask(CoreWebView2PermissionRequestedEventArgs e) {
            PermissionRequested?.Invoke(this, e);
            return e.Answer();
        }

        private bool Start(string uri) {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            return e.Cancel;
        }

        private void Complete(bool success, CoreWebView2WebErrorStatus status) {
            var e = new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success, WebErrorStatus = status };
            context.Post(_ => NavigationCompleted?.Invoke(this, e), null);
        }
    }
}
