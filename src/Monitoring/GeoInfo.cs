/*
 * Defines an immutable positional record: four strings and three boolean flags, compared by value.
 */
namespace WeldaDor.Monitoring;

public sealed record GeoInfo(string Country, string CountryCode, string Isp, string Org, bool Hosting, bool Proxy, bool Mobile);
