/*
 * Builds two tabs: a fault-code reference with symptom causes, and a log of fault events with a
 * Pareto table by code. The code grid, the lookup box and the symptom list all feed one
 * description box. Pareto rows are filtered by the period picked in the combo. _faultLog is
 * created in BuildFaultTabs, so ShowFaultLog can only run after that method has started.
 */
using BriteDor.Core.Drive;

namespace BriteDor.App;

/// <summary>Вкладки «Коды аварий» (справочник и симптомы) и «Журнал аварий» (события и Парето).</summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Order matters: the combo at 24 lists these captions in the same order, so SelectedIndex
    /// picks the entry directly. A null Span means no time cutoff.
    /// </summary>
    private static readonly (string Caption, TimeSpan? Span)[] ParetoPeriods =
    {
        ("за всё время", null), ("за 24 часа", TimeSpan.FromDays(1)), ("за 7 дней", TimeSpan.FromDays(7)), ("за 30 дней", TimeSpan.FromDays(30)),
    };

    private readonly FaultTable _faultTable = FaultTable.LoadDefault();
    private readonly FaultAdvice _faultAdvice = FaultAdvice.LoadDefault();
    /// <summary>
    /// Holds null until BuildFaultTabs assigns it; calling ShowFaultLog before then would throw
    /// NullReferenceException.
    /// </summary>
    private FaultLog _faultLog = null!;
    private readonly DataGridView _faultCodes = Ui.Grid("Код", "Авария", "Bezeichnung");
    private readonly TextBox _faultInfo = Ui.Memo();
    private readonly TextBox _faultLookup = new() { Width = 80, Margin = new Padding(0, 4, 8, 4) };
    private readonly ListBox _symptoms = new() { IntegralHeight = false, BorderStyle = BorderStyle.None };
    private readonly TextBox _causes = Ui.Memo();
    private readonly DataGridView _faultEvents = Ui.Grid("Время", "Код", "Авария");
    private readonly DataGridView _pareto = Ui.Grid("Код", "Авария", "Случаев", "%", "Накопл. %", "Последний");
    private readonly ComboBox _paretoPeriod = Ui.Combo(ParetoPeriods.Select(p => (object)p.Caption).ToArray());

    private void BuildFaultTabs()
    {
        _faultLog = new FaultLog(AppSettings.PathOf(FaultHistory.DefaultFileName), _faultTable);
        // Version-dependent codes get a " *" suffix in the first column, which ties them to the
        // compatibility note built at 42.
        Fill(_faultCodes, _faultTable.All.OrderBy(kv => kv.Key).Select(kv => new object[]
            { kv.Key + (FaultReference.VersionDependent(kv.Key) ? " *" : ""), kv.Value.NameRu, kv.Value.NameDe }));
        _faultCodes.SelectionChanged += (_, _) =>
        {
            // The cell holds text such as "12 *", so the marker is trimmed before parsing: "12 *"
            // → "12". The pattern check skips the case where there is no current row.
            if (_faultCodes.CurrentRow?.Cells[0].Value is string c) ShowFault(int.Parse(c.TrimEnd(' ', '*')));
        };
        _faultLookup.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) LookupFault(); };
        _symptoms.Items.AddRange(SymptomGuide.Items.Select(s => (object)s.Title).ToArray());
        _symptoms.SelectedIndexChanged += (_, _) =>
        {
            // SelectedIndex is -1 when the selection is cleared. Items were added in
            // SymptomGuide.Items order, so the index maps straight to the matching entry.
            if (_symptoms.SelectedIndex >= 0)
                _causes.Text = string.Join(Environment.NewLine, SymptomGuide.Items[_symptoms.SelectedIndex].Causes.Select(c => "• " + c));
        };
        var note = Ui.Label("* " + FirmwareInfo.CompatibilityNote, muted: true);
        note.MaximumSize = new Size(1200, 0);
        Ui.Stack(Page("Коды аварий"),
            Ui.Row(Ui.Label("Код аварии:"), _faultLookup, Ui.Button("Показать", LookupFault)),
            Ui.Row(note),
            Ui.Split(Ui.Split(_faultCodes, _faultInfo, false, 520),
                Ui.Split(_symptoms, _causes, false, 700), true, 230));
        // Shows the lowest code at start; the count check is needed because Min throws on an empty
        // key set.
        if (_faultTable.All.Count > 0) ShowFault(_faultTable.All.Keys.Min());

        _paretoPeriod.Width = 160;
        _paretoPeriod.SelectedIndexChanged += (_, _) => ShowFaultLog();
        Ui.Stack(Page("Журнал аварий"),
            Ui.Row(Ui.Label("События аварий активного привода (фронт бита аварии при опросе), новые сверху.", muted: true)),
            Ui.Row(Ui.Label("Парето по кодам:"), _paretoPeriod),
            Ui.Split(_faultEvents, _pareto, true, 240));
        ShowFaultLog();
    }

    private void ShowFault(int code) => _faultInfo.Text = FaultReference.Describe(_faultTable, _faultAdvice, code);

    private void LookupFault()
    {
        if (int.TryParse(_faultLookup.Text.Trim(), out int code)) ShowFault(code);
        else _faultInfo.Text = "Введите номер кода аварии.";
    }

    private void ShowFaultLog()
    {
        var events = _faultLog.Events();
        // Reversing the order returned by Events() puts its last element on top, which matches the
        // "newest on top" note on the tab.
        Fill(_faultEvents, events.AsEnumerable().Reverse().Select(e => new object[]
            { e.TimestampUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"), e.Code, e.Name }));
        // The combo starts with no selection (-1), and Math.Max turns that into index 0, "all
        // time".
        var span = ParetoPeriods[Math.Max(0, _paretoPeriod.SelectedIndex)].Span;
        // A span becomes an absolute UTC cutoff, for example 7 days gives UtcNow minus 7 days,
        // while null passes no cutoff. Times are converted to local time only for display.
        Fill(_pareto, FaultHistory.Pareto(events, span is { } t ? DateTime.UtcNow - t : null).Select(r => new object[]
        {
            r.Code, r.Name, r.Count, $"{r.Percent:0.#}", $"{r.CumulativePercent:0.#}", r.Last.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
        }));
    }
}
