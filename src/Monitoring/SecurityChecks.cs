using System.Globalization;
using System.Security;
using Microsoft.Win32;

namespace WeldaDor.Monitoring;

/// <summary>
/// How Windows itself is set up: firewall, Defender, UAC, updates, Remote Desktop, SMBv1.
/// Read straight from the registry (no WMI), so the whole set answers in moments. A check
/// that can't read its settings says so; it never guesses "fine".
/// </summary>
public static class SecurityChecks
{
    /// <summary>Severity: "ok", "warn", "bad", or "unknown" when it couldn't be checked.</summary>
    public sealed record Check(string Id, string Severity, string Title, string Why);

    public static Task<List<Check>> RunAllAsync() => Task.Run(() => new List<Check>
    {
        Run("firewall", "Windows Firewall", "Couldn't read the Windows Firewall settings.", Firewall),
        Run("defender", "Microsoft Defender", "Couldn't read Microsoft Defender's settings.", Defender),
        Run("uac", "User Account Control", "Couldn't read the User Account Control setting.", Uac),
        Run("updates", "Windows Update", "Couldn't read the Windows Update settings.", Updates),
        Run("rdp", "Remote Desktop", "Couldn't read the Remote Desktop setting.", RemoteDesktop),
        Run("smb1", "SMBv1 file sharing", "Couldn't read the file-sharing (SMBv1) settings.", Smb1),
    });

    private static Check Run(string id, string title, string unknown, Func<(string Severity, string Why)> check)
    {
        try
        {
            var (severity, why) = check();
            return new Check(id, severity, title, why);
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        {
            return new Check(id, "unknown", title, unknown + " (" + e.Message + ")");
        }
    }

    private static (string, string) Firewall()
    {
        const string local = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\";
        const string policy = @"SOFTWARE\Policies\Microsoft\WindowsFirewall\";
        // Group Policy wins over the local setting; a missing value is Windows' default, on.
        bool Off(string profile, string policyProfile) =>
            Dword(policy + policyProfile, "EnableFirewall") is int p ? p == 0 : Dword(local + profile, "EnableFirewall") == 0;

        var off = new List<string>();
        if (Off("PublicProfile", "PublicProfile")) off.Add("public");
        if (Off("StandardProfile", "PrivateProfile")) off.Add("private");
        var domain = Off("DomainProfile", "DomainProfile");
        if (off.Count > 0)
            return ("bad", $"The firewall is off for {string.Join(" and ", off)} networks, so anything on the network can reach the programs on this PC. Turn it back on in Windows Security → Firewall.");
        if (domain)
            return ("warn", "The firewall is off for work (domain) networks. Fine at home; turn it on if this PC joins a work network.");
        return ("ok", "On for every network.");
    }

    private static (string, string) Defender()
    {
        const string key = @"SOFTWARE\Microsoft\Windows Defender";
        const string policy = @"SOFTWARE\Policies\Microsoft\Windows Defender";
        // Malware that wants to stay put switches Defender off through these policies.
        if (Dword(policy, "DisableAntiSpyware") == 1 || Dword(policy + @"\Real-Time Protection", "DisableRealtimeMonitoring") == 1)
            return ("bad", "A policy has switched Microsoft Defender off. Malware does this to stay hidden; if you didn't set it, run a Deep Scan.");
        if (!Exists(key))
            return ("warn", "Microsoft Defender isn't installed. Fine if another antivirus protects this PC.");
        if (Dword(key + @"\Real-Time Protection", "DisableRealtimeMonitoring") == 1)
            return ("warn", "Real-time protection is off. Fine if another antivirus is running; otherwise turn it on in Windows Security.");
        return ("ok", "Real-time protection is on.");
    }

    private static (string, string) Uac()
    {
        const string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        if (Dword(key, "EnableLUA") == 0)
            return ("bad", "User Account Control is off: any program can change your PC without asking. Turn it back on in Control Panel → User Accounts.");
        if (Dword(key, "ConsentPromptBehaviorAdmin") == 0)
            return ("warn", "Programs get administrator rights without asking you. Move the UAC slider back up to the default.");
        return ("ok", "Windows asks before a program changes your PC.");
    }

    private static (string, string) Updates()
    {
        if (Dword(@"SYSTEM\CurrentControlSet\Services\wuauserv", "Start") == 4)
            return ("bad", "The Windows Update service is disabled, so security fixes never arrive.");
        if (Dword(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "NoAutoUpdate") == 1)
            return ("warn", "Automatic updates are turned off by a policy. Security fixes only arrive if you check by hand.");
        if (Text(@"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseUpdatesExpiryTime") is { } until
            && DateTime.TryParse(until, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var end) && end > DateTime.UtcNow)
            return ("warn", $"Updates are paused until {end.ToLocalTime():d}.");
        return ("ok", "Updates install automatically.");
    }

    private static (string, string) RemoteDesktop()
    {
        const string key = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
        if (Dword(key, "fDenyTSConnections") is not 0)
            return ("ok", "Off.");
        if (Dword(key + @"\WinStations\RDP-Tcp", "UserAuthentication") == 0)
            return ("bad", "Remote Desktop is on without Network Level Authentication, so anyone who can reach this PC gets a sign-in screen to attack. Turn it off in Settings → System → Remote Desktop.");
        return ("warn", "Remote Desktop is on. Turn it off unless you use it: it's the way in for most attacks on home PCs.");
    }

    private static (string, string) Smb1()
    {
        const string services = @"SYSTEM\CurrentControlSet\Services\";
        // srv is the SMBv1 server driver and mrxsmb10 the client; neither exists once the feature is removed.
        var server = Exists(services + "srv") && Dword(services + "srv", "Start") != 4
            && Dword(services + @"LanmanServer\Parameters", "SMB1") != 0;
        var client = Exists(services + "mrxsmb10") && Dword(services + "mrxsmb10", "Start") != 4;
        if (server)
            return ("bad", "This PC shares files over SMBv1, the old protocol WannaCry spread through. Turn off \"SMB 1.0/CIFS File Sharing Support\" in Windows Features.");
        if (client)
            return ("warn", "The old SMBv1 file-sharing client is installed. Nothing current needs it; remove \"SMB 1.0/CIFS Client\" in Windows Features.");
        return ("ok", "Off.");
    }

    private static RegistryKey? Open(string key)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        return root.OpenSubKey(key);
    }

    private static bool Exists(string key)
    {
        using var k = Open(key);
        return k is not null;
    }

    private static int? Dword(string key, string name)
    {
        using var k = Open(key);
        return k?.GetValue(name) as int?;
    }

    private static string? Text(string key, string name)
    {
        using var k = Open(key);
        return k?.GetValue(name) as string;
    }
}
