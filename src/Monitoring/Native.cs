using System.Runtime.InteropServices;

namespace WeldaDor.Monitoring;

/// The Win32 calls the monitor makes: socket tables with owning pids, process image paths,
/// the foreground window's process and the global Ctrl+Alt hotkey.
static class Native
{
    const uint ProcessQueryLimitedInformation = 0x1000;
    const uint ModAlt = 0x1, ModControl = 0x2, ModNoRepeat = 0x4000;
    const uint WmHotkey = 0x0312;

    [StructLayout(LayoutKind.Sequential)]
    struct Msg { public nint Hwnd; public uint Message; public nint WParam, LParam; public uint Time; public int X, Y; public uint Private; }

    [DllImport("iphlpapi.dll")]
    public static extern uint GetExtendedTcpTable(nint table, ref int size, bool order, int af, int tableClass, uint reserved);
    [DllImport("iphlpapi.dll")]
    public static extern uint GetExtendedUdpTable(nint table, ref int size, bool order, int af, int tableClass, uint reserved);

    [DllImport("kernel32.dll")] static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern bool QueryFullProcessImageNameW(nint process, uint flags, char[] name, ref int size);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint handle);

    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);
    [DllImport("user32.dll")] static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll", ExactSpelling = true)] static extern int GetMessageW(out Msg msg, nint hWnd, uint min, uint max);

    /// Full image path of a process, or null when it can't be opened (gone, protected, System).
    public static string? GetProcessPath(int pid)
    {
        var h = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (h == 0) return null;
        try
        {
            var buf = new char[1024];
            int size = buf.Length;
            return QueryFullProcessImageNameW(h, 0, buf, ref size) ? new string(buf, 0, size) : null;
        }
        finally { CloseHandle(h); }
    }

    /// Pid owning the foreground window; 0 when there is none.
    public static int GetForegroundProcessId()
    {
        var hwnd = GetForegroundWindow();
        if (hwnd == 0) return 0;
        GetWindowThreadProcessId(hwnd, out var pid);
        return (int)pid;
    }

    /// Claims Ctrl+Alt+key on a thread of its own whose message loop runs the action on each press.
    /// False when the hotkey can't be registered (another app holds it).
    public static bool StartHotkey(char key, Action action)
    {
        var registered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() =>
        {
            // A hotkey with no window is posted to the queue of the thread that registered it.
            var ok = RegisterHotKey(0, 1, ModControl | ModAlt | ModNoRepeat, char.ToUpperInvariant(key));
            registered.SetResult(ok);
            if (!ok) return;
            while (GetMessageW(out var msg, 0, 0, 0) > 0)
                if (msg.Message == WmHotkey) action();
        }) { IsBackground = true, Name = "hotkey" }.Start();
        return registered.Task.Result;
    }
}
