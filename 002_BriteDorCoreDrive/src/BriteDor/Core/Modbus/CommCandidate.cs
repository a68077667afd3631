using System.IO.Ports;

namespace BriteDor.Core.Modbus;

/// <summary>Настройки линии для одной пробы автоопределения: скорость и формат кадра.</summary>
public sealed record CommCandidate(int BaudRate, Parity Parity, int DataBits, StopBits StopBits)
{
    /// <summary>Кратко, как пишут на шильдиках: «9600 8N1».</summary>
    public override string ToString() =>
        $"{BaudRate} {DataBits}{Parity.ToString()[0]}{(StopBits == StopBits.Two ? 2 : 1)}";
}

/// <summary>Найденное сочетание: настройки линии и адрес ответившего привода.</summary>
public sealed record CommScanResult(CommCandidate Candidate, byte Address);
