namespace BriteDor.App;

/// <summary>
/// Главное окно: шапка, лента вкладок над <see cref="FlatTabControl"/>, режимы «простой» и
/// «инженерный», поиск вкладки и тема. Содержимое вкладок строится в частях MainForm.*.cs.
/// </summary>
public sealed partial class MainForm : Form
{
    /// <summary>Вкладки в порядке ленты; подписи задают иконки (TabIcons.KeyFor).</summary>
    public static readonly string[] TabTitles =
    {
        "Подключение", "Обзор", "Мониторинг", "Осциллограф", "Управление", "Параметры",
        "Наборы параметров", "Проект", "Обслуживание", "Коды аварий", "Журнал аварий", "Лог обмена",
        "Мастер ввода в эксплуатацию", "Проверки", "Инструменты", "AI-ассистент",
    };

    /// <summary>Вкладки простого режима: пуск, проверка и аварии.</summary>
    public static readonly string[] SimpleTabs =
    {
        "Подключение", "Обзор", "Мониторинг", "Управление", "Коды аварий", "Мастер ввода в эксплуатацию", "Проверки",
    };

    private readonly AppSettings _settings = AppSettings.Load();
    private readonly HeaderPanel _header = new(Program.AppVersion);
    private readonly FlatTabControl _tabs = new();
    private readonly TabStrip _strip;
    private bool _simple;

    /// <summary>Вкладки, видимые в ленте сейчас (режим ∩ поиск).</summary>
    public IReadOnlyList<string> VisibleTabs { get; private set; } = TabTitles;

    public MainForm()
    {
        Splash.Status("Главное окно");
        Text = "NORTAVEL VCT " + Program.AppVersion;
        Font = new Font(AppFonts.UiLight, 9f);
        ClientSize = new Size(1280, 800);
        MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.CenterScreen;
        foreach (var title in TabTitles) _tabs.TabPages.Add(new TabPage(title) { Padding = new Padding(10) });
        _strip = new TabStrip(_tabs);
        // Где рамку и заголовки TabControl рисует сама платформа (Mono), страницы сдвигаются так,
        // что видна только их область: ленту вкладок рисует TabStrip.
        var host = new Panel { Dock = DockStyle.Fill };
        host.Controls.Add(_tabs);
        host.Resize += (_, _) =>
        {
            var d = _tabs.DisplayRectangle;
            _tabs.Bounds = new Rectangle(-d.Left, -d.Top, host.Width + _tabs.Width - d.Width, host.Height + _tabs.Height - d.Height);
        };
        Controls.Add(host);
        Controls.Add(_strip);
        Controls.Add(_header);

        Splash.Status("Вкладки привода");
        BuildDriveTabs();
        BuildScopeTab();
        Splash.Status("Параметры и обслуживание");
        BuildParamTabs();
        BuildServiceTab();
        Splash.Status("Справочник и журнал аварий");
        BuildFaultTabs();
        Splash.Status("Мастер и проверки");
        BuildWizardTabs();
        Splash.Status("Инструменты");
        BuildToolsTab();
        BuildAiTab();
        _header.SetToolEnabled(Icons.Kind.Disconnect, false);
        _header.ToolClicked += OnTool;
        _header.AboutClicked += () => MessageBox.Show(this,
            $"NORTAVEL VCT {Program.AppVersion}\nНаладка и обслуживание преобразователей частоты по Modbus RTU.",
            "Сведения о программе", MessageBoxButtons.OK, MessageBoxIcon.Information);
        _header.Search.TextChanged += (_, _) => UpdateStrip();

        Splash.Status("Оформление");
        _simple = _settings.SimpleMode ?? false;
        UpdateStrip();
        Theme.Apply(this);
    }

    /// <summary>
    /// Работа в фоне, итог — в потоке окна. Без await: под Mono контекст синхронизации WinForms
    /// привязан к потоку первой созданной формы (заставки), и продолжения туда не доходят.
    /// </summary>
    private void RunInBackground<T>(Func<T> work, Action<T> done, Action<Exception> failed) =>
        Task.Run(work).ContinueWith(t => BeginInvoke(new Action(() =>
        {
            if (t.IsFaulted) failed(t.Exception!.GetBaseException());
            else done(t.Result);
        })));

    private TabPage Page(string title) => _tabs.TabPages.Cast<TabPage>().First(p => p.Text == title);

    private void OnTool(Icons.Kind kind)
    {
        switch (kind)
        {
            case Icons.Kind.Theme:
                Theme.Toggle();
                Theme.Apply(this);
                break;
            case Icons.Kind.Connect:
                Connect();
                break;
            case Icons.Kind.Disconnect:
                Disconnect();
                break;
            case Icons.Kind.Refresh:
                RefreshTab();
                break;
            case Icons.Kind.Save:
                SaveProject();
                break;
            case Icons.Kind.Open:
                OpenProject();
                break;
            case Icons.Kind.Lock:
                SetMode(!_simple);
                _settings.SimpleMode = _simple;
                _settings.Save();
                break;
        }
    }

    /// <summary>«Обновить»: перечитать данные привода на текущей вкладке.</summary>
    private void RefreshTab()
    {
        switch (_tabs.SelectedTab?.Text)
        {
            case "Параметры": ReadParams(); break;
            case "Обслуживание": ShowHistory(); break;
            case "Проект": ProjectFromDrive(); break;
            default: Poll(); break;
        }
    }

