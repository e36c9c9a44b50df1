// Stand-in for the Microsoft.Web.WebView2 types Chroma Guard uses (see README). No WebView2
// runtime exists here, so the availability check fails the way the real one does on a PC without it.
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(Exception inner)
            : base("Couldn't find a compatible Webview2 Runtime installation to host WebViews.", inner) { }
    }

    public class CoreWebView2Environment
    {
        /// <summary>The installed runtime's version; none is installed here (ERROR_FILE_NOT_FOUND, as the loader reports).</summary>
        public static string GetAvailableBrowserVersionString(string? browserExecutableFolder = null) =>
            throw new WebView2RuntimeNotFoundException(Marshal.GetExceptionForHR(unchecked((int)0x80070002))!);
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>The browser control: keeps the page it is pointed at (nothing renders here).</summary>
    public class WebView2 : Control
    {
        public Uri? Source { get; set; }
    }
}
