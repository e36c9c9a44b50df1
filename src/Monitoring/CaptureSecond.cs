namespace WeldaDor.Monitoring;

/// <summary>
/// One second of capture: the unowned inbound amount, the view, and the findings.
/// </summary>
public sealed record CaptureSecond(double UnownedIn, object View, IReadOnlyList<Finding> Findings);
