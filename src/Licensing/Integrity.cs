using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace WeldaDor.Licensing;

// Detects whether the copy of Chroma Guard running on this PC has been
// tampered with or is being analysed, and whether someone is debugging it.
public static class Integrity
{
    // Names of reverse-engineering tools, matched against running processes.
    static readonly string[] AnalysisTools =
    {
        "dnspy", "dnspyex", "x64dbg", "x32dbg", "ollydbg", "ida", "ida64", "ida32",
        "idaq", "idaq64", "immunitydebugger", "windbg", "scylla", "scylla_x64",
        "scylla_x86", "megadumper", "mega dumper", "de4dot", "ilspy", "dotpeek",
        "reflector", "justdecompile", "pe-bear", "petools", "importrec",
    };

    static string? _ownHash;
    static bool _toolSeen;
    static DateTime _toolAt;

    public static bool Modified { get; private set; }

    // Whether a debugger is attached right now.
    public static bool Debugged
    {
        get
        {
            try
            {
                if (Debugger.IsAttached || IsDebuggerPresent())
                {
                    return true;
                }

                // How a program asks whether it's being debugged depends on
                // how the debugger attached, so it's asked several ways.
                var remote = false;
                try
                {
                    CheckRemoteDebuggerPresent(GetCurrentProcess(), ref remote);
                }
                catch
                {
                }

                return remote || NativeDebuggerPresent();
            }
            catch
            {
                return false;
            }
        }
    }

    // A reverse-engineering tool running right now. The answer is kept for 8
    // seconds before the process list is looked at again.
    public static bool AnalysisToolPresent
    {
        get
        {
            if ((DateTime.UtcNow - _toolAt).TotalSeconds < 8)
            {
                return _toolSeen;
            }

            _toolAt = DateTime.UtcNow;
            _toolSeen = false;

            try
            {
                foreach (var p in Process.GetProcesses())
                {
                    string name;
                    try
                    {
                        name = p.ProcessName.ToLowerInvariant();
                    }
                    catch
                    {
                        continue;
                    }
                    finally
                    {
                        p.Dispose();
                    }

                    if (Array.IndexOf(AnalysisTools, name) >= 0)
                    {
                        _toolSeen = true;
                        break;
                    }
                }
            }
            catch
            {
            }

            return _toolSeen;
        }
    }

    // Modified outright, or watched by a debugger or analysis tool.
    public static bool Tampered => Modified || Debugged || AnalysisToolPresent;

    // The first of the signals above that applies, or "ok".
    public static string Signal => Modified ? "modified" : Debugged ? "debugger"
        : AnalysisToolPresent ? "analysis" : "ok";

    // The first reason the copy counts as tampered, or nothing.
    public static string? Reason
        => Modified ? "This copy of Chroma Guard has been modified"
        : Debugged ? "A debugger is attached to Chroma Guard"
        : AnalysisToolPresent ? "A reverse-engineering tool is running"
        : null;

#pragma warning disable SYSLIB1054 // PInvoke generation for such a small surface isn't worth the complexity
    [DllImport("kernel32.dll")]
    static extern bool IsDebuggerPresent();
    [DllImport("kernel32.dll")]
    static extern bool CheckRemoteDebuggerPresent(nint process, ref bool present);
    [DllImport("kernel32.dll")]
    static extern nint GetCurrentProcess();
    [DllImport("ntdll.dll")]
    static extern int NtQueryInformationProcess(
        nint process, int infoClass, ref nint info, int len, nint ret);
#pragma warning restore SYSLIB1054

    // The same question asked of the system directly: the process' debug
    // port (7) or its debug object (30).
    static bool NativeDebuggerPresent()
    {
        try
        {
            var port = IntPtr.Zero;
            if (NtQueryInformationProcess(GetCurrentProcess(), 7, ref port,
                    IntPtr.Size, IntPtr.Zero) == 0 && port != IntPtr.Zero)
            {
                return true;
            }

            // A debug object handle means a debugger is attached.
            var flags = IntPtr.Zero;
            if (NtQueryInformationProcess(GetCurrentProcess(), 30, ref flags,
                    IntPtr.Size, IntPtr.Zero) == 0 && flags != IntPtr.Zero)
            {
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    // Compares this build's own hash with the published one, when the published
    // version is this one. Anything not running as ChromaGuard.exe is skipped.
    public static void CheckAgainst(string? publishedVersion, string? publishedSha256, string ourVersion)
    {
        if (publishedVersion is null || publishedSha256 is null || publishedVersion != ourVersion)
        {
            return;
        }

        var exe = Environment.ProcessPath;
        if (exe is null || !Path.GetFileName(exe).Equals("ChromaGuard.exe", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            _ownHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(exe)));
            Modified = !_ownHash.Equals(publishedSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
        }
    }
}
