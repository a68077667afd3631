/*
 * Turns a 16-bit drive status word into named flags and readable Russian labels. Decode tests one
 * bit per flag and keeps the whole word in Raw; bits 3–5 and 11 are not mapped to any flag.
 * ActiveLabels then lists the flags that are set.
 */
namespace BriteDor.Core.Drive;

/// <summary>Слово состояния привода.</summary>
public sealed class DriveStatus
{
    public ushort Raw { get; init; }

    public bool Ready { get; init; }          // бит 0
    public bool Enabled { get; init; }        // бит 1
    public bool Running { get; init; }        // бит 2
    public bool StartInhibit { get; init; }   // бит 6
    public bool Alarm { get; init; }          // бит 7 — предупреждение
    public bool AtSetpoint { get; init; }     // бит 8
    public bool TorqueLimit { get; init; }    // бит 9
    public bool SpeedLimit { get; init; }     // бит 10
    public bool LocalCtrl { get; init; }      // бит 12
    public bool ZeroSpeed { get; init; }      // бит 13
    public bool Reverse { get; init; }        // бит 14
    public bool Fault { get; init; }          // бит 15 — авария

    /// <summary>
    /// For example, 0x8007 sets bits 0, 1, 2 and 15, giving Ready, Enabled, Running and Fault,
    /// while every other flag stays false.
    /// </summary>
    public static DriveStatus Decode(ushort w) => new()
    {
        Raw = w,
        Ready = (w & (1 << 0)) != 0,
        Enabled = (w & (1 << 1)) != 0,
        Running = (w & (1 << 2)) != 0,
        StartInhibit = (w & (1 << 6)) != 0,
        Alarm = (w & (1 << 7)) != 0,
        AtSetpoint = (w & (1 << 8)) != 0,
        TorqueLimit = (w & (1 << 9)) != 0,
        SpeedLimit = (w & (1 << 10)) != 0,
        LocalCtrl = (w & (1 << 12)) != 0,
        ZeroSpeed = (w & (1 << 13)) != 0,
        Reverse = (w & (1 << 14)) != 0,
        Fault = (w & (1 << 15)) != 0,
    };

    /// <summary>
    /// Labels follow a fixed order, not bit order: Fault and Alarm come right after StartInhibit,
    /// so they appear before the setpoint, limit and direction states. A zero word yields nothing.
    /// </summary>
    public IEnumerable<string> ActiveLabels()
    {
        if (Ready) yield return "Готов";
        if (Enabled) yield return "Разрешён";
        if (Running) yield return "Работа";
        if (StartInhibit) yield return "Запрет пуска";
        if (Fault) yield return "Авария";
        if (Alarm) yield return "Предупреждение";
        if (AtSetpoint) yield return "На уставке";
        if (TorqueLimit) yield return "Ограничение момента";
        if (SpeedLimit) yield return "Ограничение скорости";
        if (LocalCtrl) yield return "Местное управление";
        if (ZeroSpeed) yield return "Нулевая скорость";
        if (Reverse) yield return "Реверс";
    }
}
