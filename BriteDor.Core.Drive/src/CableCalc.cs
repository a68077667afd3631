using System.Linq;

namespace BriteDor.Core.Drive;

/// <summary>
/// Подбор сечения медного кабеля питания асинхронного двигателя формула:
/// I_дв ≈ Pn·1000 / (√3 ·U·cosφ·η), сечение по нагреву — наименьшее из стандартного ряда,
/// допустимый ток которого не ниже номинала защиты, и затем проверка падения напряжения.
/// Все значения ориентировочные (медь, нормальные условия); уточняются по ПУЭ (табл. 1.3.6).
/// </summary>
public static class CableCalc
{
    /// <summary>
    /// Copper resistivity is in Ω·mm²/m, so dividing by the section in mm² gives Ω per metre.
    /// </summary>
    private const double RhoCu = 0.0175;
    private const double ReactancePerM = 8e-05;

    /// <summary>
    /// Sections and Ampacity are parallel arrays indexed together and must stay the same length and
    /// in ascending order.
    /// </summary>
    private static readonly double[] Sections = { 1.5, 2.5, 4, 6, 10, 16, 25, 35, 50, 70, 95, 120, 150, 185, 240 };
    private static readonly double[] Ampacity = { 19.5, 27, 36, 46, 63, 85, 112, 138, 168, 213, 258, 299, 344, 392, 461 };
    /// <summary>
    /// Must be ascending, because the first rating not below the target is taken.
    /// </summary>
    private static readonly double[] BreakerRatings = { 6, 10, 13, 16, 20, 25, 32, 40, 50, 63, 80, 100, 125, 160, 200, 250, 315, 400, 500, 630 };

    /// <summary>
    /// Оценка номинального тока двигателя по мощности, напряжению, cosφ и КПД.
    /// </summary>
    public static double MotorCurrent(double powerKw, double voltageV, double cosPhi, double efficiency)
        => powerKw * 1000.0 / (Math.Sqrt(3.0) * voltageV * cosPhi * efficiency);

    /// <summary>
    /// Подбор сечения медного кабеля. Если MotorCurrentA задан (>0) — берём его,
    /// иначе оцениваем по PowerKw/U/cosφ/η.
    /// BreakerMargin — запас номинала защиты над iМотора (по умолчанию 125%).
    /// MaxDropPercent — допустимое падение напряжения на длинной линии, в % от U (по умолчанию 5%).
    /// </summary>
    public static CableResult Compute(
        double powerKw,
        double motorCurrentA,
        double voltageV,
        double cosPhi,
        double efficiency,
        double lengthM,
        double maxDropPercent = 5.0,
        double breakerMargin = 1.25)
    {
        if (voltageV <= 0)
            throw new ArgumentException("Напряжение сети должно быть больше нуля.");
        if (cosPhi <= 0 || cosPhi > 1)
            throw new ArgumentException("Коэффициент мощности cosφ должен быть в диапазоне (0; 1].");
        if (efficiency <= 0 || efficiency > 1)
            throw new ArgumentException("КПД должен быть в диапазоне (0; 1].");
        if (lengthM < 0)
            throw new ArgumentException("Длина кабеля не может быть отрицательной.");
        if (maxDropPercent <= 0)
            throw new ArgumentException("Допустимое падение напряжения должно быть больше нуля.");
        if (breakerMargin < 1.0)
            throw new ArgumentException("Запас номинала защиты должен быть не меньше 1.");

        // An explicit current wins; power is used only when no positive current is given.
        double iMotor = motorCurrentA > 0
            ? motorCurrentA
            : (powerKw > 0
                ? MotorCurrent(powerKw, voltageV, cosPhi, efficiency)
                : throw new ArgumentException("Задайте мощность двигателя (кВт) или его ток (А)."));

        double breakerTarget = iMotor * breakerMargin;
        // Above 630 A the largest rating is returned, and breakerOutOfRange flags that case.
        double breakerRating = BreakerRatings.FirstOrDefault(b => b >= breakerTarget, BreakerRatings[^1]);
        bool breakerOutOfRange = breakerTarget > BreakerRatings[^1];

        // Сечение по нагреву — наименьшее из ряда, чей допустимый ток ≥ выбранного номинала защиты.
        int index = 0;
        while (index < Sections.Length - 1 && Ampacity[index] < breakerRating) index++;
        // This is true only when even 240 mm² cannot carry the breaker rating, because the loop
        // stopped at the last index.
        bool breakerAbove240 = Ampacity[index] < breakerRating;

        // Падение напряжения на длинной линии — наименьшее из ряда, что уложит в допуск.
        double sinPhi = Math.Sqrt(Math.Max(0.0, 1.0 - cosPhi * cosPhi));
        // Line-to-line drop: √3·I·L·(R'·cosφ + X'·sinφ). For example, 20 A over 100 m on 2.5 mm²
        // at cosφ 0.85 gives about 20.7 V.
        double DropV(double section)
            => Math.Sqrt(3.0) * iMotor * lengthM * (RhoCu / section * cosPhi + ReactancePerM * sinPhi);

        bool upgraded = false;
        // The index only grows, so the heating choice is never reduced; at 240 mm² it stops even
        // if the drop is still too high.
        while (index < Sections.Length - 1 && DropV(Sections[index]) / voltageV * 100.0 > maxDropPercent)
        {
            index++;
            upgraded = true;
        }

        double recSection = Sections[index];
        double recAmpacity = Ampacity[index];
        // The drop is recomputed for the final section, so dropOk can be false when the series
        // runs out.
        double dropV = DropV(recSection);
        double dropPercent = dropV / voltageV * 100.0;
        bool dropOk = dropPercent <= maxDropPercent;

        var messages = new List<string>
        {
            FormattableString.Invariant($"Тепловую защиту привода/реле настроить на номинальный ток двигателя {iMotor:0.#} А.")
        };
        if (upgraded) messages.Add(FormattableString.Invariant($"Сечение увеличено из-за падения напряжения на длинной линии ({lengthM:0} м)."));
        if (!dropOk) messages.Add(FormattableString.Invariant($"Падение напряжения {dropPercent:0.#} % превышает допустимые {maxDropPercent:0.#} %: увеличьте сечение, уменьшите длину или проложите параллельные кабели."));
        if (breakerOutOfRange) messages.Add("Ток превышает стандартный ряд защиты до 630 А — подберите аппарат и кабель по проекту.");
        if (breakerAbove240) messages.Add("Номинал защиты превышает допустимый ток кабеля 240 мм² — нужен кабель большего сечения или параллельные жилы.");
        messages.Add("Значения ориентировочные (медь, нормальные условия). Уточните по ПУЭ (табл. 1.3.6), температуре и условиям прокладки.");

        return new CableResult(iMotor, recSection, recAmpacity, breakerRating, dropV, dropPercent, dropOk, messages);
    }
}
