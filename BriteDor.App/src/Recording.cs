/*
 * Records one monitoring variable over successive polls and draws it as a trace. Each Add stamps
 * the sample with seconds elapsed since the recording object was created and picks this variable's
 * value out of the full poll by index. T and Y therefore grow in step. Analyze hands array copies
 * of both series to the step-response analysis. TracePanel only keeps a reference to a recording,
 * asks for a repaint on SetData, and rescales the whole series to its plot box on every paint.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using BriteDor.Core.Drive;

namespace BriteDor.App;

/// <summary>Запись одной переменной мониторинга по опросам: время от начала записи, с, и значение.</summary>
internal sealed class Recording
{
    /// <summary>
    /// The stopwatch starts at construction, so time zero is when the recording is created, not the
    /// first Add.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    public Recording(MonitorVariable variable) => Variable = variable;

    public MonitorVariable Variable { get; }
    public List<double> T { get; } = new();
    public List<double> Y { get; } = new();

    public void Add(IReadOnlyList<MonitorReading> readings)
    {
        // Time is appended before the value is looked up.
        T.Add(_clock.Elapsed.TotalSeconds);
        // First throws InvalidOperationException when the poll holds no reading with this
        // variable's index.
        Y.Add(readings.First(r => r.Variable.Index == Variable.Index).Value);
    }

    /// <summary>Анализ отклика; уровни до и после скачка — по умолчанию первая и последняя выборки.</summary>
    public StepMetrics Analyze(double? y0, double? y1) => StepResponse.Analyze(T.ToArray(), Y.ToArray(),
        y0 ?? Y.FirstOrDefault(), y1 ?? Y.LastOrDefault());
}

/// <summary>Осциллограмма записи: линия по точкам на цветах темы, подписи осей.</summary>
internal sealed class TracePanel : Panel
{
    private Recording? _rec;

    /// <summary>
    /// Every paint clears and redraws the whole area, so double buffering keeps the trace from
    /// flickering.
    /// </summary>
    public TracePanel() => DoubleBuffered = true;

    /// <summary>
    /// Passing null brings back the hint text. Invalidate only queues a repaint; it does not draw
    /// now.
    /// </summary>
    public void SetData(Recording? rec)
    {
        _rec = rec;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        using (var bg = new SolidBrush(Theme.Bg)) g.FillRectangle(bg, ClientRectangle);
        // The margins leave room for the min/max labels on the left (56 px), the title above and
        // the time label below.
        var plot = Rectangle.FromLTRB(56, 24, Width - 12, Height - 28);
        // If the plot is under 40 px in either direction, only the background is drawn.
        if (plot.Width < 40 || plot.Height < 40) return;
        using (var border = new Pen(Theme.Border)) g.DrawRectangle(border, plot);
        // A line needs at least two points, so no recording, zero samples or one sample all show
        // the hint instead.
        if (_rec is not { Y.Count: > 1 } r)
        {
            TextRenderer.DrawText(g, "нет записи — выберите переменную и нажмите «Запись»", Font, plot, Theme.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }
        // The Max keeps the time span above zero, for example when two samples share the same
        // elapsed time; otherwise P would divide by zero.
        double t0 = r.T[0], t1 = Math.Max(r.T[^1], t0 + 1e-6), min = r.Y.Min(), max = r.Y.Max();
        // A flat series such as all 5.0 gets the range 4..6, so the line sits at mid-height
        // instead of dividing by zero.
        if (max - min < 1e-9) { min -= 1; max += 1; }
        // Maps sample i linearly: the first sample goes to the left edge and the last to the
        // right, min to the bottom and max to the top. Example: a 100 px plot with min 0, max 10
        // and value 2.5 puts the point 25 px above the bottom.
        PointF P(int i) => new(plot.Left + (float)((r.T[i] - t0) / (t1 - t0) * plot.Width),
            plot.Bottom - (float)((r.Y[i] - min) / (max - min) * plot.Height));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var pen = new Pen(Theme.Orange, 1.6f)) g.DrawLines(pen, Enumerable.Range(0, r.Y.Count).Select(P).ToArray());
        // The labels show the plotted extremes with at most two decimals, so a flat series shows
        // the widened ±1 bounds.
        TextRenderer.DrawText(g, $"{max:0.##}", Font, new Point(4, plot.Top - 6), Theme.Muted);
        TextRenderer.DrawText(g, $"{min:0.##}", Font, new Point(4, plot.Bottom - 8), Theme.Muted);
        TextRenderer.DrawText(g, $"{r.Variable.Code} {r.Variable.NameRu}, {r.Variable.Unit}", Font, new Point(plot.Left, 4), Theme.Text);
        // The time span is measured from the first sample, not from the start of the recording.
        TextRenderer.DrawText(g, $"0 … {t1 - t0:0.0} с", Font, new Point(plot.Left, plot.Bottom + 6), Theme.Muted);
    }
}
