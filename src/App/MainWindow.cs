using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WeldaDor.Monitoring;

namespace WeldaDor.App;

/// <summary>
/// The dashboard in a window of its own (WebView2). The title bar carries the verdict and
/// game server, so it can be read with the window behind the game.
/// </summary>
public sealed class MainWindow : Form
{
    private readonly TrafficMonitor _monitor;
    private readonly System.Windows.Forms.Timer _titleTimer = new() { Interval = 1000 };
    private readonly NotifyIcon _toasts = new() { Icon = SystemIcons.Application, Text = "Chroma Guard", Visible = true };
    /// <summary>A lag mark shows in the title until then (Environment.TickCount64).</summary>
    private long _markShownUntil;

    public MainWindow(string url, TrafficMonitor monitor)
    {
        _monitor = monitor;
        Text = "Chroma Guard";
        ClientSize = new Size(1280, 820);

        var web = new WebView2 { Dock = DockStyle.Fill, Source = new Uri(url) };
        var logs = new ToolStripMenuItem("Open logs");
        logs.Click += (_, _) => Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { _monitor.LogFolder } });
        var menu = new MenuStrip { Dock = DockStyle.Top };
        menu.Items.Add(logs);
        Controls.Add(web);   // Fill first, so the menu docks above it
        Controls.Add(menu);

        _titleTimer.Tick += (_, _) => ShowState();
        _titleTimer.Start();
        _monitor.Marked += OnMarked;
        Scanner.Toast += OnToast;
    }

    /// <summary>False when no WebView2 runtime is installed: the program then runs in the tray and uses the browser.</summary>
    public static bool WebViewAvailable()
    {
        try { return CoreWebView2Environment.GetAvailableBrowserVersionString() is not null; }
        catch (WebView2RuntimeNotFoundException) { return false; }
    }

    private void ShowState()
    {
        if (Environment.TickCount64 < _markShownUntil) return;
        var s = _monitor.OverlayState();
        var server = _monitor.GameServerAddress;
        var game = s.Game is null ? "" : $" | {s.Game}" + (s.GameMs is { } ms ? $" {ms:0} ms" : "") + (server is null ? "" : $" ({server})");
        Text = $"Chroma Guard: {s.Headline}{game}";
    }

    // Raised on the hotkey or web thread.
    private void OnMarked(string source)
    {
        if (!IsHandleCreated) return;
        BeginInvoke(() =>
        {
            _markShownUntil = Environment.TickCount64 + 3000;
            Text = $"Chroma Guard: lag marked ({source})";
        });
    }

    // Raised on the scanner's, watchers' and updater's threads.
    private void OnToast(string title, string text)
    {
        if (IsHandleCreated) BeginInvoke(() => _toasts.ShowBalloonTip(5000, title, text, ToolTipIcon.Info));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _monitor.Marked -= OnMarked;
            Scanner.Toast -= OnToast;
            _toasts.Dispose();
            _titleTimer.Dispose();
        }
        base.Dispose(disposing);
    }
}
