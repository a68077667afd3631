using BriteDor.Core.Drive;

namespace BriteDor.App;

/// <summary>
/// Entry point. The two screenshot modes return before the exception handler and the splash are set
/// up, so they run with neither.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Версия приложения. ЕДИНЫЙ источник для «Сведения о программе», заголовка окна и заставки.
    /// </summary>
    internal const string AppVersion = "v2.82";

    [STAThread]
    private static void Main(string[] args)
    {
        // Визуальные стили и GDI-рендер текста; DPI — системный (на старой ОС вызов может не пройти).
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try { Application.SetHighDpiMode(HighDpiMode.SystemAware); } catch { /* старая ОС — без режима DPI */ }

        // Шрифт на ВСЕ контролы, включая те, что созданы НЕ через InitializeComponent (своя отрисовка,
        // сбор «по контролам» — они иначе остаются системными). Должен быть до первого создания формы.
        AppFonts.Init();
        try { Application.SetDefaultFont(new Font(AppFonts.UiLight, 8.5f)); } catch { /* старая схема — без шрифта */ }

        // Бесконтрольный рендер вкладки в PNG (без диалогов/вызовов режима) — для сверки UI с макетами.
        if (args.Length >= 2 && args[0] == "--uishot")
        {
            // The form is shown without Application.Run. The DoEvents loops pump messages by hand,
            // here about 12 × 70 = 840 ms, so layout and the first paint finish before any
            // capture.
            var formShot = new MainForm();
            formShot.Show();
            for (int i = 0; i < 12; i++) { Application.DoEvents(); Thread.Sleep(70); }

            // "tab:слог" — выбрать вкладку; "@simple"/"@eng" — режим; "@survey" — запустить опрос.
            // Серия через запятую. Между шагами — проход Paint WinForms.
            var tabs = args.Length >= 3 ? args[2].Split(',') : [""];
            int n = 0;
            foreach (string tab in tabs)
            {
                // Mode and survey steps save nothing and do not advance n, so "@eng,tab:a,tab:b"
                // gives _0 and _1 for the two tabs.
                if (tab is "@simple" or "@eng")
                {
                    formShot.ShotSetMode(tab == "@simple");
                    for (int i = 0; i < 6; i++) { Application.DoEvents(); Thread.Sleep(70); }
                    continue;
                }
                if (tab == "@survey")
                {
                    formShot.ShotStartSurvey();
                    for (int i = 0; i < 6; i++) { Application.DoEvents(); Thread.Sleep(70); }
                    continue;
                }
                // An empty entry captures the current tab without switching.
                if (tab.Length > 0)
                {
                    formShot.ShotSelectTab(tab);
                    for (int i = 0; i < 6; i++) { Application.DoEvents(); Thread.Sleep(70); }
                }
                using var bmp = new Bitmap(formShot.ClientSize.Width, formShot.ClientSize.Height);
                formShot.DrawToBitmap(bmp, new Rectangle(0, 0, formShot.ClientSize.Width, formShot.ClientSize.Height));
                // The index suffix is added whenever the list has more than one entry, even if
                // only one image results.
                bmp.Save(args[1] + (tabs.Length > 1 ? "_" + n : "") + ".png");
                n++;
            }
            formShot.Close();
            return;
        }

        // Схема подключения в PNG: 3 конфигурации → _crane/_pump/_panel.
        if (args.Length >= 2 && args[0] == "--wireshot")
        {
            string stem = args[1];
            var cfgs = new[]
            {
                ("crane", "ES350 (кран)", CommissionWiringDiagram.CtrlKind.Terminals, CommissionWiringDiagram.SpdKind.AnalogPot, true, true),
                ("pump", "ES580 (насос)", CommissionWiringDiagram.CtrlKind.Terminals, CommissionWiringDiagram.SpdKind.AnalogSignal, false, false),
                ("panel", "ES350 (панель)", CommissionWiringDiagram.CtrlKind.Panel, CommissionWiringDiagram.SpdKind.Panel, false, false)
            };
            // Each configuration gets its own borderless host placed at -3000,-3000 so it renders
            // off screen. The fixed 980×740 client area keeps the images comparable.
            foreach (var (name, title, ctrl, spd, brake, resistor) in cfgs)
            {
                using var host = new Form
                {
                    FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false,
                    StartPosition = FormStartPosition.Manual, Location = new Point(-3000, -3000),
                    ClientSize = new Size(980, 740)
                };
                var diag = new CommissionWiringDiagram { Dock = DockStyle.Fill };
                host.Controls.Add(diag); // РАСКЛАДКА; Add после Show дал бы нулевую высоту/нули y
                diag.SetConfig(title, ctrl, spd, brake, resistor);
                host.Show();
                // About 10 × 60 = 600 ms of message pumping before capture.
                for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(60); }
                using var bmp = new Bitmap(diag.Width, diag.Height);
                diag.DrawToBitmap(bmp, new Rectangle(0, 0, diag.Width, diag.Height));
                bmp.Save(stem + "_" + name + ".png");
                host.Close();
            }
            return;
        }

        // WinForms refuses to change this mode once the application has created a window, so it
        // must stay before new MainForm.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // Сбой UI-потока не должен ронять всю сессию — показываем и продолжаем.
        Application.ThreadException += (_, e) => MessageBox.Show(
            "Внутренняя ошибка (приложение продолжит работу):\n\n" + e.Exception.Message,
            "NORTAVEL", MessageBoxButtons.OK, MessageBoxIcon.Warning);

        // Заставка до тяжёлой инициализации MainForm: покажется и на медленном старте,
        // пока формируется интерфейс. Показываем минимум 5 сек (не моргание).
        Splash.Show(AppVersion);
        // MainForm is built on this thread while the splash animates on its own thread.
        var main = new MainForm();
        // The wait counts from Splash.Show, so construction time is included. If MainForm took 3.2
        // s, only 1.8 s more is slept; if it took over 5 s, none.
        Splash.WaitMinimum(5000);
        // Закрытие строго ПОСЛЕ отрисовки первого кадра главного окна: без таймеров,
        // опросов и задержек — блокировка снимается событием Shown, не опросом.
        main.Shown += (_, _) => Splash.Close();
        // Модальные диалоги — только после отрисовки первого кадра (иначе рвётся установка экрана).
        main.Shown += (_, _) => main.MaybeShowModePicker();
        // Тур первого запуска — после показа главного окна.
        main.Shown += (_, _) => main.MaybeShowOnboarding();
        // Shown handlers run in subscription order: the splash closes first, then the mode picker,
        // then onboarding.
        Application.Run(main);
    }

}

