// Stand-in for the outside services Chroma Guard calls, on loopback, working from the files under data/:
// the licence server (refuses everything, signs nothing), the update site, the breach APIs (xposedornot's
// email lookup, Pwned Passwords' k-anonymity range), Cloudflare's speed endpoint, ip-api.com's batch lookup,
// the public DNS resolvers (UDP) and the AWS region endpoints (a TCP port that takes connects).
// HTTP on http://127.0.0.1:5300 (--urls to change); DNS on --Dns (127.0.0.2:53), region on --Region
// (127.0.0.2:443); an empty value turns either off.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5300");
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null); // speed-test uploads
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var data = app.Configuration["Data"] ?? Path.Combine(AppContext.BaseDirectory, "data");
string DataFile(string name) => Path.Combine(data, name);
IEnumerable<string> Lines(string name) => File.ReadLines(DataFile(name)).Where(l => l.Trim() is { Length: > 0 } t && t[0] != '#');
var asWritten = new JsonSerializerOptions(); // names exactly as the real APIs spell them
IResult Reply(object body, int status = 200) => Results.Json(body, asWritten, statusCode: status);

// --- licence server: no private key exists, so no answer can be signed; every key and checkout is refused.
// LicenseClient takes any answer that isn't 2xx as not reaching the server: the card shows "Couldn't reach the
// license server (the license server answered 403). Check your internet connection and try again."
IResult Refuse() => Reply(new { ok = false, status = "invalid", message = "This licence server stand-in refuses every key." }, 403);
app.MapPost("/v1/check", Refuse);
app.MapPost("/v1/activate", Refuse);
app.MapPost("/v1/checkout", () => Reply(new { error = "Purchases aren't taken here: the order stays unpaid." }, 402));
app.MapPost("/v1/notify", () => Reply(new { error = "Phone alerts need an active key." }, 403));

// --- update site: the release in data/update/release.json with the SHA-256 of data/update/download.
var release = JsonNode.Parse(File.ReadAllText(DataFile("update/release.json")))!.AsObject();
release["sha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(DataFile("update/download"))));
app.MapGet("/version.json", () => Results.Text(release.ToJsonString(), "application/json"));
app.MapGet("/patch-notes.md", () => Results.File(DataFile("update/patch-notes.md"), "text/markdown; charset=utf-8"));
app.MapGet("/download", () => Results.File(DataFile("update/download"), "application/octet-stream"));

// --- email breach lookup (xposedornot): the breaches data/breaches.json lists for the address, 404 when none.
var breachDb = JsonNode.Parse(File.ReadAllText(DataFile("breaches.json")))!;
app.MapGet("/v1/breach-analytics", (string? email) =>
{
    if (breachDb["emails"]?[email?.Trim().ToLowerInvariant() ?? ""] is not JsonObject hit)
        return Reply(new { Error = "Not found" }, 404);
    var names = hit["breaches"]!.AsArray().Select(n => (string?)n).ToHashSet();
    var details = breachDb["breaches"]!.AsArray().Where(b => names.Contains((string?)b!["breach"])).Select(b => b!.DeepClone());
    return Reply(new { ExposedBreaches = new { breaches_details = new JsonArray([.. details]) },
        PastesSummary = new { cnt = (int?)hit["pastes"] ?? 0 } });
});

// --- Pwned Passwords range: SHA-1 of each password in data/passwords.txt; a request carries only the first
// five hex digits and gets back every SUFFIX:COUNT under them.
var pwned = Lines("passwords.txt").Select(l => l.Trim()).Select(l => (
    Hash: Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(l[..l.LastIndexOf(':')]))),
    Count: long.Parse(l[(l.LastIndexOf(':') + 1)..]))).ToLookup(p => p.Hash[..5]);
app.MapGet("/range/{prefix}", (string prefix) => prefix.Length != 5 || !prefix.All(Uri.IsHexDigit)
    ? Results.Text("The hash prefix was not in a valid format", statusCode: 400)
    : Results.Text(string.Concat(pwned[prefix.ToUpperInvariant()].Select(p => $"{p.Hash[5..]}:{p.Count}\r\n")), "text/plain"));

// --- speed endpoint (Cloudflare): __down streams the bytes asked for, __up reads an upload and counts it.
app.MapGet("/__down", async (HttpContext ctx, long bytes) =>
{
    ctx.Response.ContentType = "application/octet-stream";
    ctx.Response.ContentLength = Math.Max(0, bytes);
    var buf = new byte[65536];
    try
    {
        for (var left = bytes; left > 0; left -= buf.Length)
            await ctx.Response.Body.WriteAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, left)), ctx.RequestAborted);
    }
    catch (OperationCanceledException) { } // the client stopped reading
});
app.MapPost("/__up", async (HttpRequest req) =>
{
    long n = 0; int got; var buf = new byte[65536];
    while ((got = await req.Body.ReadAsync(buf)) > 0) n += got;
    return Results.Text(n.ToString());
});

