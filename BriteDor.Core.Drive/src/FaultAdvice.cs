/*
 * Maps integer fault codes to an (action, engineer questions) pair of strings. LoadDefault fills
 * the map from the embedded fault_advice.csv. For returns null for codes without advice.
 */
using System.Collections.Generic;

namespace BriteDor.Core.Drive;

/// <summary>
/// Рекомендации по кодам аварий: действие и что сообщить инженеру.
/// </summary>
public sealed class FaultAdvice
{
    private readonly Dictionary<int, (string Action, string EngineerAsks)> _map;

    public FaultAdvice(Dictionary<int, (string, string)> map)
    {
        _map = map;
    }

    public bool Has(int code) => _map.ContainsKey(code);
    public IEnumerable<int> Codes => _map.Keys;

    /// <returns>null -> no advice for this code.</returns>
    public (string Action, string EngineerAsks)? For(int code)
        => _map.TryGetValue(code, out var v) ? v : null;

    public static FaultAdvice LoadDefault()
    {
        Dictionary<int, (string, string)> map = new();
        foreach (var f in EmbeddedCsv.Read("fault_advice.csv"))
        {
            // Rows with fewer than three fields or a non-integer code are skipped.
            if (f.Length < 3) continue;
            if (!int.TryParse(f[0], out int code)) continue;
            // Later rows for the same code overwrite earlier ones.
            map[code] = (f[1], f[2]);
        }
        return new FaultAdvice(map);
    }
}