/// <summary>
/// Графическая панель спектра огибающей: амплитуда от частоты.
/// Сетка с подписями осей, ось амплитуды масштабируется под данные, каждая точка — вертикальная
/// линия от нуля, пик отмечен точкой и подписью. Двойной буфер — без мерцания при обновлении.
/// </summary>
public sealed class SpectrumPanel : Panel
{
    /// <summary>
    /// SetData keeps the caller's array reference, not a copy, so later changes to that array show
    /// on the next repaint.
    /// </summary>
    private string _title = "";
    private Color _color = FrameColor;
    private SpectrumPoint[] _pts = Array.Empty<SpectrumPoint>();

    public SpectrumPanel()
    {
        DoubleBuffered = true;
        BackColor = ScopeBg;
        BorderStyle = BorderStyle.None;
    }

    public void SetData(string title, Color color, SpectrumPoint[] points)
    {
        _title = title;
        _color = color;
        _pts = points;
        Invalidate();
    }

    /// <summary>
    /// «Красивая» цена деления: 1, 2 или 5 · 10^k не меньше raw — автомасштаб для любого диапазона.
    /// </summary>
    private static double NiceStep(double raw)
    {
        // Examples: raw 0.37 gives p = 0.1, m = 3.7, step 0.5. Raw 62.5 gives p = 10, m = 6.25,
        // step 100. Zero or negative raw yields 1.
        if (raw <= 0) return 1;
        double p = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double m = raw / p;
        return (m <= 1 ? 1 : m <= 2 ? 2 : m <= 5 ? 5 : 10) * p;
    }

    private static string FmtNum(double v)
    {
        // Examples: 1234.5 becomes "1235", 3.14159 becomes "3.14" and 0.01234 becomes "0.012". The
        // decimal separator follows the current culture.
        double a = Math.Abs(v);
        if (a >= 100) return v.ToString("0");
        if (a >= 1) return v.ToString("0.##");
        return v.ToString("0.###");
    }

    // Тёмный фон, приглушённая сетка, серые подписи осей.
    private static readonly Color ScopeBg   = Color.FromArgb(12, 12, 14);
    private static readonly Color GridMinor = Color.FromArgb(40, 40, 46);
    private static readonly Color AxisText  = Color.FromArgb(150, 150, 154);
    private static readonly Color FrameColor = Color.FromArgb(255, 140, 0); // рамка графика/кривая пика — брендовый оранжевый

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var all = ClientRectangle;
        using (var bgBrush = new SolidBrush(ScopeBg)) g.FillRectangle(bgBrush, all);

