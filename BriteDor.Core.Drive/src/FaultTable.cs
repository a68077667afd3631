namespace BriteDor.Core.Drive;

/// <summary>Error-code reference (embedded faults.csv).</summary>
public sealed class FaultTable
{
    public IReadOnlyDictionary<int, (string NameRu, string NameDe)> All => _map;
    readonly Dictionary<int, (string NameRu, string NameDe)> _map;

    public FaultTable(Dictionary<int, (string NameRu, string NameDe)> map) => _map = map;

    /// <summary>RU error name by code (fallback: "Unknown code N").</summary>
    public string NameRu(int code)
        => _map.TryGetValue(code, out var v) ? v.NameRu : $"Неизвестный код {code}";

    /// <summary>Built-in table from embedded faults.csv.</summary>
    public static FaultTable LoadDefault()
    {
        var map = new Dictionary<int, (string NameRu, string NameDe)>();
        foreach (var f in EmbeddedCsv.Read("faults.csv"))
            if (f.Length >= 3 && int.TryParse(f[0], out int code))
                map[code] = (f[2], f[1]);           // column 3 = Russian, 2 = German
        return new FaultTable(map);
    }
}
