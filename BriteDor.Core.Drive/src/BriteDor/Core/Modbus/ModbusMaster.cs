namespace BriteDor.Core.Modbus;

/// <summary>Ответ привода с Modbus-исключением (функция | 0x80): код исключения в <see cref="Code"/>.</summary>
public sealed class ModbusException : Exception
{
    public int Code { get; }

    public ModbusException(int code)
        : base($"Modbus-исключение {code}: {BriteDor.Core.Drive.MapDiagnostics.ModbusErrorName(code)}") => Code = code;
}

/// <summary>
/// Ведущий Modbus RTU поверх <see cref="ISerialTransport"/>: чтение 0x03, запись 0x06 (ответ — эхо)
/// и заводское чтение 0x42 (подфункция — в младшем байте адреса, адрес параметра — в поле данных).
/// Ответ проверяется по адресу, функции и CRC; нет ответа — <see cref="TimeoutException"/>,
/// исключение привода — <see cref="ModbusException"/>. Таймаут и битый кадр повторяются
/// <see cref="Retries"/> раз, исключение привода — нет.
/// </summary>
public sealed class ModbusMaster
{
    private readonly ISerialTransport _transport;

    public ModbusMaster(ISerialTransport transport) => _transport = transport;

    public int TimeoutMs { get; set; } = 500;
    public int Retries { get; set; } = 2;
    public byte SlaveAddress { get; set; } = 1;

    public ushort ReadHoldingOne(ushort address) => ReadHolding(address, 1)[0];

    public ushort[] ReadHolding(ushort address, int count)
    {
        var reply = Exchange(Frame(0x03, address, (ushort)count), 5 + 2 * count);
        var words = new ushort[count];
        for (int i = 0; i < count; i++) words[i] = (ushort)((reply[3 + 2 * i] << 8) | reply[4 + 2 * i]);
        return words;
    }

    public void WriteSingle(ushort address, ushort value)
    {
        var request = Frame(0x06, address, value);
        var reply = Exchange(request, 8);
        if (!reply.SequenceEqual(request))
            throw new InvalidDataException($"Эхо записи 0x{address:X4} не совпало с запросом.");
    }

    /// <summary>Функция 0x42: 1 — заводское значение, 2 — минимум, 3 — максимум параметра.</summary>
    public ushort ReadFactory(byte subFunction, ushort address)
    {
        var reply = Exchange(Frame(0x42, subFunction, address), 8);
        return (ushort)((reply[4] << 8) | reply[5]);
    }

    private byte[] Frame(byte function, ushort a, ushort b)
    {
        byte[] body = [SlaveAddress, function, (byte)(a >> 8), (byte)a, (byte)(b >> 8), (byte)b];
        var crc = Crc16.Compute(body);
        return [.. body, (byte)crc, (byte)(crc >> 8)];
    }

    private byte[] Exchange(byte[] request, int expectedLength)
    {
        for (int attempt = 0; ; attempt++)
        {
            var reply = _transport.Transfer(request, expectedLength, TimeoutMs);
            Exception error;
            if (reply.Length == 0)
                error = new TimeoutException($"Нет ответа от адреса {request[0]} за {TimeoutMs} мс.");
            else if (reply.Length < 5 || Crc16.Compute(reply.Take(reply.Length - 2).ToArray()) != (reply[^2] | (reply[^1] << 8)))
                error = new InvalidDataException("Ответ привода с ошибкой CRC.");
            else if (reply[0] != request[0] || (reply[1] & 0x7F) != request[1])
                error = new InvalidDataException("Ответ пришёл не на этот запрос.");
            else if ((reply[1] & 0x80) != 0)
                throw new ModbusException(reply[2]);
            else if (reply.Length != expectedLength)
                error = new InvalidDataException($"Длина ответа {reply.Length} байт, ожидалось {expectedLength}.");
            else
                return reply;
            if (attempt >= Retries) throw error;
        }
    }
}
