using BriteDor.Core.Drive;
using BriteDor.Core.Modbus;

namespace BriteDor.Core.Sim;

/// <summary>
/// Несколько симулируемых приводов на одной RS-485 шине: кадр маршрутизируется по
/// адресу Modbus, так что каждый привод отвечает по своему адресу.
/// <para>
/// Раскладка демо-стенда <see cref="CreateDefault"/>: привод 1 остановлен, 2 вращается,
/// 3 в аварии — в обзоре они отличаются, и каждый читается по своему адресу.
/// </para>
/// </summary>
public sealed class SimBus : ISerialTransport
{
    private readonly List<SimulatedDrive> _nodes;
    private bool _open;

    public SimBus(IEnumerable<SimulatedDrive> nodes)
    {
        // Nodes are kept sorted by address, so Transfer polls them in ascending address order and
        // a broadcast frame is answered by the lowest address.
        _nodes = nodes.OrderBy(n => n.SlaveAddress).ToList();
        if (_nodes.Count == 0)
            throw new ArgumentException("Шина должна содержать хотя бы один привод.", nameof(nodes));
    }

    /// <summary>Три привода: 1 — остановлен, 2 — в работе, 3 — в аварии.</summary>
    public static SimBus CreateDefault()
    {
        var profile = new ControlProfile();
        var map = MonitorMap.LoadDefault();

        // Один набор заводских значений на всех: параметры — уставки привода, не адреса,
        // и блок слов одинаковой формы у всех приводов.
        var registers = RegisterMap.LoadDefault();
        var factory = FactoryDefaults.Build(
            registers, ParamDocs.LoadDefault(), EnumCatalog.LoadDefault());
        var shared = new Dictionary<ushort, ushort>();
        // Only values marked RawReliable are seeded; any other parameter address reads as zero
        // until it is written.
        foreach (var kv in factory) if (kv.Value.RawReliable) shared[kv.Key] = kv.Value.Raw;

        // All three drives get the same factory dictionary; each drive copies it, so a write to
        // one drive does not show up on the others.
        var d1 = new SimulatedDrive(profile, map, shared) { SlaveAddress = 1 };
        var d2 = new SimulatedDrive(profile, map, shared) { SlaveAddress = 2 };
        var d3 = new SimulatedDrive(profile, map, shared) { SlaveAddress = 3 };

        d2.PresetRunning(70);          // второй уже набрал обороты
        d3.RaiseFault();               // третий стоит в аварии
        // The bus holds the same drive objects, so preset running and fault states stay in place.
        return new SimBus([d1, d2, d3]);
    }

    public IReadOnlyList<SimulatedDrive> Nodes => _nodes;

    /// <summary>Узел, к которому идёт активное соединение — по адресу последнего адресного кадра.</summary>
    public byte ActiveSlave { get; private set; } = 1;

    /// <summary>Активный узел; если такого адреса на шине нет — первый узел.</summary>
    public SimulatedDrive ActiveNode => NodeAt(ActiveSlave) ?? _nodes[0];

    public SimulatedDrive? NodeAt(byte slave) => _nodes.FirstOrDefault(n => n.SlaveAddress == slave);

    public bool IsOpen => _open;

    public string PortName => "СИМУЛЯТОР (шина)";

    public void Open()
    {
        _open = true;
        foreach (var n in _nodes) n.Open();
    }

    public void Close()
    {
        _open = false;
        foreach (var n in _nodes) n.Close();
    }

    public void Dispose()
    {
        // Only the nodes are disposed; _open is not cleared here.
        foreach (var n in _nodes) n.Dispose();
    }

    public byte[] Transfer(byte[] request, int expectedResponseLength, int timeoutMs)
    {
        // Frames shorter than 8 bytes get no reply, the same rule each node applies, so
        // ActiveSlave is left unchanged.
        if (request.Length < 8) return [];
        var slave = request[0];
        // Активный узел берём из любого не широковещательного кадра.
        if (slave != 0) ActiveSlave = slave;

        foreach (var node in _nodes)
        {
            var resp = node.Transfer(request, expectedResponseLength, timeoutMs);
            // The first non-empty reply wins. For broadcast address 0 every node would answer, so
            // only the lowest address replies.
            if (resp.Length > 0) return resp;
        }
        return [];
    }
}
