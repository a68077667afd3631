/*
 * Maps tab caption text to icon keys and draws each icon as anti-aliased line art inside a square.
 * KeyFor tests substrings in a fixed order and returns the first match, falling back to "default".
 * Draw insets the box, builds one pen and one brush, and defines local helpers that map normalized
 * 0..1 coordinates into the inset rectangle. It then switches on the key to draw the shapes and
 * restores the caller's smoothing mode. Any key without its own case is drawn as a filled dot.
 */
using System;
using System.Drawing;

namespace BriteDor.App;

/// <summary>Векторные иконки разделов: мелкая линия в едином стиле структурной сетки бренда.</summary>
internal static class TabIcons
{
    /// <summary>Канонический ключ иконки для заголовка вкладки.</summary>
    public static string KeyFor(string text)
    {
        // Order decides ties, and string.Contains(string) is ordinal and case-sensitive. A caption
        // with both "Журнал" and "обмен" returns "logs", because that check comes before
        // "commlog". text must not be null.
        if (text.Contains("Подключ")) return "connect";
        if (text.Contains("Инструм")) return "tools";
        if (text.Contains("Парк")) return "fleet";
        if (text.Contains("Мастер")) return "wizard";
        if (text.Contains("Обзор")) return "overview";
        if (text.Contains("Мониторинг")) return "monitor";
        if (text.Contains("Осцилло")) return "scope";
        if (text.Contains("Наблюд")) return "watch";
        if (text.Contains("Управл")) return "control";
        if (text.Contains("Проверк")) return "checks";
        if (text.Contains("Наборы")) return "sets";
        if (text.Contains("Параметр")) return "params";
        if (text.Contains("Проект")) return "project";
        if (text.Contains("Обслуж")) return "service";
        if (text.Contains("Эксплуат")) return "operation";
        if (text.Contains("Журнал")) return "logs";
        // Either substring selects faults. "авар" is lower-case, so a capitalised form of it
        // matches only through "Коды".
        if (text.Contains("Коды") || text.Contains("авар")) return "faults";
        if (text.Contains("обмен")) return "commlog";
        if (text.Contains("Протокол")) return "report";
        // "AI" matches only in upper case.
        if (text.Contains("AI") || text.Contains("ассистент")) return "ai";
        return "default";
    }

    /// <summary>Рисует иконку в квадрате <paramref name="box"/> выбранным цветом.</summary>
    public static void Draw(Graphics g, string key, RectangleF box, Color color)
    {
        // Одна толщина линии и единый отступ для всех иконок: контент не упирается в рамку квадрата.
        float pad = box.Width * 0.16f; // единый отступ: весь контент внутри тонкого зазора квадрата, не упирается
        // Negative inflate shrinks every side by pad, and pad comes from the width for both axes.
        // For a 40-pixel box, pad is 6.4 and r is 27.2 wide.
        RectangleF r = RectangleF.Inflate(box, -pad, -pad);
        // The centre is used only by cases that draw in absolute pixels (params, operation), not
        // through u/v.
        float cx = r.Left + r.Width / 2f, cy = r.Top + r.Height / 2f;
        var smooth = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The stroke scales with the box but never drops below 1.6 px. A 40 px box gives 3.28,
        // while a 16 px box gives 1.312, clamped to 1.6.
        using var pen = new Pen(color, Math.Max(1.6f, box.Width * 0.082f))
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
        };
        using var brush = new SolidBrush(color);

