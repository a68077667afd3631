using System.Text.Json;
using System.Text.RegularExpressions;

namespace BriteDor.Core.Drive;

/// <summary>Извлекает из ответа ИИ предложения параметров: массив {"code","value","reason"}.</summary>
public static class AiSuggestion
{
    /// <summary>Два прохода: строгий JSON; если не вышло — построчный поиск {"code",…} (извлекает и при обрывах).</summary>
    public static IReadOnlyList<ParamSuggestion> Parse(string aiText)
    {
        // Null, empty or whitespace input gives an empty list, never null.
        if (string.IsNullOrWhiteSpace(aiText)) return new List<ParamSuggestion>();
        var strict = ParseStrict(aiText);
        // Strict results win whenever at least one valid entry survives; the loose pass runs only
        // when strict parsing yields nothing, so the two results are never merged.
        return strict.Count > 0 ? strict : ParseLoose(aiText);
    }

    private static List<ParamSuggestion> ParseStrict(string aiText)
    {
        var list = new List<ParamSuggestion>();
        var json = ExtractArray(aiText);     // вырезать массив из "думающего" вывода (thinking-моделей)
        if (json.Length == 0) return list;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                var code = GetStr(el, "code"); var value = GetStr(el, "value"); var reason = GetStr(el, "reason");
                // Entries without code or value are dropped; reason may be empty.
                if (code.Length > 0 && value.Length > 0) list.Add(new ParamSuggestion(code, value, reason));
            }
        }
        catch
        {
            // строгий разбор не удался — пусто, вызывающий применит построчный фолбэк
        }
        return list;
    }

    /// <summary>Построчный фолбэк: ищет "code"…"value"…"reason" как продолжается в тексте/незакрытом JSON.</summary>
    private static List<ParamSuggestion> ParseLoose(string text)
    {
        var list = new List<ParamSuggestion>();
        // A truncated reply has no closing ']', and the first balanced pair may be prose such as
        // "[с]"; in both cases the regex scans the whole text instead.
        var json = ExtractArray(text); var src = json.Contains("\"code\"") ? json : text;
        // Code must come directly before value. The value is a quoted string or a plain number.
        // Reason is optional and is taken only if no '{' lies between, so it cannot be borrowed
        // from the next object. Quoted parts cannot hold escaped quotes.
        var rx = new Regex("\"code\"\\s*:\\s*\"(?<code>[^\"]+)\"\\s*,\\s*\"value\"\\s*:\\s*(?:\"(?<vs>[^\"]*)\"|(?<vn>-?[0-9]+(?:\\.[0-9]+)?))(?:[^{]*?\"reason\"\\s*:\\s*\"(?<reason>[^\"]*)\")?", RegexOptions.Singleline);
        foreach (Match m in rx.Matches(src))
        {
            var code = m.Groups["code"].Value.Trim();
            var value = m.Groups["vs"].Success ? m.Groups["vs"].Value.Trim() : m.Groups["vn"].Value.Trim();
            var reason = m.Groups["reason"].Success ? m.Groups["reason"].Value.Trim() : "";
            if (code.Length > 0 && value.Length > 0) list.Add(new ParamSuggestion(code, value, reason));
        }
        return list;
    }

    private static string GetStr(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var v)) return "";
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.TryGetInt64(out var l) ? l.ToString(System.Globalization.CultureInfo.InvariantCulture) : v.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => "",
        };
    }

    /// <summary>Первый сбалансированный массив в тексте (string/escape-aware) — чтобы проза/думание выше не ломали парсинг.</summary>
    private static string ExtractArray(string s)
    {
        int start = s.IndexOf('[');
        if (start < 0) return "";
        int depth = 0; bool inStr = false, esc = false;
        for (int i = start; i < s.Length; i++)
        {
            char c = s[i];
            // Brackets inside strings are ignored, and an escaped quote does not close the string.
            if (inStr) { if (esc) esc = false; else if (c == '\\') esc = true; else if (c == '"') inStr = false; continue; }
            if (c == '"') { inStr = true; continue; }
            if (c == '[') depth++;
            else if (c == ']') { depth--; if (depth == 0) return s.Substring(start, i - start + 1); }
        }
        // An unbalanced array, as in a cut-off reply, returns empty so callers fall back to the
        // raw text.
        return "";
    }
}
