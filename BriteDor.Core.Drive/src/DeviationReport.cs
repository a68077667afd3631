using BriteDor.Core.Modbus;
using BriteDor.Core.Registers;

namespace BriteDor.Core.Drive;

/// <summary>Сборка отчёта об отклонениях от заводских значений.</summary>
public static class DeviationReport
{
    public static IReadOnlyList<Deviation> Diff(
        IEnumerable<ParameterInfo> parameters,
        Func<ushort, ushort> factory,
        Func<ushort, ushort> current)
    {
        var list = new List<Deviation>();
        foreach (var p in parameters)
        {
            // Only writable parameters are compared, since read-only values are not settings that
            // can differ from factory.
            if (!p.Writable) continue;
            ushort f, c;
            // A parameter whose factory or current value the drive rejects (Modbus exception) is
            // skipped; a timeout or broken reply fails the whole report instead of hiding deviations.
            try { f = factory(p.Address); c = current(p.Address); } catch (ModbusException) { continue; }
            if (f != c) list.Add(new Deviation(p, f, c));
        }
        return list;
    }

    public static IReadOnlyList<Deviation> Compute(DriveController d, Action<int,int>? progress = null)
    {
        // The writable list is built up front so its count can serve as the progress total.
        var writable = d.Registers.All.Where(p => p.Writable).ToList();
        int i = 0;
        // Progress advances only when a current value is read; a failing factory read skips the
        // address without reporting it, so the counter can end below the total.
        return Diff(writable,
            addr => d.ReadDefaultRaw(addr),
            addr => { progress?.Invoke(++i, writable.Count); return d.ReadParameterRaw(addr); });
    }
}
