using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WeldaDor.Licensing;

/// <summary>
/// Talks to the license server. It has the key checked and the answer signed. It keeps
/// the last good answer so the app still opens offline, for at most the grace
/// period that answer carried. It reports the resulting state to the app. The server
/// address comes from the build (assembly metadata <c>LicenseServer</c>) unless
/// an override is passed in.
/// </summary>
public sealed class LicenseClient : IDisposable
{
    /// <summary>The server the key is checked against.</summary>
    public string Server { get; }

    /// <summary>The current verdict. <see cref="LicenseStatus.Offline"/> is set
    /// when the server couldn't be reached.</summary>
    public LicenseStatus Status { get; private set; }

    /// <summary>Raised whenever <see cref="Status"/> changes.</summary>
    public event Action<LicenseStatus>? Changed;

    readonly HttpClient _http;
    readonly ECDsa _verifier = ECDsa.Create();
    readonly string _device = DeviceId();
    readonly string _version;
    readonly CancellationTokenSource _cts = new();
    Saved? _saved;

    /// <summary>How often to recheck while running, in seconds. The server sets
    /// this in each answer, kept between 1 minute and 6 hours.</summary>
    int _checkSeconds = 1800;
    DateTime _nextCheck = DateTime.MaxValue;

    public LicenseClient(string? serverOverride)
    {
        var assembly = typeof(LicenseClient).Assembly;
        Server = (serverOverride
                  ?? assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
                            .FirstOrDefault(a => a.Key == "LicenseServer")?.Value
                  ?? "").TrimEnd('/');
        _version = assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        _http = new HttpClient { BaseAddress = new Uri(Server + "/"), Timeout = TimeSpan.FromSeconds(10) };
        using (var pem = assembly.GetManifestResourceStream("license-public.pem")
                         ?? throw new InvalidOperationException("License public key missing from the build."))
            _verifier.ImportFromPem(new StreamReader(pem).ReadToEnd());
        _saved = Load();
        Status = new LicenseStatus(_saved is null ? LicenseState.Unlicensed : LicenseState.Active,
            null, null, _saved?.License);
    }

    /// <summary>Checks a saved key once at startup and then keeps a quiet
    /// heartbeat going; never throws.</summary>
    public async Task StartAsync()
    {
        if (_saved is { } saved)
            await CheckAsync(saved.Key, activating: false);
        _ = Task.Run(HeartbeatAsync);
    }

    /// <summary>Sends a phone alert through the server. Returns the reason it
    /// wasn't sent, or <c>null</c> when it was sent.</summary>
    public async Task<string?> NotifyAsync(string title, string text)
    {
        if (_saved is not { } saved || Status.State != LicenseState.Active)
            return "Phone alerts need an active key.";
        try
        {
            using var r = await _http.PostAsJsonAsync("v1/notify",
                new { key = saved.Key, device = _device, title, text }, _cts.Token);
            var body = await r.Content.ReadFromJsonAsync<JsonElement>(Json, _cts.Token);
            return body.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                ? error.GetString() : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return "Couldn't reach the Chroma server.";
        }
    }

    /// <summary>The app version, for upgrade checks.</summary>
    public string Version => _version;

    /// <summary>Asks the server to start a Stripe Checkout for a tier and period, and
    /// hands back the page to open. The key is sent along when the license is active.
    /// The second item explains a failure.</summary>
    public async Task<(string? Url, string? error)> CheckoutAsync(string tier, string period)
    {
        try
        {
            var key = Status.State == LicenseState.Active ? _saved?.Key : null;
            using var r = await _http.PostAsJsonAsync("v1/checkout",
                new { tier, period, key, source = "app" }, _cts.Token);
            var body = await r.Content.ReadFromJsonAsync<JsonElement>(Json, _cts.Token);
            if (body.TryGetProperty("url", out var url) && url.GetString() is { } link
                && link.StartsWith("https://checkout.stripe.com/"))
                return (link, null);
            return (null, body.TryGetProperty("error", out var error) ? error.GetString()
                : "Checkout isn't available right now.");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return (null, "Couldn't reach the Chroma server.");
        }
    }

    /// <summary>How many tiers up the active license is; 0 when it doesn't apply.</summary>
    public int TierRank => Status.State != LicenseState.Active || Integrity.Tampered ? 0
        : Status.License?.Tier switch { "plus" => 1, "ultimate" => 3, _ => 2 };

    /// <summary>Uses a key on this machine (checks it against the server).</summary>
    public Task<LicenseStatus> ActivateAsync(string key) => CheckAsync(key.Trim(), activating: true);

    // --- checking ----------------------------------------------------------

    async Task<LicenseStatus> CheckAsync(string key, bool activating)
    {
        // A fresh random nonce, so an old answer can't be replayed to keep a
        // dropped key active.
        var nonce = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        Answer? answer;
        try
        {
            using var response = await _http.PostAsJsonAsync(activating ? "v1/activate" : "v1/check",
                new { key, device = _device, version = _version, nonce, signal = Integrity.Signal },
                _cts.Token);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"the license server answered {(int)response.StatusCode}");
            answer = Verify(await response.Content.ReadFromJsonAsync<Envelope>(Json, _cts.Token), nonce);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException
                                                                          or NotSupportedException)
        {
            return CannotReach(activating, e is TaskCanceledException ? "it took too long to answer" : e.Message);
        }
        if (answer is null)
        {
            // The answer must be signed with the key built into the app, and the
            // nonce we sent must come back unchanged.
            return activating
                ? new LicenseStatus(LicenseState.Unlicensed, "tampered",
                    "The license server's answer couldn't be verified. Check your connection and try again.")
                : Set(new LicenseStatus(LicenseState.Locked, "tampered",
                    "The license server's answer couldn't be verified."));
        }

