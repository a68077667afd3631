namespace BriteDor.Core.Drive;

/// <summary>
/// Один отличившийся регистр при сравнении двух бэкапов.
/// </summary>
/// <param name="Address">Адрес регистра.</param>
/// <param name="Code">Код из reference-спеки.</param>
/// <param name="NameRu">Русское имя.</param>
/// <param name="RawA">«Было» (первый файл, raw uint16).</param>
/// <param name="RawB">«Стало» (второй файл, raw uint16).</param>
/// <param name="ValueA">«Было» в engineering units.</param>
/// <param name="ValueB">«Стало» в engineering units.</param>
public sealed record BackupDiffRow(
    ushort Address,
    string Code,
    string NameRu,
    ushort RawA,
    ushort RawB,
    double ValueA,
    double ValueB);
