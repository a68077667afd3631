using BriteDor.Core.Drive;

namespace BriteDor.App;

/// <summary>Строка вкладки «Параметры»: параметр, его имя и прочитанное сырое значение.</summary>
internal sealed record ParamRow(ParameterInfo Param, string Name, ushort Raw)
{
    public double Value => Param.ToDisplay(Raw);
}

/// <summary>
/// Операции вкладок параметров, наборов и проекта: чтение по группам, запись с проверкой
/// диапазона привода, подтверждением опасных параметров и проверкой чтением (BatchWriter).
/// </summary>
internal static class ParamOps
{
    public static List<ParamRow> ReadAll(DriveController d, ParameterNames names) =>
        d.Registers.Groups.SelectMany(d.ReadGroupBlock).Select(x => new ParamRow(x.Param, names.Name(x.Param.Code), x.Raw)).ToList();

    /// <summary>Уставки привода (записываемые параметры): адрес → сырое значение.</summary>
    public static Dictionary<ushort, ushort> WritableValues(DriveController d) =>
        d.Registers.Groups.SelectMany(d.ReadGroupBlock).Where(x => x.Param.Writable).ToDictionary(x => x.Param.Address, x => x.Raw);

    /// <summary>Запись значения в единицах параметра; итог — строка для пользователя.</summary>
    public static string Write(DriveController d, ParameterInfo p, double value, string nameEn, Func<string, bool> confirm)
    {
        ushort raw = p.FromDisplay(value);
        var (min, max) = d.ReadLimitsRaw(p.Address);
        var lint = ConfigLinter.CheckRange(p, raw, min, max);
        if (lint.Level == LintLevel.Error) return $"{p.Code}: запись отклонена — {lint.Message}.";
        if (ConfigLinter.IsDangerous(nameEn)
            && !confirm($"Параметр {p.Code} ({nameEn}) влияет на защиту двигателя и механизм.\nЗаписать значение {value:0.###}?"))
            return $"{p.Code}: запись отменена.";
        return Describe(BatchWriter.Apply(d, [(p.Address, raw)]), d.Registers);
    }

    /// <summary>Пакетная запись; как и восстановление бэкапа, пишет только адреса, записываемые по карте.</summary>
    public static BatchWriteReport Apply(DriveController d, IEnumerable<KeyValuePair<ushort, ushort>> values) =>
        BatchWriter.Apply(d, values.Where(kv => d.Registers.ByAddress(kv.Key) is { Writable: true }).Select(kv => (kv.Key, kv.Value)).ToList());

    /// <summary>Отчёт пакетной записи: итог и строка на каждый адрес.</summary>
    public static string Describe(BatchWriteReport r, RegisterMap regs)
    {
        if (r.Results.Count == 0) return "Записывать нечего.";
        var lines = new List<string>
        {
            $"Записано и проверено: {r.Written}, с ошибкой: {r.Failed}" + (r.RolledBack ? ", выполнен откат к исходным значениям." : "."),
        };
        foreach (var w in r.Results)
            lines.Add($"  {regs.ByAddress(w.Address)?.Code ?? $"0x{w.Address:X4}"}: " + w.Status switch
            {
                WriteStatus.Written => "записано",
                WriteStatus.Mismatch => "не совпало — " + w.Error,
                WriteStatus.RolledBack => "откачено к исходному",
                _ => "ошибка — " + w.Error,
            });
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>Проект с подключённого привода: серия и модель по идентификации, уставки по кодам.</summary>
    public static DriveProject ProjectFrom(DriveController d, string name, string notes)
    {
        var id = d.ReadIdentity();
        return new DriveProject
        {
            Name = name, Notes = notes, Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            Series = DriveModelInfo.Series(FirmwareInfo.Decode(id).Type), Model = FirmwareInfo.Describe(id),
            Values = WritableValues(d).ToDictionary(kv => d.Registers.ByAddress(kv.Key)!.Code, kv => (int)kv.Value),
        };
    }

    /// <summary>Значения проекта по кодам → адреса карты; неизвестные коды пропускаются.</summary>
    public static IEnumerable<KeyValuePair<ushort, ushort>> ProjectTargets(DriveProject p, RegisterMap regs) =>
        p.Values.Select(kv => (Param: regs.ByCode(kv.Key), kv.Value)).Where(x => x.Param != null)
            .Select(x => new KeyValuePair<ushort, ushort>(x.Param!.Address, unchecked((ushort)x.Value)));
}
