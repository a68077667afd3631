namespace BriteDor.Core.Drive;

/// <summary>
/// Analysis result for tuning diagnostics of speed control (register 723 Ki / 724 Kp) — the
/// "правильная последовательность" of NORTAVEL manual "Tests on the System Optimization" applied
/// to the actually recorded response. Times are in the seconds of the recording time axis.
/// </summary>
public sealed record StepMetrics(
    double RiseTimeSeconds,    // time 10%→90%; double.NaN if the response never reached 90%
    double OvershootPercent,   // how far the peak goes above the final value, percent
    double SettleTimeSeconds,  // last moment the response was outside ±5% of the final value
    double SteadyStateError,   // mean of the last 10% of samples − target value (in signal units)
    int OscillationCount,      // sign changes of the signed deviation from the target (after first reaching it)
    string Verdict,            // one-line overall verdict in Russian
    IReadOnlyList<string> Recommendations); // tuning hints in Russian (never empty; "optimal" if none)

/// <summary>
/// Step-response analysis for tuning register 723 (Ki) / 724 (Kp) of the Nortavel drive's speed
/// controller directly from an actually recorded (oscilloscope) response — the
/// "Правильная последовательность" of NORTAVEL manual "Tests on the System Optimization" applied to
/// real recorded data. Pure numeric core: no I/O, no clock, no drive.
/// </summary>
public static class StepResponse
{
    // Recommendation texts (Russian) — stable user-facing strings.
    public const string RecHighOvershoot = "Уменьшите пропорциональный коэффициент (Kp) или увеличьте время интегрирования (Ti).";
    public const string RecSluggish = "Отклик вялый: можно увеличить Kp.";
    public const string RecMarginal = "Контур на грани устойчивости: существенно уменьшите Kp.";
    public const string RecStaticError = "Велика статическая ошибка: уменьшите Ti (усилите интегральную составляющую).";
    public const string RecOptimal = "Отклик близок к оптимальному.";

    public static StepMetrics Analyze(double[] t, double[] y, double y0, double y1)
    {
        if (t == null || y == null || t.Length == 0 || y.Length == 0)
            throw new ArgumentException("Нет данных отклика: запись пуста.");
        if (t.Length != y.Length)
            throw new ArgumentException("Массивы времени и отклика имеют разную длину.");
        if (t.Length < 4)
            throw new ArgumentException("Слишком короткая запись: для анализа нужно не менее 4 выборок.");
        // Delta may be negative for a downward step; dividing by it later keeps the normalized
        // response rising from 0 to 1 either way.
        var delta = y1 - y0;
        if (Math.Abs(delta) < 1e-9)
            throw new ArgumentException("Уровни задания до и после совпадают (y1 = y0) — скачка нет, анализ невозможен.");
        // Only the ends of the time axis are checked; samples in between are assumed to be in
        // increasing order.
        var duration = t[^1] - t[0];
        if (duration <= 0)
            throw new ArgumentException("Время записи не возрастает — некорректная ось времени.");

        var n = y.Length;
        // s(t) = (y(t) − y0) / (y1 − y0): the response normalized to a unit step.
        var s = new double[n];
        // Example: y0 = 0, y1 = 1500, y = 1650 gives s = 1.1, a 10% overshoot.
        for (var i = 0; i < n; i++) s[i] = (y[i] - y0) / delta;

        var rise = ComputeRiseTime(t, s);

        // OvershootPercent: how far the peak goes above the final value, percent.
        var peak = s[0];
        foreach (var v in s) if (v > peak) peak = v;
        // Negative values are clamped to 0, so a response that never passes the target reports no
        // overshoot.
        var overshoot = Math.Max(0.0, (peak - 1.0) * 100.0);

        // SettleTimeSeconds: last moment the response was outside ±5% of the final value
        // (0 if it was already inside the band from the first sample).
        var settle = 0.0;
        for (var i = 0; i < n; i++)
            if (Math.Abs(s[i] - 1.0) > 0.05) settle = t[i] - t[0];

        // SteadyStateError: mean of the last 10% of samples (at least 1) − target value.
        var tail = Math.Max(1, n / 10);
        double sum = 0;
        for (var i = n - tail; i < n; i++) sum += y[i];
        var mean = sum / tail;
        // Unlike the other metrics this uses raw y, so the error is in signal units and its sign
        // is kept: negative means the speed stays below the target.
        var steady = mean - y1;

        var (osc, osP1, osP2) = CountOscillations(s);
        // Underdamped requires enough sign changes, a noticeable first swing, and a last swing
        // still above half of the first one (the oscillation is not dying out).
        var underdamped = osc >= 4 && osP1 >= 0.05 && osP2 > 0.5 * osP1;

        var recs = new List<string>();
        if (overshoot > 20.0) recs.Add(RecHighOvershoot);
        // A missing 90% crossing (NaN) also counts as sluggish. Without that, a NaN compare would
        // always be false.
        var sluggish = overshoot < 2.0 && (double.IsNaN(rise) || rise > 0.3 * duration);
        if (sluggish) recs.Add(RecSluggish);
        if (underdamped) recs.Add(RecMarginal);
        // The threshold is 5% of the step height, e.g. 75 rpm for a 1500 rpm step.
        var staticError = Math.Abs(steady) > 0.05 * Math.Abs(delta);
        if (staticError) recs.Add(RecStaticError);
        if (recs.Count == 0) recs.Add(RecOptimal);

        // Verdict priority is underdamped, then overshoot, then sluggish, then static error. Only
        // one verdict is given even when several recommendations apply.
        var verdict = underdamped ? "Контур неустойчив или на грани устойчивости — колебания не затухают."
            : overshoot > 20.0 ? "Колебательный отклик с большим перерегулированием."
            : sluggish ? "Передемпфированный (вялый) отклик."
            : staticError ? "Отклик устойчив, но с заметной статической ошибкой."
            : RecOptimal;

        return new StepMetrics(rise, overshoot, settle, steady, osc, verdict, recs);
    }