    private void SetMode(bool simple)
    {
        _simple = simple;
        UpdateStrip();
    }

    /// <summary>Лента показывает вкладки режима, подписи которых содержат текст поиска.</summary>
    private void UpdateStrip()
    {
        var q = _header.Search.Text.Trim();
        VisibleTabs = TabTitles.Where(t => (!_simple || SimpleTabs.Contains(t))
            && (q.Length == 0 || t.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
        _strip.SetVisible(VisibleTabs);
        if (VisibleTabs.Count == 0 || VisibleTabs.Contains(_tabs.SelectedTab?.Text ?? "")) return;
        // Под Mono смена вкладки уводит фокус из поля поиска: запрос набирается дальше в нём же.
        bool typing = _header.Search.Focused;
        _tabs.SelectedTab = Page(VisibleTabs[0]);
        if (typing) _header.Search.Focus();
    }

    /// <summary>
    /// Снимок окна для --uishot. Mono рисует в DrawToBitmap только саму форму, без дочерних
    /// контролов, поэтому там окно снимается с экрана; в .NET — обычной отрисовкой.
    /// </summary>
    public new void DrawToBitmap(Bitmap bitmap, Rectangle targetBounds)
    {
        if (Type.GetType("Mono.Runtime") is null) { base.DrawToBitmap(bitmap, targetBounds); return; }
        using var g = Graphics.FromImage(bitmap);
        g.CopyFromScreen(PointToScreen(Point.Empty), targetBounds.Location, targetBounds.Size);
    }

    /// <summary>Режим для снимка экрана (--uishot @simple/@eng): без сохранения.</summary>
    public void ShotSetMode(bool simple) => SetMode(simple);

    /// <summary>«tab:слог» — первая вкладка, подпись которой содержит текст после «tab:».</summary>
    public void ShotSelectTab(string spec)
    {
        var text = spec.StartsWith("tab:") ? spec.Substring(4) : spec;
        var page = _tabs.TabPages.Cast<TabPage>().FirstOrDefault(p => p.Text.Contains(text));
        if (page != null) _tabs.SelectedTab = page;
    }

    /// <summary>Запуск опроса мастера ввода в эксплуатацию (--uishot @survey).</summary>
    public void ShotStartSurvey()
    {
        _tabs.SelectedTab = Page("Мастер ввода в эксплуатацию");
        StartSurvey();
    }

    /// <summary>Первый запуск: выбор режима (модально), выбор сохраняется.</summary>
    public void MaybeShowModePicker()
    {
        if (_settings.SimpleMode != null) return;
        using var dlg = Dialog("Режим работы", 460, 200);
        dlg.Controls.Add(new Label
        {
            Text = "Выберите режим. Его можно сменить кнопкой с замком в шапке окна.",
            Location = new Point(20, 20), Size = new Size(420, 40),
        });
        bool simple = false;
        var easy = new Button { Text = "Простой — пуск, проверка, аварии", Location = new Point(20, 70), Size = new Size(420, 36) };
        var eng = new Button { Text = "Инженерный — все вкладки", Location = new Point(20, 114), Size = new Size(420, 36) };
        easy.Click += (_, _) => { simple = true; dlg.DialogResult = DialogResult.OK; };
        eng.Click += (_, _) => dlg.DialogResult = DialogResult.OK;
        dlg.Controls.AddRange(new Control[] { easy, eng });
        Theme.Apply(dlg);
        dlg.ShowDialog(this);
        SetMode(simple);
        _settings.SimpleMode = simple;
        _settings.Save();
    }

    /// <summary>Первый запуск: короткий тур по кнопкам шапки; после закрытия больше не показывается.</summary>
    public void MaybeShowOnboarding()
    {
        if (_settings.TourSeen) return;
        using var dlg = Dialog("Знакомство с программой", 480, 70 + HeaderPanel.Tools.Length * 44 + 50);
        dlg.Controls.Add(new Label { Text = "Кнопки в шапке окна:", Location = new Point(20, 16), AutoSize = true });
        int y = 50;
        foreach (var (kind, hint) in HeaderPanel.Tools)
        {
            var icon = new Panel { Location = new Point(20, y), Size = new Size(32, 32) };
            icon.Paint += (_, e) => Icons.Draw(e.Graphics, kind, new Rectangle(2, 2, 28, 28), Theme.Orange);
            dlg.Controls.Add(icon);
            dlg.Controls.Add(new Label { Text = hint, Location = new Point(64, y + 8), AutoSize = true });
            y += 44;
        }
        var ok = new Button { Text = "Понятно", Location = new Point(340, y + 6), Size = new Size(120, 32), DialogResult = DialogResult.OK };
        dlg.Controls.Add(ok);
        dlg.AcceptButton = ok;
        Theme.Apply(dlg);
        dlg.ShowDialog(this);
        _settings.TourSeen = true;
        _settings.Save();
    }

    private Form Dialog(string title, int width, int height) => new()
    {
        Text = title, ClientSize = new Size(width, height), Font = Font,
        FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
        StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
    };
}
