namespace BriteDor.Core.Drive;

/// <summary>One live register reading with its scaled value.</summary>
public sealed record MonitorReading(MonitorVariable Variable, int Raw, double Value)
{
    /// <summary>
    /// Rounds to three decimals without trailing zeros, e.g. 12.5 and "V" give "12.5 V"; no unit
    /// means no space.
    /// </summary>
    public string Display => string.IsNullOrEmpty(Variable.Unit)
        ? $"{Value:0.###}"
        : $"{Value:0.###} {Variable.Unit}";
}

/// <summary>One step of a diagnostic checklist.</summary>
public sealed record DiagStep(string Id, string Section, string Title, string Method,
    string Expect, string OnFail);

/// <summary>Состояние шага прозвонки; Pending — ещё не выполнен.</summary>
public enum DiagState { Pending, Ok, Fail, Skipped }
