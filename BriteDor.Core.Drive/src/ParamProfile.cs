/*
 * Stores and restores a set of register values in a little-endian binary file. Save writes a
 * four-letter marker, the format version, the identity word, the slave byte, the save moment from
 * DateTime.ToBinary, the entry count and then register/value pairs. Load reads the same fields in
 * the same order and throws InvalidDataException on a wrong marker or version. Both methods must
 * keep exactly the same field order and widths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BriteDor.Core.Drive;

/// <summary>
/// Профиль параметров — файл с сохранёнными значениями регистров.
/// Формат `.vparam`: бинарный, little-endian:
///   "VPRM" | int32 версия(1) | uint16 идентификация | uint8 адрес ведомого | int64 DateTime.ToBinary сохранения | int32
///   число записей, затем (uint16 регистр, uint16 значение) × число записей.
/// </summary>
public sealed class ParamProfile
{
    public const string Extension = ".vparam";
    private const int FormatVersion = 1;

    /// <summary>Сохранённые значения: регистр → значение.</summary>
    public Dictionary<ushort, ushort> Values { get; } = new();

    public ushort Identity { get; set; }
    public byte Slave { get; set; }
    public DateTime SavedUtc { get; set; }

    public static void Save(string path, ushort identity, byte slave, IReadOnlyDictionary<ushort, ushort> values)
    {
        using var fs = File.Create(path);
        using var w = new BinaryWriter(fs, Encoding.UTF8);
        // Through the UTF-8 encoder each ASCII letter is one byte, and Load reads them back with
        // ReadChars(4) using the same encoding.
        w.Write(['V', 'P', 'R', 'M']);
        w.Write(FormatVersion);
        w.Write(identity);
        w.Write(slave);
        // The stored time is always the current UTC moment; the caller cannot supply it.
        w.Write(DateTime.UtcNow.ToBinary());
        w.Write(values.Count);
        foreach (var kv in values) { w.Write(kv.Key); w.Write(kv.Value); }
    }

    public static ParamProfile Load(string path)
    {
        using var fs = File.OpenRead(path);
        using var r = new BinaryReader(fs, Encoding.UTF8);
        var magic = r.ReadChars(4);
        if (magic.Length < 4 || magic[0] != 'V' || magic[1] != 'P' || magic[2] != 'R' || magic[3] != 'M')
            throw new InvalidDataException("Это не файл профиля параметров NORTAVEL (.vparam).");
        int ver = r.ReadInt32();
        if (ver != FormatVersion) throw new InvalidDataException($"Неподдерживаемая версия профиля: {ver}.");
        ushort identity = r.ReadUInt16();
        byte slave = r.ReadByte();
        var saved = DateTime.FromBinary(r.ReadInt64());
        // The count is not range-checked: a file with fewer pairs than n ends in
        // EndOfStreamException from the reader.
        int n = r.ReadInt32();
        var profile = new ParamProfile { Identity = identity, Slave = slave, SavedUtc = saved };
        for (int i = 0; i < n; i++)
        {
            ushort reg = r.ReadUInt16();
            ushort val = r.ReadUInt16();
            // The indexer assignment means a register repeated in the file keeps its last value
            // instead of throwing.
            profile.Values[reg] = val;
        }
        return profile;
    }
}