        // With r.Left 6.4 and width 27.2, u(0.5) = 6.4 + 13.6 = 20.
        float u(float x)  => r.Left + x * r.Width;   // нормализованные координаты -> пиксели
        float v(float y)  => r.Top + y * r.Height;
        PointF P(float x, float y) => new(u(x), v(y));
        // Position and size scale on separate axes, so shapes stretch if r is not square.
        RectangleF Rc(float x, float y, float w, float h) => new(u(x), v(y), w * r.Width, h * r.Height);
        // The radius is scaled by width on both axes, so dots stay circular even in a non-square
        // r.
        void Dot(float x, float y, float rad) { float a = rad * r.Width; g.FillEllipse(brush, u(x) - a, v(y) - a, a * 2f, a * 2f); }
        // The corner radius is also a fraction of width. The temporary path is disposed right
        // after stroking.
        void Rr(float x, float y, float w, float h, float rad) { using var p = RoundedF(Rc(x, y, w, h), rad * r.Width); g.DrawPath(pen, p); }
        // Poly leaves the shape open, while Polygon closes the last point back to the first.
        void Poly(PointF[] pts) => g.DrawLines(pen, pts);
        void Polygon(PointF[] pts) { using var path = new System.Drawing.Drawing2D.GraphicsPath(); path.AddPolygon(pts); g.DrawPath(pen, path); }

