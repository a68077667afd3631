/*
 * Picks a frequency drive from a catalog for a motor, sizing it both by continuous current and by
 * the starting torque that the drive's overload rating can deliver. LoadCatalog turns rows of the
 * embedded drive_catalog.csv into DriveModel records. An unparsable overload becomes 150 and other
 * unparsable numbers become 0. Select validates the request, works out the motor current, and
 * keeps the models for the mains family sorted by rated current. It returns the smallest model
 * that passes both tests, along with advice and warnings.
 */
namespace BriteDor.Core.Drive;

/// <summary>Результат подбора: выбранная модель и расчётные поправки.</summary>
public sealed record SelectionResult(
    DriveModel? SelectedModel,
    double MotorCurrent,
    double RequiredCurrent,
    double OverSizePercent,
    bool Raised,
    IReadOnlyList<string> Recommendations,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Подбор преобразователя под двигатель (коэффициенты перегрузки берутся из каталога).
/// </summary>
public static class DriveSelector
{
    /// <summary>Каталог моделей из встроенной таблицы drive_catalog.csv (столбцы — как у <see cref="DriveModel"/>).</summary>
    public static IReadOnlyList<DriveModel> LoadCatalog() => EmbeddedCsv.Read("drive_catalog.csv")
        .Where(f => f.Length >= 7)
        .Select(f => new DriveModel(f[0], f[1], EmbeddedCsv.ParseInvariant(f[2], 0), EmbeddedCsv.ParseInvariant(f[3], 0), f[4],
            (int)EmbeddedCsv.ParseInvariant(f[5], 150), EmbeddedCsv.ParseInvariant(f[6], 0)))
        .ToList();

    /// <summary>
    /// Throws ArgumentException on invalid input, and a null SelectedModel means no model passed
    /// both tests.
    /// </summary>
    public static SelectionResult Select(SelectionRequest r, IReadOnlyList<DriveModel> catalog)
    {
        if (r.MotorKw <= 0 && r.MotorCurrentA <= 0) throw new ArgumentException("Задайте мощность двигателя (кВт) или его ток (А).");
        if (r.MainsVoltageV <= 0) throw new ArgumentException("Напряжение сети должно быть больше нуля.");
        if (r.RequiredTorquePercent <= 0) throw new ArgumentException("Пусковой момент должен быть больше нуля.");
        if (r.CableLengthM < 0) throw new ArgumentException("Длина кабеля не может быть отрицательной.");

        // A positive nameplate current takes priority; otherwise the current is computed from
        // power, voltage, cosφ and efficiency.
        double iMotor = r.MotorCurrentA > 0
            ? r.MotorCurrentA
            : CableCalc.MotorCurrent(r.MotorKw, r.MainsVoltageV, r.CosPhi, r.Efficiency);

        // семейство сети: ≥300 В → 3ф. 380; иначе — 1/3ф. 220
        string mainsKey = r.MainsVoltageV >= 300 ? "380" : "220";
        // Mains is matched by substring, and sorting by ascending current makes each
        // FirstOrDefault below return the smallest fit.
        var pool = catalog.Where(m => m.Mains.Contains(mainsKey)).OrderBy(m => m.CurrentA).ToList();

        double torqueFrac = r.RequiredTorquePercent / 100.0;

        var byCurrent = pool.FirstOrDefault(m => m.CurrentA >= iMotor);
        // Overload current must cover the torque share. For a 10 A motor at 200 %, a 12 A model
        // with 150 % overload gives 18 A, which is below 20 A, so it is skipped; a 14 A model
        // gives 21 A and wins.
        var byTorque = pool.FirstOrDefault(m => m.CurrentA >= iMotor && m.CurrentA * m.OverloadPercent / 100.0 >= iMotor * torqueFrac);

        bool raised = byTorque is not null && byCurrent is not null && byTorque.CurrentA > byCurrent.CurrentA;
        double ovl = (byTorque?.OverloadPercent ?? 150) / 100.0;
        // Without a fitting model the overload defaults to 150 %, so 10 A at 200 % gives max(10,
        // 13.3) = 13.3 A.
        double required = Math.Max(iMotor, iMotor * torqueFrac / ovl);
        // A 14 A drive for a 10 A motor is 40 % oversized.
        double overSize = byTorque is null ? 0 : (byTorque.CurrentA / iMotor - 1) * 100.0;

        var rec = new List<string>();
        if (r.FrequentBraking) rec.Add("Тормозной резистор (рассчитать: Инструменты → «Торможение и резистор»).");
        if (r.RequiredTorquePercent >= 200)
            rec.Add("Векторное управление с датчиком (энкодер + PG-карта) — пусковой момент ≥ 200 %.");
        // Only the stronger cable remedy is added.
        if (r.CableLengthM > 100) rec.Add($"Синусный фильтр на выходе — кабель {r.CableLengthM:0} м (> 100 м).");
        else if (r.CableLengthM > 50) rec.Add($"Моторный дроссель (du/dt) — кабель {r.CableLengthM:0} м (> 50 м).");
        if (byTorque is not null && byTorque.PowerKw >= 30)
            rec.Add("Сетевой дроссель на вводе — снижает гармоники и броски (мощность ≥ 30 кВт).");

        var warn = new List<string>();
        if (byTorque is null)
            warn.Add(byCurrent is null
                ? $"В каталоге нет модели на сеть {mainsKey} В с током ≥ {iMotor:0.#} А — дополните файл каталога."
                : $"Длительный ток есть, но пусковой момент {r.RequiredTorquePercent} % не обеспечивается ни одной моделью каталога.");
        if (raised && byTorque is not null)
            warn.Add($"Типоразмер поднят из-за пускового момента {r.RequiredTorquePercent} % (> перегрузки {byTorque.OverloadPercent} %).");
        if (r.MotorCurrentA <= 0)
            warn.Add($"Ток двигателя рассчитан из мощности (cosφ={r.CosPhi:0.##}, КПД={r.Efficiency:0.##}) — сверьте с шильдиком.");

        return new SelectionResult(byTorque, iMotor, required, overSize, raised, rec, warn);
    }
}
