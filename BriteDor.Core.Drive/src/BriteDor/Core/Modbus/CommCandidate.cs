using System.IO.Ports;

namespace BriteDor.Core.Modbus;

/// <summary>Настройки линии для одной пробы автоопределения: скорость и формат кадра.</summary>
public sealed record CommCandidate(int BaudRate, Parity Parity, int DataBits, StopBits StopBits)
{
    /// <summary>Формат кадра, как пишут на шильдиках: «8N1».</summary>
    public string Format => $"{DataBits}{Parity.ToString()[0]}{(StopBits == StopBits.Two ? 2 : 1)}";

    public override string ToString() => $"{BaudRate} {Format}";
}

/// <summary>Найденное сочетание: настройки линии и адрес ответившего привода.</summary>
public sealed record CommScanResult(CommCandidate Candidate, byte Address);
