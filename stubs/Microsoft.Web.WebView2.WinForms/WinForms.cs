// Stand-in for the Microsoft Edge WebView2 runtime's WinForms control
// (Microsoft.Web.WebView2.WinForms), a renderer that these machines lack. It renders no page: it
// paints the address that its CoreWebView2 has open, so a screenshot shows which page that is.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        private CoreWebView2Environment environment;

        public Color DefaultBackgroundColor {
            get { return BackColor; }
            set { BackColor = value; }
        }

        // Null until EnsureCoreWebView2Async completes, as with the runtime.
        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 != null) return;
            await Task.Yield();
            if (IsDisposed) throw new ObjectDisposedException(nameof(WebView2));
            this.environment = environment;
            CoreWebView2 = environment.Attach();
            CoreWebView2.NavigationCompleted += (s, e) => Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source ?? "", Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }

        protected override void Dispose(bool disposing) {
            CoreWebView2Environment attached = environment;
            environment = null;
            base.Dispose(disposing);
            // The browser process ends with the last control of its environment.
            attached?.Detach();
        }
    }
}
