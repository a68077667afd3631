namespace BriteDor.App;

/// <summary>
/// Заставка в собственном UI-потоке: показ, статус, минимальное время показа и плавное закрытие.
/// </summary>
internal static class Splash
{
    /// <summary>
    /// _form is written on the splash thread and read from the caller; _shown tells readers the
    /// form has appeared.
    /// </summary>
    private static SplashForm? _form;
    private static Thread? _thread;
    private static readonly ManualResetEventSlim _shown = new(false);
    private static readonly System.Diagnostics.Stopwatch _sw = new();

    /// <summary>Запускает заставку в отдельном STA-потоке и начинает отсчёт времени показа.</summary>
    public static void Show(string version)
    {
        // Timing starts before the thread does, so thread start-up counts toward the minimum
        // display time.
        _sw.Start();
        try
        {
            var thread = _thread = new Thread(() =>
            {
                try
                {
                    _form = new SplashForm(version);
                    // The finally block also sets _shown, so if the form fails to open, Close
                    // returns at once instead of waiting 1.5 s.
                    _form.Shown += (_, _) => _shown.Set();
                    Application.Run(_form);
                }
                catch { /* заставка не критична */ }
                finally { _shown.Set(); }
            }) { IsBackground = true, Name = "SplashUI" };
            // A WinForms message loop needs an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
        catch { /* без заставки */ }
    }

    /// <summary>Текст статуса на заставке (из любого потока).</summary>
    public static void Status(string text)
    {
        var form = _form;
        // Calls made before the first Shown are dropped, not queued.
        if (form is null || !_shown.IsSet || form.IsDisposed) return;
        // The text is set on the splash thread and appears with the next 30 ms animation repaint.
        try { form.BeginInvoke(new Action(() => form.SetStatus(text))); } catch { /* окно уже закрыто */ }
    }

    /// <summary>Ждёт, пока с момента Show не пройдёт totalMs.</summary>
    public static void WaitMinimum(int totalMs)
    {
        // Blocks the calling thread for the remainder, and not at all if totalMs has already
        // passed.
        int remaining = totalMs - (int)_sw.ElapsedMilliseconds;
        if (remaining > 0) Thread.Sleep(remaining);
    }

    /// <summary>Плавно закрывает заставку (через её собственный поток) и ждёт конца её потока.</summary>
    public static void Close()
    {
        // Waits at most 1.5 s for the splash to appear; if it never does, the call returns and the
        // form stays referenced. Clearing _form makes any later Close or Status a no-op.
        if (!_shown.Wait(1500)) return;
        var form = _form;
        _form = null;
        if (form is null || form.IsDisposed) return;
        // Fading runs on the splash thread because the form and its timers belong to it.
        try { form.BeginInvoke(new Action(form.FadeOutAndClose)); } catch { /* окно уже закрыто */ }
        // Returns only once the splash's message loop has ended: a modal dialog opened right after
        // would otherwise keep it on screen, and under Mono its second loop can freeze the window.
        _thread?.Join();
    }
}

/// <summary>
/// Брендированная заставка при запуске: градиент, волна осцилляции, медальон, бейдж NORTAVEL AI,
/// статус и бегущая полоса. Без рамки, видна в панели задач; работает в своём потоке (Splash).
/// Анимация по таймеру (30 мс), отрисовка с двойной буферизацией; в конце — плавное исчезновение
/// (fade-out + Close).
/// </summary>
public sealed class SplashForm : Form
{
    private static readonly Color BgTop   = Color.FromArgb(38, 39, 47);
    private static readonly Color BgBot   = Color.FromArgb(21, 21, 26);
    private static readonly Color Edge    = Color.FromArgb(60, 61, 72);
    private static readonly Color TextC   = Color.FromArgb(228, 229, 232);
    private static readonly Color Muted   = Color.FromArgb(150, 152, 160);
    private static readonly Color Orange  = Color.FromArgb(255, 140, 0);
    private static readonly Color Track   = Color.FromArgb(44, 45, 54);

    private readonly string _version;
    private System.Windows.Forms.Timer? _fade;
    private string _status = "Загрузка";
    /// <summary>
    /// Repaints about 33 times a second. Every animation is computed from TickCount64, so skipped
    /// ticks never slow it down.
    /// </summary>
    private readonly System.Windows.Forms.Timer _anim = new() { Interval = 30 };

    public SplashForm(string version)
    {
        _version = version;
        FormBorderStyle = FormBorderStyle.None;
        ClientSize = new Size(500, 280);
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        Text = "NORTAVEL";
        DoubleBuffered = true;
        BackColor = BgBot;

        _anim.Tick += (_, _) => Invalidate();
        _anim.Start();
    }

    /// <summary>Текст под прогресс-баром (вызывается через Splash.Status из рабочего потока).</summary>
    public void SetStatus(string text) => _status = text;

