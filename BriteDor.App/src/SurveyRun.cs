/*
 * Runs one pass of the commissioning questionnaire and turns its answers into parameter writes, a
 * mechanism profile and a wiring choice. The step list starts with the mechanism question alone.
 * Choosing a different mechanism replaces every later step with that mechanism's steps, while
 * Index moves forward on each answer and back on Back. Answers are kept by step id and survive
 * step changes. Writes and Wiring, however, only look at ids in the current list, so answers to
 * steps that were dropped are ignored. Callers check Done before reading Current.
 */
using BriteDor.Core.Drive;
using static BriteDor.App.CommissionWiringDiagram;

namespace BriteDor.App;

/// <summary>
/// Один проход опроса мастера: сначала механизм, затем шаги CommissionSurvey.StepsFor(механизм).
/// Ответы превращаются в записи параметров, профиль механизма и конфигурацию схемы подключения.
/// </summary>
internal sealed class SurveyRun
{
    /// <summary>
    /// The mechanism step always stays at position 0, which RemoveRange(1, …) in Choose relies on.
    /// </summary>
    private readonly List<CommissionSurvey.Step> _steps = [CommissionSurvey.Mechanism()];
    /// <summary>
    /// An answer is either an option or a number, and the other half is null.
    /// </summary>
    private readonly Dictionary<string, (CommissionSurvey.Opt? Opt, double? Number)> _answers = new();

    public int Index { get; private set; }
    public int Count => _steps.Count;
    /// <summary>
    /// Once Index passes the last step, Current would throw an out-of-range error.
    /// </summary>
    public bool Done => Index >= _steps.Count;
    public CommissionSurvey.Step Current => _steps[Index];

    /// <summary>Механизм: pump/fan/conveyor/compressor/crane/other.</summary>
    public string App { get; private set; } = "";
    public string AppLabel { get; private set; } = "";

    public void Choose(CommissionSurvey.Opt option)
    {
        _answers[Current.Id] = (option, null);
        // The tail is rebuilt only when the mechanism actually changes; going back and picking the
        // same one keeps the later steps.
        if (Current.Id == "app" && option.App != App)
        {
            App = option.App;
            AppLabel = option.Label;
            _steps.RemoveRange(1, _steps.Count - 1);
            _steps.AddRange(CommissionSurvey.StepsFor(App));
        }
        // Index also advances past the last step, which is how Done becomes true.
        Index++;
    }

    /// <summary>Число в единицах параметра; null — «пропустить — не трогать».</summary>
    public void Enter(double? value)
    {
        // A null number is still stored; Writes then skips the step because Number has no value.
        _answers[Current.Id] = (null, value);
        Index++;
    }

    public void Back()
    {
        // Back stops at the first step. The answer of the step left behind stays stored until a
        // new answer overwrites it.
        if (Index > 0) Index--;
    }

    /// <summary>Записи параметров по ответам (только шаги текущего механизма).</summary>
    public IReadOnlyList<(ParameterInfo Param, ushort Raw, string Text)> Writes(RegisterMap regs)
    {
        var list = new List<(ParameterInfo, ushort, string)>();
        foreach (var step in _steps)
        {
            // Steps without an answer add nothing.
            if (!_answers.TryGetValue(step.Id, out var a)) continue;
            // An option with a non-empty code known to the register map writes its own raw value.
            // Otherwise a numeric answer is converted from display units by the parameter. Codes
            // missing from the map add nothing.
            if (a.Opt is { Code.Length: > 0 } o && regs.ByCode(o.Code) is { } p)
                list.Add((p, unchecked((ushort)o.Raw), $"{o.Code} = {o.Raw} ({o.Label})"));
            else if (a.Number is { } v && regs.ByCode(step.NumCode) is { } q)
                list.Add((q, q.FromDisplay(v), $"{step.NumCode} = {v:0.###} {step.Unit}"));
        }
        // The writes come out in step order.
        return list;
    }

    /// <summary>Профиль механизма для рекомендаций; у «другого» профиля нет.</summary>
    public ApplicationKind? Kind => App switch
    {
        "pump" => ApplicationKind.Pump,
        "fan" => ApplicationKind.Fan,
        "conveyor" => ApplicationKind.Conveyor,
        "compressor" => ApplicationKind.Compressor,
        "crane" => ApplicationKind.HoistCrane,
        _ => null,
    };

    /// <summary>Схема по ответам: источник команд 10.00, задание 21.00, тормоз 42.00, резистор.</summary>
    public (CtrlKind Ctrl, SpdKind Spd, bool Brake, bool Resistor) Wiring()
    {
        // Gives the chosen option's raw value only if that step is in the current list; numeric
        // answers and unanswered steps give null.
        int? Raw(string id) => _steps.Any(s => s.Id == id) && _answers.TryGetValue(id, out var a) ? a.Opt?.Raw : null;
        // Raw 3 selects terminals and 5 selects fieldbus; anything else, including no answer,
        // falls back to panel.
        var ctrl = Raw("cmd") switch { 3 => CtrlKind.Terminals, 5 => CtrlKind.Fieldbus, _ => CtrlKind.Panel };
        // Raw 515, 517 and 527 select the analog and fieldbus kinds; anything else falls back to
        // panel.
        var spd = Raw("spd") switch { 515 => SpdKind.AnalogPot, 517 => SpdKind.AnalogSignal, 527 => SpdKind.Fieldbus, _ => SpdKind.Panel };
        // The resistor is on if any current step's chosen option is both a resistor question and a
        // yes.
        bool resistor = _steps.Any(s => _answers.TryGetValue(s.Id, out var a) && a.Opt is { Resistor: true, ResistorYes: true });
        // The brake is on only when the brake step's option has raw 1.
        return (ctrl, spd, Raw("brake") == 1, resistor);
    }
}
