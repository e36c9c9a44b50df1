namespace WeldaDor.Monitoring;

/// One concerning thing the host scan turned up.
public sealed record AuditFinding(string Kind, string Severity, string Name, string? Path, string Why, string? Publisher);
