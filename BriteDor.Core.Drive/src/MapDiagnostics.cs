using System.Collections.Generic;
using System.Linq;
using System.Text;
using BriteDor.Core.Modbus;

namespace BriteDor.Core.Drive;

/// <summary>
/// Диагностика карты регистров. Нужна одна задача: понять, ПОЧЕМУ мониторинг не читается, различив
/// два случая, которые выглядят одинаково («нет данных/[--]») и требуют противоположных решений:
/// <list type="bullet">
///   <item>привод отвечает на ОТДЕЛЬНЫЕ адреса мониторинга, но отвергает ОДНИМ ЗАПРОСОМ весь блок
///         256..299 (код 2) → перейти на поштучное чтение по умолчанию, либо на маппинг 50.05–50.16;</item>
///   <item>привод молчит и на ВСЕ адреса (таймаут) → связь нестабильна или карта/адрес не совпали.</item>
/// </list>
/// Запросы — обычными чтениями; вердикт попадает в отчёт, где одна строка
/// объясняет результат без угадываний.
/// </summary>
public static partial class MapDiagnostics
{
    /// <summary>Расшифровка кодов Modbus-исключений для сообщений пользователю.</summary>
    public static string ModbusErrorName(int code) => code switch
    {
        1 => "недопустимая функция",
        2 => "недопустимый адрес регистра",
        3 => "недопустимое значение данных",
        4 => "сбой устройства",
        5 => "подтверждение (выполняется)",
        6 => "устройство занято",
        _ => $"код {code}",
    };

    /// <summary>
    /// Прочитать адреса по одному (по 1 слову). <paramref name="onResult"/> — прогресс (живой вывод UI);
    /// <paramref name="isCancelled"/> прерывает между пробами.
    /// </summary>
    public static IReadOnlyList<MapProbeResult> Run(
        ModbusMaster master, ControlProfile profile, MonitorMap monitor,
        Action<MapProbeResult>? onResult = null, Func<bool>? isCancelled = null)
    {
        var results = new List<MapProbeResult>();

        void Do(string label, ushort addr, int count)
        {
            if (isCancelled?.Invoke() == true) return;
            var r = Probe(master, label, addr, count);
            results.Add(r);
            onResult?.Invoke(r);
        }

        // Блок мониторинга целиком — затем его первые ячейки ПО ОДНОМУ. Если целиком = Modbus-ошибка,
        // а поштучно ДА — значит проблема не в адресации отдельных слов, а в групповой обработке блока.
        var blockBase = (ushort)monitor.BlockBaseAddress;
        Do("Идентификация 09.01", profile.IdentityRegister, 1);
        Do("", 0x0900, 1);
        Do("Слово состояния (Fieldbus status word)", profile.StatusRegister, 1);
        Do($"Блок мониторинга 01.xx одним запросом ({monitor.BlockWordCount} рег.)", blockBase, monitor.BlockWordCount);
        int first = Math.Min(16, monitor.BlockWordCount);
        for (int i = 0; i < first; i++)
        {
            var addr = (ushort)(blockBase + i);
            var name = NameForOffset(monitor, i);
            // Код — по переменной, в которую попадает слово: у 01.14–01.18 по два слова, и смещение не равно номеру.
            var v = monitor.Variables.LastOrDefault(x => x.WordOffset <= i);
            var code = v?.Code ?? $"01.{i:D2}";
            Do($"{code} {(v?.WordOffset < i ? "(мл. слово)" : name)}".TrimEnd(), addr, 1);
        }
        Do("", 0x0115, 1);
        Do("", 0x0118, 1);
        Do("", 0x1400, 1);
        Do("", 0x1500, 1);

        return results;
    }

    /// <summary>Человеческий вердикт по набору проб — то единственное, что читает обслуживающий инженер.</summary>
    public static string Verdict(IReadOnlyList<MapProbeResult> results)
    {
        if (results.Count == 0) return "Нет данных диагностики.";
        var blockOne = results.FirstOrDefault(r => r.Count > 1);      // блочная проба (может отсутствовать)
        var singles = results.Where(r => r.Count == 1).ToList();
        int okSingles = singles.Count(r => r.IsOk);
        int mbSingles = singles.Count(r => r.Status == ProbeStatus.ModbusError);

        int failed = results.Count(r => r.Status is ProbeStatus.Timeout or ProbeStatus.Error);
        if (failed > results.Count / 2)
            return "Большинство проб — таймаут: связь потеряна или адрес/скорость неверны. "
                 + "Проверьте кабель A/B, заземление экрана, скорость и адрес (см. «Автоопределение связи…»).";

        if (blockOne is { IsOk: true })
            return "Блок мониторинга читается ЦЕЛИКОМ — карта совпала с приводом. "
                 + "Если значения выглядят неверно — расходятся масштабы/единицы (MonitorMap), не адресация.";

        if (blockOne is { Status: ProbeStatus.ModbusError } && okSingles > 0)
            return $"Блочное чтение ОТВЕРГНУТО (Modbus {blockOne.ModbusCode}), "
                 + $"но поштучно читается {okSingles} из {singles.Count}. "
                 + "Решение: перевести мониторинг на ПОШТУЧНОЕ чтение по умолчанию ИЛИ на маппинг 50.05–50.16 (0x0007–0x0018).";

        if (okSingles == 0 && mbSingles > 0)
            return "Поштучно НЕ читается ни один адрес (везде Modbus-ошибка) — адресация не совпала. "
                 + "Копать базу/смещение блока (off-by-one, другая группа) и формат адреса (прямой Modbus против 4xxxx).";

        return $"Поштучно читается {okSingles} из {singles.Count}. Смотрите детали по адресам ниже.";
    }

    /// <summary>Отчёт — структурированный, одна строка пробы на адрес.</summary>
    public static string FormatReport(IReadOnlyList<MapProbeResult> results)
    {
        var sb = new StringBuilder();
        sb.AppendLine("ДИАГНОСТИКА КАРТЫ РЕГИСТРОВ");
        sb.AppendLine(Verdict(results));
        sb.AppendLine();
        foreach (var r in results)
            sb.AppendLine($"{StatusGlyph(r.Status)}  0x{r.Address:X4} {(r.Count > 1 ? $"×{r.Count} " : "")}{r.Label}: {r.Detail}");
        return sb.ToString();
    }

    private static string StatusGlyph(ProbeStatus s) => s switch
    {
        ProbeStatus.Ok => "[OK]",
        ProbeStatus.ModbusError => "[MB]",
        ProbeStatus.Timeout => "[--]",
        _ => "[!!]",
    };

    private static string NameForOffset(MonitorMap monitor, int wordOffset)
    {
        foreach (var v in monitor.Variables) if (v.WordOffset == wordOffset) return v.NameRu;
        return "";
    }

    private static string FormatValues(ushort[] v)
    {
        if (v.Length == 0) return "(пусто)";
        if (v.Length == 1) return $"0x{v[0]:X4} = {v[0]} ({Num.Signed16(v[0])} со знаком)";
        int show = Math.Min(v.Length, 8);
        var parts = new string[show];
        for (int i = 0; i < show; i++) parts[i] = $"0x{v[i]:X4}";
        string more = v.Length > show ? $" …(+{v.Length - show})" : "";
        return $"{v.Length} рег.: {string.Join(" ", parts)}{more}";
    }
}
