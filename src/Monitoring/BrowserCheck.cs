using System.Text.Json;

namespace WeldaDor.Monitoring;

/// <summary>
/// Browser extensions in Chrome, Edge, Brave and Firefox, read from each profile's own files.
/// Risky: installed from outside the store (how hijackers and cookie stealers get in), or able
/// to read every site together with cookies, traffic, the debugger, a proxy or local programs.
/// </summary>
public static class BrowserCheck
{
    private static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    private static readonly (string Name, string Data)[] Chromium =
    [
        ("Chrome", Path.Combine(Local, "Google", "Chrome", "User Data")),
        ("Edge", Path.Combine(Local, "Microsoft", "Edge", "User Data")),
        ("Brave", Path.Combine(Local, "BraveSoftware", "Brave-Browser", "User Data")),
    ];
    private static readonly JsonDocumentOptions Lenient = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    private static readonly string FirefoxProfiles = Path.Combine(Roaming, "Mozilla", "Firefox", "Profiles");

    // Where store-installed extensions update from (Edge can also install from the Chrome store).
    private static readonly string[] Stores = ["clients2.google.com/service/update2/crx", "edge.microsoft.com/extensionwebstorebase/"];
    private static readonly string[] AllSites = ["<all_urls>", "*://*/*", "http://*/*", "https://*/*"];
    private static readonly (string Permission, string Does)[] Powerful =
    [
        ("cookies", "read your cookies (staying signed in as you)"),
        ("webRequest", "see and change your web traffic"),
        ("debugger", "take over pages with the debugger"),
        ("proxy", "send your browsing through a proxy"),
        ("nativeMessaging", "talk to programs on your PC"),
        ("management", "turn your other extensions off"),
        ("clipboardRead", "read your clipboard"),
    ];

    public static object Scan()
    {
        var browsers = new List<object>();
        var risky = new List<AuditFinding>();
        foreach (var (browser, data) in Chromium)
        {
            var profiles = Directory.Exists(data)
                ? Directory.GetDirectories(data).Where(p => Directory.Exists(Path.Combine(p, "Extensions"))).ToList() : [];
            var count = 0;
            foreach (var profile in profiles)
                foreach (var ext in Directory.GetDirectories(Path.Combine(profile, "Extensions")))
                {
                    // One folder per version; the newest is the one in use.
                    var version = Directory.GetDirectories(ext).Where(v => File.Exists(Path.Combine(v, "manifest.json"))).MaxBy(Directory.GetLastWriteTimeUtc);
                    if (version is null) continue;
                    count++;
                    try { if (ChromiumExtension(browser, version) is { } f) risky.Add(f); }
                    catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException) { }
                }
            browsers.Add(new { browser, installed = Directory.Exists(data), profiles = profiles.Count, extensions = count });
        }

