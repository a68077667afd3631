using System.Globalization;
using System.Reflection;
using System.Text;

namespace BriteDor.Core.Drive;

/// <summary>
/// Чтение встроенных CSV-ресурсов (таблиц каталога).
///  - первая строка — заголовок, пропускается; пустые строки пропускаются;
///  - разделитель «,»; поле может быть в кавычках, кавычка внутри него удваивается;
///  - кодировка — UTF-8.
/// </summary>
internal static class EmbeddedCsv
{
    /// <summary>Построчное чтение встроенного ресурса, имя которого оканчивается на <paramref name="fileSuffix"/>.</summary>
    public static IEnumerable<string[]> Read(string fileSuffix)
    {
        Assembly asm = typeof(EmbeddedCsv).Assembly;
        // The first resource whose name ends with the suffix is used, so a suffix shared by two
        // resources picks whichever the assembly lists first.
        string name = asm.GetManifestResourceNames()
                          .FirstOrDefault(n => n.EndsWith(fileSuffix, StringComparison.OrdinalIgnoreCase))
                      ?? throw new InvalidOperationException("Встроенная таблица не найдена: " + fileSuffix);
        using Stream s = asm.GetManifestResourceStream(name)!;
        using var sr = new StreamReader(s, Encoding.UTF8);

        bool firstLine = true;
        string? line;
        while ((line = sr.ReadLine()) != null)
        {
            // The header is skipped unconditionally, so a file without a header loses its first
            // data row.
            if (firstLine)
            {
                firstLine = false;
                continue;
            }
            // Only zero-length lines are skipped; a line of spaces is still parsed into one field.
            if (line.Length == 0) continue;

            // The parser works line by line, so a quoted field containing a line break is split
            // across two records.
            yield return ParseLine(line);
        }
    }

    /// <summary>
    /// Quotes are dropped from the field text wherever they occur, and text outside quotes is kept
    /// as is, including surrounding spaces.
    /// </summary>
    private static string[] ParseLine(string line)
    {
        var fields = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                if (quoted && i + 1 < line.Length && line[i + 1] == '"')
                {
                    // экранированная кавычка внутри поля
                    sb.Append('"');
                    i++;
                }
                else
                {
                    // двойная кавычка открывает или закрывает ограниченное поле
                    quoted = !quoted;
                }
            }
            else if (c == ',' && !quoted)
            {
                fields.Add(sb.ToString());
                sb.Clear();
            }
            else
            {
                sb.Append(c);
            }
        }
        // The last field is always added, so an empty line would yield one empty field and a
        // trailing comma yields an empty last field.
        fields.Add(sb.ToString());
        return fields.ToArray();
    }

    /// <summary>
    /// Empty, null or unparsable text returns the fallback, 1.0 unless another is given, with no
    /// error.
    /// </summary>
    public static double ParseInvariant(string? s, double fallback = 1.0) =>
        double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double d) ? d : fallback;
}
