/*
 * Estimates which AWS region is nearest by timing TCP connects to each regional DynamoDB endpoint
 * on port 443. All regions are probed concurrently, each with three sequential attempts, and the
 * fastest successful connect is kept. The results are sorted by that time, and regions that never
 * connected come last.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace WeldaDor.Monitoring;

// "Which AWS region is closest to me?" — TCP connect time to each regional
// DynamoDB endpoint on 443, best of three tries. Only a connect; nothing is sent.
public static class RegionPing
{
    private static readonly (string Name, string Region)[] Regions =
    {
        ("Sydney", "ap-southeast-2"), ("Singapore", "ap-southeast-1"), ("Tokyo", "ap-northeast-1"),
        ("Seoul", "ap-northeast-2"), ("Hong Kong", "ap-east-1"), ("Mumbai", "ap-south-1"),
        ("US West (Oregon)", "us-west-2"), ("US West (California)", "us-west-1"),
        ("US Central (Ohio)", "us-east-2"), ("US East (Virginia)", "us-east-1"), ("Canada", "ca-central-1"),
        ("São Paulo", "sa-east-1"), ("London", "eu-west-2"), ("Frankfurt", "eu-central-1"),
        ("Ireland", "eu-west-1"), ("Stockholm", "eu-north-1"), ("Bahrain", "me-south-1"), ("Cape Town", "af-south-1"),
    };

    public static async Task<object> RunAsync()
    {
        // Failed or timed-out attempts are simply skipped, so a region with one success out of
        // three still gets a time.
        var results = (await Task.WhenAll(Regions.Select(async r =>
        {
            var times = new List<double>();
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    using var tcp = new TcpClient();
                    // A connect that takes longer than 2.5 s is cancelled and treated as a failed
                    // attempt.
                    using var cts = new CancellationTokenSource(2500);
                    var sw = Stopwatch.StartNew();
                    // If the override variable is set, every region connects to that one host
                    // instead of its own endpoint.
                    await tcp.ConnectAsync(Environment.GetEnvironmentVariable("CHROMA_REGION_HOST") ?? "dynamodb." + r.Region + ".amazonaws.com", 443, cts.Token);
                    times.Add(sw.Elapsed.TotalMilliseconds);
                }
                catch { }
            }
            // The best of three, rounded to whole milliseconds, is used to reduce the effect of
            // one slow handshake.
            return new { name = r.Name, region = r.Region,
                ms = times.Count > 0 ? (double?)Math.Round(times.Min()) : null };
        }))).OrderBy(r => r.ms ?? 99999).ToList();

        var best = results.FirstOrDefault(r => r.ms != null);
        return new { results, best = best?.name };
    }
}
