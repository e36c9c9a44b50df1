using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Text.Json;

namespace ChromaGuard.Tests;

/// <summary>Chroma Guard started the way its users start it: the built program, headless, on a free
/// loopback port, with its own home folder (settings, logs) so runs don't share state.</summary>
public sealed class AppHost : IAsyncDisposable
{
    public static readonly string Repo = FindRepo();
    public readonly string Home = Directory.CreateTempSubdirectory("cg-home").FullName;
    public readonly int Port = FreePort();
    public readonly HttpClient Http;
    public Process Process { get; private set; } = null!;
    public string Logs => Path.Combine(Home, "logs");
    /// <summary>The program file to start instead of `dotnet ChromaGuard.dll`, and settings for its environment.</summary>
    public string? Exe { get; init; }
    public Dictionary<string, string> Env { get; } = new();

    public AppHost()
    {
        // .NET answers "" for a data folder that doesn't exist yet; a real home has it.
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/"), Timeout = TimeSpan.FromSeconds(30) };
    }

    public static async Task<AppHost> StartAsync(params string[] extra)
    {
        var host = new AppHost();
        await host.LaunchAsync(extra);
        return host;
    }

    /// <summary>Launches the program, after <paramref name="plant"/> puts files in its home, and picks Free mode.</summary>
    public static async Task<AppHost> StartFreeAsync(Action<string>? plant = null, AppHost? host = null)
    {
        host ??= new AppHost();
        plant?.Invoke(host.Home);
        await host.LaunchAsync();
        await host.PostAsync("api/license/free");
        return host;
    }

    public async Task LaunchAsync(params string[] extra)
    {
        var psi = new ProcessStartInfo(Exe ?? "dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        if (Exe is null) psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ChromaGuard.dll"));
        foreach (var a in extra.Concat(["--headless", "--no-elevate", "--port", Port.ToString(), "--logs", Logs,
                     "--license-server", "http://127.0.0.1:9/"]))   // the program reads the first of each
            psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = Home;
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
        psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        psi.Environment["CHROMA_PING_TARGET"] = "127.0.0.1";   // LatencyProbe's 1.1.1.1, pointed at this machine
        foreach (var (k, v) in Env) psi.Environment[k] = v;
        psi.Environment["PATH"] = Path.Combine(Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        Process = Process.Start(psi)!;
        Process.OutputDataReceived += (_, _) => { };
        Process.ErrorDataReceived += (_, _) => { };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
        for (var i = 0; i < 200; i++)
        {
            try { (await Http.GetAsync("api/license")).EnsureSuccessStatusCode(); return; }
            catch (HttpRequestException) { await Task.Delay(100); }
        }
        throw new TimeoutException("Chroma Guard didn't start listening.");
    }

    public Task<HttpResponseMessage> PostAsync(string path, object? body = null)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = body is null ? null : JsonContent.Create(body),
        };
        req.Headers.Add("X-Chroma", "1");
        return Http.SendAsync(req);
    }

    public async Task<JsonElement> PostJsonAsync(string path, object? body = null) =>
        JsonDocument.Parse(await (await PostAsync(path, body)).Content.ReadAsStringAsync()).RootElement;

    public async Task<JsonElement> JsonAsync(string path) =>
        JsonDocument.Parse(await Http.GetStringAsync(path)).RootElement;

    // Reading answers, shared by the test files (`using static ChromaGuard.Tests.AppHost;`).
    public static JsonElement Json(object? o) => JsonSerializer.SerializeToElement(o);
    public static string? Text(JsonElement e, string name) => e.GetProperty(name).GetString();
    public static JsonElement[] Items(JsonElement e, string name) => e.GetProperty(name).EnumerateArray().ToArray();
    /// <summary>A stream message is a snapshot when it has a `time`.</summary>
    public static bool Snapshot(JsonElement m) => m.TryGetProperty("time", out _);

    /// <summary>Reads the live stream until a message matches (snapshots have a `time`, the others a `type`).</summary>
    public async Task<JsonElement> StreamUntilAsync(Func<JsonElement, bool> match, int seconds = 30)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        using var stream = await Http.GetStreamAsync("api/stream", cts.Token);
        using var reader = new StreamReader(stream);
        while (await reader.ReadLineAsync(cts.Token) is { } line)
        {
            if (!line.StartsWith("data: ")) continue;
            var msg = JsonDocument.Parse(line[6..]).RootElement;
            if (match(msg)) return msg;
        }
        throw new TimeoutException("No matching message on the stream.");
    }

    /// <summary>Stops the program the way a test harness does (POST /api/quit) and waits for it.</summary>
    public async Task<int> QuitAsync()
    {
        if (Process.HasExited) return Process.ExitCode;
        try { await PostAsync("api/quit"); } catch (HttpRequestException) { }
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        await Process.WaitForExitAsync(cts.Token);
        return Process.ExitCode;
    }

    public async ValueTask DisposeAsync()
    {
        try { await QuitAsync(); } catch { Process.Kill(true); }
        Http.Dispose();
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }

    internal static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("repo root");
    }
}
