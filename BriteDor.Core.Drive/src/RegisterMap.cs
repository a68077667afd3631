namespace BriteDor.Core.Drive;

/// <summary>
/// Карта параметров привода из встроенной таблицы registers.csv (код; масштаб; доступ; единица).
/// Параметр «ГГ.ИИ» лежит по адресу Modbus ГГ·256 + ИИ.
/// </summary>
public sealed class RegisterMap
{
    private readonly Dictionary<ushort, ParameterInfo> _byAddress;

    public RegisterMap(IEnumerable<ParameterInfo> parameters)
    {
        All = parameters.OrderBy(p => p.Address).ToList();
        _byAddress = All.ToDictionary(p => p.Address);
    }

    /// <summary>Все параметры по возрастанию адреса.</summary>
    public IReadOnlyList<ParameterInfo> All { get; }

    /// <summary>Номера групп по возрастанию; группа читается одним запросом.</summary>
    public IEnumerable<int> Groups => All.Select(p => p.Group).Distinct();

    public ParameterInfo? ByAddress(ushort address) => _byAddress.TryGetValue(address, out var p) ? p : null;

    public ParameterInfo? ByCode(string code) => All.FirstOrDefault(p => p.Code == code);

    public static RegisterMap LoadDefault()
    {
        var list = new List<ParameterInfo>();
        foreach (var r in EmbeddedCsv.Read("registers.csv"))
        {
            var gi = r[0].Split('.');
            if (r.Length < 4 || gi.Length != 2 || !int.TryParse(gi[0], out int g) || !int.TryParse(gi[1], out int i)) continue;
            list.Add(new ParameterInfo(g, i, r[0], (ushort)(g * 256 + i),
                new ScaleSpec(EmbeddedCsv.ParseInvariant(r[1])), r[2], "", "", r[3]));
        }
        return new RegisterMap(list);
    }
}
