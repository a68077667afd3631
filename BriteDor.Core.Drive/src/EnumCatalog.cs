using System.Collections.Generic;
using System.Linq;

namespace BriteDor.Core.Drive;

/// <summary>
/// Значения параметров-перечислений по адресу.
/// </summary>
/// <remarks>
/// Адрес параметра определяет набор возможных значений.
/// Нужен, чтобы понять смысл значения в [скобках].
/// </remarks>
public sealed class EnumCatalog
{
    private readonly Dictionary<ushort, List<EnumOption>> _map;

    public EnumCatalog(Dictionary<ushort, List<EnumOption>> map) => _map = map;

    public int Count => _map.Count;

    /// <summary>Все адреса, для которых есть справочник значений.</summary>
    public IEnumerable<ushort> Addresses => _map.Keys;

    public bool IsEnum(ushort address) => _map.ContainsKey(address);

    /// <summary>
    /// An unknown address returns null despite the non-nullable type, so call IsEnum first.
    /// </summary>
    public IReadOnlyList<EnumOption> Options(ushort address)
        => _map.TryGetValue(address, out List<EnumOption>? list) ? list : null!;

    /// <summary>Человекочитаемый смысл значения, либо null если неизвестно.</summary>
    public string? TextFor(ushort address, int value)
    {
        if (!_map.TryGetValue(address, out List<EnumOption>? list)) return null;
        // On a duplicate value for the same address, the first row read wins.
        return list.FirstOrDefault(o => o.Value == value)?.Text;
    }

    public static EnumCatalog LoadDefault()
    {
        Dictionary<ushort, List<EnumOption>> map = new();
        foreach (string[] f in EmbeddedCsv.Read("enums.csv"))
        {
            // Rows that are short or have a non-numeric address or value are skipped silently.
            if (f.Length < 4) continue;
            if (!int.TryParse(f[0], out int addr)) continue;
            if (!int.TryParse(f[1], out int val)) continue;
            // The cast wraps addresses outside 0..65535 rather than rejecting them.
            ushort a = (ushort)addr;
            string textEn = f[2];
            // Falls back to the English text when the Russian column is empty.
            string textRu = f[3].Length > 0 ? f[3] : f[2];
            if (!map.TryGetValue(a, out List<EnumOption>? list)) { list = new List<EnumOption>(); map[a] = list; }
            list.Add(new EnumOption(val, textRu, textEn));
        }
        return new EnumCatalog(map);
    }
}
