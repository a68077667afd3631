using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BriteDor.App;

/// <summary>Вкладки без системных полос/переключателей (только своя рисованная полоса сверху).</summary>
public sealed class FlatTabControl : TabControl
{
    public FlatTabControl()
    {
        SizeMode = TabSizeMode.Fixed;
        // A fixed 1-pixel header height keeps the native tab row as small as possible, because
        // TabStrip draws the visible headers.
        ItemSize = new Size(0, 1);
        Multiline = false;
    }

    // TCM_ADJUSTRECT: не резервировать место под заголовки вкладок — страницы получают всю область.
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == 0x1328 && !DesignMode) { m.Result = (IntPtr)1; return; }
        base.WndProc(ref m);
    }
}
