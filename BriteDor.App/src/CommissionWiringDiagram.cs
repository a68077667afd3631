/*
 * Draws a fixed-coordinate wiring diagram for a drive on a scrollable panel. The power path runs
 * from the mains through a three-pole breaker into the drive and on to a motor, and the control
 * wiring hangs below the drive's bottom edge. SetConfig stores the title, command source,
 * speed-reference source and the brake and resistor flags, then invalidates, and OnPaint reads
 * them and draws everything in one pass. OnPaint creates the shared pens and dot brush before any
 * helper runs and disposes them at the end, so the private drawing helpers work only while a paint
 * is in progress. Choices that need no external wiring add a text note instead of symbols, and the
 * notes are printed below the lowest drawn element.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BriteDor.App;

/// <summary>Принципиальная схема подключения для вкладки «Ввод в эксплуатацию»:
/// автомат — ЧРП — двигатель, цепи управления к клеммам ЧРП,
/// дополнительно P+/PB при подключённом тормозном резисторе и реле тормоза RO1.</summary>
public sealed class CommissionWiringDiagram : Panel
{
    /// <summary>
    /// Only Terminals draws wiring, as buttons SB1/SB2 on DI1, DI2 and COM; Panel and Fieldbus just
    /// add a note.
    /// </summary>
    public enum CtrlKind { Terminals, Panel, Fieldbus }
    /// <summary>
    /// AnalogPot and AnalogSignal draw a potentiometer or a 4–20 mA sensor; the other three values
    /// only add a note.
    /// </summary>
    public enum SpdKind { AnalogPot, AnalogSignal, Panel, Fieldbus, MotorPot }

    // Геометрия (координаты области прокрутки; y растёт вниз)
    private const int CanvasW = 980;
    /// <summary>
    /// These defaults apply until SetConfig is first called: panel commands, panel speed reference,
    /// no brake and no resistor.
    /// </summary>
    private string _title = "ПЧ";
    private CtrlKind _ctrl = CtrlKind.Panel;
    private SpdKind _spd = SpdKind.Panel;
    private bool _brake, _resistor;
    /// <summary>
    /// These are assigned anew at the start of every OnPaint and disposed at its end; the null!
    /// only silences the nullable check until the first paint.
    /// </summary>
    private Pen _wire = null!, _thin = null!, _dash = null!;
    private SolidBrush _dot = null!;

    public CommissionWiringDiagram()
    {
        DoubleBuffered = true;
        AutoScroll = true;
        // The minimum canvas is 980×560; OnPaint may raise the height so the notes can be scrolled
        // to.
        AutoScrollMinSize = new Size(CanvasW, 560);
    }

    public void SetConfig(string title, CtrlKind ctrl, SpdKind spd, bool brake, bool resistor)
    {
        _title = title; _ctrl = ctrl; _spd = spd;
        _brake = brake; _resistor = resistor;
        // Nothing is validated here; the repaint picks up all five values together.
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // AutoScrollPosition is zero or negative once scrolled, so shifting by it lets every later
        // call use canvas coordinates. After scrolling down 100 px, a point drawn at y=300 lands
        // at screen y=200.
        g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);   // учёт прокрутки
        using var bgb = new SolidBrush(Theme.Bg);
        // The fill is painted in canvas coordinates, so it covers at least the 980×560 canvas even
        // when the control is smaller.
        g.FillRectangle(bgb, new Rectangle(0, 0, Math.Max(Width, CanvasW), Math.Max(Height, 560)));
        // These four objects back Dot, Term, the contacts and every other helper below, so they
        // must exist before the first helper call.
        _wire = new Pen(Theme.Text, 1.6f);
        _thin = new Pen(Theme.Muted, 1.2f);
        _dash = new Pen(Theme.Muted, 1f) { DashStyle = DashStyle.Dash };
        _dot = new SolidBrush(Theme.Text);
        using var fTitle = new Font(AppFonts.Ui, 11.5f, FontStyle.Bold);
        using var fBody = new Font(AppFonts.UiLight, 9f);
        using var fBold = new Font(AppFonts.Ui, 9f, FontStyle.Bold);

        TextRenderer.DrawText(g, "Принципиальная схема подключения — " + _title, fTitle,
            new Point(16, 10), Theme.Orange);

        // === Силовая цепь: сеть → QF → ЧРП → M ===
        int[] ys = { 104, 132, 160 };
        var labels = new[] { "L1", "L2", "L3" };
        // The breaker contact spans xqf to xqf+26 (176–202), so the lead into the drive starts at
        // 202.
        int x1 = 40, xqf = 176;                       // сеть / автомат QF
        // Every element in the control section is placed from this rectangle's bottom edge
        // (y=300); the motor leads and the resistor start from its right edge (x=786).
        var driveRect = Rectangle.FromLTRB(300, 64, 786, 300);   // ЧРП (частотный преобразователь)

        TextRenderer.DrawText(g, "Сеть 3~ 380В", fBody, new Point(22, ys[0] - 24), Theme.Muted);
        for (int i = 0; i < 3; i++)
        {
            Dot(g, x1, ys[i]); TextRenderer.DrawText(g, labels[i], fBody, new Point(x1 - 22, ys[i] - 8), Theme.Muted);
            g.DrawLine(_wire, x1, ys[i], xqf, ys[i]);                       // вывод сети → вход QF
            BreakerContact(g, xqf, ys[i]);                                  // контакт QF
            g.DrawLine(_wire, xqf + 26, ys[i], driveRect.Left, ys[i]);      // выход QF → вход ЧРП
        }
        // The link starts at the centre of the 26-px contact and runs from 12 px above L1 (y=92)
        // to 8 px below L3 (y=168), so the dashed line crosses all three poles.
        Gang(g, xqf + 13, ys[0] - 12, ys[2] + 8);                           // механическая связь полюсов QF
        TextRenderer.DrawText(g, "QF\nавтомат", fBold, new Point(xqf - 4, ys[2] + 12), Theme.Text);

        // ЧРП (рамка, входные L1–L3 и выходные U/V/W слева и справа)
        using (var pf = new SolidBrush(Theme.Panel2))
        using (var ph = HeaderPanel.Round(driveRect, 8))
            g.FillPath(pf, ph);
        using (var po = new Pen(Theme.Orange, 1.5f))
        using (var ph = HeaderPanel.Round(driveRect, 8))
            g.DrawPath(po, ph);
        TextRenderer.DrawText(g, "ЧРП\n" + _title, fBold, new Rectangle(driveRect.Left, driveRect.Top + 8, driveRect.Width, 40),
            Theme.Text, TextFormatFlags.HorizontalCenter);
        for (int i = 0; i < 3; i++)
        {
            Dot(g, driveRect.Left, ys[i]); TextRenderer.DrawText(g, labels[i], fBody, new Point(driveRect.Left + 6, ys[i] - 7), Theme.Muted);
        }
        var outL = new[] { "U", "V", "W" };
        // Each output runs right to x=856, then vertically to the L2 row (y=132), where the motor
        // circle is centred at (882,132) with radius 28.
        int mX = 882;                                                       // столбец цепи двигателя
        for (int i = 0; i < 3; i++)
        {
            Dot(g, driveRect.Right, ys[i]);
            TextRenderer.DrawText(g, outL[i], fBody, new Point(driveRect.Right - 22, ys[i] - 7), Theme.Muted);
            g.DrawLine(_wire, driveRect.Right, ys[i], mX - 26, ys[i]);
            g.DrawLine(_wire, mX - 26, ys[i], mX - 26, ys[1]);              // сведение выходов к двигателю
        }
        Motor(g, fBold, fBody, mX, ys[1]);

        // Тормозной резистор (опция): R — прямоугольный символ сопротивления, выводы к ЧРП P+ / PB
        if (_resistor)
        {
            // P+ at y=206 and PB at y=246 sit below the U/V/W rows. The resistor stands 50 px
            // right of the drive at x=836, with its body centred at y=226.
            int ry0 = 206, ry1 = 246, rjx = driveRect.Right + 50;
            Dot(g, driveRect.Right, ry0); Dot(g, driveRect.Right, ry1);
            TextRenderer.DrawText(g, "P+", fBody, new Point(driveRect.Right - 22, ry0 - 7), Theme.Muted);
            TextRenderer.DrawText(g, "PB", fBody, new Point(driveRect.Right - 22, ry1 - 7), Theme.Muted);
            g.DrawLine(_wire, driveRect.Right, ry0, rjx, ry0);
            g.DrawLine(_wire, driveRect.Right, ry1, rjx, ry1);
            ResistorV(g, rjx, ry0, ry1);
            TextRenderer.DrawText(g, "Тормозной\nрезистор R", fBody, new Point(rjx + 16, (ry0 + ry1) / 2 - 14), Theme.Muted);
        }

        // === Цепи управления: клеммы ЧРП ===
        int bottomY = driveRect.Bottom;   // нижняя грань ЧРП
        // With the drive bottom at 300, the buttons and the potentiometer attach at y=352 and the
        // button common bus runs at y=404.
        int anchorY = bottomY + 52;                     // уровень подключения элементов управления
        int boxTop = bottomY + 104;                     // общая шина кнопок
        TextRenderer.DrawText(g, "Цепи управления (к клеммам ЧРП):", fBold,
            new Point(24, bottomY + 12), Theme.Text);

        var notes = new System.Collections.Generic.List<string>();
        // This tracks the lowest drawn point so the notes start beneath it; only the brake branch
        // pushes it below the bus.
        int lastEdge = boxTop;

        // PE is drawn in every configuration, at x=332. The other groups use fixed columns
        // (394–510 for buttons, 560–680 for the speed reference, 706–752 for the brake) so the
        // optional groups do not overlap.
        int x = 332;
        // Земля — всегда (PE)
        Term(g, fBody, x, bottomY, "PE");
        // A 30-px lead runs down to the earth symbol, whose three bars end at y=338.
        g.DrawLine(_wire, x, bottomY, x, bottomY + 30);
        Earth(g, x, bottomY + 30);

        // Контактная (кнопки) или дистанционная (панель/сеть) команда
        if (_ctrl == CtrlKind.Terminals)
        {
            // Each button contact is broken midway between y=352 and y=404, that is between y=369
            // and y=387.
            int c1 = 394, c2 = 452, c3 = 510;
            Term(g, fBody, c1, bottomY, "DI1"); Term(g, fBody, c2, bottomY, "DI2"); Term(g, fBody, c3, bottomY, "COM");
            g.DrawLine(_wire, c1, bottomY, c1, anchorY); Button(g, fBody, c1, anchorY, boxTop, "SB1");
            g.DrawLine(_wire, c2, bottomY, c2, anchorY); Button(g, fBody, c2, anchorY, boxTop, "SB2");
            // COM drops straight to the bus, and the bus joins the lower ends of both buttons to
            // COM.
            g.DrawLine(_wire, c3, bottomY, c3, boxTop); g.DrawLine(_wire, c1, boxTop, c3, boxTop);
            Dot(g, c1, boxTop); Dot(g, c2, boxTop); Dot(g, c3, boxTop);
            notes.Add("Кнопки: SB1 — «Пуск», SB2 — «Стоп/реверс», общий провод на COM.");
        }
        else
        {
            notes.Add(_ctrl == CtrlKind.Panel
                ? "Команды пуск/стоп — с панели привода (внешние провода не нужны)."
                : "Команды пуск/стоп — по сети Modbus (A / B / GND).");
        }

        // Задание скорости
        if (_spd == SpdKind.AnalogPot)
        {
            // The +10V, AI1 and GND terminals are 38 px apart; VPot draws the resistor between the
            // outer two and the wiper arrow from the middle one.
            int rp1 = 572, rp2 = 610, rp3 = 648;
            Term(g, fBody, rp1, bottomY, "+10В"); Term(g, fBody, rp2, bottomY, "AI1"); Term(g, fBody, rp3, bottomY, "GND");
            VPot(g, fBody, rp1, rp2, rp3, bottomY, anchorY + 8);
            notes.Add("RP — потенциометр задания скорости (+10В / движок→AI1 / GND).");
        }
        else if (_spd == SpdKind.AnalogSignal)
        {
            // The AI2 and GND leads stop at the top of the sensor box (y=358), which spans
            // x=560–680 and so covers both columns.
            int xa = 596, xg = 644;
            Term(g, fBody, xa, bottomY, "AI2"); Term(g, fBody, xg, bottomY, "GND");
            Box(g, fBody, 560, anchorY + 6, 120, 40, "Датчик\n4–20 мА");
            g.DrawLine(_wire, xa, bottomY, xa, anchorY + 6); g.DrawLine(_wire, xg, bottomY, xg, anchorY + 6);
            notes.Add("Датчик 4–20 мА — сигнал на AI2 / GND.");
        }
        else
        {
            // This is a nested choice: Panel, then Fieldbus, and any other value (MotorPot) gets
            // the motor-potentiometer note.
            notes.Add(_spd == SpdKind.Panel ? "Задание скорости — с панели привода."
                : _spd == SpdKind.Fieldbus ? "Задание скорости — по сети Modbus."
                : "Задание скорости — кнопками ↑/↓ (моторпотенциометр на входах DI).");
        }

        // Тормоз (опция): реле ЧРП RO1–RO-COM коммутирует катушку KM2
        if (_brake)
        {
            int ro1 = 706, roCom = 752;
            Term(g, fBody, ro1, bottomY, "RO1");
            Term(g, fBody, roCom, bottomY, "RO-COM");
            // The coil supply terminals sit at y=396, and the KM2 coil sits in series on the RO1
            // lead between y=330 and y=360.
            int supplyY = bottomY + 96;                                       // клеммы внешнего питания катушки
            var kRect = Rectangle.FromLTRB(ro1 - 14, bottomY + 30, ro1 + 14, bottomY + 60);
            g.DrawLine(_wire, ro1, bottomY, ro1, kRect.Top);
            g.DrawRectangle(_wire, kRect.X, kRect.Y, kRect.Width, kRect.Height);
            TextRenderer.DrawText(g, "KM2", fBold, kRect, Theme.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            g.DrawLine(_wire, ro1, kRect.Bottom, ro1, supplyY);
            g.DrawLine(_wire, roCom, bottomY, roCom, supplyY);
            Dot(g, ro1, supplyY);
            Dot(g, roCom, supplyY);
            TextRenderer.DrawText(g, "Питание катушки", fBody, new Rectangle(ro1 - 44, supplyY + 7, roCom - ro1 + 88, 14),
                Theme.Muted, TextFormatFlags.HorizontalCenter);
            // The supply label ends about 24 px below the terminals, so lastEdge becomes 420 and
            // the notes start at 448 instead of 432.
            lastEdge = Math.Max(lastEdge, supplyY + 24);
            notes.Add("Внешнее питание катушки KM2 — на клеммы «Питание катушки» (напряжение по контактору).");
            notes.Add("Коммутирует выход реле ЧРП RO1–RO-COM (контакт внутри ЧРП): замкнулось → тормоз снят.");
        }

        // After a 28-px gap below the lowest element, the heading and each note take 18 px.
        int ny0 = lastEdge + 28;   // запас под подпись «Питание катушки» у клемм внешнего питания
        // Each command mode adds one note, so the list is never empty here; it holds two to four
        // entries.
        if (notes.Count > 0)
        {
            TextRenderer.DrawText(g, "Пояснения:", fBold, new Point(24, ny0), Theme.Muted);
            ny0 += 18;
            foreach (var n in notes)
            {
                TextRenderer.DrawText(g, "•  " + n, fBody, new Point(28, ny0), Theme.Text);
                ny0 += 18;
            }
        }
        // The height only grows past 560 if the notes reach far enough. With the brake shown, four
        // notes end at 538, and 538+20 is still under 560.
        AutoScrollMinSize = new Size(CanvasW, Math.Max(ny0 + 20, 560));

        // The pens and brush are disposed here and recreated on the next paint, so no helper may
        // be called outside OnPaint.
        _wire.Dispose(); _thin.Dispose(); _dash.Dispose(); _dot.Dispose();
    }

    // Точка соединения провода
    private void Dot(Graphics g, int x, int y) => g.FillEllipse(_dot, x - 3, y - 3, 6, 6);

    // Клемма ЧРП: квадрат на нижней грани ЧРП (yEdge) + подпись
    private void Term(Graphics g, Font f, int x, int yEdge, string label)
    {
        // The terminal square is centred on the drive's bottom edge, and its label sits in a 56-px
        // box just above it.
        g.FillRectangle(_dot, x - 3, yEdge - 3, 6, 6);
        TextRenderer.DrawText(g, label, f, new Rectangle(x - 28, yEdge - 18, 56, 14),
            Theme.Orange, TextFormatFlags.HorizontalCenter);
    }

    // Замыкающий контакт «плашмя»: концы на осях, штрих контакта наискось вправо
    private void ContactH(Graphics g, int xL, int xR, int y)
    {
        // The gap is 18 px, centred between the ends, and the blade rises 13 px from the gap's
        // left end. For the breaker, xL=176 and xR=202 give a gap from 180 to 198.
        int c = (xL + xR) / 2, a = c - 9, b = c + 9;
        g.DrawLine(_wire, xL, y, a, y);
        g.DrawLine(_wire, b, y, xR, y);
        g.DrawLine(_wire, a, y, b, y - 13);
    }

    // Контакт вводного автомата QF: замыкающий контакт + расцепитель над ним
    private void BreakerContact(Graphics g, int x, int y)
    {
        ContactH(g, x, x + 26, y);
        int c = (x + x + 26) / 2;
        // The small square is centred over the contact, from 17 to 9 px above the wire.
        g.DrawRectangle(_thin, c - 4, y - 17, 8, 8);   // расцепитель
    }

    // Механическая связь полюсов (gang): вертикальный пунктир через контакты QF
    private void Gang(Graphics g, int x, int yTop, int yBot) => g.DrawLine(_dash, x, yTop, x, yBot);

    // Двигатель: окружность с обозначением и подписью
    private void Motor(Graphics g, Font fb, Font f, int cx, int cy)
    {
        // The circle has radius 28 around (cx, cy), with "M" in the upper half and "3~" in the
        // lower.
        g.DrawEllipse(_wire, cx - 28, cy - 28, 56, 56);
        TextRenderer.DrawText(g, "M", fb, new Rectangle(cx - 28, cy - 26, 56, 30), Theme.Text, TextFormatFlags.HorizontalCenter);
        TextRenderer.DrawText(g, "3~", f, new Rectangle(cx - 28, cy + 2, 56, 22), Theme.Muted, TextFormatFlags.HorizontalCenter);
        TextRenderer.DrawText(g, "Двигатель", f, new Point(cx - 22, cy + 32), Theme.Muted);
    }

    // Символ «земля РЕ»: три убывающие черты
    private void Earth(Graphics g, int x, int y)
    {
        // The bars are 24, 16 and 8 px long and 4 px apart.
        g.DrawLine(_wire, x - 12, y, x + 12, y);
        g.DrawLine(_wire, x - 8, y + 4, x + 8, y + 4);
        g.DrawLine(_wire, x - 4, y + 8, x + 4, y + 8);
    }

    // Кнопка (ручной замыкающий контакт с коленом): врез в ось провода,
    // колено вправо, пунктирная линия ручного привода
    private void Button(Graphics g, Font f, int x, int yTop, int yBot, string label)
    {
        // With yTop=352 and yBot=404, the gap runs from 369 to 387, and the midline ym=378 carries
        // the dashed actuator and its head at x+20.
        int a = (yTop + yBot) / 2 - 9, b = a + 18;
        g.DrawLine(_wire, x, yTop, x, a);
        g.DrawLine(_wire, x, b, x, yBot);
        g.DrawLine(_wire, x, a, x + 13, b);
        int ym = (a + b) / 2;
        g.DrawLine(_dash, x + 6, ym, x + 20, ym);      // пунктир — ручной привод
        g.DrawLine(_wire, x + 20, ym - 7, x + 20, ym + 7); // шляпка
        TextRenderer.DrawText(g, label, f, new Point(x + 26, ym - 7), Theme.Muted);
    }

    // Резистор (символ сопротивления): прямоугольник на линии провода
    private void ResistorV(Graphics g, int cx, int yTop, int yBot)
    {
        // The 11×28 body is centred between the two ends. With 206 and 246 it covers 212–240, and
        // short leads close the rest.
        int w = 11, h = 28, cy = (yTop + yBot) / 2, rTop = cy - h / 2;
        g.DrawRectangle(_wire, cx - w / 2, rTop, w, h);
        g.DrawLine(_wire, cx, yTop, cx, rTop);
        g.DrawLine(_wire, cx, rTop + h, cx, yBot);
    }

    /// <summary>
    /// This is the horizontal counterpart, used only by VPot: a 30×12 body centred between xLeft
    /// and xRight, with leads to both ends.
    /// </summary>
    private void ResistorH(Graphics g, int cy, int xLeft, int xRight)
    {
        int l = 30, h = 12, cx = (xLeft + xRight) / 2, rLeft = cx - l / 2;
        g.DrawRectangle(_wire, rLeft, cy - h / 2, l, h);
        g.DrawLine(_wire, xLeft, cy, rLeft, cy);
        g.DrawLine(_wire, rLeft + l, cy, xRight, cy);
    }

    // Потенциометр (делитель RP): резистор + стрелка-движок от AI1
    private void VPot(Graphics g, Font f, int xL, int xW, int xR, int yEdge, int boxY)
    {
        // With boxY=360, the resistor line is at y=368 and the wiper bend at y=348.
        int yRes = boxY + 8, yAp = yRes - 20;
        // In the shown call the wiper terminal is the midpoint, so the horizontal segment has zero
        // length and the arrow drops straight from AI1.
        int bx = (xL + xR) / 2;
        g.DrawLine(_wire, xL, yEdge, xL, yRes);
        g.DrawLine(_wire, xR, yEdge, xR, yRes);
        ResistorH(g, yRes, xL, xR);
        g.DrawLine(_wire, xW, yEdge, xW, yAp);
        g.DrawLine(_wire, xW, yAp, bx, yAp);
        g.DrawLine(_wire, bx, yAp, bx, yAp + 7);
        // The arrow tip is at yAp+15 (363), just at the resistor body top (362).
        g.FillPolygon(_dot, new[] { new Point(bx, yAp + 15), new Point(bx - 4, yAp + 7), new Point(bx + 4, yAp + 7) });
        TextRenderer.DrawText(g, "RP", f, new Rectangle(xL, yRes + 11, xR - xL, 13), Theme.Muted, TextFormatFlags.HorizontalCenter);
    }

    // Прямоугольник с подписью (датчик)
    private void Box(Graphics g, Font f, int x, int y, int w, int h, string text)
    {
        var r = new Rectangle(x, y, w, h);
        // This thin border-colour pen is owned by this call and disposed when it returns.
        using var p = new Pen(Theme.Border);
        g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
        TextRenderer.DrawText(g, text, f, r, Theme.Text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }
}
