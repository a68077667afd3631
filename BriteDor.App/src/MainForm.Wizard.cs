/*
 * Runs a commissioning survey inline on one tab and keeps a commissioning checklist on another.
 * RenderSurvey rebuilds the survey panel from scratch for the current SurveyRun state: not
 * started, in progress or done. Every answer goes through Answer, which applies it, calls
 * FinishSurvey once the run is done, and re-renders. FinishSurvey writes the collected parameters
 * to a connected drive, lists the advice and application profile, and configures the wiring
 * diagram. Checklist grid rows follow _checklist.Items by index, and state or comment edits go
 * into _checklist before ShowChecklist redraws.
 */
using System.Globalization;
using BriteDor.Core.Drive;

namespace BriteDor.App;

/// <summary>Вкладки «Мастер ввода в эксплуатацию» (опрос → параметры, советы, схема) и «Проверки» (чек-лист).</summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Names for checklist states, also used as captions of the state buttons. ShowChecklist
    /// indexes this dictionary directly, so every state StateOf returns needs an entry.
    /// </summary>
    private static readonly Dictionary<ChecklistState, string> CheckNames = new()
    {
        [ChecklistState.NotChecked] = "не проверен", [ChecklistState.Passed] = "выполнен",
        [ChecklistState.Failed] = "не выполнен", [ChecklistState.Unverified] = "пропущен",
    };

    private readonly FlowLayoutPanel _surveyBox = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
    private readonly TextBox _surveyResult = Ui.Memo();
    private readonly CommissionWiringDiagram _diagram = new();
    /// <summary>
    /// Null until the first start, which RenderSurvey shows as an intro with a start button.
    /// </summary>
    private SurveyRun? _survey;

    private readonly TextBox _clObject = new() { Width = 260 }, _clDrive = new() { Width = 200 }, _clEngineer = new() { Width = 200 };
    private readonly DataGridView _clGrid = Ui.Grid("Раздел", "Пункт", "Обязат.", "Состояние", "Комментарий");
    private readonly TextBox _clComment = new() { Width = 500, Margin = new Padding(0, 4, 8, 4) };
    private readonly Label _clState = Ui.Label("");
    /// <summary>
    /// A fresh standard checklist exists from the start, so the grid has rows before anything is
    /// opened.
    /// </summary>
    private CommissioningChecklist _checklist = CommissioningChecklist.CreateStandard(DateTime.Now);

    private void BuildWizardTabs()
    {
        _surveyBox.Height = 330;
        Ui.Stack(Page("Мастер ввода в эксплуатацию"), _surveyBox, Ui.Split(_surveyResult, _diagram, false, 760));
        RenderSurvey();

        Ui.Weights(_clGrid, 14, 50, 7, 11, 24);
        // Shows the selected item's comment. Text is set only when it differs, which avoids
        // raising TextChanged for nothing.
        _clGrid.SelectionChanged += (_, _) =>
        {
            var comment = SelectedItem() is { } i ? _checklist.CommentOf(i.Id) : "";
            if (_clComment.Text != comment) _clComment.Text = comment;
        };
        _clComment.TextChanged += (_, _) =>
        {
            // Returns when nothing is selected or the text already matches the stored comment.
            // This also keeps the echo from SelectionChanged from counting as an edit.
            if (SelectedItem() is not { } i || _checklist.CommentOf(i.Id) == _clComment.Text) return;
            _checklist.SetComment(i.Id, _clComment.Text);
            // Completion is recalculated after each comment change. Only the comment cell of the
            // current row is updated, instead of refilling the grid.
            _checklist.UpdateCompletion(DateTime.Now);
            _clGrid.CurrentRow!.Cells[4].Value = _clComment.Text;
        };
        var states = CheckNames.Keys.Select(s => (Control)Ui.Button(CheckNames[s], () => SetCheck(s))).ToArray();
        Ui.Stack(Page("Проверки"),
            Ui.Row(Ui.Label("Объект:"), _clObject, Ui.Label("Привод:"), _clDrive, Ui.Label("Наладчик:"), _clEngineer),
            Ui.Row(Ui.Button("Новый чек-лист", NewChecklist), Ui.Button("Сохранить", SaveChecklist), Ui.Button("Открыть…", OpenChecklist)),
            Ui.Row([Ui.Label("Выбранный пункт:"), .. states]),
            Ui.Row(Ui.Label("Комментарий:"), _clComment),
            Ui.Row(_clState), _clGrid);
        ShowChecklist();
    }

    // ── Опрос мастера ──

    private void StartSurvey()
    {
        // A new run replaces any previous one and clears the old result text. The diagram is left
        // as it was.
        _survey = new SurveyRun();
        _surveyResult.Clear();
        RenderSurvey();
    }

    /// <summary>Текущий шаг опроса прямо на вкладке (без модальных окон).</summary>
    private void RenderSurvey()
    {
        // All controls are rebuilt on each call, with layout suspended while they are replaced.
        _surveyBox.SuspendLayout();
        _surveyBox.Controls.Clear();
        var items = new List<Control>();
        if (_survey == null)
        {
            items.Add(Ui.Label("Опрос подберёт параметры привода под механизм: 1 вопрос — 1 параметр."));
            items.Add(Ui.Button("Начать опрос", StartSurvey));
        }
        else if (!_survey.Done)
        {
            var step = _survey.Current;
            // The total count and application label appear only once AppLabel is non-empty, e.g.
            // "Шаг 2 из 7 · …"; otherwise just "Шаг 2".
            items.Add(Ui.Label($"Шаг {_survey.Index + 1}" + (_survey.AppLabel.Length > 0 ? $" из {_survey.Count} · {_survey.AppLabel}" : ""), muted: true));
            var question = Ui.Label(step.Question);
            question.Font = new Font(AppFonts.Ui, 11f, FontStyle.Bold);
            items.Add(question);
            items.Add(Ui.Label(step.Note, muted: true));
            if (step.Kind == CommissionSurvey.Kind.Choice)
                items.AddRange(step.Options.Select(o => Ui.Button(o.Label, () => Answer(() => _survey.Choose(o)))));
            else
            {
                var presets = step.Presets.Select(p => (Control)Ui.Button(p.Label, () => Answer(() => _survey.Enter(p.Value)))).ToList();
                // Skipping enters null as this step's value.
                if (step.AllowSkip) presets.Add(Ui.Button("пропустить — не трогать", () => Answer(() => _survey.Enter(null))));
                if (presets.Count > 0) items.Add(Ui.Row(presets.ToArray()));
                var exact = new TextBox { Width = 120, Margin = new Padding(0, 4, 8, 4) };
                var hint = Ui.Label("", muted: true);
                void Exact()
                {
                    // A comma is accepted as the decimal separator. Unparsable input keeps the
                    // step and shows a hint instead.
                    if (double.TryParse(exact.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                        Answer(() => _survey.Enter(v));
                    else hint.Text = "Введите число.";
                }
                exact.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) Exact(); };
                items.Add(Ui.Row(Ui.Label($"Точное значение, {step.Unit}:"), exact, Ui.Button("Далее", Exact), hint));
                // Focus is deferred with BeginInvoke because the box is not yet in the panel at
                // this point.
                BeginInvoke(new Action(() => exact.Focus()));
            }
            // Back is offered only after the first step. It re-renders directly, without going
            // through Answer.
            if (_survey.Index > 0) items.Add(Ui.Button("← Назад", () => { _survey.Back(); RenderSurvey(); }));
        }
        else
        {
            items.Add(Ui.Label($"Опрос завершён: {_survey.AppLabel}. Итог — ниже, схема подключения — справа."));
            items.Add(Ui.Row(Ui.Button("← Назад", () => { _survey.Back(); RenderSurvey(); }), Ui.Button("Новый опрос", StartSurvey)));
        }
        // Docking is cleared so the top-down flow panel lays the items out one after another.
        foreach (var c in items) c.Dock = DockStyle.None;
        _surveyBox.Controls.AddRange(items.ToArray());
        Theme.Apply(_surveyBox);
        _surveyBox.ResumeLayout();
        // The panel height follows its content plus 12 px, capped at 330. E.g. three 30 px items
        // with 8 px vertical margins give 126.
        _surveyBox.Height = Math.Min(330, items.Sum(c => c.Height + c.Margin.Vertical) + 12);
    }

    private void Answer(Action answer)
    {
        answer();
        // FinishSurvey runs before re-rendering, so the result text and diagram are ready when the
        // completion view appears.
        if (_survey!.Done) FinishSurvey();
        RenderSurvey();
    }

    /// <summary>Итог опроса: записи в привод (или список без привода), советы, профиль механизма и схема.</summary>
    private void FinishSurvey()
    {
        var s = _survey!;
        // Writes are computed from the form's register table whether or not a drive is connected,
        // so they can be listed in both cases.
        var writes = s.Writes(_regs);
        var text = new List<string>();
        string series = "";
        if (_session is { } session)
        {
            try
            {
                // The series from the drive identity labels the diagram. It stays empty only if
                // the identity read fails.
                series = DriveModelInfo.Series(FirmwareInfo.Decode(session.Drive.ReadIdentity()).Type);
                // All writes go as one batch of address and raw-value pairs.
                var report = BatchWriter.Apply(session.Drive, writes.Select(w => (w.Param.Address, w.Raw)).ToList());
                text.Add("Запись в привод (адрес " + session.Address + "):");
                text.Add(ParamOps.Describe(report, _regs));
            }
            catch (Exception ex) { text.Add("Запись в привод не удалась: " + ex.Message); }
        }
        else text.Add("Привод не подключён — параметры для записи:");
        // The parameter list is printed in both cases, after either the write report or the
        // not-connected note.
        text.AddRange(writes.Select(w => $"  {w.Text}  — {_names.Name(w.Param.Code)}"));
        text.Add("");
        text.Add("Советы по механизму:");
        text.AddRange(CommissionSurvey.Advice(s.App).Select(a => "• " + a));
        // The profile section appears only when the survey has determined a mechanism kind.
        if (s.Kind is { } kind)
        {
            var profile = ApplicationWizard.For(kind);
            text.Add("");
            text.Add($"Профиль «{profile.Name}»: {profile.Description}");
            text.AddRange(profile.Recommendations.Select(r =>
                $"• {r.Title}{(r.ParamCode.Length > 0 ? $" ({r.ParamCode})" : "")}: {r.RecommendedValue} — {r.Reason}"));
        }
        _surveyResult.Text = string.Join(Environment.NewLine, text);
        // Wiring options from the answers configure the diagram. Its title uses the series, or
        // "ПЧ" when unknown, plus the application label in lower case.
        var (ctrl, spd, brake, resistor) = s.Wiring();
        _diagram.SetConfig($"{(series.Length > 0 ? series : "ПЧ")} ({s.AppLabel.ToLowerInvariant()})", ctrl, spd, brake, resistor);
    }

    // ── Чек-лист ──

    private ChecklistItem? SelectedItem()
    {
        int i = _clGrid.CurrentRow?.Index ?? -1;
        // The row index maps straight to Items. No selection or an out-of-range row gives null.
        return i >= 0 && i < _checklist.Items.Count ? _checklist.Items[i] : null;
    }

    private void SetCheck(ChecklistState state)
    {
        if (SelectedItem() is not { } i) return;
        _checklist.SetState(i.Id, state);
        ShowChecklist();
    }

    private void ShowChecklist()
    {
        // Completion is updated before drawing, so the percentage, counts and CompletedAt are
        // current.
        _checklist.UpdateCompletion(DateTime.Now);
        // A section name is printed only on the first row of each run of equal sections.
        string prev = "";
        Fill(_clGrid, _checklist.Items.Select(i =>
        {
            var section = i.Section == prev ? "" : i.Section;
            prev = i.Section;
            return new object[] { section, i.Text, i.Required ? "да" : "", CheckNames[_checklist.StateOf(i.Id)], _checklist.CommentOf(i.Id) };
        }));
        var open = _checklist.OpenRequired();
        _clState.Text = $"Выполнено: {_checklist.PercentDone:0} % ({_checklist.ClosedCount} из {_checklist.TotalCount}); " +
                        $"открытых обязательных: {open.Count}" +
                        (_checklist.CompletedAt is { } done ? $"; завершён {done:dd.MM.yyyy HH:mm}" : "");
    }

    private void NewChecklist()
    {
        // Replaces the checklist entirely. The object, drive and engineer boxes keep their text
        // and are copied in on save.
        _checklist = CommissioningChecklist.CreateStandard(DateTime.Now);
        ShowChecklist();
    }

    private void SaveChecklist()
    {
        // Header fields are copied from the text boxes only at save time.
        _checklist.ObjectName = _clObject.Text;
        _checklist.DriveInfo = _clDrive.Text;
        _checklist.Engineer = _clEngineer.Text;
        try
        {
            var dir = AppSettings.PathOf(CommissioningChecklist.DefaultFolderName);
            Directory.CreateDirectory(dir);
            // The file name comes from the current time, inside the settings folder, which is
            // created if missing.
            var path = Path.Combine(dir, CommissioningChecklist.FileNameFor(DateTime.Now));
            _checklist.Save(path);
            _clState.Text = "Чек-лист сохранён: " + path;
        }
        catch (Exception ex) { Ui.Error(this, "Чек-лист не сохранён", ex); }
    }

    private void OpenChecklist()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = "Чек-лист (*.json)|*.json|Все файлы|*.*", InitialDirectory = AppSettings.PathOf(CommissioningChecklist.DefaultFolderName),
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // On a load failure, the current checklist is kept and the header boxes are not touched.
        try { _checklist = CommissioningChecklist.Load(dlg.FileName); }
        catch (Exception ex) { Ui.Error(this, "Чек-лист не открыт", ex); return; }
        _clObject.Text = _checklist.ObjectName;
        _clDrive.Text = _checklist.DriveInfo;
        _clEngineer.Text = _checklist.Engineer;
        ShowChecklist();
    }
}
