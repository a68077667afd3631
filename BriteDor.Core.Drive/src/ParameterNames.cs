using System.Collections.Generic;
using System.Linq;

namespace BriteDor.Core.Drive;

/// <summary>
/// Встроенная карта «код → исходное (En) имя → русское имя» (ресурс params_names.csv).
/// Русское имя показывается как первичное, исходное — если русского нет.
/// </summary>
public sealed class ParameterNames
{
    private readonly Dictionary<string, (string En, string Ru)> _map;

    public ParameterNames(Dictionary<string, (string En, string Ru)> map) => _map = map;

    public int Count => _map.Count;

    /// <summary>Первичное имя для кода: русский вариант, если есть, иначе исходное имя. Пусто, если кода нет в карте.</summary>
    public string Name(string code)
        => _map.TryGetValue(code, out var n) ? (n.Ru.Length > 0 ? n.Ru : n.En) : "";

    /// <summary>Исходное имя — для описания и ручного маппинга.</summary>
    public string NameEn(string code)
        => _map.TryGetValue(code, out var n) ? n.En : "";

    public IEnumerable<(string Code, string En, string Ru)> Entries
        => _map.Select(kv => (kv.Key, kv.Value.En, kv.Value.Ru));

    /// <summary>Поиск по имени/коду: совпадения по подстроке в коде, исходном или русском имени. Результаты упорядочены по числу совпавших слов.</summary>
    public IReadOnlyList<(string Code, string En, string Ru)> Search(string query, int max = 8)
    {
        var words = Tokenize(query);
        if (words.Count == 0) return Array.Empty<(string, string, string)>();
        var hits = new List<(int Score, string Code, string En, string Ru)>();
        foreach (var kv in _map)
        {
            var hay = (kv.Key + " " + kv.Value.Ru + " " + kv.Value.En).ToLowerInvariant();
            int score = 0;
            foreach (var w in words) if (hay.Contains(w)) score++;
            if (score > 0) hits.Add((score, kv.Key, kv.Value.En, kv.Value.Ru));
        }
        return hits.OrderByDescending(x => x.Score).Take(max).Select(x => (x.Code, x.En, x.Ru)).ToList();
    }

    /// <summary>Русские слова в разных падежах («напряжением» ≠ «напряжение») — берём корень: слова длиннее пяти
    /// символов режем до первых пяти, слова из 2–5 символов оставляем как есть; одна буква отбрасывается.</summary>
    public static List<string> Tokenize(string query)
    {
        var lower = (query ?? "").ToLowerInvariant();
        var words = new List<string>();
        int start = -1;
        for (int i = 0; i <= lower.Length; i++)
        {
            bool sep = i == lower.Length || !char.IsLetterOrDigit(lower[i]);
            if (!sep) { if (start < 0) start = i; continue; }
            if (start < 0) continue;
            var t = lower[start..i];
            if (t.Length >= 3) words.Add(t.Length > 5 ? t[..5] : t);
            else if (t.Length == 2) words.Add(t);
            start = -1;
        }
        return words;
    }

    public static ParameterNames LoadDefault()
    {
        var map = new Dictionary<string, (string, string)>();
        foreach (var r in EmbeddedCsv.Read("params_names.csv"))
            if (r.Length >= 3 && r[0].Length > 0) map[r[0]] = (r[1], r[2]);
        return new ParameterNames(map);
    }
}
