// Stand-in for Microsoft's WebView2 control (its runtime can't run here). It renders nothing: it
// keeps what the program sends to the page where a caller can read it, and lets a caller raise the
// page's messages, so the program's own code runs.
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private double zoomFactor = 1;

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Uri? Source
        {
            get => CoreWebView2?.Source;
            set => CoreWebView2?.Navigate(value!.AbsoluteUri);
        }

        public double ZoomFactor
        {
            get => zoomFactor;
            set
            {
                if (zoomFactor == value) return;
                zoomFactor = value;
                ZoomFactorChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler<EventArgs>? ZoomFactorChanged;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(environment ?? new CoreWebView2Environment(null));
            return Task.CompletedTask;
        }
    }
}
