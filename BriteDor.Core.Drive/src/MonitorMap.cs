using System.Collections.Generic;
using System.Linq;

namespace BriteDor.Core.Drive;

/// <summary>
/// Карта мониторинга: имена, единицы и МАСШТАБЫ показаний. Имена и коды читаются из встроенного monitoring.csv,
/// масштаб, единица, знак и длина — из встроенной таблицы.
/// Программа декодирует ЦЕЛЫЙ блок 256..299 одним запросом и раскладывает ячейки по <see cref="MonitorVariable.WordOffset"/>,
/// не привязываясь к адресам отдельных переменных.
/// </summary>
public sealed class MonitorMap
{
    public IReadOnlyList<MonitorVariable> Variables { get; }

    /// <summary>Начало блока мониторинга.</summary>
    public int BlockBaseAddress { get; } = 256;
    /// <summary>Длина блока, слов.</summary>
    public int BlockWordCount { get; } = 44;

    public MonitorMap(IReadOnlyList<MonitorVariable> variables) => Variables = variables;

    /// <summary>Загрузить карту: код и имена — из встроенного monitoring.csv; масштаб, единица, знак и длина — из
    /// встроенной таблицы. Если строки/индекса нет в CSV, код строится как «01.xx», а имя берётся равным коду.</summary>
    public static MonitorMap LoadDefault()
    {
        var rows = EmbeddedCsv.Read("monitoring.csv").ToList();
        var vars = new List<MonitorVariable>();
        int offset = 0;
        for (int i = 0; i < Defaults.Length; i++)
        {
            var row = rows.FirstOrDefault(r => int.TryParse(r[0], out int idx) && idx == i);
            string code = (row is { Length: > 1 }) ? row[1] : $"01.{i:D2}";
            string nameZh = (row is { Length: > 2 }) ? row[2] : "";
            string nameRu = (row is { Length: > 3 }) ? row[3] : code;
            var (scale, unit, signed, count) = Defaults[i];
            vars.Add(new MonitorVariable(i, code, nameRu, nameZh, offset, count, scale, unit, signed));
            offset += count;
        }
        return new MonitorMap(vars);
    }

    // Масштаб/ед./знак/длина (слов) по индексу переменной; смещения ячеек идут подряд по длинам.
    private static readonly (double scale, string unit, bool signed, int count)[] Defaults =
    {
        (1d, "об/мин", true, 1),
        (0.01, "Гц", true, 1),
        (0.1, "В", false, 1),
        (0.01, "А", true, 1),
        (0.1, "%", true, 1),
        (0.1, "°C", true, 1),
        (0.1, "°C", true, 1),
        (0.1, "°C", true, 1),
        (0.1, "°C", true, 1),
        (0.1, "°C", true, 1),
        (1d, "Вт", false, 1),
        (0.1, "%", false, 1),
        (0.01, "Гц", true, 1),
        (0.1, "%", true, 1),
        (1d, "имп", true, 2),
        (1d, "имп", true, 2),
        (1d, "имп", true, 2),
        (1d, "имп", true, 2),
        (1d, "имп", true, 2),
        (0.01, "Гц", false, 1),
        (0.1, "В", false, 1),
        (0.1, "В", false, 1),
        (0.1, "%", true, 1),
        (0.1, "°C", true, 1),
        (1d, "об/мин", true, 1),
        (0.1, "В", false, 1),
        (0.001, "", true, 1),
        (0.001, "", true, 1),
        (0.01, "кВт", true, 1),
        (0.01, "°C/с", true, 1),
        (0.1, "%", false, 1),
    };
}

/// <summary>Чтение и декодирование целого блока мониторинга по карте.</summary>
public static class MonitoringBlock
{
    /// <summary>Декодировать блок (word-массив) по карте: сырое значение × масштаб.</summary>
    public static IReadOnlyList<MonitorReading> Parse(ushort[] words, MonitorMap map)
    {
        var list = new List<MonitorReading>(map.Variables.Count);
        foreach (var v in map.Variables)
        {
            int raw;
            if (v.WordCount == 2)
            {
                // Двойное слово: старший word первым.
                raw = v.WordOffset + 1 < words.Length
                    ? Num.Combine32(words[v.WordOffset], words[v.WordOffset + 1])
                    : 0;
            }
            else
            {
                if (v.WordOffset >= words.Length) { raw = 0; }
                else raw = v.Signed ? Num.Signed16(words[v.WordOffset]) : words[v.WordOffset];
            }
            list.Add(new MonitorReading(v, raw, raw * v.Scale));
        }
        return list;
    }
}

/// <summary>Переменная мониторинга: смещение ячейки в блоке, имя, единица и масштаб (сырое × scale).</summary>
public sealed class MonitorVariable
{
    public int Index { get; }
    public string Code { get; }
    public string NameRu { get; }
    public string NameZh { get; }
    /// <summary>Смещение ячейки, слов, относительно начала блока.</summary>
    public int WordOffset { get; }
    public int WordCount { get; }     // 1 (16 бит) или 2 (32 бита)
    public double Scale { get; }
    public string Unit { get; }
    public bool Signed { get; }

    public MonitorVariable(int index, string code, string nameRu, string nameZh, int wordOffset, int wordCount, double scale, string unit, bool signed)
    {
        Index = index; Code = code; NameRu = nameRu; NameZh = nameZh; WordOffset = wordOffset;
        WordCount = wordCount; Scale = scale; Unit = unit; Signed = signed;
    }
}

public static class Num
{
    /// <summary>Сырое 16-битное слово → signed int16 (знак — 15-й бит).</summary>
    public static short Signed16(ushort v) => unchecked((short)v);

    /// <summary>Соединить два word-а двойного (32-битного) мониторингового поля: старший word первым.</summary>
    public static int Combine32(ushort high, ushort low) => (high << 16) | low;
}
