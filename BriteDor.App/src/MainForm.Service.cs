/*
 * Builds the service tab with three inner pages: backup files, register-map diagnostics, and a
 * manual power-circuit checklist. Drive reads run through RunInBackground, and their progress is
 * posted back to the UI with BeginInvoke. Restore and file comparison load .vbak files, and every
 * comparison ends in ShowDiff, which fills _diff and writes a summary to _serviceReport. Map
 * diagnostics stream one line per result into _mapReport and poll _mapCancel to stop.
 * Power-circuit step marks live only in _diag, keyed by step Id, and ShowSteps redraws the table
 * and verdict from it after every change.
 */
using System.Globalization;
using BriteDor.Core.Drive;

namespace BriteDor.App;

/// <summary>Вкладка «Обслуживание»: бэкапы и восстановление, диагностика карты регистров, прозвонка силовых цепей.</summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Display names for step states, also used as captions of the marking buttons. ShowSteps
    /// indexes this dictionary directly, so every state in use needs an entry.
    /// </summary>
    private static readonly Dictionary<DiagState, string> DiagNames = new()
    {
        [DiagState.Pending] = "не выполнен", [DiagState.Ok] = "норма", [DiagState.Fail] = "ОТКАЗ", [DiagState.Skipped] = "пропущен",
    };

    private readonly DataGridView _history = Ui.Grid("Файл", "Снят", "Параметров");
    private readonly DataGridView _diff = Ui.Grid("Код", "Параметр", "Было", "Стало");
    private readonly TextBox _serviceReport = Ui.Memo();
    private readonly Label _serviceState = Ui.Label("", muted: true);
    private readonly TextBox _mapReport = Ui.Memo();
    private readonly DataGridView _steps = Ui.Grid("Узел", "Проверка", "Как измерять", "Норма", "Состояние");
    private readonly TextBox _stepHint = Ui.Memo();
    private readonly Label _verdict = Ui.Label("");
    /// <summary>
    /// User marks keyed by step Id. A step without an entry is shown as Pending.
    /// </summary>
    private readonly Dictionary<string, DiagState> _diag = new();
    /// <summary>
    /// Set by the cancel button and read by the callback passed to MapDiagnostics.Run. It is reset
    /// at each start.
    /// </summary>
    private bool _mapCancel;

    /// <summary>
    /// The same folder is used for listing the history and for loading the entry chosen in
    /// CompareDriveWithEntry.
    /// </summary>
    private static string BackupsDir => AppSettings.PathOf(AutoBackupService.DefaultFolderName);

    private void BuildServiceTab()
    {
        var inner = new TabControl { Dock = DockStyle.Fill };
        var backups = new TabPage("Бэкапы") { Padding = new Padding(6) };
        var map = new TabPage("Диагностика карты регистров") { Padding = new Padding(6) };
        var power = new TabPage("Прозвонка силовых цепей") { Padding = new Padding(6) };
        inner.TabPages.AddRange([backups, map, power]);
        Page("Обслуживание").Controls.Add(inner);

        Ui.Stack(backups,
            Ui.Row(Ui.Button("Бэкап в файл…", BackupToFile), Ui.Button("Восстановить из файла…", () => RestoreFromFile(false)),
                Ui.Button("Дельта-восстановление…", () => RestoreFromFile(true)), Ui.Button("Сравнить два файла…", CompareFiles)),
            Ui.Row(Ui.Label("Автобэкапы при подключении:", muted: true), Ui.Button("Обновить список", ShowHistory),
                Ui.Button("Сравнить привод с выбранным", CompareDriveWithEntry), _serviceState),
            Ui.Split(_history, Ui.Split(_diff, _serviceReport, false, 520), true, 320));

        Ui.Stack(map, Ui.Row(Ui.Button("Запустить диагностику", RunMapDiagnostics), Ui.Button("Отмена", () => _mapCancel = true)), _mapReport);
        _mapReport.Font = new Font(FontFamily.GenericMonospace, 9f);

        var warning = Ui.Label(PowerDiagnostics.SafetyWarning);
        warning.MaximumSize = new Size(1200, 0);
        warning.ForeColor = Color.OrangeRed;
        _steps.SelectionChanged += (_, _) => ShowStepHint();
        _stepHint.Height = 90;
        // One button per DiagState. Each button marks the currently selected grid row through
        // SetStep.
        var states = DiagNames.Keys.Select(s => (Control)Ui.Button(DiagNames[s], () => SetStep(s))).ToArray();
        Ui.Stack(power, Ui.Row(warning),
            Ui.Row([Ui.Label("Отметить выбранный шаг:"), .. states]),
            Ui.Row(_verdict), _stepHint, _steps);
        _verdict.MaximumSize = new Size(1200, 0);
        // Fills the steps grid and verdict first, then the backup history list.
        ShowSteps();
        ShowHistory();
    }

    private void BackupToFile()
    {
        // The drive is captured before the dialog, so the background read uses that drive.
        if (ActiveDrive() is not { } d) return;
        using var dlg = new SaveFileDialog { Filter = "Бэкап привода (*.vbak)|*.vbak", FileName = "drive.vbak" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var path = dlg.FileName;
        RunInBackground(() =>
        {
            // The read runs off the UI thread, so the group progress text is marshalled back with
            // BeginInvoke. The stamp is the current UTC time in round-trip "o" format.
            var b = BackupService.Read(d, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), "бэкап из «Обслуживания»",
                (i, n) => BeginInvoke(new Action(() => _serviceState.Text = $"Чтение групп: {i} из {n}…")));
            // Saving is inside the background work, so a file write error also ends in the error
            // callback.
            b.Save(path);
            return b.Count;
        }, n => _serviceReport.Text = $"Бэкап сохранён: {path} ({n} параметров).", ex => _serviceReport.Text = "Бэкап не снят: " + ex.Message);
    }

    private void RestoreFromFile(bool delta)
    {
        if (ActiveDrive() is not { } d) return;
        using var dlg = new OpenFileDialog { Filter = "Бэкап привода (*.vbak)|*.vbak|Все файлы|*.*" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var b = DriveBackup.Load(dlg.FileName);
            // Delta mode calls RestoreDelta instead of Restore. Either report is described against
            // the drive's own registers.
            var report = delta ? BackupService.RestoreDelta(d, b) : BackupService.Restore(d, b);
            _serviceReport.Text = (delta ? "Дельта-восстановление" : "Восстановление") + $" из {Path.GetFileName(dlg.FileName)}:"
                                  + Environment.NewLine + ParamOps.Describe(report, d.Registers);
        }
        catch (Exception ex) { _serviceReport.Text = "Восстановление не удалось: " + ex.Message; }
    }

    private void CompareFiles()
    {
        using var a = new OpenFileDialog { Filter = "Бэкап привода (*.vbak)|*.vbak", Title = "Первый файл («было»)" };
        if (a.ShowDialog(this) != DialogResult.OK) return;
        using var b = new OpenFileDialog { Filter = "Бэкап привода (*.vbak)|*.vbak", Title = "Второй файл («стало»)" };
        if (b.ShowDialog(this) != DialogResult.OK) return;
        // The first file chosen is the "before" side of ShowDiff and the second is the "after"
        // side.
        try { ShowDiff(DriveBackup.Load(a.FileName), DriveBackup.Load(b.FileName), $"{Path.GetFileName(a.FileName)} → {Path.GetFileName(b.FileName)}"); }
        catch (Exception ex) { _serviceReport.Text = "Сравнение не удалось: " + ex.Message; }
    }

    private void ShowHistory()
    {
        var list = AutoBackupService.History(BackupsDir);
        Fill(_history, list.Select(e => new object[] { e.FileName, e.Stamp.ToString("dd.MM.yyyy HH:mm:ss"), e.ParamCount }));
        _serviceState.Text = $"В папке {BackupsDir}: {list.Count}";
    }

    private void CompareDriveWithEntry()
    {
        // Does nothing unless a history row with a file name in its first cell is selected and a
        // drive is active.
        if (_history.CurrentRow?.Cells[0].Value is not string file || ActiveDrive() is not { } d) return;
        // The drive is read in the background with an empty label. The saved file is loaded and
        // compared only in the success callback, with the file as "before".
        RunInBackground(() => BackupService.Read(d, ""), now =>
        {
            try { ShowDiff(DriveBackup.Load(Path.Combine(BackupsDir, file)), now, $"{file} → привод сейчас"); }
            catch (Exception ex) { _serviceReport.Text = "Сравнение не удалось: " + ex.Message; }
        }, ex => _serviceReport.Text = "Чтение привода не удалось: " + ex.Message);
    }

    private void ShowDiff(DriveBackup a, DriveBackup b, string title)
    {
        // The diff uses the form's register and name tables. Values are shown with at most three
        // decimals.
        var rows = AutoBackupService.Diff(a, b, _regs, _names);
        Fill(_diff, rows.Select(r => new object[] { r.Code, r.NameRu, $"{r.ValueA:0.###}", $"{r.ValueB:0.###}" }));
        _serviceReport.Text = $"{title}: различий {rows.Count}.";
    }

    private void RunMapDiagnostics()
    {
        if (ActiveDrive() is null) return;
        // The session is captured now, so the background run keeps using it.
        var s = _session!;
        _mapCancel = false;
        _mapReport.Text = "ДИАГНОСТИКА КАРТЫ РЕГИСТРОВ — идёт…" + Environment.NewLine;
        RunInBackground(() => MapDiagnostics.Run(s.Master, s.Profile, s.Monitor,
                r => BeginInvoke(new Action(() => _mapReport.AppendText($"{(r.IsOk ? "[OK]" : "[!!]")} 0x{r.Address:X4} {r.Label}: {r.Detail}{Environment.NewLine}"))),
                () => _mapCancel),
            results => _mapReport.Lines = MapDiagnostics.FormatReport(results).Replace("\r", "").Split('\n'),
            ex => _mapReport.AppendText("Прервано: " + ex.Message));
    }

    private void ShowSteps()
    {
        Fill(_steps, PowerDiagnostics.Steps.Select(s => new object[]
            { s.Section, s.Title, s.Method, s.Expect, DiagNames[_diag.TryGetValue(s.Id, out var st) ? st : DiagState.Pending] }));
        _verdict.Text = "Вердикт: " + PowerDiagnostics.Verdict(_diag);
    }

    private void SetStep(DiagState state)
    {
        int i = _steps.CurrentRow?.Index ?? -1;
        if (i < 0) return;
        // The row index maps straight to the step list. The whole grid and verdict are then
        // rebuilt from _diag.
        _diag[PowerDiagnostics.Steps[i].Id] = state;
        ShowSteps();
    }

    private void ShowStepHint()
    {
        int i = _steps.CurrentRow?.Index ?? -1;
        // Ignores the case of no selection or an index past the step list.
        if (i < 0 || i >= PowerDiagnostics.Steps.Count) return;
        var s = PowerDiagnostics.Steps[i];
        _stepHint.Lines = [$"{s.Section}: {s.Title}", "Как измерять: " + s.Method, "Норма: " + s.Expect, "При отказе: " + s.OnFail];
    }
}
