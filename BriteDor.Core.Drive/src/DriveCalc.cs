namespace BriteDor.Core.Drive;

/// <summary>
/// Расчёты по паспортной табличке и энергопараметрам.
/// Это инженерные ОЦЕНКИ, не измерения.
/// </summary>
public static class DriveCalc
{
    /// <summary>Число полюсов из "синхронной" скорости: 1500/1000/750 об/мин → 4/6/8.</summary>
    public static int PolesFromNameplate(double ratedRpm, double ratedHz)
    {
        if (ratedRpm <= 0 || ratedHz <= 0) return 0;
        // Poles = 120·f/n rounded to an even number: 50 Hz at 1460 rpm gives 4.11 pairs, rounded
        // to 4 pairs, so 4 poles.
        int poles = (int)Math.Round(120.0 * ratedHz / ratedRpm / 2.0) * 2;
        // The result is at least 2 poles, since a motor cannot have fewer.
        return Math.Max(2, poles);
    }

    /// <summary>Синхронная скорость, об/мин = 120·f/p.</summary>
    public static double SyncRpm(double hz, int poles) => poles <= 0 ? 0 : 120.0 * hz / poles;

    /// <summary>Скольжение, % = (ns − n)/ns · 100.</summary>
    public static double SlipPercent(double syncRpm, double ratedRpm)
        => syncRpm <= 0 ? 0 : (syncRpm - ratedRpm) / syncRpm * 100.0;

    /// <summary>
    /// Zero or negative poles yield 0 instead of dividing by zero.
    /// </summary>
    public static double RpmToHz(double rpm, int poles) => poles <= 0 ? 0 : rpm * poles / 120.0;
    public static double HzToRpm(double hz, int poles) => poles <= 0 ? 0 : 120.0 * hz / poles;
    public static double PercentToHz(double percent, double maxHz) => percent / 100.0 * maxHz;
    public static double HzToPercent(double hz, double maxHz) => maxHz == 0 ? 0 : hz / maxHz * 100.0;

    /// <summary>Небаланс фазных значений, %.</summary>
    public static double PhaseImbalancePercent(double a, double b, double c)
    {
        if (a <= 0 || b <= 0 || c <= 0)
            throw new ArgumentException("Все три значения фаз должны быть больше нуля.");
        double max = Math.Max(a, Math.Max(b, c)), min = Math.Min(a, Math.Min(b, c));
        double avg = (a + b + c) / 3.0;
        // Imbalance is estimated as 0.67·(max−min)/average; 400, 390, 410 V gives 0.67·20/400·100
        // ≈ 3.35 %.
        return 0.67 * (max - min) / avg * 100.0;
    }

    /// <summary>
    /// Диапазон нормального напряжения шины DC при питании от сети:
    /// нижняя граница = 1.35·U_line, верхняя (без нагрузки) — √2·U_line.
    /// </summary>
    public static (double min, double maxNoLoad) ExpectedDcBusRange(double mainsV)
    {
        if (mainsV <= 0) throw new ArgumentException("Напряжение сети должно быть больше нуля.");
        // For 400 V mains the range is 540 V under load up to about 566 V with no load.
        return (1.35 * mainsV, Math.Sqrt(2.0) * mainsV);
    }
}
