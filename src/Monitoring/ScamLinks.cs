using System.Collections;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace WeldaDor.Monitoring;

/// <summary>
/// Link checker: follow the redirects of a link someone sent you and judge whether the
/// final page is the real site or a fake built to steal your login. Judges every hop:
/// a lookalike name is the strongest signal; an unencrypted link, a shortener or a cheap
/// domain ending only add to it.
/// </summary>
public static class ScamLinks
{
    /// <summary>Official roots people get targeted with; a near-miss spelling of one of these is the phishing signature.</summary>
    private static readonly (string brand, string[] roots)[] Brands =
    [
        ("discord", ["discord.com", "discord.gg", "discordapp.com", "discord.media", "discordapp.net", "discord.new", "discord.gift", "discordstatus.com", "dis.gd"]),
        ("steamcommunity", ["steamcommunity.com"]), ("steampowered", ["steampowered.com"]),
        ("steam", ["steampowered.com", "steamcommunity.com", "steamstatic.com", "steamgames.com", "steam-chat.com", "steamdeck.com", "valvesoftware.com"]),
        ("epicgames", ["epicgames.com", "unrealengine.com", "fortnite.com"]),
        ("riotgames", ["riotgames.com", "leagueoflegends.com", "playvalorant.com", "riotcdn.net"]),
        ("roblox", ["roblox.com", "rbxcdn.com", "roblox.qq.com"]),
        ("minecraft", ["minecraft.net", "mojang.com", "minecraft.wiki"]),
        ("twitch", ["twitch.tv", "twitchcdn.net", "twitchapps.com"]),
        ("paypal", ["paypal.com", "paypal.me"]),
        ("microsoft", ["microsoft.com", "live.com", "xbox.com", "office.com", "microsoftonline.com", "windows.com"]),
        ("google", ["google.com", "youtube.com", "youtu.be", "gmail.com", "goo.gl", "googleusercontent.com"]),
        ("instagram", ["instagram.com"]), ("tiktok", ["tiktok.com"]), ("faceit", ["faceit.com"]), ("csgo", ["counter-strike.net"])
    ];

    private static readonly string[] Shorteners =
    [
        "bit.ly", "tinyurl.com", "t.co", "cutt.ly", "is.gd", "rb.gy", "shorturl.at", "rebrand.ly",
        "t.ly", "s.id", "tiny.cc", "ow.ly", "linktr.ee", "grabify.link", "iplogger.org", "iplogger.com", "2no.co", "yip.su", "blasze.tk"
    ];
    private static readonly string[] IpLoggers = ["grabify.link", "iplogger.org", "iplogger.com", "2no.co", "yip.su", "blasze.tk", "iplis.ru", "02ip.ru", "ezstat.ru"];
    private static readonly string[] Bait = ["nitro", "gift", "free", "giveaway", "airdrop", "skins", "claim", "reward", "verify", "login", "promo", "robux", "vbucks", "v-bucks", "drop"];

