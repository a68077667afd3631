using System.Collections.Generic;

namespace BriteDor.Core.Drive;

/// <summary>
/// Встроенная библиотека описаний/рекомендаций по параметрам привода — для мастера настройки.
/// Хранится в ресурсе param_info.csv (код; EN-описание; рекомендация; сообщение записи).
/// </summary>
public sealed class ParamDocs
{
    private readonly Dictionary<string, (string En, string Recommend, string WriteMsg)> _map;

    public ParamDocs(Dictionary<string, (string En, string Recommend, string WriteMsg)> map) => _map = map;

    public int Count => _map.Count;

    /// <summary>Описания по коду или null, если для параметра описания нет.</summary>
    public (string En, string Recommend, string WriteMsg)? For(string code)
        => _map.TryGetValue(code, out var d) ? d : null;

    public static ParamDocs LoadDefault()
    {
        var map = new Dictionary<string, (string, string, string)>();
        foreach (var r in EmbeddedCsv.Read("param_info.csv"))
            if (r.Length >= 4 && r[0].Length > 0) map[r[0]] = (r[1], r[2], r[3]);
        return new ParamDocs(map);
    }
}
