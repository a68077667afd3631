/*
 * Checks a parameter before it is written. CheckRange compares the raw word with raw bounds after
 * converting all three through Num.Signed16, and reports an error with display-scaled values.
 * IsDangerous flags a parameter by keywords in its English name. The two checks share no state.
 */
using BriteDor.Core.Registers;

namespace BriteDor.Core.Drive;

/// <summary>Проверка параметра перед записью: диапазон и «опасность».</summary>
public static class ConfigLinter
{
    /// <summary>Выходит ли raw за [min,max]; Ok, если границы неизвестны.</summary>
    public static LintResult CheckRange(ParameterInfo p, ushort raw, ushort? minRaw, ushort? maxRaw)
    {
        if (minRaw is null || maxRaw is null) return LintResult.Ok;
        int v = Num.Signed16(raw), mn = Num.Signed16(minRaw.Value), mx = Num.Signed16(maxRaw.Value);
        // Reversed bounds are swapped, so a min of 10 and a max of 5 check against 5…10.
        if (mn > mx) (mn, mx) = (mx, mn);
        if (v < mn || v > mx)
            return new LintResult(LintLevel.Error,
                $"значение {p.ToDisplay(raw):0.###} вне диапазона {p.ToDisplay(minRaw.Value):0.###}…{p.ToDisplay(maxRaw.Value):0.###}");
        return LintResult.Ok;
    }

    /// <summary>Параметр влияет на безопасность (двигательная защита).</summary>
    public static bool IsDangerous(string? enName)
    {
        // A null name becomes empty, so it is never dangerous; lowercasing makes matching
        // case-insensitive.
        string n = (enName ?? "").ToLowerInvariant();
        // For example, "Max Frequency" contains "max" and "freq", so it returns true.
        if (n.Contains("max") && (n.Contains("freq") || n.Contains("speed") || n.Contains("current") || n.Contains("volt"))) return true;
        if (n.Contains("motor") && (n.Contains("type") || n.Contains("rated") || n.Contains("control"))) return true;
        if (n.Contains("control mode") || n.Contains("ctrl mode")) return true;
        if (n.Contains("direction") || n.Contains("rotation") || n.Contains("phase")) return true;
        return false;
    }
}