    /// <summary>Плавное закрытие (вызывается через Splash.Close в потоке заставки).</summary>
    public void FadeOutAndClose()
    {
        // Repeated calls, or a call after disposal, do nothing.
        if (_fade is not null || IsDisposed) return;
        _anim.Stop();
        _fade = new System.Windows.Forms.Timer { Interval = 25 };
        _fade.Tick += (_, _) =>
        {
            // Steps of 0.12 every 25 ms go 1.0, 0.88 … 0.04, then Close runs on the ninth tick,
            // about 225 ms in.
            if (Opacity <= 0.12) { _fade.Stop(); Close(); return; }
            Opacity -= 0.12;
        };
        _fade.Start();
    }

    protected override void Dispose(bool disposing)
    {
        // _fade exists only if fading began.
        if (disposing) { _anim.Dispose(); _fade?.Dispose(); }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var r = ClientRectangle;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        double t = Environment.TickCount64 / 1000.0;

        // Фон: тёмный вертикальный градиент
        using (var bgBrush = new System.Drawing.Drawing2D.LinearGradientBrush(r, BgTop, BgBot, 90f))
            g.FillRectangle(bgBrush, r);

        // Волна осцилляции — две приглушённые оранжевые синусоиды с разной частотой и фазой
        DrawWave(g, r, t * 0.9, 1.7, 16, 80);
        // The negative phase makes this wave travel the opposite way.
        DrawWave(g, r, -t * 1.3, 2.6, 10, 45);

        // Мягкий ореол вокруг медальона
        var center = new Rectangle(40, 52, 64, 64);
        // The halo extends 50 px past the medallion on each side, 164×164 in all, and fades to
        // transparent at its rim.
        var halo = new Rectangle(center.X - 50, center.Y - 50, center.Width + 100, center.Height + 100);
        using (var gp = new System.Drawing.Drawing2D.GraphicsPath())
        {
            gp.AddEllipse(halo);
            using var haloBrush = new System.Drawing.Drawing2D.PathGradientBrush(gp)
            {
                CenterColor = Color.FromArgb(38, Orange),
                SurroundColors = new[] { Color.FromArgb(0, Orange) }
            };
            g.FillEllipse(haloBrush, halo);
        }

        // Медальон — оранжевый скруглённый квадрат с буквой V
        using (var orange = new SolidBrush(Orange))
        using (var medallion = HeaderPanel.Round(center, 14))
            g.FillPath(orange, medallion);
        // Буква V в медальоне — 30 pt жирным тёмным
        using (var f = new Font(AppFonts.Ui, 30f, FontStyle.Bold))
        {
            TextRenderer.DrawText(g, "V", f, center, Color.FromArgb(0x16, 0x16, 0x16),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        // Wordmark NORTAVEL + подзаголовок
        using (var brand = new Font(AppFonts.Ui, 27f, FontStyle.Bold))
        {
            TextRenderer.DrawText(g, "NORTAVEL", brand, new Point(118, 50), TextC); // 27 pt
        }
        using (var sub = new Font(AppFonts.UiLight, 10f))
        {
            TextRenderer.DrawText(g, "VCT — Nortavel Control Tool", sub,
                new Point(123, 98), Muted); // 10 pt
        }

        // Бейдж NORTAVEL AI
        DrawAiBadge(g);

        // Статус + версия
        int dots = 1 + (int)((t / 0.45) % 3);
        using (var f = new Font(AppFonts.UiLight, 9f))
        {
            // dots runs 1, 2, 3, changing every 0.45 s, for a full cycle every 1.35 s.
            TextRenderer.DrawText(g, _status + new string('.', dots), f,
                new Rectangle(40, r.Bottom - 44, 300, 18), Muted, TextFormatFlags.Left);
            TextRenderer.DrawText(g, _version, f,
                new Rectangle(r.Right - 140, r.Bottom - 44, 100, 18), Muted, TextFormatFlags.Right);
        }

        // Нижний прогресс: трек + бегущий сегмент (3px полоса Orange)
        var bar = new Rectangle(0, r.Bottom - 3, r.Width, 3);
        using (var trackBrush = new SolidBrush(Track)) g.FillRectangle(trackBrush, bar);
        // The 140 px segment starts fully off the left edge and ends just past the right one every
        // 1.4 s. At 500 px width it covers 640 px per pass.
        float pos = (float)((t % 1.4) / 1.4 * (r.Width + 140) - 140);
        var seg = new RectangleF(pos, bar.Y, 140, 3);
        // The colours passed here are replaced by InterpolationColors: transparent at both ends,
        // solid orange in the middle.
        using (var grad = new System.Drawing.Drawing2D.LinearGradientBrush(seg, Color.Transparent, Color.Transparent, 0f))
        {
            grad.InterpolationColors = new System.Drawing.Drawing2D.ColorBlend
            {
                Colors = new[] { Color.FromArgb(0, Orange), Orange, Color.FromArgb(0, Orange) },
                Positions = new[] { 0f, .5f, 1f }
            };
            g.FillRectangle(grad, seg);
        }

        // Рамка
        using (var edge = new Pen(Edge)) g.DrawRectangle(edge, 0, 0, r.Width - 1, r.Height - 1);
    }

    /// <summary>Тонкая волна: оранжевая синусоида с фазовым сдвигом, видимость приглушена.</summary>
    private static void DrawWave(Graphics g, Rectangle r, double phase, double freq, double amp, int alpha)
    {
        // At the 280 px client height the wave centre sits at y = 188.
        int cy = r.Bottom - 92; // над нижним прогрессом-баром
        // One vertex every 4 px, so 500 px gives 126 points. freq is the number of periods across
        // the full width.
        var pts = new PointF[r.Width / 4 + 1];
        for (int i = 0; i < pts.Length; i++)
        {
            int x = i * 4;
            double a = 2 * Math.PI * (freq * x / r.Width) + phase;
            pts[i] = new PointF(x, cy + (float)(amp * Math.Sin(a)));
        }
        using var pen = new Pen(Color.FromArgb(alpha, Orange), 1.6f);
        g.DrawLines(pen, pts);
    }

    /// <summary> Бейдж "NORTAVEL AI": полупрозрачная оранжевая капсула, иконка-чип,
    /// жирный NORTAVEL и оранжевый AI. </summary>
    private void DrawAiBadge(Graphics g)
    {
        using var f = new Font(AppFonts.Ui, 11f, FontStyle.Bold);
        int wordW = TextRenderer.MeasureText("NORTAVEL", f, Size.Empty,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
        int aiW = TextRenderer.MeasureText("AI", f, Size.Empty,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
        // Width is built from measured text so the capsule fits the font actually resolved. bx
        // then centres it and goes negative if the capsule is wider than the form.
        int totalW = 16 /*левый паддинг*/ + 20 /*чип*/ + 9 /*отступ*/
                   + wordW + 7 /*отступ*/ + aiW + 16 /*правый паддинг*/;
        int bx = (ClientSize.Width - totalW) / 2;
        var badge = new Rectangle(bx, 130, totalW, 34);

        using (var path = HeaderPanel.Round(badge, 17))
        {
            using (var fill = new SolidBrush(Color.FromArgb(26, Orange))) g.FillPath(fill, path);
            using (var stroke = new Pen(Color.FromArgb(150, Orange), 1.3f)) g.DrawPath(stroke, path);
        }

        // 17 is half the 34 px badge height and matches the corner radius, so the ends are
        // semicircles.
        int ty = badge.Y + 17; // центр по вертикали
        int x = bx + 16;

        // Чип: квадрат с выводами
        DrawChip(g, x, ty, 20, Orange);
        x += 20 + 9;

        // ЖИРНЫЙ NORTAVEL
        TextRenderer.DrawText(g, "NORTAVEL", f, new Rectangle(x, badge.Y, wordW + 4, 34),
            TextC, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        x += wordW + 7;

        // ОРАНЖЕВЫЙ AI
        TextRenderer.DrawText(g, "AI", f, new Rectangle(x, badge.Y, aiW + 4, 34),
            Orange, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    /// <summary>Иконка-чип: квадрат с ядром + по два вывода с каждой стороны; x — левый край, cy — центр, s — размер.</summary>
    private static void DrawChip(Graphics g, float x, float cy, float s, Color c)
    {
        using var pen = new Pen(c, 1.7f) { StartCap = System.Drawing.Drawing2D.LineCap.Round,
                                            EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
        // With s = 20: the square is 11.6 px, the core 4 px, and the pins 3.2 px long, set ±3.25
        // px from centre.
        float cx = x + s / 2f;           // центр квадрата
        float inner = s * 0.58f;         // край (квадрат)
        var sq = new RectangleF(cx - inner / 2f, cy - inner / 2f, inner, inner);
        g.DrawRectangle(pen, sq.X, sq.Y, sq.Width, sq.Height);
        float core = s * 0.20f;
        g.DrawRectangle(pen, cx - core / 2f, cy - core / 2f, core, core);
        float pin = s * 0.16f;            // размер «выводов» (отходящие линии)
        float off = inner * 0.28f;       // смещение выводов от центра
        // sign takes only −1 and +1, giving two pins per side.
        for (int sign = -1; sign <= 1; sign += 2)
        {
            float o = sign * off;
            g.DrawLine(pen, cx + o, sq.Top, cx + o, sq.Top - pin);
            g.DrawLine(pen, cx + o, sq.Bottom, cx + o, sq.Bottom + pin);
            g.DrawLine(pen, sq.Left, cy + o, sq.Left - pin, cy + o);
            g.DrawLine(pen, sq.Right, cy + o, sq.Right + pin, cy + o);
        }
    }
}
