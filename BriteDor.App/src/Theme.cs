/*
 * Holds the window's two colour palettes, tracks which one is current, and recolours control trees
 * from it. The colour properties read the current palette on every access, so self-drawn controls
 * pick up a switch at their next paint. Standard controls keep whatever colours were assigned to
 * them until Apply runs again, so after Toggle the caller applies the theme to the root control.
 * AppFonts picks family names from the fonts installed on the machine, falling back to the generic
 * sans serif family. Until Init runs, both names hold the first preferred family whether or not it
 * is installed.
 */
using System.Windows.Forms;

namespace BriteDor.App;

/// <summary>
/// Палитра окна: тёмная (по умолчанию) и светлая, переключается на ходу кнопкой «Тема» в шапке.
/// Рисованные контролы (лента вкладок, схема, шапка) берут цвета отсюда при каждой отрисовке.
/// </summary>
public static class Theme
{
    /// <summary>
    /// Both palettes fill the same seven roles, so a switch never leaves a role undefined.
    /// </summary>
    private sealed record Palette(Color Bg, Color Panel, Color Panel2, Color Border, Color Text, Color Muted, Color Orange);

    private static readonly Palette Dark = new(Color.FromArgb(24, 25, 30), Color.FromArgb(36, 37, 44), Color.FromArgb(50, 51, 60),
        Color.FromArgb(64, 65, 76), Color.FromArgb(228, 229, 232), Color.FromArgb(150, 152, 160), Color.FromArgb(255, 140, 0));
    private static readonly Palette Light = new(Color.FromArgb(246, 246, 248), Color.FromArgb(232, 233, 237), Color.FromArgb(218, 220, 226),
        Color.FromArgb(196, 198, 206), Color.FromArgb(28, 29, 34), Color.FromArgb(96, 98, 108), Color.FromArgb(224, 112, 0));

    /// <summary>
    /// The palette starts dark and is shared process-wide, because the class is static.
    /// </summary>
    private static Palette _p = Dark;

    /// <summary>
    /// The two palettes differ in every colour, so value equality with Dark identifies the dark
    /// mode.
    /// </summary>
    public static bool IsDark => _p == Dark;
    public static void Toggle() => _p = IsDark ? Light : Dark;

    public static Color Bg => _p.Bg;
    public static Color Panel => _p.Panel;
    public static Color Panel2 => _p.Panel2;
    public static Color Border => _p.Border;
    public static Color Text => _p.Text;
    public static Color Muted => _p.Muted;
    public static Color Orange => _p.Orange;

    /// <summary>Красит дерево контролов текущей палитрой; рисованные контролы перерисовываются.</summary>
    public static void Apply(Control c)
    {
        // The first matching case wins, so each control is coloured by the first listed kind it
        // belongs to.
        switch (c)
        {
            // Input controls sit on the Panel shade so they stand out from the window background.
            case TextBoxBase or ComboBox or ListBox or NumericUpDown:
                c.BackColor = Panel; c.ForeColor = Text;
                break;
            case Button b:
                // Flat style is set so that the border colour applies.
                b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = Border;
                b.BackColor = Panel2; b.ForeColor = Text;
                break;
            case DataGridView g:
                // Header visual styles are switched off so the header cell colours set below take
                // effect instead of system styling.
                g.BackgroundColor = Bg; g.GridColor = Border; g.EnableHeadersVisualStyles = false;
                g.DefaultCellStyle.BackColor = Panel; g.DefaultCellStyle.ForeColor = Text;
                g.DefaultCellStyle.SelectionBackColor = Panel2; g.DefaultCellStyle.SelectionForeColor = Orange;
                g.ColumnHeadersDefaultCellStyle.BackColor = Panel2; g.ColumnHeadersDefaultCellStyle.ForeColor = Text;
                g.RowHeadersDefaultCellStyle.BackColor = Panel2;
                break;
            case Label or CheckBox or RadioButton:
                // Labels and check controls get only a text colour. A Tag of "muted" selects the
                // secondary shade.
                c.ForeColor = c.Tag as string == "muted" ? Muted : Text;
                break;
            default:
                // Containers and any other control get the window background.
                c.BackColor = Bg; c.ForeColor = Text;
                break;
        }
        // Invalidate makes self-drawn controls repaint with the new palette.
        c.Invalidate();
        // Apply recurses through the whole tree, so calling it on a form recolours every nested
        // control.
        foreach (Control child in c.Controls) Apply(child);
    }
}

/// <summary>Шрифты интерфейса: семейства Segoe UI, если установлены, иначе то, что есть на машине.</summary>
public static class AppFonts
{
    /// <summary>Основной (заголовки, жирный текст).</summary>
    public static string Ui { get; private set; } = "Segoe UI";

    /// <summary>Облегчённый (основной текст).</summary>
    public static string UiLight { get; private set; } = "Segoe UI";

    public static void Init()
    {
        // A case-insensitive set of installed family names, used for lookup.
        var installed = new HashSet<string>(FontFamily.Families.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
        // Returns the first installed name in preference order, otherwise the generic sans serif
        // family.
        string Pick(params string[] names) => names.FirstOrDefault(installed.Contains) ?? FontFamily.GenericSansSerif.Name;
        // The heading font tries a semibold face first.
        Ui = Pick("Segoe UI Semibold", "Segoe UI", "DejaVu Sans", "Liberation Sans", "Arial");
        UiLight = Pick("Segoe UI", "DejaVu Sans", "Liberation Sans", "Arial");
    }
}
