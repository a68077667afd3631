namespace BriteDor.Core.Drive;

/// <summary>One freeze sample (values by group keys).</summary>
public sealed class FreezeSample
{
    public string Time { get; set; } = "";
    /// <summary>
    /// Keys are group names; an empty dictionary means nothing was sampled.
    /// </summary>
    public Dictionary<string, double> Values { get; set; } = new();
}
