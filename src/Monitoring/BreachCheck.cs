/*
 * Looks up whether an email address or a password appears in public breach data over HTTP and
 * returns anonymous objects that carry either an error message or the findings. EmailAsync checks
 * the address, queries a breach-analytics endpoint (base taken from an environment variable or a
 * default), and turns the JSON into Breach records, a paste count, the commonest leaked data types
 * and advice. PasswordAsync hashes the password with SHA-1, sends the five-character prefix, and
 * scans the returned lines for its own suffix. Both share one HttpClient with a 20-second timeout,
 * and network and timeout failures come back as error objects rather than exceptions.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WeldaDor.Monitoring;

/// <summary>
/// Breach lookups, made from the machine itself. An email is checked against a public breach
/// database. A password never goes over as the password at all: only the first five hex
/// characters of its SHA-1 do, and the comparison with the rest happens here.
/// </summary>
public static class BreachCheck
{
    /// <summary>
    /// One breach entry, filled by the Str and Number helpers, so a missing or wrongly typed field
    /// ends up null; only Name has a fallback ("Unknown"), and Data becomes an empty array.
    /// </summary>
    public sealed record Breach(string Name, string Domain, string Date, string[] Data,
        string Description, long? Records, bool Verified,
        string? Industry = null, string? PasswordRisk = null,
        string? Reference = null, string? Added = null);

    // One shared client, identifying itself with a user agent.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// A static constructor runs before the class is first used, so the header is on the shared
    /// client before any request goes out.
    /// </summary>
    static BreachCheck()
        => Http.DefaultRequestHeaders.UserAgent.ParseAdd("AlmeTra/2.0 (+https://app.example)");

    public static async Task<object> EmailAsync(string email)
    {
        email = email.Trim();
        if (email.Length > 254 || !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            return new { error = "That doesn't look like an email address." };

        try
        {
            using var res = await Http.GetAsync(
                (Environment.GetEnvironmentVariable("CHROMA_BREACH_URL") ?? "https://api.xposedornot.com") + "/v1/breach-analytics?email=" + Uri.EscapeDataString(email));
            // A 404 means the database has no record of the address, and it gets the same empty
            // result as an empty answer below.
            if (res.StatusCode == HttpStatusCode.NotFound) return Clear();
            if (res.StatusCode == HttpStatusCode.TooManyRequests)
                return new { error = "The breach database is busy. Try again in a minute." };
            if (!res.IsSuccessStatusCode)
                return new { error = $"The breach database didn't answer ({(int)res.StatusCode}). Try again later." };

            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            var breaches = new List<Breach>();

            // Each step checks the element's kind, so a missing or differently shaped section
            // leaves the list empty instead of throwing.
            if (root.TryGetProperty("ExposedBreaches", out var exposed)
                && exposed.ValueKind == JsonValueKind.Object
                && exposed.TryGetProperty("breaches_details", out var details)
                && details.ValueKind == JsonValueKind.Array)
            {
                foreach (var d in details.EnumerateArray())
                {
                    breaches.Add(new Breach(
                        Name: Str(d, "breach") ?? "Unknown",
                        Domain: Str(d, "domain"),
                        Date: Str(d, "xposed_date"),
                        Data: (Str(d, "xposed_data") ?? "")
                            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                        Description: Str(d, "details"),
                        Records: Number(d, "xposed_records"),
                        Verified: Str(d, "verified") == "Yes",
                        Industry: Str(d, "industry"),
                        PasswordRisk: Str(d, "password_risk")?.ToLowerInvariant(),
                        Reference: Str(d, "references") is { Length: > 0 } r && r.StartsWith("http") ? r : null,
                        Added: Str(d, "added")));
                }
            }

            var pastes = 0;
            if (root.TryGetProperty("PastesSummary", out var ps)
                && ps.ValueKind == JsonValueKind.Object
                && ps.TryGetProperty("cnt", out var cnt)
                && cnt.ValueKind == JsonValueKind.Number)
                pastes = cnt.GetInt32();

            // No breaches and no pastes is reported exactly like the 404 case.
            if (breaches.Count == 0 && pastes == 0) return Clear();
            Report.LogEvent("breach", breaches.Count.ToString(), breaches.Count, pastes);

            // Which kinds of data leaked, with the commonest first. A password leak changes the
            // first recommendation below, since it needs a different response from other leaks.
            var dataTypes = breaches
                .SelectMany(b => b.Data)
                .GroupBy(d => d, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key)
                .Take(12)
                .ToArray();
            var hasPassword = dataTypes.Any(d => d.Contains("password", StringComparison.OrdinalIgnoreCase));

            return new
            {
                found = true,
                breaches = breaches.OrderByDescending(b => b.Date).ToList(),
                pastes,
                dataTypes,
                recommendations = new[]
                {
                    hasPassword
                        ? "A password linked to this email was leaked. Change it everywhere you used it, starting with your email account itself."
                        : "Change your password for each site listed, and anywhere you reused it.",
                    "Turn on two-factor authentication (2FA) for your email, Discord, Steam, Epic and anything with payment details.",
                    "Watch for phishing: leaked emails get targeted with fake 'your account is locked' messages.",
                    pastes > 0 ? "It also appeared in paste/dark-web dumps, so treat any password from before then as public." : null,
                }.Where(s => s != null),
            };
        }
        catch (TaskCanceledException)
        {
            return new { error = "The breach database took too long to answer. Try again." };
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            return new { error = "Couldn't reach the breach database. Check your internet and try again." };
        }
    }

    private static string? Str(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var e) || e.ValueKind != JsonValueKind.String) return null;
        return e.GetString();
    }

    private static long? Number(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var e) || e.ValueKind != JsonValueKind.Number) return null;
        return e.GetInt64();
    }

    /// <summary>
    /// Gives the "nothing found" result the same shape as a hit, with found = false, an empty
    /// breaches array and zero pastes.
    /// </summary>
    internal static object Clear()
    {
        Report.LogEvent("breach", "0", 0, 0);
        return new { found = false, breaches = Array.Empty<Breach>(), pastes = 0 };
    }

    /// <summary>
    /// How many times a password has shown up in leaks. Zero isn't reassurance; it means this
    /// particular breach list doesn't have it.
    /// </summary>
    public static async Task<object> PasswordAsync(string? password)
    {
        if (string.IsNullOrEmpty(password))
            return new { error = "Type a password to check." };

        // ToHexString gives 40 uppercase hex characters: the first 5 go to the server, and the
        // other 35 stay here for matching.
        var hex = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(password)));
        var prefix = hex[..5];
        var suffix = hex[5..];

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                (Environment.GetEnvironmentVariable("CHROMA_PWNED_URL") ?? "https://api.pwnedpasswords.com") + "/range/" + prefix);
            // Dummied-up responses, so an observer can't count how many real ones pass by.
            req.Headers.Add("Add-Padding", "true");
            using var res = await Http.SendAsync(req);
            if (!res.IsSuccessStatusCode)
                return new { error = "The password database didn't answer. Try again later." };

            long times = 0;
            // Each line has the form SUFFIX:COUNT. Trim removes a trailing carriage return, and
            // the comparison ignores case. If no line matches, times stays 0 and found is false.
            foreach (var line in (await res.Content.ReadAsStringAsync()).Split('\n'))
            {
                var parts = line.Trim().Split(':');
                if (parts.Length == 2 && parts[0].Equals(suffix, StringComparison.OrdinalIgnoreCase)
                    && long.TryParse(parts[1], out var n))
                {
                    times = n;
                    break;
                }
            }
            return new { found = times > 0, times };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new { error = "Couldn't reach the password database. Check your internet and try again." };
        }
    }
}
