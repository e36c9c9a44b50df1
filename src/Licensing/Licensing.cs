using System.Net.Http;
using System.Text.Json;

namespace WeldaDor.Licensing;

// A Chroma Guard licence, as the server reports it.
public sealed record LicenseInfo(
    long Id,
    string DiscordId,
    string? DiscordName,
    long? ExpiresAt,
    string? KeyHint,
    string? Tier = null,
    int Seats = 1);

public enum LicenseState
{
    Unlicensed,
    Checking,
    Unreachable,
    Locked,
    Verifying,
    Active,
}

public sealed record LicenseStatus(
    LicenseState State,
    string? Reason,
    string? Message,
    LicenseInfo? License = null,
    bool Offline = false);
