using System.Reflection;
using System.Windows.Forms;
using WeldaDor.App;
using Xunit;

namespace ChromaGuard.Tests;

public class DesktopTests
{
    [Fact]
    public void TrayExitEndsTheMessageLoop()
    {
        NotifyIcon? icon = null;
        Control? ui = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            var tray = new TrayContext("http://127.0.0.1:9/", Path.GetTempPath());
            icon = (NotifyIcon)typeof(TrayContext).GetField("_icon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray)!;
            ui = new Control();
            ui.CreateControl();
            ready.Set();
            Application.Run(tray);
        });
        thread.Start();
        Assert.True(ready.Wait(10_000));
        Assert.True(icon!.Visible);
        Assert.False(thread.Join(300));   // the loop is running

        var exit = icon.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(i => i.Text == "Exit");
        ui!.BeginInvoke(exit.PerformClick);   // clicked on the UI thread, as the tray menu does
        Assert.True(thread.Join(10_000));
        Assert.False(icon.Visible);
    }
}
