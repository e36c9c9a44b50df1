using System.Collections.Generic;

namespace WeldaDor.Monitoring;

/// <summary>One diagnostic line: what was seen, and why it matters.</summary>
public sealed record Finding(string Sev, string Text);

/// <summary>A page's findings: lag causes first, then worth-investigating behaviour.</summary>
public sealed record Verdict(
    string Level, string Headline,
    List<Finding> Lag, List<Finding> Security, List<string> Notes);
