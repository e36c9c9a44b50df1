using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using WeldaDor.Monitoring;

namespace WeldaDor.App;

/// <summary>
/// Browser mode (no WebView2, or --browser): no window of our own, just a tray icon;
/// the dashboard opens in the default browser.
/// </summary>
public sealed class TrayContext : ApplicationContext
{
    private readonly string _url;
    private readonly string _logFolder;
    private readonly NotifyIcon _icon;
    private readonly Control _ui = new();   // toasts are shown from the tray's thread

    public TrayContext(string url, string logFolder)
    {
        _url = url;
        _logFolder = logFolder;
        var menu = new ContextMenuStrip();
        menu.Items.Add(Item("Open dashboard", OpenDashboard));
        menu.Items.Add(Item("Open logs", OpenLogs));
        menu.Items.Add(Item("Exit", Exit));
        _icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "Chroma Guard", ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => OpenDashboard();
        _ui.CreateControl();
        Scanner.Toast += OnToast;
        OpenDashboard();
    }

    private static ToolStripMenuItem Item(string text, Action onClick)
    {
        var item = new ToolStripMenuItem(text);
        item.Click += (_, _) => onClick();
        return item;
    }

    // Raised on the scanner's, watchers' and updater's threads.
    private void OnToast(string title, string text) =>
        _ui.BeginInvoke(() => _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info));

    private void OpenDashboard() => Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true });

    private void OpenLogs() => Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { _logFolder } });

    private void Exit()
    {
        _icon.Visible = false;   // or it lingers in the tray until the mouse passes over it
        _icon.Dispose();
        ExitThread();
    }

    /// <summary>Ends the tray, from its menu or from Application.Exit.</summary>
    protected override void ExitThreadCore()
    {
        Scanner.Toast -= OnToast;
        base.ExitThreadCore();
    }
}
