/*
 * Builds the Parameters, Parameter Sets and Project tabs and the handlers behind their buttons. On
 * the Parameters tab, the list is read in the background into _paramRows, filtered by search,
 * documented for the selected row, and read again after each write. A set stores writable raw
 * values by register address, while a project stores them by parameter code as int, so applying a
 * project maps codes back to addresses first. Every action that reaches the drive starts with
 * ActiveDrive, which shows a prompt and returns null when there is no session.
 */
using System.Globalization;
using BriteDor.Core.Drive;

namespace BriteDor.App;

/// <summary>Вкладки «Параметры», «Наборы параметров» и «Проект».</summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Reference catalogs are loaded once, when the form is constructed, and shared by all three
    /// tabs.
    /// </summary>
    private readonly ParameterNames _names = ParameterNames.LoadDefault();
    private readonly ParamDocs _docs = ParamDocs.LoadDefault();
    private readonly EnumCatalog _enums = EnumCatalog.LoadDefault();
    private readonly RegisterMap _regs = RegisterMap.LoadDefault();

    private readonly DataGridView _params = Ui.Grid("Код", "Параметр", "Значение", "Ед.", "Сырое", "Доступ", "Смысл");
    private readonly DataGridView _deviations = Ui.Grid("Код", "Параметр", "Заводское", "Текущее");
    private readonly TextBox _paramSearch = new() { Width = 220, Margin = new Padding(0, 4, 8, 4) };
    private readonly TextBox _paramDoc = Ui.Memo();
    private readonly TextBox _paramEdit = new() { Width = 120, Margin = new Padding(0, 4, 8, 4) };
    private readonly Label _paramState = Ui.Label("", muted: true);
    /// <summary>
    /// Result of the last full read, replaced as a whole each time; selection, the doc view and CSV
    /// export all work from it.
    /// </summary>
    private List<ParamRow> _paramRows = [];
    /// <summary>
    /// Null means show every row; otherwise it holds the set of parameter codes to show.
    /// </summary>
    private HashSet<string>? _paramFilter;

    private readonly DataGridView _setGrid = Ui.Grid("Код", "Параметр", "Значение", "Сырое");
    private readonly TextBox _setReport = Ui.Memo();
    private readonly Label _setInfo = Ui.Label("Набор не открыт", muted: true);
    /// <summary>
    /// Stays null until OpenSet succeeds, and ApplySet refuses to run without it.
    /// </summary>
    private ParamProfile? _set;

    private readonly TextBox _projName = new() { Width = 300 }, _projSeries = new() { Width = 300 }, _projModel = new() { Width = 300 };
    private readonly TextBox _projNotes = new() { Width = 600, Height = 60, Multiline = true };
    private readonly Label _projCreated = Ui.Label("");
    private readonly DataGridView _projGrid = Ui.Grid("Код", "Параметр", "Значение", "Сырое");
    private readonly TextBox _projReport = Ui.Memo();
    /// <summary>
    /// Replaced as a whole by ProjectFrom or Load; SaveProject copies the text boxes back into it.
    /// </summary>
    private DriveProject _project = new();

    private void BuildParamTabs()
    {
        // Seven weights, one for each column of _params.
        Ui.Weights(_params, 8, 30, 10, 8, 9, 7, 14);
        _params.SelectionChanged += (_, _) => ShowParamDoc();
        var right = new Panel { Dock = DockStyle.Fill };
        _paramDoc.Height = 150;
        Ui.Stack(right, _paramDoc,
            Ui.Row(Ui.Label("Новое значение:"), _paramEdit, Ui.Button("Записать", WriteParam)),
            Ui.Label("Отклонения от заводских значений:", muted: true), _deviations);
        _paramSearch.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) SearchParams(); };
        Ui.Stack(Page("Параметры"),
            Ui.Row(Ui.Button("Прочитать все", () => ReadParams()), Ui.Label("Поиск (имя или код):"), _paramSearch,
                Ui.Button("Найти", SearchParams), Ui.Button("Экспорт в CSV…", ExportParams),
                Ui.Button("Отклонения от заводских", ShowDeviations)),
            Ui.Row(_paramState), Ui.Split(_params, right, false, 460));

        Ui.Stack(Page("Наборы параметров"),
            Ui.Row(Ui.Button("Сохранить набор привода…", SaveSet), Ui.Button("Открыть набор…", OpenSet),
                Ui.Button("Применить к приводу", ApplySet)),
            Ui.Row(_setInfo), Ui.Split(_setGrid, _setReport, true, 150));

        // With two columns, adding a label and then its control for each pair fills the table one
        // row per field.
        var fields = new TableLayoutPanel { AutoSize = true, ColumnCount = 2 };
        foreach (var (caption, box) in new (string, Control)[]
                 { ("Название:", _projName), ("Серия:", _projSeries), ("Модель:", _projModel), ("Создан:", _projCreated), ("Заметки:", _projNotes) })
        {
            fields.Controls.Add(Ui.Label(caption));
            fields.Controls.Add(box);
        }
        Ui.Stack(Page("Проект"),
            Ui.Row(Ui.Button("Взять с привода", ProjectFromDrive), Ui.Button("Сохранить…", SaveProject),
                Ui.Button("Открыть…", OpenProject), Ui.Button("Записать значения в привод", ApplyProject)),
            fields, Ui.Split(_projGrid, _projReport, true, 150));
        // Fills the fields and grid from the initial empty project.
        ShowProject();
    }

    /// <summary>Активный привод; без подключения — подсказка и null.</summary>
    private DriveController? ActiveDrive()
    {
        if (_session != null) return _session.Drive;
        MessageBox.Show(this, "Сначала подключитесь к приводу (вкладка «Подключение»).", "NORTAVEL");
        return null;
    }

    // ── Параметры ──

    /// <summary>Чтение всех параметров; <paramref name="note"/> — итог записи, который остаётся на экране.</summary>
    private void ReadParams(string note = "")
    {
        if (ActiveDrive() is not { } d) return;
        _paramState.Text = "Чтение параметров по группам…";
        // ReadAll runs on a worker thread, and rows reach the UI thread through the done callback.
        // A non-empty note, which WriteParam passes with its result, replaces the count message.
        RunInBackground(() => ParamOps.ReadAll(d, _names), rows =>
        {
            _paramRows = rows;
            _paramState.Text = note.Length > 0 ? note : $"Прочитано параметров: {rows.Count}.";
            ShowParams();
        }, ex => _paramState.Text = "Чтение не удалось: " + ex.Message);
    }

    private void ShowParams()
    {
        // The code string in column 0 is what SelectedParam reads back later. Enum text is looked
        // up with the raw value read as signed 16-bit.
        Fill(_params, _paramRows.Where(r => _paramFilter == null || _paramFilter.Contains(r.Param.Code)).Select(r => new object[]
        {
            r.Param.Code, r.Name, $"{r.Value:0.###}", r.Param.Unit, $"0x{r.Raw:X4}", r.Param.Access,
            _enums.TextFor(r.Param.Address, Num.Signed16(r.Raw)) ?? "",
        }));
        // Refreshes the doc box, because refilling the grid can change the current row.
        ShowParamDoc();
    }

    private void SearchParams()
    {
        var q = _paramSearch.Text.Trim();
        // An empty query clears the filter. The count shown at 188 is the number of search hits,
        // which can be larger than the number of rows shown if some hits were not read.
        _paramFilter = q.Length == 0 ? null : _names.Search(q).Select(h => h.Code).ToHashSet();
        ShowParams();
        _paramState.Text = _paramFilter == null ? "Показаны все параметры." : $"Найдено: {_paramFilter.Count}.";
    }

    /// <summary>
    /// Maps the code in column 0 back to its ParamRow; gives null when there is no current row or
    /// the cell is not a string.
    /// </summary>
    private ParamRow? SelectedParam() =>
        _params.CurrentRow?.Cells[0].Value is string code ? _paramRows.FirstOrDefault(r => r.Param.Code == code) : null;

    private void ShowParamDoc()
    {
        if (SelectedParam() is not { } r) return;
        // The result may be null; the write-message line is shown only when it is non-null and its
        // message is non-empty.
        var doc = _docs.For(r.Param.Code);
        _paramDoc.Text = string.Join(Environment.NewLine,
            $"{r.Param.Code} — {r.Name} ({_names.NameEn(r.Param.Code)}), адрес 0x{r.Param.Address:X4}, доступ {r.Param.Access}",
            doc?.En ?? "Описания нет.",
            "Заводское значение: " + (FactoryDefaults.DefaultText(_docs, r.Param.Code) ?? "не указано"),
            "При записи: " + (doc is { WriteMsg.Length: > 0 } ? doc.Value.WriteMsg : "—"));
        // Invariant culture writes "." as the decimal point, which is what the parse at 210
        // expects.
        _paramEdit.Text = r.Value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private void WriteParam()
    {
        if (SelectedParam() is not { } r || ActiveDrive() is not { } d) return;
        if (!r.Param.Writable) { _paramState.Text = $"{r.Param.Code} только для чтения."; return; }
        // Commas are turned into points, so "12,5" parses as 12.5 under the invariant culture.
        if (!double.TryParse(_paramEdit.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
        {
            _paramState.Text = "Введите число.";
            return;
        }
        try
        {
            // The confirm callback returns true only when Yes is clicked in the warning dialog.
            // Write returns a message, whose line breaks are flattened so it fits the one-line
            // label. That message then becomes the note of a full re-read, so the screen shows
            // fresh values with the write result.
            ReadParams(ParamOps.Write(d, r.Param, v, _names.NameEn(r.Param.Code), q =>
                MessageBox.Show(this, q, "Опасный параметр", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                .Replace(Environment.NewLine, " "));
        }
        catch (Exception ex) { _paramState.Text = "Запись не удалась: " + ex.Message; }
    }

    private void ExportParams()
    {
        if (_paramRows.Count == 0) { _paramState.Text = "Сначала прочитайте параметры."; return; }
        using var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "parameters.csv" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Exports every row read, not only the filtered ones, so the reported count is
            // _paramRows.Count.
            Export.ParametersCsv(dlg.FileName, _paramRows.Select(r => (r.Param.Code, r.Param.Address, r.Raw, r.Value, r.Param.Access)));
            _paramState.Text = $"Записано строк: {_paramRows.Count} — {dlg.FileName}";
        }
        catch (Exception ex) { Ui.Error(this, "Файл не записан", ex); }
    }

    private void ShowDeviations()
    {
        if (ActiveDrive() is not { } d) return;
        // The progress callback runs on the worker thread, so BeginInvoke moves the label update
        // onto the UI thread.
        RunInBackground(() => DeviationReport.Compute(d, (i, n) =>
            BeginInvoke(new Action(() => _paramState.Text = $"Сравнение с заводскими: {i} из {n}…"))), list =>
        {
            _paramState.Text = $"Отклонений от заводских значений: {list.Count}.";
            Fill(_deviations, list.Select(x => new object[]
            {
                x.Param.Code, _names.Name(x.Param.Code), $"{x.FactoryValue:0.###} {x.Param.Unit}", $"{x.CurrentValue:0.###} {x.Param.Unit}",
            }));
        }, ex => _paramState.Text = "Сравнение не удалось: " + ex.Message);
    }

    // ── Наборы параметров ──

    private void SaveSet()
    {
        if (ActiveDrive() is not { } d) return;
        using var dlg = new SaveFileDialog { Filter = "Набор параметров (*.vparam)|*.vparam", FileName = "drive" + ParamProfile.Extension };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Reads all groups and keeps only writable parameters, as a map from address to raw
            // value.
            var values = ParamOps.WritableValues(d);
            // _session is not null here because ActiveDrive returned a drive only after checking
            // that it is not null.
            ParamProfile.Save(dlg.FileName, d.ReadIdentity(), _session!.Address, values);
            _setReport.Text = $"Сохранено уставок: {values.Count} — {dlg.FileName}";
        }
        catch (Exception ex) { Ui.Error(this, "Набор не сохранён", ex); }
    }

    private void OpenSet()
    {
        using var dlg = new OpenFileDialog { Filter = "Набор параметров (*.vparam)|*.vparam|Все файлы|*.*" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try { _set = ParamProfile.Load(dlg.FileName); }
        catch (Exception ex) { Ui.Error(this, "Набор не открыт", ex); return; }
        _setInfo.Text = $"{Path.GetFileName(dlg.FileName)}: {FirmwareInfo.Describe(_set.Identity)}, адрес {_set.Slave}, " +
                        $"сохранён {_set.SavedUtc.ToLocalTime():dd.MM.yyyy HH:mm}, уставок {_set.Values.Count}";
        // Addresses missing from the current register map are shown with their hex address and
        // empty name and value cells.
        Fill(_setGrid, _set.Values.Select(kv => _regs.ByAddress(kv.Key) is { } p
            ? new object[] { p.Code, _names.Name(p.Code), $"{p.ToDisplay(kv.Value):0.###} {p.Unit}", $"0x{kv.Value:X4}" }
            : new object[] { $"0x{kv.Key:X4}", "", "", $"0x{kv.Value:X4}" }));
    }

    private void ApplySet()
    {
        if (_set == null) { _setReport.Text = "Сначала откройте набор."; return; }
        if (ActiveDrive() is not { } d) return;
        // Apply writes only addresses that the connected drive's map marks writable; Describe
        // turns the report into one line per address.
        try { _setReport.Text = ParamOps.Describe(ParamOps.Apply(d, _set.Values), d.Registers); }
        catch (Exception ex) { _setReport.Text = "Применить не удалось: " + ex.Message; }
    }

    // ── Проект ──

    private void ShowProject()
    {
        _projName.Text = _project.Name;
        _projSeries.Text = _project.Series;
        _projModel.Text = _project.Model;
        _projNotes.Text = _project.Notes;
        _projCreated.Text = _project.Created;
        // Project values are ints keyed by code; the unchecked cast reinterprets them as raw
        // registers, so -1 is shown as 0xFFFF. Codes missing from the map get blank name and value
        // cells.
        Fill(_projGrid, _project.Values.Select(kv => _regs.ByCode(kv.Key) is { } p
            ? new object[] { kv.Key, _names.Name(kv.Key), $"{p.ToDisplay(unchecked((ushort)kv.Value)):0.###} {p.Unit}", kv.Value }
            : new object[] { kv.Key, "", "", kv.Value }));
    }

    private void ProjectFromDrive()
    {
        if (ActiveDrive() is not { } d) return;
        try
        {
            // Replaces the whole project. Series, model and values come from the drive, while name
            // and notes come from the text boxes.
            _project = ParamOps.ProjectFrom(d, _projName.Text, _projNotes.Text);
            ShowProject();
            _projReport.Text = $"С привода взято уставок: {_project.Values.Count}.";
        }
        catch (Exception ex) { _projReport.Text = "Чтение не удалось: " + ex.Message; }
    }

    private void SaveProject()
    {
        // Edits in the text boxes are copied back into the project first; Created is set only on
        // the first save, while it is still empty.
        _project.Name = _projName.Text;
        _project.Series = _projSeries.Text;
        _project.Model = _projModel.Text;
        _project.Notes = _projNotes.Text;
        if (_project.Created.Length == 0) _project.Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        // The suggested file name comes from the project name, or "project" when the name is
        // empty.
        using var dlg = new SaveFileDialog { Filter = "Проект привода (*.vproj)|*.vproj", FileName = (_project.Name.Length > 0 ? _project.Name : "project") + ".vproj" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            _project.Save(dlg.FileName);
            // Refreshes the form so the Created label shows a timestamp that may have just been
            // set.
            ShowProject();
            _projReport.Text = "Проект сохранён: " + dlg.FileName;
        }
        catch (Exception ex) { Ui.Error(this, "Проект не сохранён", ex); }
    }

    private void OpenProject()
    {
        using var dlg = new OpenFileDialog { Filter = "Проект привода (*.vproj)|*.vproj|Все файлы|*.*" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try { _project = DriveProject.Load(dlg.FileName); }
        catch (Exception ex) { Ui.Error(this, "Проект не открыт", ex); return; }
        ShowProject();
        _projReport.Text = "Проект открыт: " + dlg.FileName;
        // OpenProject can also be called from the header toolbar, so this switches to the Project
        // tab to show what was loaded.
        _tabs.SelectedTab = Page("Проект");
    }

    private void ApplyProject()
    {
        if (ActiveDrive() is not { } d) return;
        // Codes are mapped to addresses through the connected drive's map, unknown codes are
        // dropped, and Apply then writes only the writable ones.
        try { _projReport.Text = ParamOps.Describe(ParamOps.Apply(d, ParamOps.ProjectTargets(_project, d.Registers)), d.Registers); }
        catch (Exception ex) { _projReport.Text = "Запись не удалась: " + ex.Message; }
    }
}
