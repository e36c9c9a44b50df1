using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using WeldaDor.Monitoring;
using static ChromaGuard.Tests.AppHost;

namespace ChromaGuard.Tests;

/// <summary>stubs/Services (built through this project's reference), started once per test run on a free
/// loopback port, with the CHROMA_ settings of this process pointing the clients at it. Its DNS and region
/// ports stay off so a run doesn't clash with one already started by hand.</summary>
public static class StubServices
{
    static readonly Lazy<(string Url, string Data)> Started = new(Start);
    public static string Url => Started.Value.Url;
    /// <summary>The data folder the running stand-in serves from.</summary>
    public static string Data => Started.Value.Data;

    static (string, string) Start()
    {
        var dll = Directory.GetFiles(Path.Combine(AppHost.Repo, "stubs", "Services", "bin"), "Services.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { dll, "--urls", "http://127.0.0.1:0", "--Dns=", "--Region=" }) psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { p.Kill(); } catch (InvalidOperationException) { } };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginErrorReadLine();
        string? line;
        while ((line = p.StandardOutput.ReadLine()) is not null && !line.StartsWith("Listening on ")) { }
        var url = line?.Split(' ')[2] ?? throw new InvalidOperationException("stubs/Services didn't start.");
        _ = Task.Run(() => { while (p.StandardOutput.ReadLine() is not null) { } });
        foreach (var v in new[] { "CHROMA_UPDATE_URL", "CHROMA_BREACH_URL", "CHROMA_PWNED_URL", "CHROMA_SPEED_URL", "CHROMA_GEO_URL" })
            Environment.SetEnvironmentVariable(v, url);
        return (url, Path.Combine(Path.GetDirectoryName(dll)!, "data"));
    }
}

public class ServicesTests
{
    static string[] Strings(JsonElement e, string name) => e.GetProperty(name).EnumerateArray().Select(x => x.GetString()!).ToArray();

    [Fact]
    public async Task EmailBreachesAreReadFromTheDatabaseNewestFirst()
    {
        _ = StubServices.Url;
        var hit = Json(await BreachCheck.EmailAsync(" Alex@Example.com "));
        Assert.True(hit.GetProperty("found").GetBoolean());
        var breaches = hit.GetProperty("breaches").EnumerateArray().ToArray();
        Assert.Equal(["LootShop", "PixelForum"], breaches.Select(b => b.GetProperty("Name").GetString()));
        var forum = breaches[1];
        Assert.Equal(["Email addresses", "Passwords", "Usernames"], Strings(forum, "Data"));
        Assert.Equal(1200000, forum.GetProperty("Records").GetInt64());
        Assert.True(forum.GetProperty("Verified").GetBoolean());
        Assert.Equal("easytocrack", forum.GetProperty("PasswordRisk").GetString());
        Assert.Equal("https://pixelforum.example/notice", forum.GetProperty("Reference").GetString());
        Assert.Equal(JsonValueKind.Null, breaches[0].GetProperty("Reference").ValueKind); // "" is no link
        Assert.Equal(2, hit.GetProperty("pastes").GetInt32());
        Assert.StartsWith("A password linked to this email was leaked", Strings(hit, "recommendations")[0]);

        // Unknown to the database (its 404): clear. Only in pastes: found, with the general advice.
        Assert.False(Json(await BreachCheck.EmailAsync("nobody@example.com")).GetProperty("found").GetBoolean());
        var pasted = Json(await BreachCheck.EmailAsync("pasted@example.net"));
        Assert.True(pasted.GetProperty("found").GetBoolean());
        Assert.Empty(pasted.GetProperty("breaches").EnumerateArray());
        Assert.StartsWith("Change your password for each site", Strings(pasted, "recommendations")[0]);
    }

    [Fact]
    public async Task PasswordIsMatchedOnItsHashSuffixWithinTheRange()
    {
        _ = StubServices.Url;
        var leaked = Json(await BreachCheck.PasswordAsync("password"));
        Assert.True(leaked.GetProperty("found").GetBoolean());
        Assert.Equal(2500000, leaked.GetProperty("times").GetInt64());

        var unseen = Json(await BreachCheck.PasswordAsync("Password")); // another hash, another range
        Assert.False(unseen.GetProperty("found").GetBoolean());
        Assert.Equal(0, unseen.GetProperty("times").GetInt64());
    }

    [Fact]
    public async Task UpdaterFindsThePublishedBuildWithItsHashAndNotes()
    {
        _ = StubServices.Url;
        using var older = new Updater("1.0.0") { AutoInstall = () => false };
        await older.CheckAsync();
        var download = File.ReadAllBytes(Path.Combine(StubServices.Data, "update", "download"));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(download)), older.Sha256);
        Assert.True(older.Available);
        Assert.Equal("available", Json(older.View()).GetProperty("state").GetString());
        Assert.Equal(File.ReadAllText(Path.Combine(StubServices.Data, "update", "patch-notes.md")), await Updater.PatchNotesAsync());
        // Outside the installed ChromaGuard.exe nothing is downloaded or swapped in.
        Assert.Equal("Updates only work from the installed ChromaGuard.exe.", await older.InstallAsync(() => { }));

        using var current = new Updater(older.Latest!);
        await current.CheckAsync();
        Assert.False(current.Available);
    }
}
