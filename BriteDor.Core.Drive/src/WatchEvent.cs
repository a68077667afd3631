namespace BriteDor.Core.Drive;

/// <summary>One evaluated watch result.</summary>
public sealed record WatchEvent(WatchRule Rule, bool Tripped, double Value);

/// <summary>Правило наблюдения: параметр и порог срабатывания.</summary>
public sealed record WatchRule(string Code, double Threshold);
