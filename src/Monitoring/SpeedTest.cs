using System.Diagnostics;
using System.Net;

namespace WeldaDor.Monitoring;

/// <summary>
/// Download, upload and ping, against Cloudflare's speed endpoint (the one Bufferbloat loads
/// the line with). Every result goes into the activity log as a "speed" entry, which the ISP
/// and weekly reports read.
/// </summary>
public static class SpeedTest
{
    private const int Streams = 4;
    private const long DownBytes = 25_000_000, UpBytes = 10_000_000;   // per stream
    private static readonly TimeSpan Cap = TimeSpan.FromSeconds(8);    // per direction

    /// <summary><paramref name="onStage"/> is called as each stage starts and once at the end.</summary>
    public static async Task<object> RunAsync(Action onStage)
    {
        var site = Environment.GetEnvironmentVariable("CHROMA_SPEED_URL") ?? "https://speed.cloudflare.com";
        onStage();
        var ping = await Bufferbloat.PingFor(TimeSpan.FromSeconds(2));   // median, about ten pings
        onStage();
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        var download = await MeasureAsync(async (count, token) =>
        {
            using var r = await http.GetAsync($"{site}/__down?bytes={DownBytes}", HttpCompletionOption.ResponseHeadersRead, token);
            r.EnsureSuccessStatusCode();
            await using var body = await r.Content.ReadAsStreamAsync(token);
            var buf = new byte[81920];
            int n;
            while ((n = await body.ReadAsync(buf, token)) > 0) count(n);
        });
        onStage();
        var upload = download is null ? null : await MeasureAsync(async (count, token) =>
        {
            using var r = await http.PostAsync($"{site}/__up", new Upload(UpBytes, count), token);
            r.EnsureSuccessStatusCode();
        });
        onStage();
        if (download is null) return new { error = "Couldn't reach the speed test server. Check your connection." };
        Report.LogEvent("speed", $"{download} down, {upload} up Mbps", download, upload, ping);
        return new { download, upload, ping };
    }

    /// <summary>Past results, newest first.</summary>
    public static List<object> History() =>
        Report.Recent("speed", 100).Select(e => (object)new { at = e.At, download = e.A, upload = e.B, ping = e.C }).ToList();

    // Several streams at once until they finish or the cap is up; the bytes they moved in Mbps,
    // null when nothing moved.
    private static async Task<double?> MeasureAsync(Func<Action<int>, CancellationToken, Task> stream)
    {
        long bytes = 0;
        using var cts = new CancellationTokenSource(Cap);
        var sw = Stopwatch.StartNew();
        await Task.WhenAll(Enumerable.Range(0, Streams).Select(async _ =>
        {
            try { await stream(n => Interlocked.Add(ref bytes, n), cts.Token); }
            catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException) { }
        }));
        return bytes > 0 ? Math.Round(bytes * 8 / sw.Elapsed.TotalSeconds / 1e6, 1) : null;
    }

    // Zeros written as fast as the connection takes them, each chunk counted as it goes.
    private sealed class Upload(long size, Action<int> count) : HttpContent
    {
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken token)
        {
            var buf = new byte[65536];
            for (long left = size; left > 0; left -= buf.Length)
            {
                int n = (int)Math.Min(buf.Length, left);
                await stream.WriteAsync(buf.AsMemory(0, n), token);
                count(n);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = size;
            return true;
        }
    }
}
