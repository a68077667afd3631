namespace BriteDor.Core.Drive;

/// <summary>Точка амплитудного спектра: частота, Гц, и амплитуда в единицах сигнала.</summary>
public readonly record struct SpectrumPoint(double FrequencyHz, double Amplitude);

/// <summary>Амплитудный спектр записанного сигнала (осциллограф): прямое ДПФ по записи.</summary>
public static class Spectrum
{
    /// <summary>
    /// Спектр отклонения сигнала от его среднего: амплитуды от 0 Гц до частоты Найквиста с шагом
    /// 1/(N·dt), где dt — средний шаг записи. Меньше двух выборок или время не растёт — пусто.
    /// </summary>
    public static SpectrumPoint[] Compute(IReadOnlyList<double> t, IReadOnlyList<double> y)
    {
        int n = Math.Min(t.Count, y.Count);
        if (n < 2) return [];
        double dt = (t[n - 1] - t[0]) / (n - 1);
        if (dt <= 0) return [];
        double mean = y.Take(n).Average();
        var points = new SpectrumPoint[n / 2 + 1];
        for (int k = 0; k < points.Length; k++)
        {
            double re = 0, im = 0;
            for (int i = 0; i < n; i++)
            {
                double a = 2 * Math.PI * k * i / n;
                re += (y[i] - mean) * Math.Cos(a);
                im -= (y[i] - mean) * Math.Sin(a);
            }
            // Одностороннее: амплитуда синуса на своей частоте; 0 Гц и Найквист не удваиваются.
            double scale = k == 0 || 2 * k == n ? 1.0 / n : 2.0 / n;
            points[k] = new SpectrumPoint(k / (n * dt), Math.Sqrt(re * re + im * im) * scale);
        }
        return points;
    }
}
