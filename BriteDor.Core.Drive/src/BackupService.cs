using System.Text.Json;
using BriteDor.Core.Modbus;
using BriteDor.Core.Registers;

namespace BriteDor.Core.Drive;

/// <summary>
/// Полный бэкап параметров привода. Сохраняет RAW-значения по адресу.
/// Чтение идёт блоками — одна транзакция на группу.
/// </summary>
public sealed class DriveBackup
{
    /// <summary>
    /// Load rejects any file whose signature differs from this value.
    /// </summary>
    public string Signature { get; set; } = "VBAK1";
    public string CreatedUtc { get; set; } = "";
    public ushort Identity { get; set; }
    public string Note { get; set; } = "";
    /// <summary>адрес (hex) → raw.</summary>
    public Dictionary<string, ushort> Values { get; set; } = new();

    public int Count => Values.Count;

    public void Save(string path)
        => File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));

    public static DriveBackup Load(string path)
    {
        // A file containing JSON null deserializes to null and is rejected here.
        var b = JsonSerializer.Deserialize<DriveBackup>(File.ReadAllText(path))
                ?? throw new InvalidOperationException("Пустой/нечитаемый файл бэкапа");
        if (b.Signature != "VBAK1")
            throw new InvalidOperationException("Неверный формат файла .vbak");
        return b;
    }

    /// <summary>Все записанные пары (адрес, raw) из бэкапа.</summary>
    public IEnumerable<(ushort Address, ushort Raw)> Entries()
        => Values.Select(kv => (ParseAddr(kv.Key), kv.Value));

    /// <summary>Эталонные пары, отличающиеся от текущего значения привода.</summary>
    public IReadOnlyList<(ushort Addr, ushort Raw)> DeltaTargets(Func<ushort, ushort> readCurrent)
    {
        var list = new List<(ushort, ushort)>();
        foreach (var (addr, raw) in Entries())
        {
            ushort cur;
            try { cur = readCurrent(addr); } catch (ModbusException) { continue; }
            if (cur != raw) list.Add((addr, raw));
        }
        return list;
    }

    /// <summary>
    /// Keys are stored as "0x" plus four uppercase hex digits, so address 10 becomes "0x000A" and a
    /// repeated address overwrites its value.
    /// </summary>
    public void Set(ushort address, ushort value) => Values[$"0x{address:X4}"] = value;

    private static ushort ParseAddr(string s)
    {
        s = s.Trim();
        // The "0x" prefix is optional and case-insensitive, so hand-edited keys such as "0a" or
        // "0X000A" also parse; a non-hex key throws.
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[2..];
        return ushort.Parse(s, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture);
    }
}

public static class BackupService
{
    /// <summary>Считывает ВСЕ параметры (по группам) в бэкап.</summary>
    public static DriveBackup Read(DriveController d, string createdUtc, string note = "",
                                   Action<int, int>? progress = null)
    {
        // A failed identity read is stored as 0 instead of stopping the backup.
        var b = new DriveBackup { Identity = SafeIdentity(d), CreatedUtc = createdUtc, Note = note };
        var groups = d.Registers.Groups.ToList();
        for (int i = 0; i < groups.Count; i++)
        {
            foreach (var (p, raw) in d.ReadGroupBlock(groups[i]))
                if (p.Writable) b.Set(p.Address, raw);
            // Progress counts groups, not parameters.
            progress?.Invoke(i + 1, groups.Count);
        }
        return b;
    }

    /// <summary>Записывает в привод только записываемые уставки из бэкапа (с откатом при сбое).</summary>
    public static BatchWriteReport Restore(DriveController d, DriveBackup b,
                                           bool rollbackOnError = true, Action<int, int>? progress = null)
    {
        var changes = new List<(ushort, ushort)>();
        foreach (var (addr, raw) in b.Entries())
        {
            var info = d.Registers.ByAddress(addr);
            // Addresses unknown to the current register map, or read-only on it, are dropped
            // before writing.
            if (info != null && info.Writable) changes.Add((addr, raw));
        }
        return BatchWriter.Apply(d, changes, rollbackOnError, progress);
    }

    /// <summary>Дельта-восстановление: шлёт в привод только те записываемые параметры бэкапа,
    /// которые отличаются от текущего значения.</summary>
    public static BatchWriteReport RestoreDelta(DriveController d, DriveBackup golden,
                                                bool rollbackOnError = true, Action<int, int>? progress = null)
    {
        var delta = new List<(ushort addr, ushort raw)>();
        foreach (var (addr, raw) in golden.Entries())
        {
            ushort cur;
            var info = d.Registers.ByAddress(addr);
            if (info is null || !info.Writable) continue;
            // An address the drive rejects now (Modbus exception) is left out of the delta and is
            // therefore not written; a lost connection fails the restore.
            try { cur = d.ReadParameterRaw(addr); } catch (ModbusException) { continue; }
            if (cur != raw) delta.Add((addr, raw));
        }
        return BatchWriter.Apply(d, delta, rollbackOnError, progress);
    }

    private static ushort SafeIdentity(DriveController d)
    { try { return d.ReadIdentity(); } catch { return 0; } }
}
