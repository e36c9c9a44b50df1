// Stand-in for System.Windows.Forms.Clipboard (Windows Forms does not run on Linux; see
// README): reads and writes the X clipboard through xclip (Debian package) when DISPLAY is set.
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

public static class Clipboard
{
    private const string Failed = "Requested Clipboard operation did not succeed.";

    public static bool ContainsText() =>
        Read("-t", "TARGETS")?.Split('\n').Any(t => t.Trim() is "UTF8_STRING" or "STRING" or "TEXT" or "text/plain") == true;

    /// <summary>The clipboard's text, or "" when it holds none.</summary>
    public static string GetText() => Read() ?? "";

    public static void SetText(string text)
    {
        ArgumentException.ThrowIfNullOrEmpty(text);
        // xclip reads the text, then stays behind in the background to serve it until another program copies.
        using var p = Start(write: true);
        p.StandardInput.Write(text);
        p.StandardInput.Close();
        if (!p.WaitForExit(5000) || p.ExitCode != 0) throw new ExternalException(Failed);
    }

    /// <summary>xclip's output, or null when the clipboard has nothing in that form (xclip exits non-zero).</summary>
    private static string? Read(params string[] args)
    {
        using var p = Start(write: false, ["-o", .. args]);
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode == 0 ? text : null;
    }

    private static Process Start(bool write, string[]? args = null)
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) throw new ExternalException(Failed);
        var psi = new ProcessStartInfo("xclip")
        {
            UseShellExecute = false, RedirectStandardInput = write,
            RedirectStandardOutput = true, RedirectStandardError = true,
            ArgumentList = { "-selection", "clipboard" },
        };
        if (write) psi.ArgumentList.Add("-i");
        foreach (var a in args ?? []) psi.ArgumentList.Add(a);
        try { return Process.Start(psi)!; }
        catch (Win32Exception ex) { throw new ExternalException(Failed, ex); }
    }
}