        switch (key)
        {
            case "connect": // вилка: кабель -> соединение
                g.DrawLine(pen, P(0.08f, 0.4f), P(0.34f, 0.4f)); g.DrawLine(pen, P(0.08f, 0.6f), P(0.34f, 0.6f));
                Rr(0.34f, 0.28f, 0.3f, 0.44f, 0.07f); g.DrawLine(pen, P(0.64f, 0.5f), P(0.92f, 0.5f));
                break;

            case "tools": // ключ
                using (var p = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    var rect = Rc(0.5f, 0.06f, 0.42f, 0.42f);
                    // GDI+ angles run clockwise from the +x axis. Starting at 300° and sweeping
                    // 280° ends at 220°, leaving an 80° opening centred on the top (270°).
                    p.AddArc(rect, 300f, 280f);
                    g.DrawPath(pen, p);
                }
                g.DrawLine(pen, P(0.56f, 0.4f), P(0.2f, 0.84f));
                break;

            case "fleet": // парк = 4 квадрата
                Rr(0.12f, 0.12f, 0.32f, 0.32f, 0.06f); Rr(0.56f, 0.12f, 0.32f, 0.32f, 0.06f);
                Rr(0.12f, 0.56f, 0.32f, 0.32f, 0.06f); Rr(0.56f, 0.56f, 0.32f, 0.32f, 0.06f);
                break;

            case "wizard": // волшебная палочка
                g.DrawLine(pen, P(0.16f, 0.86f), P(0.62f, 0.4f));
                g.DrawLine(pen, P(0.74f, 0.12f), P(0.74f, 0.4f));
                g.DrawLine(pen, P(0.6f, 0.26f), P(0.88f, 0.26f));
                Dot(0.9f, 0.62f, 0.045f); Dot(0.5f, 0.16f, 0.04f);
                break;

            case "overview": // дуга прибора + стрелка
                // The circle's centre is at y 0.2 + 0.42 = 0.62, matching the needle pivot below.
                // The 180°→360° sweep keeps only the upper half, so the rect's bottom beyond 1.0
                // is never drawn.
                using (var p = new System.Drawing.Drawing2D.GraphicsPath()) { p.AddArc(Rc(0.08f, 0.2f, 0.84f, 0.84f), 180f, 180f); g.DrawPath(pen, p); }
                g.DrawLine(pen, P(0.5f, 0.62f), P(0.72f, 0.34f));
                Dot(0.5f, 0.62f, 0.06f);
                break;

            case "monitor": // оси + фронт кривой
                Poly(new[] { P(0.12f, 0.12f), P(0.12f, 0.86f), P(0.9f, 0.86f) });
                Poly(new[] { P(0.22f, 0.68f), P(0.42f, 0.46f), P(0.58f, 0.56f), P(0.86f, 0.24f) });
                break;

            case "scope": // синусоида
                var pts = new PointF[24];
                for (int i = 0; i < pts.Length; i++)
                {
                    // t runs 0..1 inclusive: i = 23 gives 23/23 = 1.
                    float t = (float)i / (pts.Length - 1);
                    // 2.2π covers 1.1 periods. With amplitude 0.34 around 0.5, y stays within
                    // 0.16..0.84.
                    pts[i] = P(t, 0.5f - 0.34f * (float)Math.Sin(t * Math.PI * 2.2));
                }
                // DrawCurve draws a cardinal spline through the 24 samples, smoothing the steps
                // between them.
                g.DrawCurve(pen, pts);
                break;

            case "watch": // глаз
                using (var p = new System.Drawing.Drawing2D.GraphicsPath())
                { p.AddClosedCurve(new[] { P(0.08f, 0.5f), P(0.5f, 0.22f), P(0.92f, 0.5f), P(0.5f, 0.78f) }, 0.6f); g.DrawPath(pen, p); }
                Dot(0.5f, 0.5f, 0.13f);
                break;

            case "control": // регуляторы
                g.DrawLine(pen, P(0.1f, 0.26f), P(0.9f, 0.26f)); g.DrawLine(pen, P(0.1f, 0.5f), P(0.9f, 0.5f)); g.DrawLine(pen, P(0.1f, 0.74f), P(0.9f, 0.74f));
                // ThumbNub is a local function declared below, which C# allows to be called before
                // its declaration.
                ThumbNub(0.34f, 0.26f); ThumbNub(0.66f, 0.5f); ThumbNub(0.46f, 0.74f);
                break;

            case "checks": // лист + галка
                Rr(0.2f, 0.12f, 0.6f, 0.78f, 0.08f);
                g.DrawLine(pen, P(0.4f, 0.08f), P(0.6f, 0.08f));
                Poly(new[] { P(0.34f, 0.52f), P(0.45f, 0.64f), P(0.66f, 0.36f) });
                break;

            case "params": // звезда штурвала: спицы
                // With r 27.2 wide, sp = 9.248. Spokes run from 0.92·sp (just inside the ring) to
                // 1.35·sp, at most 0.459 of the width, which stays within r.
                float sp = r.Width * 0.34f;
                for (int i = 0; i < 8; i++)
                {
                    // Eight spokes are drawn, π/4 apart.
                    double a = i * Math.PI / 4;
                    float cos = (float)Math.Cos(a), sin = (float)Math.Sin(a);
                    g.DrawLine(pen, new PointF(cx + cos * sp * 0.92f, cy + sin * sp * 0.92f), new PointF(cx + cos * sp * 1.35f, cy + sin * sp * 1.35f));
                }
                g.DrawEllipse(pen, cx - sp, cy - sp, sp * 2f, sp * 2f);
                Dot(0.5f, 0.5f, 0.07f);
                break;

            case "project": // папка
                Polygon(new[] { P(0.1f, 0.78f), P(0.1f, 0.3f), P(0.4f, 0.3f), P(0.5f, 0.42f), P(0.9f, 0.42f), P(0.9f, 0.78f) });
                break;

            case "sets": // куб (наборы параметров)
                Polygon(new[] { P(0.5f, 0.16f), P(0.84f, 0.36f), P(0.5f, 0.56f), P(0.16f, 0.36f) });
                Poly(new[] { P(0.16f, 0.56f), P(0.5f, 0.76f), P(0.84f, 0.56f) });
                break;

            case "service": // гаечный ключ
                using (var k = new System.Drawing.Drawing2D.GraphicsPath())
                { k.AddArc(Rc(0.04f, 0.04f, 0.34f, 0.34f), 60f, 280f); g.DrawPath(pen, k); }
                g.DrawLine(pen, P(0.28f, 0.28f), P(0.84f, 0.84f));
                g.DrawLine(pen, P(0.78f, 0.12f), P(0.5f, 0.4f));
                g.DrawLine(pen, P(0.62f, 0.1f), P(0.9f, 0.26f));
                break;

            case "operation": // манометр: круг + стрелки
                // The ring radius is 0.4 of the width, centred on cx, cy. Both hands start at the
                // centre.
                float rr = r.Width * 0.4f;
                g.DrawEllipse(pen, cx - rr, cy - rr, rr * 2f, rr * 2f);
                g.DrawLine(pen, new PointF(cx, cy), P(0.5f, 0.22f));
                g.DrawLine(pen, new PointF(cx, cy), P(0.7f, 0.56f));
                break;

            case "logs": // листок + строки
                Rr(0.22f, 0.1f, 0.56f, 0.8f, 0.07f);
                g.DrawLine(pen, P(0.33f, 0.32f), P(0.67f, 0.32f));
                g.DrawLine(pen, P(0.33f, 0.5f), P(0.67f, 0.5f));
                g.DrawLine(pen, P(0.33f, 0.68f), P(0.67f, 0.68f));
                break;

            case "faults": // знак внимания
                Polygon(new[] { P(0.5f, 0.12f), P(0.9f, 0.84f), P(0.1f, 0.84f) });
                g.DrawLine(pen, P(0.5f, 0.4f), P(0.5f, 0.62f));
                Dot(0.5f, 0.73f, 0.035f);
                break;

            case "commlog": // две стрелки туда/сюда
                // Arrowheads are open polylines whose middle point sits at the line's end.
                g.DrawLine(pen, P(0.16f, 0.38f), P(0.84f, 0.38f)); Poly(new[] { P(0.72f, 0.28f), P(0.86f, 0.38f), P(0.72f, 0.48f) });
                g.DrawLine(pen, P(0.84f, 0.64f), P(0.16f, 0.64f)); Poly(new[] { P(0.28f, 0.54f), P(0.14f, 0.64f), P(0.28f, 0.74f) });
                break;

            case "report": // документ + галка
                Rr(0.22f, 0.1f, 0.56f, 0.8f, 0.07f);
                g.DrawLine(pen, P(0.33f, 0.3f), P(0.67f, 0.3f));
                g.DrawLine(pen, P(0.33f, 0.44f), P(0.55f, 0.44f));
                Poly(new[] { P(0.34f, 0.64f), P(0.44f, 0.74f), P(0.66f, 0.54f) });
                break;

            case "ai": // лицо бота: голова + антенна + глаза + рот
                Rr(0.24f, 0.32f, 0.52f, 0.46f, 0.12f);
                g.DrawLine(pen, P(0.5f, 0.32f), P(0.5f, 0.18f));
                Dot(0.5f, 0.15f, 0.045f);
                Dot(0.4f, 0.54f, 0.05f); Dot(0.6f, 0.54f, 0.05f);
                g.DrawLine(pen, P(0.43f, 0.68f), P(0.57f, 0.68f));
                break;

            default: // кружок (запасной)
                Dot(0.5f, 0.5f, 0.12f);
                break;
        }

