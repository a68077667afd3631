using System.Drawing;
using System.Drawing.Drawing2D;

namespace BriteDor.App;

// Crisp vector glyphs rendered with GDI+ at whatever logical-to-pixel scale is in force.
// Vector strokes stay sharp at any DPI where rasterised emoji would blur.
public static class Icons {
    public enum Kind { None, Connect, Disconnect, Refresh, Save, Open, Theme, Lock }

    // All icons are drawn with the passed colour (stroked with a round-capped pen,
    // filled parts with a solid brush of the same colour).
    public static void Draw(Graphics g, Kind kind, Rectangle box, Color color) {
        if (kind == Kind.None) return;

        // The caller's smoothing mode is saved here and put back after drawing, so the Graphics is
        // left as it was passed in.
        var prevMode = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        var w = box.Width;
        var h = box.Height;
        // The 1.6 floor keeps strokes visible on tiny boxes. For example, an 18px box gives 18/9 =
        // 2px, while a 9px box would give 1px and is clamped to 1.6.
        var s = Math.Max(1.6f, Math.Min(w, h) / 9f); // ~1.6-2px on toolbar- and tour-sized icons
        float X(float f) => box.X + f * w;
        float Y(float f) => box.Y + f * h;

        using (var pen = new Pen(color, s) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
        using (var brush = new SolidBrush(color)) {
            switch (kind) {
                case Kind.Connect: // plug
                    DrawPlug(g, pen, X, Y);
                    break;

                case Kind.Disconnect: // same plug, struck through diagonally
                    DrawPlug(g, pen, X, Y);
                    g.DrawLine(pen, X(0.12f), Y(0.14f), X(0.88f), Y(0.86f));
                    break;

                case Kind.Refresh: { // 300° arc with an arrowhead at its end
                    float cx = X(0.5f), cy = Y(0.52f);
                    float r = Math.Min(w, h) * 0.30f;
                    g.DrawArc(pen, cx - r, cy - r, r * 2, r * 2, 120f, 300f);
                    // 7.33 rad is 420°, the same as 60°, so the arc ends 60° clockwise from +X in
                    // GDI+'s y-down coordinates.
                    double endRad = 7.3303828583761845; // 120° + 300° in radians: where the arc ends
                    float ex = cx + (float)(r * Math.Cos(endRad)), ey = cy + (float)(r * Math.Sin(endRad));
                    // With y down, travel along a clockwise arc at 60° points at 60° + 90° = 150°,
                    // so the arrowhead follows the arc's direction.
                    Arrowhead(g, pen, ex, ey, 150, w * 0.24f);
                    break;
                }

                case Kind.Save: // open tray + arrow pointing in
                    DrawTray(g, pen, X, Y);
                    g.DrawLine(pen, X(0.5f), Y(0.12f), X(0.5f), Y(0.50f));
                    // Travel 90° points down in y-down coordinates. The tip sits just past the
                    // shaft's end at 0.50, so the round cap hides inside the head.
                    Arrowhead(g, pen, X(0.5f), Y(0.52f), 90, w * 0.24f);
                    break;

                case Kind.Open: // open tray + arrow pointing out
                    DrawTray(g, pen, X, Y);
                    g.DrawLine(pen, X(0.5f), Y(0.5f), X(0.5f), Y(0.14f));
                    // 270° points up, so the arrow leaves the tray.
                    Arrowhead(g, pen, X(0.5f), Y(0.12f), 270, w * 0.24f);
                    break;

                case Kind.Theme: { // half-filled circle, the universal light/dark toggle
                    float d = Math.Min(w, h) * 0.74f;
                    float cx0 = X(0.5f) - d / 2, cy0 = Y(0.5f) - d / 2;
                    // Right half filled
                    g.FillPie(brush, cx0, cy0, d, d, -90, 180);
                    g.DrawEllipse(pen, cx0, cy0, d, d);
                    break;
                }

                case Kind.Lock: { // closed padlock: shackle, rounded body, keyhole
                    // The radius comes from the width alone, so the shackle top stays a true
                    // semicircle even in a non-square box. Its legs start at the arc's centre
                    // height, Y(0.08) + r.
                    float r = (X(0.66f) - X(0.34f)) / 2;
                    g.DrawArc(pen, X(0.34f), Y(0.08f), r * 2, r * 2, 180f, 180f);
                    g.DrawLine(pen, X(0.34f), Y(0.08f) + r, X(0.34f), Y(0.42f));
                    g.DrawLine(pen, X(0.66f), Y(0.08f) + r, X(0.66f), Y(0.42f));
                    using (var body = RoundRect(X(0.22f), Y(0.42f), X(0.78f) - X(0.22f), Y(0.90f) - Y(0.42f), (X(1f) - X(0f)) * 0.08f))
                        g.DrawPath(pen, body);
                    // The keyhole scales with the stroke width rather than the box, so it stays
                    // readable once the pen thickens.
                    g.FillEllipse(brush, X(0.5f) - s * 0.9f, Y(0.58f) - s * 0.9f, s * 1.8f, s * 1.8f);
                    g.DrawLine(pen, X(0.5f), Y(0.62f), X(0.5f), Y(0.74f));
                    break;
                }

            }
            g.SmoothingMode = prevMode;
        }
    }

    private static void DrawPlug(Graphics g, Pen pen, Func<float, float> X, Func<float, float> Y) {
        // two posts on top + a rounded-square body
        g.DrawLine(pen, X(0.4f), Y(0.10f), X(0.4f), Y(0.30f));
        g.DrawLine(pen, X(0.6f), Y(0.10f), X(0.6f), Y(0.30f));
        using (var body = RoundRect(X(0.30f), Y(0.30f), X(0.70f) - X(0.30f), Y(0.56f) - Y(0.30f), (X(1f) - X(0f)) * 0.06f))
            g.DrawPath(pen, body);
        g.DrawLine(pen, X(0.5f), Y(0.56f), X(0.5f), Y(0.90f));
    }

    private static void DrawTray(Graphics g, Pen pen, Func<float, float> X, Func<float, float> Y) {
        g.DrawLines(pen, new[] { new PointF(X(0.2f), Y(0.58f)), new PointF(X(0.2f), Y(0.84f)), new PointF(X(0.8f), Y(0.84f)), new PointF(X(0.8f), Y(0.58f)) });
    }

    // size = arrowhead LINE LENGTH (tip to wing tip). Wing angle is 150° from the travel
    // direction, so each wing tip sits size·sin(30°) = size/2 to the side of the shaft.
    private static void Arrowhead(Graphics g, Pen pen, float px, float py, double travelDeg, float size) {
        double travel = travelDeg * Math.PI / 180.0;
        // Wings at ±150° from travel point back behind the tip, giving the arrowhead its open V.
        double a = travel + Math.PI * 150 / 180;
        double b = travel - Math.PI * 150 / 180;
        g.DrawLine(pen, px, py, px + (float)(size * Math.Cos(a)), py + (float)(size * Math.Sin(a)));
        g.DrawLine(pen, px, py, px + (float)(size * Math.Cos(b)), py + (float)(size * Math.Sin(b)));
    }

    /// <summary>
    /// r is a corner radius and d its diameter. The four arcs run clockwise from the top-left, and
    /// CloseFigure joins the last one back to the first. r should not exceed half of w or h, or the
    /// corner arcs overlap.
    /// </summary>
    private static GraphicsPath RoundRect(float x, float y, float w, float h, float r) {
        var d = r * 2;
        var gp = new GraphicsPath();
        gp.AddArc(x, y, d, d, 180, 90);
        gp.AddArc(x + w - d, y, d, d, 270, 90);
        gp.AddArc(x + w - d, y + h - d, d, d, 0, 90);
        gp.AddArc(x, y + h - d, d, d, 90, 90);
        gp.CloseFigure();
        return gp;
    }
}
