namespace BriteDor.Core.Modbus;

/// <summary>CRC-16 Modbus (полином 0xA001, начальное значение 0xFFFF); в кадре идёт младшим байтом вперёд.</summary>
public static class Crc16
{
    public static ushort Compute(byte[] data)
    {
        ushort crc = 0xFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }
}