        var ffProfiles = Directory.Exists(FirefoxProfiles) ? Directory.GetDirectories(FirefoxProfiles) : [];
        var ffCount = 0;
        foreach (var profile in ffProfiles)
        {
            var list = Path.Combine(profile, "extensions.json");
            if (!File.Exists(list)) continue;
            try { ffCount += FirefoxProfile(list, risky); }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException) { }
        }
        browsers.Add(new { browser = "Firefox", installed = Directory.Exists(FirefoxProfiles), profiles = ffProfiles.Length, extensions = ffCount });

        return new { browsers, risky = risky.OrderBy(f => f.Severity == "bad" ? 0 : 1).ToList() };
    }

    private static AuditFinding? ChromiumExtension(string browser, string dir)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "manifest.json")), Lenient);
        var m = doc.RootElement;
        var grants = Strings(m, "permissions").Concat(Strings(m, "host_permissions"))
            .Concat(m.TryGetProperty("content_scripts", out var cs) && cs.ValueKind == JsonValueKind.Array
                ? cs.EnumerateArray().SelectMany(s => Strings(s, "matches")) : []).ToList();
        var update = m.TryGetProperty("update_url", out var u) ? u.GetString() ?? "" : "";
        var offStore = !Stores.Any(s => update.Contains(s, StringComparison.OrdinalIgnoreCase));
        var name = Localized(dir, m, Text(m, "name") ?? Path.GetFileName(Path.GetDirectoryName(dir)!));
        return Judge(browser, name, dir, offStore, grants, Text(m, "author"),
            $"Not from the {browser} store");
    }

    private static int FirefoxProfile(string list, List<AuditFinding> risky)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(list));
        var count = 0;
        if (!doc.RootElement.TryGetProperty("addons", out var addons) || addons.ValueKind != JsonValueKind.Array) return 0;
        foreach (var a in addons.EnumerateArray())
        {
            var location = Text(a, "location") ?? "";
            // Firefox's own built-in add-ons.
            if (Text(a, "type") != "extension" || location is "app-builtin" or "app-system-defaults" or "app-system-addons") continue;
            count++;
            var signed = a.TryGetProperty("signedState", out var s) && s.TryGetInt32(out var state) && state >= 2;
            var grants = a.TryGetProperty("userPermissions", out var up) && up.ValueKind == JsonValueKind.Object
                ? Strings(up, "permissions").Concat(Strings(up, "origins")).ToList() : [];
            var locale = a.TryGetProperty("defaultLocale", out var l) && l.ValueKind == JsonValueKind.Object ? l : default;
            var name = (locale.ValueKind == JsonValueKind.Object ? Text(locale, "name") : null) ?? Text(a, "id") ?? "?";
            var author = locale.ValueKind == JsonValueKind.Object ? Text(locale, "creator") : null;
            // Not signed by Mozilla, or dropped in by another program rather than installed from the profile.
            var offStore = !signed || location != "app-profile";
            if (Judge("Firefox", name, Text(a, "path") ?? list, offStore, grants, author,
                    signed ? "Put into Firefox by another program" : "Not signed by Mozilla") is { } f)
                risky.Add(f);
        }
        return count;
    }

    private static AuditFinding? Judge(string browser, string name, string path, bool offStore, List<string> grants, string? author, string origin)
    {
        var everySite = grants.Any(g => AllSites.Contains(g));
        var does = Powerful.Where(p => grants.Contains(p.Permission)).Select(p => p.Does).ToList();
        var can = everySite ? "read and change every site you visit" : null;
        if (does.Count > 0) can = (can is null ? "" : can + " and ") + string.Join(", ", does);
        var label = $"{name} ({browser})";

        if (offStore && can is not null)
            return new AuditFinding("extension", "bad", label, path,
                $"{origin}, and it can {can}. That's how browser hijackers and cookie stealers get in. Remove it unless you put it there yourself.", author);
        if (offStore)
            return new AuditFinding("extension", "warn", label, path,
                $"{origin}. Remove it unless you put it there yourself.", author);
        if (everySite && does.Count > 0)
            return new AuditFinding("extension", "warn", label, path,
                $"Can {can}. Fine for an ad blocker or password manager you chose; otherwise remove it.", author);
        return null;
    }

    /// <summary>"__MSG_appName__" → the name from the extension's default locale.</summary>
    private static string Localized(string dir, JsonElement manifest, string name)
    {
        if (!name.StartsWith("__MSG_") || !name.EndsWith("__") || Text(manifest, "default_locale") is not { } locale) return name;
        var file = Path.Combine(dir, "_locales", locale, "messages.json");
        if (!File.Exists(file)) return name;
        using var doc = JsonDocument.Parse(File.ReadAllText(file), Lenient);
        var key = name[6..^2];
        foreach (var p in doc.RootElement.EnumerateObject())
            if (p.Name.Equals(key, StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.Object
                && Text(p.Value, "message") is { } message)
                return message;
        return name;
    }

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static IEnumerable<string> Strings(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!) : [];
}
