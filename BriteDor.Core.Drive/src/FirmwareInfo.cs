namespace BriteDor.Core.Drive;

/// <summary>Drive identification: type and firmware version from the id word.</summary>
public static class FirmwareInfo
{
    /// <summary>Compatibility warning: meaning of codes 37–43 (STO/overload) depends on firmware version.</summary>
    public const string CompatibilityNote =
        "Внимание: смысл кодов аварий 37–43 (STO/перегрузка) зависит от версии прошивки "
        + "ES350/580/850 — сверяйте по руководству для вашей версии.";

    /// <summary>Decode id word: high = drive type, low = version.</summary>
    public static (int Type, int Version) Decode(ushort id) => (id >> 8, id & 0xFF);

    /// <summary>Type and version as text, with the raw id.</summary>
    public static string Describe(ushort id)
    {
        var (t, v) = Decode(id);
        // Always two hex digits for each part and four for the raw id.
        return $"тип 0x{t:X2}, версия 0x{v:X2}  (идентификация 0x{id:X4})";
    }

    public static bool FaultCodesVersionDependent => true;
}
