namespace BriteDor.App;

/// <summary>Построители контролов вкладок: единый вид кнопок, подписей, таблиц и рядов.</summary>
internal static class Ui
{
    public static Button Button(string text, Action onClick)
    {
        var b = new Button { Text = text, AutoSize = true, Height = 30, Padding = new Padding(8, 0, 8, 0), Margin = new Padding(0, 2, 8, 2) };
        b.Click += (_, _) => onClick();
        return b;
    }

    public static Label Label(string text, bool muted = false) =>
        new() { Text = text, AutoSize = true, Margin = new Padding(0, 8, 8, 4), Tag = muted ? "muted" : null };

    /// <summary>Ряд контролов слева направо (высота по содержимому).</summary>
    public static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0, 2, 0, 2) };
        row.Controls.AddRange(controls);
        return row;
    }

    /// <summary>Подпись и поле ввода одной парой (в ряду не разрываются).</summary>
    public static FlowLayoutPanel Field(string label, Control box)
    {
        var pair = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 12, 0) };
        pair.Controls.AddRange([Label(label), box]);
        return pair;
    }

    public static DataGridView Grid(params string[] columns)
    {
        var g = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BorderStyle = BorderStyle.None,
        };
        foreach (var c in columns) g.Columns.Add(c, c);
        return g;
    }

    /// <summary>Относительные ширины колонок таблицы.</summary>
    public static void Weights(DataGridView g, params float[] weights)
    {
        for (int i = 0; i < weights.Length; i++) g.Columns[i].FillWeight = weights[i];
    }

    public static TextBox Memo() => new()
    {
        Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
    };

    public static ComboBox Combo(params object[] items)
    {
        var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140, Margin = new Padding(0, 4, 8, 4) };
        c.Items.AddRange(items);
        if (items.Length > 0) c.SelectedIndex = 0;
        return c;
    }

    public static NumericUpDown Number(decimal min, decimal max, decimal value, int decimals = 0) => new()
    {
        Minimum = min, Maximum = max, Value = value, DecimalPlaces = decimals, Width = 90, Margin = new Padding(0, 4, 8, 4),
        Increment = decimals > 0 ? 0.1m : 1,
    };

    /// <summary>
    /// Значение поля с учётом ещё не подтверждённого ввода: Mono не разбирает набранный текст
    /// при чтении Value, пока поле не потеряет фокус.
    /// </summary>
    public static decimal ValueOf(NumericUpDown n) =>
        decimal.TryParse(n.Text, out var v) ? Math.Min(n.Maximum, Math.Max(n.Minimum, v)) : n.Value;

    /// <summary>Записать значение поля так, чтобы обновился и набранный текст.</summary>
    public static void SetValue(NumericUpDown n, decimal v)
    {
        n.Value = v;
        n.Text = v.ToString();
    }

    /// <summary>
    /// Две панели с разделителем; вторая держит <paramref name="secondSize"/> пикселей (до первого
    /// размера контейнера положение разделителя задать нельзя — оно ставится при первой раскладке).
    /// </summary>
    public static SplitContainer Split(Control first, Control second, bool vertical, int secondSize)
    {
        var split = new SplitContainer { Orientation = vertical ? Orientation.Horizontal : Orientation.Vertical, FixedPanel = FixedPanel.Panel2 };
        first.Dock = second.Dock = DockStyle.Fill;
        split.Panel1.Controls.Add(first);
        split.Panel2.Controls.Add(second);
        bool placed = false;
        split.SizeChanged += (_, _) =>
        {
            int total = vertical ? split.Height : split.Width;
            if (placed || total <= secondSize + 50) return;
            placed = true;
            split.SplitterDistance = total - secondSize;
        };
        return split;
    }

    /// <summary>Контролы сверху вниз: все, кроме последнего, — по высоте, последний занимает остаток.</summary>
    public static void Stack(Control parent, params Control[] items)
    {
        for (int i = items.Length - 1; i >= 0; i--)
        {
            items[i].Dock = i == items.Length - 1 ? DockStyle.Fill : DockStyle.Top;
            parent.Controls.Add(items[i]);
        }
    }

    /// <summary>Диалог ошибки с текстом исключения.</summary>
    public static void Error(IWin32Window owner, string what, Exception ex) =>
        MessageBox.Show(owner, what + ":\n" + ex.Message, "NORTAVEL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
