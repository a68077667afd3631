/*
 * Lays out one icon cell per visible page of the supplied TabControl, wrapping into rows and
 * resizing its own height, and changes that control's selection on click. SetVisible and resizing
 * rebuild two parallel lists: the cell rectangles and the page index each cell stands for.
 * Painting, clicks and hover all walk those lists together. The page title is shown only as a
 * hover tooltip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace BriteDor.App;

/// <summary>Лента вкладок: иконки в ячейках 46×40 с переносом рядов, фильтрация по поиску,
/// подпись вкладки — всплывающими подсказками. Страницы — исходный TabControl.</summary>
public sealed class TabStrip : Panel
{
    private readonly TabControl _tc;
    /// <summary>
    /// Titles are matched exactly against TabPage.Text, and duplicate titles collapse into one
    /// entry.
    /// </summary>
    private HashSet<string>? _visible;             // null — все вкладки
    private const int CellW = 46;                 // ячейка = 46×40
    private const int RowH = 40, GapX = 2, MarginX = 8, TopPad = 4;
    private readonly List<Rectangle> _rects = new();   // экранные позиции (ячейки — видимые вкладки)
    private readonly List<int> _pageIndex = new();     // индекс страницы TabControl для ячейки
    private readonly ToolTip _tip = new() { ShowAlways = true, InitialDelay = 250, AutoPopDelay = 6000, ReshowDelay = 100 };
    /// <summary>
    /// This is an index into _rects, not a page index; -1 means no cell is hovered.
    /// </summary>
    private int _hover = -1;

    public TabStrip(TabControl tc)
    {
        _tc = tc;
        Dock = DockStyle.Top;
        Height = 48;
        DoubleBuffered = true;
        // The strip repaints when the selection changes from any source, including code elsewhere.
        _tc.SelectedIndexChanged += (_, _) => Invalidate();
    }

    /// <summary>null — показать все вкладки.</summary>
    public void SetVisible(IEnumerable<string>? titles)
    {
        _visible = titles == null ? null : new HashSet<string>(titles);
        Relayout();
        Invalidate();
    }

    private bool IsVisible(int i) => _visible == null || _visible.Contains(_tc.TabPages[i].Text);

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Relayout();
        Invalidate();
    }

    /// <summary>Раскладка видимых вкладок с переносом по ширине; Height адаптируется под число рядов.</summary>
    private void Relayout()
    {
        _rects.Clear();
        _pageIndex.Clear();
        // Nothing is laid out before the strip has a width, and Height then stays as it was.
        if (_tc.TabCount == 0 || Width <= 1) return;
        int x = MarginX, row = TopPad;
        int maxX = Width - MarginX;
        for (int i = 0; i < _tc.TabCount; i++)
        {
            if (!IsVisible(i)) continue;
            // A row wraps only when it already holds a cell, so a strip narrower than one cell
            // still gets one cell per row. With width 200, maxX is 192 and cells start at 8, 56,
            // 104 and 152; since 152+46=198 exceeds 192, the fourth moves to a second row at y=47.
            if (x + CellW > maxX && x > MarginX) { x = MarginX; row += (RowH + GapX + 1); }
            _rects.Add(new Rectangle(x, row, CellW, RowH));
            _pageIndex.Add(i);
            x += CellW + GapX;
        }
        // One row gives 4+40+4+2=50, and the two-row example gives 93. Setting Height raises
        // OnResize and a second layout, which finds the same height.
        int wanted = row + RowH + TopPad + 2;   // + акцентная линия снизу
        if (wanted != Height) Height = wanted;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // This covers pages added after the last layout.
        if (_rects.Count == 0 && _tc.TabCount > 0) Relayout();
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var bg = new SolidBrush(Theme.Bg))
            g.FillRectangle(bg, ClientRectangle);
        using (var bp = new Pen(Theme.Border))
            g.DrawLine(bp, 0, Height - 1, Width, Height - 1);

        for (int k = 0; k < _rects.Count && k < _pageIndex.Count; k++)
        {
            var r = _rects[k];
            int i = _pageIndex[k];
            bool sel = i == _tc.SelectedIndex;
            bool hov = k == _hover;

            if (sel)
            {
                using var b = new SolidBrush(Theme.Panel2);
                using var path = HeaderPanel.Round(r, 6);
                g.FillPath(b, path);
            }
            else if (hov)
            {
                using var b = new SolidBrush(Theme.Panel);
                // The hover fill is inset by 2 px, unlike the full-cell selected fill.
                using var path = HeaderPanel.Round(Rectangle.Inflate(r, -2, -2), 6);
                g.FillPath(b, path);
            }
            // иконка 24×24 по центру квадрата
            int s = 24;
            // In a 46×40 cell the icon is inset 11 px horizontally and 7 px vertically.
            var rect = new RectangleF(r.X + (r.Width - s) / 2f, r.Y + (r.Height - s) / 2f - 1, s, s);
            TabIcons.Draw(g, TabIcons.KeyFor(_tc.TabPages[i].Text), rect, sel ? Theme.Orange : hov ? Theme.Text : Theme.Muted);

            if (sel)
            {
                using var b = new SolidBrush(Theme.Orange);
                // A 30-px accent bar sits 4 px above the cell bottom.
                g.FillRectangle(b, r.X + 8, r.Bottom - 4, r.Width - 16, 2);
            }
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        for (int k = 0; k < _rects.Count && k < _pageIndex.Count; k++)
            if (_rects[k].Contains(e.Location)) { _tc.SelectedIndex = _pageIndex[k]; Invalidate(); break; }
        base.OnMouseClick(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int hit = -1;
        for (int k = 0; k < _rects.Count && k < _pageIndex.Count; k++)
            if (_rects[k].Contains(e.Location)) { hit = k; break; }
        Cursor = hit >= 0 ? Cursors.Hand : Cursors.Default;
        // Acting only when the hovered cell changes keeps the tooltip from being reshown on every
        // move.
        if (hit != _hover)
        {
            _hover = hit;
            Invalidate();
            if (hit >= 0)
            {
                var r = _rects[hit];
                // The title shows centred just below the cell for four seconds.
                _tip.Show(_tc.TabPages[_pageIndex[hit]].Text, this, r.Left + r.Width / 2, r.Bottom + 2, 4000);
            }
            else _tip.Hide(this);
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        if (_hover != -1) { _hover = -1; _tip.Hide(this); Invalidate(); }
        Cursor = Cursors.Default;
        base.OnMouseLeave(e);
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip is owned by the strip; the TabControl is not disposed here.
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }
}