        _checkSeconds = Math.Clamp(answer.CheckSeconds, 60, 6 * 60 * 60);
        _nextCheck = DateTime.UtcNow.AddSeconds(_checkSeconds);

        if (answer.Ok)
        {
            _saved = new Saved(key, DateTime.UtcNow, answer.GraceSeconds, answer.License);
            Save(_saved);
            return Set(new LicenseStatus(LicenseState.Active, "ok", null, answer.License));
        }
        if (activating)
            return new LicenseStatus(LicenseState.Unlicensed, answer.Status, answer.Message);
        // A key the server doesn't know is forgotten here, so it isn't kept
        // working through the offline grace period.
        if (answer.Status == "invalid")
        {
            Forget();
            return Set(new LicenseStatus(LicenseState.Unlicensed, answer.Status, answer.Message));
        }
        // The server says the license is no longer valid. The app locks.
        return Set(new LicenseStatus(LicenseState.Locked, answer.Status, answer.Message, _saved?.License));
    }

    /// <summary>The server couldn't be reached at all. A key that had worked keeps
    /// the app open while the time since its last good answer is within the grace
    /// period that answer carried; otherwise the app locks until the server can be
    /// reached. Outside activation the next check is due in a minute.</summary>
    LicenseStatus CannotReach(bool activating, string why)
    {
        var message = "Couldn't reach the license server (" + why + ").";
        if (!activating) _nextCheck = DateTime.UtcNow.AddSeconds(60);
        if (activating)
            return new LicenseStatus(LicenseState.Unlicensed, "offline",
                message + " Check your internet connection and try again.", Offline: true);
        if (_saved is { } s
            && DateTime.UtcNow - s.LastOkUtc < TimeSpan.FromSeconds(s.GraceSeconds))
            return Set(new LicenseStatus(LicenseState.Active, "ok", null, s.License, Offline: true));
        return Set(new LicenseStatus(LicenseState.Locked, "offline",
            message + " Chroma Guard has to check in at least once a day. It'll unlock as soon as it can reach the server.",
            _saved?.License, Offline: true));
    }

    /// <summary>Reads the server's envelope and returns its body only if it's signed
    /// with the key built into the app and carries the nonce that was sent;
    /// otherwise <c>null</c>.</summary>
    Answer? Verify(Envelope? envelope, string nonce)
    {
        if (envelope?.Payload is not { } payload || envelope.Sig is not { } sig)
            return null;
        try
        {
            var body = Convert.FromBase64String(payload);
            if (!_verifier.VerifyData(body, Convert.FromBase64String(sig), HashAlgorithmName.SHA256))
                return null;
            var a = JsonSerializer.Deserialize<Answer>(body, Json);
            return a is not null && a.Nonce == nonce ? a : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Checks the key in the background on the schedule the server chose,
    /// looking every 15 seconds whether a check is due. A license the server has
    /// locked isn't rechecked; one locked only for being offline is.</summary>
    async Task HeartbeatAsync()
    {
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(15), _cts.Token);
                if (_saved is not { } s
                    || Status.State == LicenseState.Unlicensed
                    || DateTime.UtcNow < _nextCheck
                    || Status is { State: LicenseState.Locked, Reason: not "offline" })
                    continue;
                await CheckAsync(s.Key, activating: false);
            }
        }
        catch (OperationCanceledException) { }
    }

    LicenseStatus Set(LicenseStatus status)
    {
        var changed = status != Status;
        Status = status;
        if (changed) Changed?.Invoke(status);
        return status;
    }

    // --- storage -----------------------------------------------------------

    /// <summary>The saved license, sealed to this user on this machine; null if there is none.</summary>
    static Saved? Load()
    {
        try
        {
            if (!File.Exists(StorePath)) return null;
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(StorePath), StoreEntropy,
                DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<Saved>(bytes, Json);
        }
        catch (Exception e) when (e is IOException or CryptographicException or JsonException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return null; // unreadable: just ask for the key again
        }
    }

    static void Save(Saved saved)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(saved, Json),
                StoreEntropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(StorePath, bytes);
        }
        catch (Exception e) when (e is IOException or CryptographicException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // The only cost is asking for the key again next time.
        }
    }

    /// <summary>Drops the stored key.</summary>
    void Forget()
    {
        _saved = null;
        try { File.Delete(StorePath); } catch (IOException) { }
    }

    // --- machine id --------------------------------------------------------

    /// <summary>The machine's fingerprint: a hash of the Windows machine ID, or of
    /// the machine name when that can't be read. Stable across restarts.</summary>
    static string DeviceId()
    {
        string? windows = null;
        try
        {
            using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            windows = key?.GetValue("MachineGuid") as string;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException or PlatformNotSupportedException) { }
        var raw = "WeldaDor-device|" + (windows ?? Environment.MachineName);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    public void Dispose()
    {
        _cts.Cancel();
        _http.Dispose();
        _verifier.Dispose();
    }

    static readonly string StorePath = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "ChromaGuard", "license.dat");
    static readonly byte[] StoreEntropy = Encoding.UTF8.GetBytes("WeldaDor license v1");
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Tier names for display, indexed by rank.</summary>
    public static readonly string[] TierNames = ["Free", "Plus", "Pro", "Ultimate"];

    sealed record Envelope(string? Payload, string? Sig);
    sealed record Answer(string Status, bool Ok, string? Message, LicenseInfo? License,
        string? Nonce, long ServerTime, int GraceSeconds, int CheckSeconds);
    sealed record Saved(string Key, DateTime LastOkUtc, int GraceSeconds, LicenseInfo? License);
}