    // First time s(t) crossed 0.1, and first time it crossed 0.9, linearly interpolated
    // between neighbouring samples. NaN if the threshold was never crossed (no 0.9 level reached).
    private static double ComputeRiseTime(double[] t, double[] s)
    {
        var t10 = FirstCrossing(t, s, 0.1);
        var t90 = FirstCrossing(t, s, 0.9);
        // Rise time needs both crossings; a response that reaches 10% but not 90% gives NaN.
        if (t10 is null || t90 is null) return double.NaN;
        return t90.Value - t10.Value;
    }

    private static double? FirstCrossing(double[] t, double[] s, double level)
    {
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] >= level)
            {
                // A first sample already at the level has no earlier point to interpolate from, so
                // the crossing time is t[0].
                if (i == 0) return t[0];
                var ds = s[i] - s[i - 1];
                // A flat or falling step between samples cannot be interpolated, so the earlier
                // sample time is used.
                var frac = ds > 1e-12 ? (level - s[i - 1]) / ds : 0.0;
                // Example: s goes 0.8 to 1.0 over 0.1 s; level 0.9 gives frac 0.5, a crossing 0.05
                // s after the earlier sample.
                return t[i - 1] + (t[i] - t[i - 1]) * Math.Clamp(frac, 0.0, 1.0);
            }
        }
        return null;
    }

    // Counted from the first sample reaching the target: sign changes of the signed deviation
    // from the target (samples inside ±0.01 of the target are ignored as a dead band). Also returns
    // the largest deviations (max |s−1|) in the first and last 25% of samples from that point, used
    // by the caller to tell a dying oscillation from a sustained one.
    private static (int count, double firstWindow, double lastWindow) CountOscillations(double[] s)
    {
        // Index of the first sample at/above 1.0. If the target is never reached, there are no oscillations.
        var peakIdx = -1;
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] >= 1.0)
            {
                peakIdx = i;
                break;
            }
        }
        // A response that never reaches the target gets a count of 0, which can never meet the
        // underdamped test in Analyze.
        if (peakIdx < 0) return (0, 0.0, 0.0);

        var count = 0;
        var prevSign = 0;
        for (var i = peakIdx; i < s.Length; i++)
        {
            var d = s[i] - 1.0;
            // Without the ±1% dead band, noise around the target would add false sign changes.
            if (Math.Abs(d) < 0.01) continue; // dead band
            var sign = d > 0 ? 1 : -1;
            // The first sign change after peakIdx is not counted, so the count means crossings of
            // the target.
            if (prevSign != 0 && sign != prevSign) count++;
            prevSign = sign;
        }

        // Oscillation magnitude in the first and last 25% of the samples from that point.
        var postCount = s.Length - peakIdx;
        // Windows are at least 1 sample. With few samples after peakIdx the two windows can
        // overlap or be the same.
        var windowSize = Math.Max(1, postCount / 4);
        var firstWindow = 0.0;
        for (var i = peakIdx; i < peakIdx + windowSize; i++)
            firstWindow = Math.Max(firstWindow, Math.Abs(s[i] - 1.0));
        var lastWindow = 0.0;
        for (var i = s.Length - windowSize; i < s.Length; i++)
            lastWindow = Math.Max(lastWindow, Math.Abs(s[i] - 1.0));

        return (count, firstWindow, lastWindow);
    }
}