        // This puts back the smoothing mode saved before switching to AntiAlias, so the caller's
        // Graphics keeps its setting.
        g.SmoothingMode = smooth;

        // A static local function captures nothing; the caller owns and disposes the returned
        // path.
        static System.Drawing.Drawing2D.GraphicsPath RoundedF(RectangleF rc, float radius)
        {
            // The corner diameter is clamped to the shorter side so arcs cannot overlap. Radius
            // 1.632 gives d = 3.264; below 0.1 a plain rectangle is used.
            float d = Math.Min(radius * 2f, Math.Min(rc.Width, rc.Height));
            var p = new System.Drawing.Drawing2D.GraphicsPath();
            if (d <= 0.1f)
            {
                p.AddRectangle(rc);
                return p;
            }
            // Corners go clockwise from the top-left. GraphicsPath joins consecutive arcs with
            // straight edges, and CloseFigure adds the final left edge.
            p.AddArc(rc.Left, rc.Top, d, d, 180f, 90f);
            p.AddArc(rc.Right - d, rc.Top, d, d, 270f, 90f);
            p.AddArc(rc.Right - d, rc.Bottom - d, d, d, 0f, 90f);
            p.AddArc(rc.Left, rc.Bottom - d, d, d, 90f, 90f);
            p.CloseFigure();
            return p;
        }

        void ThumbNub(float x, float y)
        {
            // The nub is 0.11 wide and 0.24 tall, centred on (x, y). It is filled rather than
            // stroked, so it reads as solid over the slider line.
            using var p = RoundedF(Rc(x - 0.055f, y - 0.12f, 0.11f, 0.24f), 0.03f * r.Width);
            g.FillPath(brush, p); // бегунок ползунка
        }
    }
}