// --- ip-api.com batch: each address answered from the most specific range in data/geo.csv, only the
// fields asked for.
var geo = Lines("geo.csv").Skip(1).Select(l => l.Split(',')).Select(f => (Net: IPNetwork.Parse(f[0]), F: f)).ToList();
app.MapPost("/batch", async (HttpRequest req, string? fields) =>
{
    var asked = fields?.Split(',');
    var answers = new List<Dictionary<string, object>>();
    foreach (var q in await JsonSerializer.DeserializeAsync<string[]>(req.Body) ?? [])
    {
        var at = IPAddress.TryParse(q, out var ip) ? geo.Where(g => g.Net.Contains(ip)).OrderByDescending(g => g.Net.PrefixLength).Select(g => g.F).FirstOrDefault() : null;
        var all = at is null
            ? new Dictionary<string, object> { ["status"] = "fail", ["message"] = ip is null ? "invalid query" : "no data for this address", ["query"] = q }
            : new Dictionary<string, object> { ["status"] = "success", ["query"] = q, ["country"] = at[1], ["countryCode"] = at[2],
                ["isp"] = at[3], ["org"] = at[4], ["hosting"] = at[5] == "true", ["proxy"] = at[6] == "true", ["mobile"] = at[7] == "true" };
        answers.Add(asked is null ? all : all.Where(kv => asked.Contains(kv.Key)).ToDictionary());
    }
    return Reply(answers);
});

// --- link check: /r?to=URL redirects there, so a redirect chain (/r?to= inside /r?to=) can be walked here.
app.MapMethods("/r", ["GET", "HEAD"], (string to) => Results.Redirect(to));

// --- game services' sign-in hosts (ServiceStatus, via CHROMA_STATUS_URL): /status/{id} answers 200, or the HTTP
// status data/outages.txt gives that service ("id status"); an id ServiceStatus doesn't check is 404.
var outages = Lines("outages.txt").Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToDictionary(f => f[0], f => int.Parse(f[1]));
string[] gameServices = ["steam", "xbox", "psn", "riot", "epic", "discord"];
app.MapGet("/status/{id}", (string id) => gameServices.Contains(id) ? Results.StatusCode(outages.GetValueOrDefault(id, 200)) : Results.NotFound());

// --- DNS resolvers: A records from data/zone.txt ("name address"), NXDOMAIN for names it doesn't hold.
var zone = Lines("zone.txt").Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    .ToLookup(f => f[0].TrimEnd('.').ToLowerInvariant(), f => IPAddress.Parse(f[1]));
byte[]? Answer(byte[] q)
{
    if (q.Length < 17 || (q[2] & 0x80) != 0) return null; // too short, or itself a reply
    var labels = new List<string>();
    var i = 12;
    for (; i < q.Length && q[i] != 0; i += q[i] + 1)
    {
        if (q[i] > 63 || i + 1 + q[i] > q.Length) return null;
        labels.Add(Encoding.ASCII.GetString(q, i + 1, q[i]));
    }
    if (i + 5 > q.Length) return null;
    var name = string.Join('.', labels).ToLowerInvariant();
    var found = q[i + 1] == 0 && q[i + 2] == 1 ? zone[name].Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList() : [];
    var head = q[..(i + 5)]; // header and the one question, answered as asked
    head[2] = (byte)(0x80 | (q[2] & 0x79)); // a reply; opcode and RD kept
    head[3] = (byte)(0x80 | (zone.Contains(name) ? 0 : 3)); // recursion available; NXDOMAIN when unknown
    head[4] = 0; head[5] = 1; head[6] = 0; head[7] = (byte)found.Count;
    Array.Clear(head, 8, 4);
    return head.Concat(found.SelectMany(a => new byte[] { 0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0x0E, 0x10, 0, 4 }.Concat(a.GetAddressBytes()))).ToArray();
}
if (IPEndPoint.TryParse(app.Configuration["Dns"] ?? "127.0.0.2:53", out var dnsAt))
    try
    {
        var udp = new UdpClient(dnsAt);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    var r = await udp.ReceiveAsync();
                    if (Answer(r.Buffer) is { } reply) await udp.SendAsync(reply, r.RemoteEndPoint);
                }
                catch (SocketException) { } // a client gone away
            }
        });
    }
    catch (SocketException e) { Console.Error.WriteLine($"DNS not started on {dnsAt}: {e.Message}"); }

// --- AWS region endpoints: connects are accepted and closed; RegionPing only times the connect.
if (IPEndPoint.TryParse(app.Configuration["Region"] ?? "127.0.0.2:443", out var regionAt))
    try
    {
        var tcp = new TcpListener(regionAt);
        tcp.Start();
        _ = Task.Run(async () => { while (true) (await tcp.AcceptTcpClientAsync()).Dispose(); });
    }
    catch (SocketException e) { Console.Error.WriteLine($"Region port not started on {regionAt}: {e.Message}"); }

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Listening on " + string.Join(' ', app.Urls)));
app.Run();
