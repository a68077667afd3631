using System;
using System.IO;
using System.Text.Json;

namespace BriteDor.Core.Drive;

/// <summary>
/// An auto-backup snapshot: the backup file path, when it was taken and how many parameters it holds.
/// </summary>
public sealed record AutoBackupEntry(string Path, DateTime Stamp, int ParamCount)
{
    /// <summary>
    /// Fully qualified because the Path property hides the System.IO.Path class.
    /// </summary>
    public string FileName => System.IO.Path.GetFileName(Path);
}
