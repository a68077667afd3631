namespace BriteDor.Core.Drive;

/// <summary>
/// Регистровый профиль управления приводом: адреса регистров, управляющие слова
/// и кодировка уставки.
/// </summary>
public sealed class ControlProfile
{
    // Идентичность / статус / управление
    public ushort IdentityRegister { get; set; } = 2305;
    /// <summary>
    /// These defaults are only starting values; every address and control word is a settable
    /// property and can be changed per drive.
    /// </summary>
    public ushort StatusRegister { get; set; } = 4;
    /// <summary>Код активной аварии (0 — аварии нет).</summary>
    public ushort FaultCodeRegister { get; set; } = 5;
    public ushort ControlWordRegister { get; set; } = 1;

    // Джог
    public ushort JogDirRegister { get; set; } = 2570;
    public ushort JogRunRegister { get; set; } = 2568;
    public ushort EmergencyStopRegister { get; set; } = 2573;

    // Задания скорости/момента и источники задания.
    public ushort SetpointRegister0 { get; set; } = 2;
    public ushort SetpointRegister1 { get; set; } = 3;
    public ushort SpeedRefSourceRegister { get; set; } = 5376;
    public ushort TorqueRefSourceRegister { get; set; } = 6144;

    // ── Управляющие слова ──────────────────────────────────────────────────
    public ushort CtrlStop { get; set; } = 0x0881;
    /// <summary>
    /// Encoding clamps to ±100 % and then casts through short, so 100 % in PercentQ15 gives 0x7FFF
    /// and -100 % gives 0x8001.
    /// </summary>
    public ushort CtrlRunForward { get; set; } = 0x0882;
    public ushort CtrlRunReverse { get; set; } = 0x0981;

    // Короткие целевые записи.
    public ushort JogArm { get; set; } = 1;
    public ushort JogOn { get; set; } = 1;
    public ushort EStopRelease { get; set; } = 1;

    /// <summary>Кодировка уставки по режиму масштаба (регистры 0x0002/0x0003).</summary>
    public ushort EncodeSetpoint(double percent) => SetpointMode switch
    {
        SetpointScaleMode.PercentQ15 => (ushort)(short)Math.Round(Math.Clamp(percent, -100, 100) / 100.0 * 0x7FFF),
        SetpointScaleMode.FixedQ8_8 => (ushort)(short)Math.Round(Math.Clamp(percent, -100, 100) / 100.0 * 0x100),
        SetpointScaleMode.Tenths => (ushort)(short)Math.Round(Math.Clamp(percent, -100, 100) * 10),
        _ => (ushort)(short)Math.Round(Math.Clamp(percent, -100, 100)),
    };

    /// <summary>
    /// Decoding inverts EncodeSetpoint for the same SetpointMode; in Tenths, 505 decodes to 50.5 %.
    /// Round trips can differ by the rounding step, about 0.003 % in PercentQ15.
    /// </summary>
    public double DecodeSetpoint(ushort word)
    {
        // The word is read as signed, so negative setpoints (reverse) decode below zero.
        short s = Num.Signed16(word);
        return SetpointMode switch
        {
            SetpointScaleMode.PercentQ15 => s / (double)0x7FFF * 100,
            SetpointScaleMode.FixedQ8_8 => s / (double)0x100 * 100,
            SetpointScaleMode.Tenths => s / 10.0,
            _ => s,
        };
    }

    /// <summary>Кодировка уставки 0x0002/0x0003 (percent 0x7FFF, десятые доли, фикс-точка 8.8).</summary>
    public SetpointScaleMode SetpointMode { get; set; }

    // Разделение ОТКЛЮЧЕНИЯ и ОСТАНОВА.
    public ushort JogOff { get; set; } = 0;
    /// <summary>
    /// The zero "off" words are kept apart from the arm/on/release words above, so disengaging is a
    /// separate write from engaging.
    /// </summary>
    public ushort EStopEngage { get; set; } = 0;
    public int MaxRpm { get; set; } = 1500;
}

/// <summary>Кодировка уставки: Q15 (100 % = 0x7FFF), фикс-точка 8.8, десятые доли процента или целые проценты.</summary>
public enum SetpointScaleMode { PercentQ15, FixedQ8_8, Tenths, Percent }
