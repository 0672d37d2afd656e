using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using RenviDex.Desktop;
using Xunit;

// Windows Forms under Mono shares one display connection, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenviDex.Tests {
    /// <summary>
    /// The window as Program opens it, on a temporary profile, with the message loop pumped by
    /// the test. Modal boxes that appear are answered by Answer and recorded in Boxes.
    /// </summary>
    internal sealed class Ui : IDisposable {
        internal const string Origin = "https://renvidex.example";
        internal const string OpenFailed = "기본 브라우저를 열지 못했습니다";
        internal readonly string Profile;
        private readonly bool ownProfile;
        internal readonly MainWindow Window;
        internal readonly List<string> Boxes = new List<string>();
        internal Func<Form, DialogResult> Answer = form => DialogResult.No;
        private readonly System.Windows.Forms.Timer watcher = new System.Windows.Forms.Timer { Interval = 50 };

        internal Ui(string callback = null, string profile = null, bool show = true) {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            ownProfile = profile == null;
            Profile = profile ?? NewFolder();
            Window = Program.Open(Profile, callback == null ? new string[0] : new[] { callback });
            watcher.Tick += (s, e) => {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f != Window && f.Visible && f.Modal).ToList()) {
                    // Mono's message box keeps its text in a field of its own form.
                    Boxes.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) ?? form.Text);
                    form.DialogResult = Answer(form);
                }
            };
            watcher.Start();
            if (show) Open();
        }

        internal WebView2 View => Window.Controls.OfType<WebView2>().Single();
        internal CoreWebView2 Core => View.CoreWebView2;
        internal Panel Notice => Window.Controls.OfType<Panel>().Single();
        internal string Message => Notice.Controls.OfType<Label>().Single().Text;
        internal Button Retry => Notice.Controls.OfType<Button>().Single();

        internal void Open() {
            Window.Show();
            Until(() => Core != null && Core.Source != "about:blank" && !Notice.Visible);
        }

        internal static string NewFolder() {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "renvidex-test-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        internal static void Until(Func<bool> condition) {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition()) {
                if (watch.ElapsedMilliseconds > 10000) throw new TimeoutException("condition not reached");
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        /// <summary>Pumps the message loop a little, for checks that nothing happens.</summary>
        internal static void Settle() {
            for (int i = 0; i < 20; i++) {
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        internal void Navigate(string path) {
            Core.Navigate(Origin + path);
            Settle();
        }

        public void Dispose() {
            watcher.Dispose();
            if (!Window.IsDisposed) Window.Close();
            Window.Dispose();
            if (ownProfile) Directory.Delete(Profile, true);
        }
    }
}
