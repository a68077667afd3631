namespace BriteDor.Core.Drive;

/// <summary>One evaluated watch result.</summary>
public sealed record WatchEvent(WatchRule Rule, bool Tripped, double Value);
