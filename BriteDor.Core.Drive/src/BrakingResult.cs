using System.Collections.Generic;

namespace BriteDor.Core.Drive;

/// <summary>
/// Результат расчёта параметров рекуперативного торможения.
/// </summary>
/// <param name="EnergyJ">Требуемая накопленная энергия, Дж.</param>
/// <param name="BrakePowerW">Требуемая мощность торможения, Вт.</param>
/// <param name="MinSafeDecelTime">Минимальное безопасное время торможения, с.</param>
/// <param name="NeedResistor">Нужен ли тормозной резистор.</param>
/// <param name="ResistorOhm">Рекомендуемое сопротивление резистора, Ом.</param>
/// <param name="ResistorPowerW">Рекомендуемая мощность резистора, Вт.</param>
/// <param name="Advice">Список советов по настройке и безопасности.</param>
public sealed record BrakingResult(
    double EnergyJ,
    double BrakePowerW,
    double MinSafeDecelTime,
    bool NeedResistor,
    double ResistorOhm,
    double ResistorPowerW,
    IReadOnlyList<string> Advice);
