namespace BriteDor.Core.Drive;

/// <summary>
/// Результат записи одного регистра с верификацией read-back.
/// </summary>
/// <param name="Address">Адрес регистра.</param>
/// <param name="Requested">Записанное значение.</param>
/// <param name="ReadBack">Read-back значение, или null если не удалось.</param>
/// <param name="Status">Статус результата.</param>
/// <param name="Error">Сообщение об ошибке, если было.</param>
public sealed record WriteResult(
    ushort Address,
    ushort Requested,
    ushort? ReadBack,
    WriteStatus Status,
    string? Error = null);

/// <summary>Итог записи одного регистра.</summary>
public enum WriteStatus { Written, Mismatch, Error, RolledBack }
