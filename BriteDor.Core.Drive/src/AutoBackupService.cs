/*
 * Makes timestamped backup files of a drive's parameters in a folder, prunes old ones, lists them
 * and compares two backups. Create reads the drive, saves under a name built from the stamp, then
 * calls Rotate. ParseStamp is how Rotate and History recognise and order files, so a file whose
 * name does not parse is neither deleted nor listed.
 */
using System.Globalization;
using BriteDor.Core;

namespace BriteDor.Core.Drive;

public static class AutoBackupService
{
    public const string FilePrefix = "auto_";
    public const string FileExtension = ".vbak";
    public const int MaxFiles = 30;
    public const string DefaultFolderName = "backups";
    private const string StampFormat = "yyyy-MM-dd_HH-mm-ss";

    public static string FileNameFor(DateTime stamp) =>
        FilePrefix + stamp.ToString(StampFormat, CultureInfo.InvariantCulture) + FileExtension;

    public static DateTime? ParseStamp(string fileName)
    {
        var name = Path.GetFileName(fileName);
        if (!name.StartsWith(FilePrefix, StringComparison.OrdinalIgnoreCase) ||
            !name.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase))
            return null;
        // Strips the prefix and extension so only the stamp text is parsed exactly; a bare prefix
        // plus extension leaves an empty string, which fails to parse and gives null.
        var core = name[FilePrefix.Length..^FileExtension.Length];
        return DateTime.TryParseExact(core, StampFormat, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var dt) ? dt : null;
    }

    public static AutoBackupEntry Create(DriveController d, string folder, DateTime stamp,
        Action<int, int>? progress = null, CancellationToken ct = default)
    {
        // Cancellation is checked inside the progress callback, so a long read stops midway with
        // OperationCanceledException. The backup's own timestamp is the current UTC time, not the
        // stamp used for the file name.
        var backup = BackupService.Read(d, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            "авто-бэкап при подключении",
            (cur, total) => { ct.ThrowIfCancellationRequested(); progress?.Invoke(cur, total); });
        ct.ThrowIfCancellationRequested();
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, FileNameFor(stamp));
        backup.Save(path);
        // Rotating after the save counts the new file toward the limit.
        Rotate(folder);
        return new AutoBackupEntry(path, stamp, backup.Count);
    }

    public static int Rotate(string folder, int keep = MaxFiles)
    {
        if (!Directory.Exists(folder)) return 0;
        // Sorted newest first by parsed stamp; everything after the first keep entries is stale,
        // and a negative keep deletes them all.
        var stale = Directory.GetFiles(folder, FilePrefix + "*" + FileExtension)
            .Select(p => (p, stamp: ParseStamp(p)))
            .Where(x => x.stamp.HasValue)
            .OrderByDescending(x => x.stamp)
            .Skip(Math.Max(0, keep))
            .Select(x => x.p);
        var deleted = 0;
        foreach (var path in stale)
        {
            // A file that cannot be deleted is not counted, so the result can be lower than the
            // number of stale files.
            try { File.Delete(path); deleted++; } catch { /* файл занят — пропускаем */ }
        }
        return deleted;
    }

    public static IReadOnlyList<AutoBackupEntry> History(string folder)
    {
        var list = new List<AutoBackupEntry>();
        if (!Directory.Exists(folder)) return list;
        foreach (var path in Directory.GetFiles(folder, FilePrefix + "*" + FileExtension))
        {
            if (ParseStamp(path) is not { } stamp) continue;
            // Each file is fully loaded only to count its entries.
            try { list.Add(new AutoBackupEntry(path, stamp, DriveBackup.Load(path).Count)); }
            catch { /* «битый» файл в истории не показываем как набор */ }
        }
        return list.OrderByDescending(e => e.Stamp).ToList();
    }

    /// <summary>Разница двух наборов: подключённый привод vs бэкап. Одинаковые — не показываем.</summary>
    public static IReadOnlyList<BackupDiffRow> Diff(
        DriveBackup a, DriveBackup b, RegisterMap registers, ParameterNames? names = null)
    {
        var av = a.Entries().ToDictionary(e => e.Address, e => e.Raw);
        var bv = b.Entries().ToDictionary(e => e.Address, e => e.Raw);
        // Only addresses present in both backups are compared; a fills the factory columns and b
        // the current ones.
        return DeviationReport.Diff(
                registers.All.Where(p => av.ContainsKey(p.Address) && bv.ContainsKey(p.Address)),
                addr => av[addr], addr => bv[addr])
            .Select(d => new BackupDiffRow(d.Param.Address, d.Param.Code,
                names?.Name(d.Param.Code) ?? "", d.FactoryRaw, d.CurrentRaw, d.FactoryValue, d.CurrentValue))
            .OrderBy(r => r.Address)
            .ToList();
    }
}
