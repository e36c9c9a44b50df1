/*
 * Serves location details for Internet-scope addresses from a cache, never waiting on the network.
 * Get answers at once: an unknown address is stored with a null placeholder and queued, and
 * callers keep getting null until a result arrives. A background loop started by the constructor
 * drains the queue every four seconds, up to 100 addresses at a time, and posts each batch as one
 * JSON request. Replies overwrite the placeholders, while a failed batch removes them so the next
 * Get queues the address again. Dispose stops the loop and any request in flight.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace WeldaDor.Monitoring;

/// Lazy, batched ip-api.com lookups; callers never wait on the network.
public sealed class GeoLookup : IDisposable
{
    static readonly string Endpoint = (Environment.GetEnvironmentVariable("CHROMA_GEO_URL") ?? "http://ip-api.com") + "/batch?fields=status,query,country,countryCode,isp,org,hosting,proxy,mobile";
    readonly SettingsStore _settings;
    readonly ConcurrentDictionary<IPAddress, GeoInfo?> _cache = new(); // null value = lookup pending
    readonly ConcurrentQueue<IPAddress> _pending = new();
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };
    readonly CancellationTokenSource _cts = new();

    public GeoLookup(SettingsStore settings)
    {
        _settings = settings;
        // Runs in the background from construction until Dispose cancels the token.
        _ = Task.Run(Loop);
    }

    /// Returns cached info, or null (kicking off a lookup if none is known yet).
    public GeoInfo? Get(IPAddress ip)
    {
        // Returns without caching anything, so these addresses are never queued.
        if (!_settings.Current.GeoLookup || IpUtil.Scope(ip) != "Internet") return null;
        // A pending placeholder also returns null here, so callers cannot tell "pending" from "not
        // looked up".
        if (_cache.TryGetValue(ip, out var hit)) return hit;
        if (_cache.TryAdd(ip, null)) _pending.Enqueue(ip); // repeated polls don't re-queue the same address
        return null;
    }

    async Task Loop()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                // Waiting first caps requests at one per four seconds, and cancelling the token
                // ends the loop through the catch below.
                await Task.Delay(TimeSpan.FromSeconds(4), _cts.Token);
                // While the setting is off, queued addresses and their placeholders stay put and
                // resume once it is turned back on.
                if (!_settings.Current.GeoLookup || _pending.IsEmpty) continue;
                // For example, 250 queued addresses go out as 100, 100 and 50 on three successive
                // ticks.
                var batch = new List<IPAddress>(100);
                while (batch.Count < 100 && _pending.TryDequeue(out var ip)) batch.Add(ip);
                await LookupAsync(batch);
            }
        }
        catch (OperationCanceledException) { }
    }

    async Task LookupAsync(List<IPAddress> batch)
    {
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(batch.Select(ip => ip.ToString())),
                System.Text.Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(Endpoint, content, _cts.Token);
            // Throwing sends error statuses down the same catch path, which clears the
            // placeholders.
            if (!resp.IsSuccessStatusCode) throw new HttpRequestException(resp.StatusCode.ToString());
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(_cts.Token));
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                if (!IPAddress.TryParse(item.GetProperty("query").GetString(), out var ip)) continue;
                // A non-success status is cached as an empty GeoInfo, so that address is not
                // requested again.
                _cache[ip] = item.GetProperty("status").GetString() != "success"
                    ? new GeoInfo(null, null, null, null, false, false, false) // known-failure, cached
                    : new GeoInfo(Str("country", item), Str("countryCode", item), Str("isp", item), Str("org", item),
                                  Bool("hosting", item), Bool("proxy", item), Bool("mobile", item));
            }
            // Back off when the rate-limit headers say no requests remain in the current window.
            if (resp.Headers.TryGetValues("X-Rl", out var rl) && rl.FirstOrDefault() == "0" &&
                resp.Headers.TryGetValues("X-Ttl", out var ttl) && int.TryParse(ttl.FirstOrDefault(), out var wait))
                await Task.Delay(TimeSpan.FromSeconds(wait + 1), _cts.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            // This also drops results already stored from this response before the error.
            foreach (var ip in batch) _cache.TryRemove(ip, out _); // free the entries so a later poll retries
        }
    }

    /// <summary>
    /// Returns null when the field is missing.
    /// </summary>
    static string? Str(string name, JsonElement e) => e.TryGetProperty(name, out var v) ? v.GetString() : null;
    /// <summary>
    /// True only for a JSON true, and false when the field is missing or holds any other kind of
    /// value.
    /// </summary>
    static bool Bool(string name, JsonElement e) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    public void Dispose() { _cts.Cancel(); _http.Dispose(); }
}
