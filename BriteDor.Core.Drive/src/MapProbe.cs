using BriteDor.Core.Modbus;

namespace BriteDor.Core.Drive;

/// <summary>Исход одной пробы чтения.</summary>
public enum ProbeStatus { Ok, ModbusError, Timeout, Error }

/// <summary>Одна проба диагностики карты: что читали, чем кончилось и что пришло.</summary>
public sealed record MapProbeResult(string Label, ushort Address, int Count, ProbeStatus Status, int ModbusCode, string Detail)
{
    public bool IsOk => Status == ProbeStatus.Ok;
}

public static partial class MapDiagnostics
{
    /// <summary>Одно чтение <paramref name="count"/> регистров; любой сбой становится статусом пробы.</summary>
    public static MapProbeResult Probe(ModbusMaster master, string label, ushort addr, int count)
    {
        try
        {
            return new(label, addr, count, ProbeStatus.Ok, 0, FormatValues(master.ReadHolding(addr, count)));
        }
        catch (ModbusException ex)
        {
            return new(label, addr, count, ProbeStatus.ModbusError, ex.Code, ModbusErrorName(ex.Code));
        }
        catch (TimeoutException ex)
        {
            return new(label, addr, count, ProbeStatus.Timeout, 0, ex.Message);
        }
        catch (Exception ex)
        {
            return new(label, addr, count, ProbeStatus.Error, 0, ex.Message);
        }
    }
}
