using System;

namespace BriteDor.Core.Modbus;

/// <summary>
/// Одна запись лога обмена: отправленный кадр, полученный кадр и момент времени.
/// Используется как для окна лога в реальном времени, так и для сохранения/воспроизведения сессии.
/// </summary>
public sealed record FrameLogEntry(DateTime Time, byte[] Request, byte[] Response)
{
    /// <summary>Кадр в виде шестнадцатеричной строки вида "01 03 1A 40 00 01 22 55".</summary>
    public static string ToHex(byte[] d) => d is null || d.Length == 0
        ? "(пусто)"
        : BitConverter.ToString(d).Replace('-', ' ');

    /// <summary>
    /// Recomputed on every read; a null or empty request shows the placeholder text instead of
    /// throwing.
    /// </summary>
    public string RequestHex => ToHex(Request);
    /// <summary>
    /// The same rule applies to the response, so an entry with no reply still renders in the log.
    /// </summary>
    public string ResponseHex => ToHex(Response);
}