    /// <summary>Follow the redirect chain and judge every hop.</summary>
    public static async Task<object?> CheckAsync(string input)
    {
        input = input.Trim();
        if (input.Length == 0) return new { error = "Paste a link to check." };
        if (!input.Contains("://")) input = "https://" + input;
        if (!Uri.TryCreate(input, UriKind.Absolute, out var seed) || seed.Scheme is not ("http" or "https"))
            return new { error = "That doesn't look like a web link." };

        var hops = new List<string> { seed.ToString() };
        var findings = new List<Finding>();
        var current = seed;

        try
        {
            // HEAD requests with automatic redirects off: walking the chain by hand
            // means nothing gets downloaded from the site while inspecting it.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(6) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) ChromaGuard-LinkCheck");
            // At most six requests, so the chain holds up to seven hops. A longer chain is judged
            // up to where it stopped.
            for (var i = 0; i < 6; i++)
            {
                using var response = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, current));
                var code = (int)response.StatusCode;
                if (code is < 300 or >= 400 || response.Headers.Location is null) break;
                // A relative Location is resolved against the hop that sent it.
                current = response.Headers.Location.IsAbsoluteUri ? response.Headers.Location : new Uri(current, response.Headers.Location);
                hops.Add(current.ToString());
            }
        }
        catch
        {
            // Any failure, timeouts included, keeps the hops gathered so far, and they are still
            // judged.
            findings.Add(new("info", "Couldn't reach the site to see where it leads (it may be down, or blocking checks). Judged on the address alone."));
        }

        // Dedupe by host, keeping order: the same hop can appear again after a redirect loop.
        foreach (var u in hops.Select(h => new Uri(h)).DistinctBy(u => u.Host))
            findings.AddRange(Judge(u));

        var landed = new Uri(hops[^1]);
        // The worst severity across all hops decides the verdict.
        var verdict = findings.Any(f => f.Severity == "bad") ? "bad" : findings.Any(f => f.Severity == "warn") ? "warn" : "ok";
        Report.LogEvent("link", verdict);
        return new
        {
            verdict,
            summary = verdict switch { "bad" => "Don't open this. It's very likely a scam.", "warn" => "Be careful. Something about this link isn't right.", _ => "Nothing suspicious found." },
            finalUrl = landed.ToString(), finalHost = landed.Host, redirects = hops.Count - 1, hops,
            findings = findings.Where(f => f.Severity != "ok").DistinctBy(f => f.Text),
            advice = verdict == "ok"
                ? "Still never type your password after clicking a link someone sent you. Go to the site yourself instead."
                : "If you already logged in through it, change that password now and log out all sessions (Discord: Settings › My Account › Change Password)."
        };
    }

    public sealed record Finding(string Severity, string Text);

    private static IEnumerable<Finding> Judge(Uri u)
    {
        // IdnHost is the punycode form, so the xn-- test below sees encoded labels while raw keeps
        // the readable form for the message. The trailing dot is trimmed so a fully qualified host
        // still matches its root.
        var host = u.IdnHost.ToLowerInvariant().TrimEnd('.');
        var raw = u.Host.ToLowerInvariant();
        // The leading dot keeps notdiscord.com from passing as a subdomain of discord.com.
        if (Brands.Any(b => b.roots.Any(r => host == r || host.EndsWith("." + r))))
        {
            yield return new("ok", host + " is an official address.");
            yield break; // nothing on an official host can be a phishing host
        }
        // IP loggers also appear in Shorteners. The else makes them report only as bad, never also
        // as a shortener.
        if (IpLoggers.Any(l => host == l || host.EndsWith("." + l))) yield return new("bad", host + " is an IP logger: opening it records your IP address for whoever sent it.");
        else if (Shorteners.Any(s => host == s || host.EndsWith("." + s))) yield return new("warn", host + " is a link shortener, which hides the real destination.");
        // IPv6 literals carry brackets in the host, and IPAddress.TryParse rejects them with the
        // brackets.
        if (IPAddress.TryParse(host.Trim('[', ']'), out _)) yield return new("bad", "The link goes to a bare IP address instead of a website name. Real login pages never do this.");
        if (host.Contains("xn--")) yield return new("bad", "The address uses look-alike foreign letters (" + raw + ") to pretend to be another site.");
        if (u.Scheme == "http") yield return new("warn", "Not encrypted (http, not https). Never enter a password on it.");
        if (u.UserInfo.Length > 0) yield return new("bad", "The link hides its real address after an @ sign, a classic trick.");

        // Spelling tricks: strip the TLD, undo the digit and "rn" -> "m" swaps scammers use,
        // keep only letters, then look for a brand name or a near-miss spelling of it.
        var name = Regex.Replace(string.Join(".", host.Split('.').SkipLast(1))
            .Replace('1', 'l').Replace('0', 'o').Replace('3', 'e').Replace('5', 's').Replace("rn", "m"), "[^a-z]", "");
        // Bait is searched in host and path only. The query string is not checked.
        var bait = Bait.Any(b => (host + u.AbsolutePath).ToLowerInvariant().Contains(b));
        foreach (var (brand, roots) in Brands)
        {
            var pretty = char.ToUpper(brand[0]) + brand[1..];
            // Near-miss spelling is only tried for brands of six letters or more and only when the
            // exact name is absent, so steam and csgo are caught by exact name only. disc0rd.ru
            // becomes discord and takes the exact-name branch, while discrod-nitro.xyz matches
            // discord at distance 2.
            if (brand.Length >= 6 && !name.Contains(brand) && Near(name, brand))
                yield return new("bad", $"{host} is a misspelling of {pretty} ({roots[0]}). Fake sites use typo names like this to steal accounts.");
            else if (name.Contains(brand))
                yield return bait
                    ? new("bad", $"{host} uses the {pretty} name with giveaway bait, but it isn't {pretty}. The real site is {roots[0]}. This is a classic account-stealing scam.")
                    : new("warn", $"{host} uses the {pretty} name but isn't official ({roots[0]} is). Fine if it's a fan site you know; never log in through it.");
            else continue;
            // Stops after the first brand that matches, so each hop reports at most one brand, and
            // list order decides which: steamcommunity and steampowered come before steam so their
            // own root is named.
            break;
        }

        if (bait) yield return new("warn", "It uses bait words like free / gift / nitro / claim, which scam links almost always do.");
        if (new[] { "tk", "ml", "ga", "cf", "gq", "ru", "xyz", "top", "icu", "click", "link", "shop", "live", "gift" }.Contains(host.Split('.')[^1]))
            yield return new("warn", "It ends in ." + host.Split('.')[^1] + ", a cheap domain ending scammers use a lot.");
    }

    /// <summary>True when <paramref name="text"/> contains a stretch within one character of the length of <paramref name="brand"/> that is one edit (two for brands of seven letters or more) away from it.</summary>
    private static bool Near(string text, string brand)
    {
        // Windows run one shorter to one longer than the brand, so a dropped or doubled letter
        // still lines up. For paypal the limit is 1 edit (paypai matches). For discord it is 2
        // (discrod matches).
        for (var len = brand.Length - 1; len <= brand.Length + 1; len++)
            for (var i = 0; i + len <= text.Length; i++)
                if (Distance(text.Substring(i, len), brand) <= (brand.Length >= 7 ? 2 : 1)) return true;
        return false;
    }

    /// <summary>
    /// Plain edit distance with insert, delete and substitute each costing 1. Transposing two
    /// letters costs 2.
    /// </summary>
    private static int Distance(string a, string b)
    {
        var dp = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++) dp[i, 0] = i;
        for (var j = 0; j <= b.Length; j++) dp[0, j] = j;
        for (var i = 1; i <= a.Length; i++)
            for (var j = 1; j <= b.Length; j++)
                dp[i, j] = Math.Min(Math.Min(dp[i - 1, j] + 1, dp[i, j - 1] + 1), dp[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        return dp[a.Length, b.Length];
    }
}
