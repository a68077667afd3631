/*
 * Records one monitoring variable while the poll timer runs, draws it live, and after a stop
 * computes its spectrum and, on request, a step-response analysis. StartRecording creates the
 * Recording and speeds the poll up. While the flag is on, each poll reaches RecordPoll, which
 * appends the readings. StopRecording restores the interval and fills the spectrum. _recording
 * outlives the stop so AnalyzeRecording can work on the last capture, and the next start replaces
 * it.
 */
using System.Globalization;
using BriteDor.Core.Drive;

namespace BriteDor.App;

/// <summary>Вкладка «Осциллограф»: запись переменной мониторинга по опросу, анализ отклика и спектр.</summary>
public sealed partial class MainForm
{
    private readonly ComboBox _scopeVar = Ui.Combo();
    private readonly Label _scopeCount = Ui.Label("", muted: true);
    private readonly TextBox _scopeY0 = new() { Width = 80 }, _scopeY1 = new() { Width = 80 };
    private readonly TracePanel _trace = new();
    private readonly SpectrumPanel _spectrum = new();
    private readonly TextBox _scopeReport = Ui.Memo();
    /// <summary>
    /// Kept after StopRecording. It is null only until the first start, which AnalyzeRecording
    /// checks.
    /// </summary>
    private Recording? _recording;
    private bool _recordingOn;

    private void BuildScopeTab()
    {
        _scopeVar.Width = 300;
        // The combo entries follow the default map's variable order, and StartRecording uses the
        // selected index to pick the session monitor's variable at the same position.
        _scopeVar.Items.AddRange(MonitorMap.LoadDefault().Variables.Select(v => (object)$"{v.Code} {v.NameRu}").ToArray());
        _scopeVar.SelectedIndex = 0;
        Ui.Stack(Page("Осциллограф"),
            Ui.Row(Ui.Label("Переменная:"), _scopeVar, Ui.Button("Запись", StartRecording), Ui.Button("Стоп", StopRecording), _scopeCount),
            Ui.Row(Ui.Field("y0 (до скачка):", _scopeY0), Ui.Field("y1 (после):", _scopeY1),
                Ui.Label("пусто — первая и последняя выборки", muted: true), Ui.Button("Анализ отклика", AnalyzeRecording)),
            Ui.Split(_trace, Ui.Split(_spectrum, _scopeReport, true, 200), false, 560));
        // The spectrum stays empty until a recording is stopped.
        _spectrum.SetData("", Theme.Orange, []);
    }

    private void StartRecording()
    {
        if (ActiveDrive() is null) return;
        _recording = new Recording(_session!.Monitor.Variables[_scopeVar.SelectedIndex]);
        _recordingOn = true;
        // StopRecording sets the interval back to 500 ms.
        _poll.Interval = 100;               // во время записи опрос чаще: видна форма разгона
        _trace.SetData(_recording);
        _scopeCount.Text = "Запись…";
    }

    private void StopRecording()
    {
        // A stop without a running recording leaves the interval, counter and spectrum untouched.
        if (!_recordingOn) return;
        _recordingOn = false;
        _poll.Interval = 500;
        var rec = _recording!;
        _scopeCount.Text = $"Записано выборок: {rec.Y.Count}";
        _spectrum.SetData($"Спектр: {rec.Variable.NameRu}", Theme.Orange, Spectrum.Compute(rec.T, rec.Y));
    }

    /// <summary>Выборка очередного опроса (вызывается из ShowPoll).</summary>
    private void RecordPoll(IReadOnlyList<MonitorReading> readings)
    {
        if (!_recordingOn) return;
        _recording!.Add(readings);
        _scopeCount.Text = $"Запись… выборок: {_recording.Y.Count}";
        _trace.Invalidate();
    }

    private void AnalyzeRecording()
    {
        if (_recording == null) { _scopeReport.Text = "Сначала сделайте запись."; return; }
        // A blank or non-numeric box gives null, so Analyze receives no level for that side, which
        // the hint on the row describes as first and last samples. Commas become dots, so "1,5"
        // parses as 1.5 under the invariant culture.
        double? Level(TextBox b) => double.TryParse(b.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
        try
        {
            var m = _recording.Analyze(Level(_scopeY0), Level(_scopeY1));
            _scopeReport.Text = string.Join(Environment.NewLine, new[]
            {
                m.Verdict,
                "Время нарастания 10→90 %: " + (double.IsNaN(m.RiseTimeSeconds) ? "90 % не достигнуто" : $"{m.RiseTimeSeconds:0.###} с"),
                $"Перерегулирование: {m.OvershootPercent:0.#} %; время установления (±5 %): {m.SettleTimeSeconds:0.###} с",
                $"Статическая ошибка: {m.SteadyStateError:0.###} {_recording.Variable.Unit}; колебаний: {m.OscillationCount}",
            }.Concat(m.Recommendations.Select(r => "• " + r)));
        }
        catch (ArgumentException ex) { _scopeReport.Text = "Анализ невозможен: " + ex.Message; }
    }
}