        // Поля под подписи осей: слева — амплитуда (обычная ориентация, как у любого графика: нижний
        // край = 0, верхний = максимум), снизу — частота.
        var plot = Rectangle.FromLTRB(all.Left + 64, all.Top + 30, all.Right - 16, all.Bottom - 34);
        // Below 60 px in either direction only the background is drawn.
        if (plot.Width < 60 || plot.Height < 60) return;
        // Point 0 is never drawn or considered for the peak, so at least one more point is needed
        // to plot anything.
        if (_pts.Length < 2)
        {
            TextRenderer.DrawText(g, "нет данных для спектра", Font, plot, AxisText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }
        // The last point's frequency sets the right edge, so points are expected in ascending
        // frequency.
        double fMax = _pts[^1].FrequencyHz;
        // Пик и максимум считаются РАНЬШЕ сетки: ось амплитуды подбирается под данные.
        int peakIdx = 1;
        double yData = 0;
        for (int i = 1; i < _pts.Length; i++)
        {
            if (_pts[i].Amplitude > _pts[peakIdx].Amplitude) peakIdx = i;
            if (_pts[i].Amplitude > yData) yData = _pts[i].Amplitude;
        }
        // Leaves 12 % headroom above the tallest bar: yData 4.0 gives yMax 4.48, yStep
        // NiceStep(0.896) = 1 and grid lines at 1…4. All-zero or non-positive data falls back to a
        // 0…1 axis and skips the peak mark.
        double yMax = yData > 1e-12 ? yData * 1.12 : 1.0;
        float X(double ch) => plot.Left + (float)(ch / fMax * plot.Width);
        // Clamping keeps negative values on the baseline and nothing above the top edge.
        float Y(double a) => plot.Bottom - (float)(Math.Clamp(a / yMax, 0.0, 1.0) * plot.Height);
        double xStep = NiceStep(fMax / 8.0);
        double yStep = NiceStep(yMax / 5.0);
        using (var gridPen = new Pen(GridMinor))
        {
            // The 1.0001 factor tolerates floating drift from repeated addition, so a line landing
            // on fMax is still drawn. For example, fMax 500 gives step 100 and lines at 100…500.
            for (double fv = xStep; fv < fMax * 1.0001; fv += xStep)
            {
                float x = X(Math.Min(fv, fMax));
                g.DrawLine(gridPen, x, plot.Top, x, plot.Bottom);
                TextRenderer.DrawText(g, FmtNum(fv), Font,
                    new Rectangle((int)x - 30, plot.Bottom + 4, 60, 16), AxisText, TextFormatFlags.HorizontalCenter);
            }
            for (double av = yStep; av < yMax * 1.0001; av += yStep)
            {
                float y = Y(av);
                g.DrawLine(gridPen, plot.Left, y, plot.Right, y);
                TextRenderer.DrawText(g, FmtNum(av), Font,
                    new Rectangle(all.Left + 2, (int)y - 8, plot.Left - all.Left - 6, 16), AxisText,
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }
        }
        TextRenderer.DrawText(g, "Гц", Font,
            new Rectangle(plot.Right - 30, plot.Bottom + 18, 30, 16), AxisText, TextFormatFlags.Right);
        // Подпись вертикальной оси — горизонтально, в левом верхнем углу (под цены деления справа).
        TextRenderer.DrawText(g, "амплитуда", Font, new Point(all.Left + 4, all.Top + 6), AxisText);
        if (_title.Length > 0)
            TextRenderer.DrawText(g, _title, Font,
                new Rectangle(plot.Left, all.Top + 6, plot.Width, 18), _color, TextFormatFlags.HorizontalCenter);

        // Bar width is the plot width per point minus 0.5 px, so bars nearly touch: 400 px over
        // 100 points gives 3.5 px. It is never under 1 px.
        using (var pen = new Pen(_color, Math.Max(1f, (float)plot.Width / _pts.Length - 0.5f)))
        {
            for (int i = 1; i < _pts.Length; i++)
            {
                float x = X(_pts[i].FrequencyHz);
                float y = Y(_pts[i].Amplitude);
                // Bars shorter than half a pixel are skipped.
                if (y < plot.Bottom - 0.5f) g.DrawLine(pen, x, plot.Bottom, x, y);
            }
        }

        // Рамка поля графика — тонкая оранжевая по макету.
        using (var framePen = new Pen(FrameColor)) g.DrawRectangle(framePen, plot.Left, plot.Top, plot.Width - 1, plot.Height - 1);

        // Аннотация пика: точка и подпись частоты/амплитуды на тёмной подложке.
        if (yData > 1e-12)
        {
            // Anti-aliasing is switched on only here, after the grid, bars and frame were drawn
            // with crisp edges.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            float px = X(_pts[peakIdx].FrequencyHz);
            float py = Y(_pts[peakIdx].Amplitude);
            using (var dot = new SolidBrush(_color)) g.FillEllipse(dot, px - 3, py - 3, 6, 6);
            string ann = "пик: " + FmtNum(_pts[peakIdx].FrequencyHz) + " Гц, " + FmtNum(_pts[peakIdx].Amplitude);
            var annSize = TextRenderer.MeasureText(ann, Font);
            int ax = (int)px + 8;
            // If the label would cross the right edge, it is placed left of the dot instead.
            if (ax + annSize.Width > plot.Right) ax = (int)px - 8 - annSize.Width;
            // Keeps the label at least 2 px inside the plot top when the peak sits near it.
            int ay = Math.Max(plot.Top + 2, (int)py - annSize.Height - 4);
            using (var shade = new SolidBrush(Color.FromArgb(232, 18, 18, 22)))
                g.FillRectangle(shade, ax - 3, ay - 1, annSize.Width + 6, annSize.Height + 2);
            TextRenderer.DrawText(g, ann, Font, new Point(ax, ay), _color);
        }
    }
}
