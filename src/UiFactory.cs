/*
 * Builds the styled controls the views share. SearchBox, Combo and NumBox each wrap a standard
 * input in a RoundedPanel with a 10 px corner radius and a one-pixel border. They return the panel
 * for placement and hand back the inner control through an out parameter so callers can read it.
 * Chip, ActionButton and PageButton size a RoundedButton from the measured width of its text.
 * StatCard assembles a metric card and returns its value and indicator labels for later updates.
 * CardRow spreads such cards over equal columns.
 */
namespace App1;

/// <summary>
/// Helpers reutilizados por las vistas para construir los mismos controles
/// redondeados del mockup: cajas de búsqueda, combos, numéricos y botones.
/// </summary>
internal static class UiFactory
{
    /// <summary>Caja de búsqueda redondeada.</summary>
    public static RoundedPanel SearchBox(string placeholder, Size size, out TextBox textBox)
    {
        var panel = new RoundedPanel
        {
            Size = size,
            CornerRadius = 10,
            FillColor = Theme.Surface,
            BackColor = Theme.Bg,
            BorderColor = Theme.Border,
            BorderSize = 1
        };
        // The inset of 7 px applies on both sides: a 200 × 34 box gets a 186 px wide TextBox
        // centered vertically by its own height.
        const int textX = 7;
        var text = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            Font = Theme.F(9.5f),
            PlaceholderText = placeholder,
            Width = size.Width - textX * 2
        };
        // text.Height is read after the font is set, so centering uses the height the font
        // produces.
        text.Location = new Point(textX, (size.Height - text.Height) / 2);
        panel.Controls.Add(text);
        textBox = text;
        return panel;
    }

    /// <summary>Combo redondeado. Devuelve el panel contenedor para anclarlo en el envolvente.</summary>
    public static RoundedPanel Combo(string[] items, Size size, out ComboBox combo)
    {
        var panel = new RoundedPanel
        {
            Size = size,
            CornerRadius = 10,
            FillColor = Theme.Surface,
            BackColor = Theme.Bg,
            BorderColor = Theme.Border,
            BorderSize = 1
        };
        var cb = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            Font = Theme.F(9.5f),
            Width = size.Width - 8,
            Location = new Point(4, (size.Height - 26) / 2)
        };
        cb.Items.AddRange(items);
        // items must contain at least one entry, because selecting index 0 in an empty list
        // throws.
        cb.SelectedIndex = 0;
        panel.Controls.Add(cb);
        combo = cb;
        return panel;
    }

    /// <summary>Selector de cantidad en un marco redondeado.</summary>
    public static RoundedPanel NumBox(int min, int max, Size size, out NumericUpDown numeric)
    {
        var panel = new RoundedPanel
        {
            Size = size,
            CornerRadius = 10,
            FillColor = Theme.Surface,
            BackColor = Theme.Bg,
            BorderColor = Theme.Border,
            BorderSize = 1
        };
        var num = new NumericUpDown
        {
            Minimum = min,
            Maximum = max,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            Font = Theme.F(9.5f),
            BorderStyle = BorderStyle.None,
            TextAlign = HorizontalAlignment.Center,
            Width = size.Width - 26
        };
        // The numeric is 26 px narrower than the panel and centered, so a 100 px panel puts a 74
        // px control at x 13.
        num.Location = new Point((size.Width - num.Width) / 2, (size.Height - num.Height) / 2);
        panel.Controls.Add(num);
        numeric = num;
        return panel;
    }

    /// <summary>Chip de filtro: píldora redondeada, el activo en Primary.</summary>
    public static RoundedButton Chip(string text, bool active)
    {
        // Width is the text width plus 12 px on each side, so a 50 px label gives a 74 px chip;
        // radius 15 is half of the 30 px height, which makes a pill.
        var font = Theme.F(9f);
        const int hPad = 12;
        int label = TextRenderer.MeasureText(text, font).Width;
        int w = hPad + label + hPad;
        return new RoundedButton
        {
            Text = text,
            Font = font,
            FillColor = active ? Theme.Primary : Theme.ButtonFill,
            HoverColor = active ? Theme.PrimaryDark : Theme.ButtonHover,
            ForeColor = active ? Color.White : Theme.Text,
            GlyphColor = active ? Color.White : Theme.Muted,
            BorderColor = active ? Color.Empty : Theme.ButtonBorder,
            BorderSize = active ? 0 : 1,
            Radius = 15,
            Size = new Size(w, 30),
            Margin = new Padding(0, 0, 6, 0)
        };
    }

    /// <summary>Botón redondeado con relleno y glifo opcional.</summary>
    public static RoundedButton ActionButton(string text, string glyph, Color fill, Color fore, Color border, int width)
    {
        // Passing Theme.Surface as fill marks a secondary button: it gets ButtonFill and
        // ButtonBorder instead, and the border argument is ignored.
        bool defaultButton = fill == Theme.Surface;
        var fillColor = defaultButton ? Theme.ButtonFill : fill;
        // Only a Primary fill hovers to PrimaryDark; every other fill hovers to ButtonHover.
        var hoverColor = defaultButton ? Theme.ButtonHover : (fill == Theme.Primary ? Theme.PrimaryDark : Theme.ButtonHover);
        var borderColor = defaultButton ? Theme.ButtonBorder : border;
        var button = new RoundedButton
        {
            Text = text,
            Glyph = glyph,
            GlyphSize = 10f,
            FillColor = fillColor,
            HoverColor = hoverColor,
            ForeColor = fore,
            GlyphColor = fore,
            BorderColor = borderColor,
            BorderSize = borderColor == Color.Empty ? 0 : 1,
            Radius = 8,
            Font = Theme.F(9f),
            Size = new Size(width, 36)
        };
        // The width argument acts as a minimum and the button only grows. A 60 px label with a
        // glyph at FontScale 1 needs 60 + 20 + 26 = 106, so 120 stays; a 100 px label needs 146
        // and widens the button.
        var textWidth = TextRenderer.MeasureText(text, button.Font).Width;
        var glyphWidth = glyph.Length > 0 ? (int)Math.Ceiling(button.GlyphSize * Theme.FontScale) + 10 : 0;
        var requiredWidth = textWidth + glyphWidth + 26;
        if (requiredWidth > button.Width)
            button.Size = new Size(requiredWidth, button.Height);
        return button;
    }

    /// <summary>Botón chico (— / página / +) redondeado para paginadores.</summary>
    public static RoundedButton PageButton(string text, bool active, bool plain)
    {
        var font = Theme.F(9f);
        // At least 32 px, otherwise the text width plus 20, so short page numbers share one width.
        var width = Math.Max(32, TextRenderer.MeasureText(text, font).Width + 20);
        return new RoundedButton
        {
            Text = text,
            Font = font,
            FillColor = active ? Theme.Primary : Theme.ButtonFill,
            HoverColor = active ? Theme.PrimaryDark : Theme.ButtonHover,
            ForeColor = active ? Color.White : Theme.Text,
            BorderColor = active || plain ? Color.Empty : Theme.ButtonBorder,
            BorderSize = active || plain ? 0 : 1,
            Radius = 8,
            Size = new Size(width, 30),
            Margin = new Padding(3, 0, 3, 0)
        };
    }

    /// <summary>
    /// Tarjeta de métrica: título, glifo en una caja de color, el valor grande con su indicador al
    /// lado y una leyenda debajo. Devuelve las etiquetas del valor y del indicador para
    /// actualizarlas con los datos.
    /// </summary>
    public static RoundedPanel StatCard(string title, string iconGlyph, Color iconBg, Color iconFg, string deltaDefault, Color deltaColor, string subtitle, out Label value, out Label delta)
    {
        var card = new RoundedPanel { CornerRadius = 10, FillColor = Theme.Surface, BackColor = Theme.Bg, BorderColor = Theme.Border, BorderSize = 1, HoverBorderColor = Theme.PrimaryLight, Margin = new Padding(0), Padding = new Padding(0) };

        var titleLbl = Theme.Label(title, 8.5f, Theme.Muted, bg: Theme.Surface);
        titleLbl.Location = new Point(14, 12);
        card.Controls.Add(titleLbl);
        Theme.FitCardTitle(titleLbl, card, 68);

        var iconBox = new RoundedPanel { Size = new Size(32, 32), CornerRadius = 8, FillColor = iconBg, BackColor = Theme.Surface, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        var icon = Theme.Glyph(iconGlyph, 12f, iconFg, Color.Transparent);
        icon.AutoSize = false;
        icon.Dock = DockStyle.Fill;
        icon.TextAlign = ContentAlignment.MiddleCenter;
        iconBox.Controls.Add(icon);
        // The icon box sits 46 px from the right edge, its 32 px width plus a 14 px gap matching
        // the title's left inset. The Resize handler keeps that gap when docking later changes the
        // card's width.
        iconBox.Location = new Point(card.Width - 46, 12);
        card.Resize += (_, _) => iconBox.Location = new Point(card.Width - 46, 12);
        card.Controls.Add(iconBox);

        // AutoSize lets the row follow the value's width so the indicator always sits right after
        // it; the indicator's 9 px top margin lowers it beside the larger 18 pt value.
        var valueRow = new FlowLayoutPanel { Location = new Point(10, 36), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, BackColor = Theme.Surface, Margin = new Padding(0), Padding = new Padding(0) };
        value = Theme.Label("", 18f, Theme.Text, FontStyle.Bold, bg: Theme.Surface);
        value.Margin = new Padding(0, 0, 8, 0);
        delta = Theme.Label(deltaDefault, 8.5f, deltaColor, FontStyle.Bold, bg: Theme.Surface);
        delta.Margin = new Padding(0, 9, 0, 0);
        valueRow.Controls.Add(value);
        valueRow.Controls.Add(delta);
        card.Controls.Add(valueRow);

        var sub = Theme.Label(subtitle, 8.5f, Theme.Muted, bg: Theme.Surface);
        sub.Location = new Point(14, 84);
        card.Controls.Add(sub);
        // Brought to front so the subtitle draws above the value row if the two overlap.
        sub.BringToFront();
        Theme.FitCardSubtitle(sub, card, 28);
        return card;
    }

    /// <summary>Fila de tarjetas de igual ancho, con 12 px entre vecinas y los bordes externos al ras.</summary>
    public static TableLayoutPanel CardRow(params Control[] cards)
    {
        var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = cards.Length, RowCount = 1, BackColor = Theme.Bg, Margin = new Padding(0), Padding = new Padding(0) };
        row.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        for (int i = 0; i < cards.Length; i++)
        {
            // Each column gets 100/n percent, so three cards get 33.3 % each. Inner edges get 6 px
            // of margin, which puts 12 px between neighbors and leaves the first and last cards
            // flush with the row.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / cards.Length));
            cards[i].Dock = DockStyle.Fill;
            cards[i].Margin = new Padding(i == 0 ? 0 : 6, 0, i == cards.Length - 1 ? 0 : 6, 0);
            row.Controls.Add(cards[i], i, 0);
        }
        return row;
    }
}
