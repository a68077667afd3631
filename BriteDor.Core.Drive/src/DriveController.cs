using BriteDor.Core.Modbus;

namespace BriteDor.Core.Drive;

/// <summary>Запись и чтение параметров по адресу — то, что нужно пакетной записи.</summary>
public interface IParamIo
{
    ushort ReadParameterRaw(ushort address);
    void WriteParameterRaw(ushort address, ushort raw);
}

/// <summary>
/// Один привод на линии: параметры по карте регистров через <see cref="ModbusMaster"/>.
/// Группа читается одним запросом — от первого до последнего адреса группы.
/// </summary>
public sealed class DriveController : IParamIo
{
    private readonly ModbusMaster _master;
    private readonly ControlProfile _profile;

    public DriveController(ModbusMaster master, RegisterMap registers, ControlProfile profile)
    {
        _master = master;
        Registers = registers;
        _profile = profile;
    }

    public RegisterMap Registers { get; }

    /// <summary>Слово идентификации 09.01: старший байт — тип привода, младший — версия.</summary>
    public ushort ReadIdentity() => _master.ReadHoldingOne(_profile.IdentityRegister);

    public ushort ReadParameterRaw(ushort address) => _master.ReadHoldingOne(address);

    public void WriteParameterRaw(ushort address, ushort raw) => _master.WriteSingle(address, raw);

    /// <summary>Заводское значение параметра: функция 0x42, подфункция 1.</summary>
    public ushort ReadDefaultRaw(ushort address) => _master.ReadFactory(1, address);

    /// <summary>Минимум и максимум параметра (0x42, подфункции 2 и 3); null — привод границ не сообщает.</summary>
    public (ushort? Min, ushort? Max) ReadLimitsRaw(ushort address)
    {
        try { return (_master.ReadFactory(2, address), _master.ReadFactory(3, address)); }
        catch (ModbusException) { return (null, null); }
    }

    public IReadOnlyList<(ParameterInfo Param, ushort Raw)> ReadGroupBlock(int group)
    {
        var ps = Registers.All.Where(p => p.Group == group).ToList();
        if (ps.Count == 0) return [];
        ushort first = ps[0].Address;
        var words = _master.ReadHolding(first, ps[^1].Address - first + 1);
        return ps.Select(p => (p, words[p.Address - first])).ToList();
    }
}
