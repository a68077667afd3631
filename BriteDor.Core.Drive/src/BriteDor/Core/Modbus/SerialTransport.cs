using System.Diagnostics;
using System.IO.Ports;

namespace BriteDor.Core.Modbus;

/// <summary>
/// RS-485 через последовательный порт: настройки линии — из <see cref="CommCandidate"/>.
/// Ответ читается до ожидаемой длины или до таймаута; ответ-исключение короче (5 байт).
/// </summary>
public sealed class SerialTransport : ISerialTransport
{
    private readonly SerialPort _port;

    public SerialTransport(string portName, CommCandidate line) =>
        _port = new SerialPort(portName, line.BaudRate, line.Parity, line.DataBits, line.StopBits);

    public bool IsOpen => _port.IsOpen;
    public string PortName => _port.PortName;
    public void Open() => _port.Open();
    public void Close() => _port.Close();
    public void Dispose() => _port.Dispose();

    public byte[] Transfer(byte[] request, int expectedResponseLength, int timeoutMs)
    {
        _port.DiscardInBuffer();
        _port.Write(request, 0, request.Length);
        var buf = new byte[expectedResponseLength];
        int n = 0, expected = expectedResponseLength;
        var sw = Stopwatch.StartNew();
        while (n < expected && sw.ElapsedMilliseconds < timeoutMs)
        {
            int ready = _port.BytesToRead;
            if (ready == 0) { Thread.Sleep(2); continue; }
            n += _port.Read(buf, n, Math.Min(expected - n, ready));
            // Исключение Modbus: адрес, функция | 0x80, код и CRC — всего 5 байт.
            if (n >= 2 && (buf[1] & 0x80) != 0) expected = Math.Min(expected, 5);
        }
        return buf.Take(n).ToArray();
    }
}
