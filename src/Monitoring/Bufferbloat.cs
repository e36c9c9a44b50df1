/*
 * Grades how much ping latency rises while the download link is saturated. It takes the median
 * ping over a 5 s idle window, starts four parallel downloads, waits 1.5 s, then takes the median
 * over a 6 s loaded window. It then cancels and awaits the downloads. The clamped difference picks
 * a letter and a verdict, is passed to Report.LogEvent and is returned as an anonymous object; if
 * either window got no replies, an error object is returned instead. The stage callback receives
 * progress text before each window.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace WeldaDor.Monitoring;

public static class Bufferbloat
{
    /// <summary>Grade = load-ping minus idle-ping, never below zero. Download load only.</summary>
    public static async Task<object> RunAsync(Action<string> stage)
    {
        stage("Measuring ping while idle…");
        var idle = await PingFor(TimeSpan.FromSeconds(5));
        stage("Measuring ping while your connection is busy…");

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // Backstop: the loaded window ends after about 7.5 s and then cancels explicitly, but this
        // token also stops the downloads at 9 s.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(9));
        var load = Task.WhenAll(Enumerable.Range(0, 4).Select(async _ =>
        {
            // Any failure, including the cancellation at the end, is swallowed so the load task
            // finishes quietly and the await below cannot throw.
            try
            {
                // Cloudflare's public speed-test download endpoint.
                var stream = await (await http.GetAsync((Environment.GetEnvironmentVariable("CHROMA_SPEED_URL") ?? "https://speed.cloudflare.com") + "/__down?bytes=100000000",
                    HttpCompletionOption.ResponseHeadersRead, cts.Token)).Content.ReadAsStreamAsync(cts.Token);
                var buf = new byte[81920];
                while (await stream.ReadAsync(buf, cts.Token) > 0) { } // just keep bytes flowing
            }
            catch { }
        }));
        await Task.Delay(1500); // let TCP ramp up so the link is actually queued-up
        var loaded = await PingFor(TimeSpan.FromSeconds(6));
        cts.Cancel();
        await load;

        if (idle is null || loaded is null) return new { error = "Couldn't measure ping. Check your connection." };
        // Example: idle 20 ms and loaded 75 ms give 55, which is a B; a loaded ping below idle
        // gives 0 and an A+.
        var grade = Math.Max(0, loaded.Value - idle.Value);
        var letter = grade < 5 ? "A+" : grade < 30 ? "A" : grade < 60 ? "B" : grade < 200 ? "C" : grade < 400 ? "D" : "F";
        var verdict = letter is "A+" or "A"
            ? "Your connection stays responsive when it's busy. Downloads in the house shouldn't make you lag."
            : letter == "B" ? "A little extra lag when the connection is busy. Pausing big downloads while you play helps."
            : "Your ping jumps a lot when the connection is busy, so other people streaming or downloading will make you lag. Fix: turn on \"QoS\" or \"Smart Queue\" (SQM) in your router settings, or cap other devices' speed.";
        Report.LogEvent("bloat", letter, idle, loaded, grade);
        return new { idleMs = Math.Round(idle.Value), loadedMs = Math.Round(loaded.Value), grade = Math.Round(grade), letter, verdict };
    }

    /// <summary>Median ping to 1.1.1.1 over the given time; null when nothing answered.</summary>
    internal static async Task<double?> PingFor(TimeSpan time)
    {
        using var ping = new Ping();
        var list = new List<double>();
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < time)
        {
            try
            {
                var reply = await ping.SendPingAsync(Environment.GetEnvironmentVariable("CHROMA_PING_TARGET") ?? "1.1.1.1", 1000);
                if (reply.Status == IPStatus.Success) list.Add(reply.RoundtripTime);
            }
            catch { }
            await Task.Delay(200);
        }
        if (list.Count == 0) return null;
        list.Sort();
        // With an even count this takes the upper middle: [10, 12, 14, 40] yields 14.
        return list[list.Count / 2]; // median — one outlier doesn't move the answer
    }
}
