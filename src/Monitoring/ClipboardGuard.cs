using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace WeldaDor.Monitoring;

/// <summary>
/// Clipboard guard: crypto clippers swap the wallet address you copied for theirs the
/// instant you paste, and the first sign is usually a wrong amount. We watch for copies
/// in wallet format, remember them, and when one silently turns into a different address
/// we alert, restore your original clipboard, and keep a log of who did it.
/// </summary>
public sealed class ClipboardGuard : IDisposable
{
    /// <summary>The last wallet address seen on the clipboard, with its kind and when it was seen.</summary>
    private (string kind, string addr, long ts)? _last;
    private readonly AlertLog _alerts;

    /// <summary>Whether the poller checks new copies; while off it forgets the last address seen.</summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Addresses swapped, newest first, max 20. Each entry is
    /// <c>{ id, kind, from, to, source }</c>; enumerate and serialize it yourself.
    /// </summary>
    public List<object> Caught { get; } = new();

    /// <summary>
    /// Fires (on the background thread) whenever a new entry lands in <see cref="Caught"/>.
    /// </summary>
    public event Action? Changed;

    /// <summary>Launches the dedicated STA thread that polls the clipboard.</summary>
    public ClipboardGuard(AlertLog alerts)
    {
        _alerts = alerts;
        // Windows Forms clipboard access needs an STA thread.
        _thread = new Thread(Loop) { IsBackground = true, Name = "clipboard guard" };
        _thread.TrySetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    private readonly Thread _thread;
    private volatile bool _stop;

    [DllImport("user32.dll")] private static extern nint GetClipboardOwner();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);
    /// <summary>Clipboard mutations since boot, cheap enough to call every 250 ms without clipboard access.</summary>
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();

    /// <summary>Poll on a dedicated STA thread: clipboard reads require STA, and never hopping threads avoids cross-thread marshalling sharp edges.</summary>
    private void Loop()
    {
        var seq = GetClipboardSequenceNumber();
        while (!_stop)
        {
            Thread.Sleep(250);
            if (!Enabled) { _last = null; continue; }
            var current = GetClipboardSequenceNumber();
            if (current == seq) continue;

            string? text = null;
            try { if (Clipboard.ContainsText()) text = Clipboard.GetText().Trim(); } catch { continue; }   // held open: read it next time
            seq = current;
            if (text is null or { Length: < 26 or > 110 }) { _last = null; continue; }

            // Bitcoin (bc1q.../1.../3...), Ethereum+BNB (0x...), Litecoin, Monero, Solana, Tron, Dogecoin.
            var kind = Wallets.FirstOrDefault(w => w.re.IsMatch(text)).name;
            if (kind is null) { _last = null; continue; }
            var now = Environment.TickCount64;
            // A different address of the same kind within 1.5 s of the last copy is a swap, not a new copy.
            if (_last is { } l && l.kind == kind && l.addr != text && now - l.ts < 1500)
            {
                var owner = OwnerName();
                lock (Caught)
                {
                    Caught.Insert(0, new { id = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), kind, from = l.addr, to = text, source = owner });
                    if (Caught.Count > 20) Caught.RemoveAt(20);
                }
                _alerts.Raise("clip:" + text, 0, "bad", "security",
                    $"Clipboard hijack: the {kind} address you copied was swapped for a different one by {owner}. Don't paste it!");
                Scanner.Notify("STOP: wallet address swapped!", $"The {kind} address you copied was replaced by {owner}. Don't paste or send anything. Run a Deep Scan.");
                Report.LogEvent("clipper", owner);
                try { Clipboard.SetText(l.addr); } catch { }
                Changed?.Invoke();
            }
            else _last = (kind, text, now);
        }
    }

    /// <summary>Who owns the clipboard: a clipper has to own it to substitute the address, so the owner is the culprit.</summary>
    private static string OwnerName()
    {
        try
        {
            var hwnd = GetClipboardOwner();
            if (hwnd == IntPtr.Zero) return "an unknown program";
            GetWindowThreadProcessId(hwnd, out var pid);
            using var p = Process.GetProcessById((int)pid);
            string? path = null;
            try { path = p.MainModule?.FileName; } catch { } // access-denied on elevated processes
            return path is null ? p.ProcessName : p.ProcessName + " (" + path + ")";
        }
        catch { return "an unknown program"; }
    }

    /// <summary>Signal the poller to exit. Call on app shutdown; don't reuse the instance afterward.</summary>
    public void Dispose() => _stop = true;

    /// <summary>Address patterns for the wallets clippers target; the name goes into the alert message.</summary>
    private static readonly (string name, Regex re)[] Wallets =
    [
        ("Bitcoin", new(@"^(bc1[a-z0-9]{25,62}|[13][a-km-zA-HJ-NP-Z1-9]{25,34})$")),
        ("Ethereum / BNB", new(@"^0x[a-fA-F0-9]{40}$")),
        ("Litecoin", new(@"^(ltc1[a-z0-9]{25,62}|[LM][a-km-zA-HJ-NP-Z1-9]{26,33})$")),
        ("Monero", new(@"^4[0-9AB][1-9A-HJ-NP-Za-km-z]{93}$")),
        ("Tron", new(@"^T[1-9A-HJ-NP-Za-km-z]{33}$")),
        ("Dogecoin", new(@"^D[5-9A-HJ-NP-U][1-9A-HJ-NP-Za-km-z]{32}$")),
        ("Solana", new(@"^[1-9A-HJ-NP-Za-km-z]{32,44}$"))   // matches Tron and Dogecoin too: checked last
    ];
}
