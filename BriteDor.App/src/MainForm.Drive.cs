using System.IO.Ports;
using BriteDor.Core.Drive;
using BriteDor.Core.Modbus;
using BriteDor.Core.Sim;

namespace BriteDor.App;

/// <summary>Вкладки привода: подключение, обзор шины, мониторинг, управление и лог обмена.</summary>
public sealed partial class MainForm
{
    private const string SimName = "Симулятор";

    /// <summary>Снимок одного опроса; обзор и слова состояния — только когда открыты их вкладки.</summary>
    private sealed record PollResult(DriveStatus Status, IReadOnlyList<MonitorReading> Readings,
        IReadOnlyList<string[]>? Overview, IReadOnlyList<(string Code, ushort Raw)>? Words, FaultEvent? Fault);

    private readonly FrameLog _frames = new();
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 500 };
    private DriveSession? _session;
    private SimBus? _sim;                 // один симулятор на всё время работы: его состояние не сбрасывается
    private bool _polling, _scanCancel;
    private IReadOnlyList<MonitorReading> _readings = [];

    private readonly ComboBox _port = new() { Width = 160, Margin = new Padding(0, 4, 8, 4) };
    private readonly ComboBox _baud = Ui.Combo(CommAutoDetect.AllBauds.Cast<object>().ToArray());
    private readonly ComboBox _format = Ui.Combo(CommAutoDetect.Formats.Select(f => (object)new CommCandidate(0, f.Parity, 8, f.StopBits).Format).ToArray());
    private readonly NumericUpDown _addr = Ui.Number(1, 247, 1);
    private readonly CheckBox _sweep = new() { Text = "перебрать все адреса 1–247", AutoSize = true, Margin = new Padding(0, 8, 8, 4) };
    private readonly Label _scanState = Ui.Label("", muted: true);
    private readonly TextBox _connInfo = Ui.Memo();
    private Button _scanBtn = null!, _cancelBtn = null!;

    private readonly TextBox _overviewAddrs = new() { Text = "1, 2, 3", Width = 160, Margin = new Padding(0, 4, 8, 4) };
    private readonly DataGridView _overview = Ui.Grid("Адрес", "Состояние", "Скорость, об/мин");
    private readonly DataGridView _monitor = Ui.Grid("Код", "Параметр", "Значение", "Ед.", "Сырое");
    private readonly DataGridView _words = Ui.Grid("Слово", "Сырое", "Установленные биты");
    private readonly NumericUpDown _setpoint = Ui.Number(-100, 100, 50, 1);
    private readonly Label _ctrlState = Ui.Label("Нет подключения");
    private readonly ListBox _logList = new() { HorizontalScrollbar = true, IntegralHeight = false, BorderStyle = BorderStyle.None };
    private long _logSeen;

    private void BuildDriveTabs()
    {
        _port.Items.Add(SimName);
        _port.Items.AddRange(SerialPort.GetPortNames());
        _port.SelectedIndex = 0;
        _baud.SelectedItem = CommAutoDetect.Factory.BaudRate;      // штатное заводское соединение: 9600, 8N1
        _format.SelectedItem = CommAutoDetect.Factory.Format;
        _scanBtn = Ui.Button("Автоопределение связи", AutoDetect);
        _cancelBtn = Ui.Button("Отмена", () => _scanCancel = true);
        _cancelBtn.Enabled = false;
        _connInfo.Font = new Font(FontFamily.GenericMonospace, 9f);
        Ui.Stack(Page("Подключение"),
            Ui.Row(Ui.Label("Порт (или путь к устройству):"), _port, Ui.Label("Скорость:"), _baud, Ui.Label("Формат:"), _format,
                Ui.Label("Адрес:"), _addr),
            Ui.Row(Ui.Button("Подключить", Connect), Ui.Button("Отключить", Disconnect), _scanBtn, _cancelBtn, _sweep),
            Ui.Row(_scanState),
            _connInfo);

        _overview.CellDoubleClick += (_, _) => MakeActive();
        Ui.Stack(Page("Обзор"),
            Ui.Row(Ui.Label("Адреса приводов на линии (для порта):"), _overviewAddrs, Ui.Button("Сделать активным", MakeActive)),
            _overview);

        Ui.Stack(Page("Мониторинг"), Ui.Row(Ui.Button("Экспорт в CSV…", ExportMonitoring),
            Ui.Label("Блок 01.xx активного привода; ниже — слова состояния 6.00–6.07", muted: true)),
            Ui.Split(_monitor, _words, true, 220));

        var jog = Ui.Button("Толчок (удерживать)", () => { });
        jog.MouseDown += (_, _) => Command(s => s.Jog(true));
        jog.MouseUp += (_, _) => Command(s => s.Jog(false));
        Ui.Stack(Page("Управление"),
            Ui.Row(Ui.Button("Пуск вперёд", () => Command(s => s.RunForward())), Ui.Button("Пуск назад", () => Command(s => s.RunReverse())),
                Ui.Button("Стоп", () => Command(s => s.Stop())), jog),
            Ui.Row(Ui.Label("Уставка, %:"), _setpoint, Ui.Button("Задать", () => Command(s => s.SetSetpoint((double)Ui.ValueOf(_setpoint))))),
            Ui.Row(Ui.Button("АВАРИЙНЫЙ СТОП", () => Command(s => s.EmergencyStop(true))),
                Ui.Button("Снять аварийный стоп", () => Command(s => s.EmergencyStop(false)))),
            Ui.Row(_ctrlState), new Panel());

        Ui.Stack(Page("Лог обмена"), Ui.Row(Ui.Button("Очистить", () => { _frames.Clear(); _logList.Items.Clear(); }),
            Ui.Label($"Последние {FrameLog.Capacity} кадров, новые внизу: → запрос, ← ответ", muted: true)), _logList);
        _logList.Font = new Font(FontFamily.GenericMonospace, 9f);

        _poll.Tick += (_, _) => Poll();
        _tabs.SelectedIndexChanged += (_, _) => { if (_tabs.SelectedTab?.Text == "Лог обмена") ShowLog(); };
        FormClosing += (_, _) => Disconnect();
    }

    private CommCandidate Line()
    {
        var (parity, stop) = CommAutoDetect.Formats[Math.Max(0, _format.SelectedIndex)];
        return new CommCandidate((int)_baud.SelectedItem!, parity, 8, stop);
    }

    private ISerialTransport OpenLine(string port, CommCandidate line) =>
        port == SimName ? _sim ??= SimBus.CreateDefault() : new SerialTransport(port, line);

    private void Connect()
    {
        Disconnect();
        var port = _port.Text.Trim();
        var transport = OpenLine(port, Line());
        var addresses = transport is SimBus bus ? bus.Nodes.Select(n => n.SlaveAddress).ToList()
            : _overviewAddrs.Text.Split(',', ' ', ';').Where(t => byte.TryParse(t, out _)).Select(byte.Parse).ToList();
        var session = new DriveSession(transport, (byte)Ui.ValueOf(_addr), addresses, _frames);
        SetStatus($"Подключение: {transport.PortName}, адрес {session.Address}…");
        RunInBackground(() => session.Connect(BackupsDir), info =>
        {
            _session = session;
            _connInfo.Text = string.Join(Environment.NewLine,
                $"Линия: {transport.PortName}, {Line()}, адрес {session.Address}",
                "Привод: " + FirmwareInfo.Describe(info.Identity),
                "Серия: " + (info.Series.Length > 0 ? info.Series : "неизвестна"),
                "Состояние: " + string.Join(", ", info.Status.ActiveLabels()),
                $"Автобэкап: {info.Backup.FileName} ({info.Backup.ParamCount} параметров), всего в папке: {info.BackupCount}");
            SetStatus($"Связь: {transport.PortName}, адрес {session.Address}");
            ShowHistory();
            _poll.Start();
        }, ex =>
        {
            session.Dispose();
            SetStatus("Нет связи: " + ex.Message);
            _connInfo.Text = "Подключиться не удалось: " + ex.Message;
        });
    }

    private void Disconnect()
    {
        StopRecording();
        _poll.Stop();
        if (_session == null) return;
        _session.Dispose();
        _session = null;
        SetStatus("Отключено");
        _ctrlState.Text = "Нет подключения";
    }

    private void SetStatus(string text)
    {
        _header.Status = text;
        _header.SetToolEnabled(Icons.Kind.Connect, _session == null);
        _header.SetToolEnabled(Icons.Kind.Disconnect, _session != null);
    }

    private void AutoDetect()
    {
        var port = _port.Text.Trim();
        byte primary = (byte)Ui.ValueOf(_addr);
        bool sweep = _sweep.Checked;
        _scanCancel = false;
        _scanBtn.Enabled = false;
        _cancelBtn.Enabled = true;
        RunInBackground(() => DriveSession.Scan(c => OpenLine(port, c), primary, sweep, _frames,
            (c, a, ok) => BeginInvoke(new Action(() => _scanState.Text = $"Проба: {c}, адрес {a} — {(ok ? "ответ" : "нет ответа")}")),
            () => _scanCancel), ShowScan, ex =>
        {
            ShowScan(null);
            _scanState.Text = "Автоопределение прервано: " + ex.Message;
        });
    }

    private void ShowScan(CommScanResult? found)
    {
        _scanBtn.Enabled = true;
        _cancelBtn.Enabled = false;
        if (found == null)
        {
            _scanState.Text = _scanCancel ? "Автоопределение отменено." : "Привод не найден: проверьте кабель A/B и питание.";
            return;
        }
        _baud.SelectedItem = found.Candidate.BaudRate;
        _format.SelectedIndex = Array.FindIndex(CommAutoDetect.Formats, f => f.Parity == found.Candidate.Parity && f.StopBits == found.Candidate.StopBits);
        Ui.SetValue(_addr, found.Address);
        _scanState.Text = $"Найден привод: {found.Candidate}, адрес {found.Address}. Поля подключения заполнены.";
    }

    private void Poll()
    {
        var s = _session;
        if (s == null || _polling) return;
        _polling = true;
        var tab = _tabs.SelectedTab?.Text;
        RunInBackground(() =>
        {
            var status = s.ReadStatus(s.Address);
            var fault = _faultLog.Observe(status.Fault, () => s.Master.ReadHoldingOne(s.Profile.FaultCodeRegister));
            return new PollResult(status, s.ReadMonitoring(s.Address),
                tab == "Обзор" ? Overview(s) : null, tab == "Мониторинг" ? s.ReadStatusWords() : null, fault);
        }, r =>
        {
            _polling = false;
            if (s == _session) ShowPoll(r);
            if (tab == "Лог обмена") ShowLog();
        }, ex =>
        {
            _polling = false;
            if (s == _session) SetStatus("Связь потеряна: " + ex.Message);
        });
    }

    private static IReadOnlyList<string[]> Overview(DriveSession s) => s.Addresses.Select(a =>
    {
        try
        {
            var st = s.ReadStatus(a);
            return new[] { a.ToString(), string.Join(", ", st.ActiveLabels()), $"{s.ReadMonitoring(a)[0].Value:0}" };
        }
        catch (Exception ex) { return new[] { a.ToString(), "нет связи: " + ex.Message, "" }; }
    }).ToList();

    private void ShowPoll(PollResult r)
    {
        _readings = r.Readings;
        RecordPoll(r.Readings);
        SetStatus($"Связь: {_session!.PortName}, адрес {_session.Address} — {string.Join(", ", r.Status.ActiveLabels())}");
        _ctrlState.Text = $"{(r.Status.Running ? "Работа" : "Стоп")}{(r.Status.Fault ? ", АВАРИЯ" : "")}: скорость {r.Readings[0].Display}";
        Fill(_monitor, r.Readings.Select(m => new object[] { m.Variable.Code, m.Variable.NameRu, $"{m.Value:0.###}", m.Variable.Unit, m.Raw }));
        if (r.Overview != null) Fill(_overview, r.Overview);
        if (r.Fault != null) ShowFaultLog();
        if (r.Words != null)
            Fill(_words, r.Words.Select(w => new object[] { w.Code, $"0x{w.Raw:X4}",
                string.Join(", ", StatusWords.Decode(w.Code, w.Raw).Where(b => b.set).Select(b => b.label)) }));
    }

    /// <summary>Перезаполняет таблицу, сохраняя выделенную строку и прокрутку.</summary>
    private static void Fill(DataGridView g, IEnumerable<object[]> rows)
    {
        int sel = g.CurrentRow?.Index ?? -1, top = g.FirstDisplayedScrollingRowIndex;
        g.Rows.Clear();
        foreach (var row in rows) g.Rows.Add(row);
        if (sel >= 0 && sel < g.Rows.Count) g.CurrentCell = g.Rows[sel].Cells[0];
        if (top >= 0 && top < g.Rows.Count) g.FirstDisplayedScrollingRowIndex = top;
    }

    private void MakeActive()
    {
        if (_session == null || _overview.CurrentRow?.Cells[0].Value is not string a) return;
        _session.Address = byte.Parse(a);
        Ui.SetValue(_addr, _session.Address);
        SetStatus($"Связь: {_session.PortName}, активный привод — адрес {a}");
    }

    private void Command(Action<DriveSession> action)
    {
        if (_session == null) { _ctrlState.Text = "Сначала подключитесь к приводу (вкладка «Подключение»)."; return; }
        try { action(_session); }
        catch (Exception ex) { _ctrlState.Text = "Команда не прошла: " + ex.Message; }
    }

    private void ExportMonitoring()
    {
        using var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "monitoring.csv" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try { Export.MonitoringCsv(dlg.FileName, _readings); }
        catch (Exception ex) { Ui.Error(this, "Файл не записан", ex); }
    }

    private void ShowLog()
    {
        var news = _frames.Since(ref _logSeen);
        if (news.Count == 0) return;
        _logList.BeginUpdate();
        foreach (var f in news) _logList.Items.Add($"{f.Time:HH:mm:ss.fff}  → {f.RequestHex}   ← {f.ResponseHex}");
        while (_logList.Items.Count > FrameLog.Capacity) _logList.Items.RemoveAt(0);
        _logList.EndUpdate();
        _logList.TopIndex = _logList.Items.Count - 1;
    }
}
