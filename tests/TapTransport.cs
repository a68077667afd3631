using BriteDor.Core.Modbus;

namespace BriteDor.Tests;

/// <summary>
/// Тестовый транспорт: передаёт кадры внутреннему транспорту (или никому) и даёт тесту
/// подменить ответ — испортить CRC, промолчать, ответить исключением.
/// </summary>
internal sealed class TapTransport : ISerialTransport
{
    private readonly ISerialTransport? _inner;
    private readonly Func<byte[], byte[], byte[]> _tap;

    public TapTransport(ISerialTransport? inner, Func<byte[], byte[], byte[]> tap)
    {
        _inner = inner;
        _tap = tap;
    }

    public int Transfers { get; private set; }
    public bool IsOpen => true;
    public string PortName => "tap";
    public void Open() { }
    public void Close() { }
    public void Dispose() { }

    public byte[] Transfer(byte[] request, int expectedResponseLength, int timeoutMs)
    {
        Transfers++;
        var reply = _inner?.Transfer(request, expectedResponseLength, timeoutMs) ?? [];
        return _tap(request, reply);
    }
}
