/*
 * Loads the embedded fault_cases.csv once into a map from integer code to case descriptions, which
 * the static members query.
 */
namespace BriteDor.Core.Drive;

public static class FaultCases
{
    // code -> case descriptions (1:n)
    static readonly Dictionary<int, List<string>> _byCode = Load();

    static Dictionary<int, List<string>> Load()
    {
        var d = new Dictionary<int, List<string>>();
        // Rows with fewer than two fields, a non-integer first field or a blank description are
        // skipped; repeated codes append in file order, so rows "5,A" and "5,B" give For(5) = [A,
        // B].
        foreach (var f in EmbeddedCsv.Read("fault_cases.csv"))
            if (f.Length >= 2 && int.TryParse(f[0].Trim(), out int code))
            {
                string text = f[1].Trim();
                if (text.Length == 0) continue;
                if (!d.TryGetValue(code, out var arr)) d[code] = arr = new List<string>();
                arr.Add(text);
            }
        return d;
    }

    /// <summary>Case descriptions for code (empty list if none).</summary>
    public static IReadOnlyList<string> For(int code)
        => _byCode.TryGetValue(code, out var l) ? l : Array.Empty<string>();

    public static bool Has(int code) => _byCode.ContainsKey(code);
    public static int CodeCount => _byCode.Count;
    public static int TotalCases => _byCode.Values.Sum(l => l.Count);
}
