/*
 * Holds the app's current color tokens as mutable static fields, seeded from the light palette,
 * plus helpers for scaled fonts, card label fitting, grid styling and custom cell painting.
 * ApplyTheme switches palettes in a required order: snapshot the old tokens with Capture,
 * overwrite them with Assign, then walk the control tree with RefreshTree. RefreshTree finds each
 * control's color among the old palette's values and replaces it with the same token from the new
 * palette, so colors that came from no token are left untouched. The font, pixel and grid helpers
 * all read FontScale and the current tokens when called, so they reflect whichever palette is
 * active at that moment.
 */
namespace App1;

/// <summary>Theme tokens + typography (Segoe UI text, Material Icons glyphs).</summary>
internal static class Theme
{
    /// <summary>
    /// The fields are reassigned by Assign on a palette switch, so a control keeps whatever value
    /// it copied at construction until RefreshTree remaps it by value.
    /// </summary>
    public static Color Bg = Palette.Light.Bg,
        Surface = Palette.Light.Surface,
        Primary = Palette.Light.Primary,
        PrimaryDark = Palette.Light.PrimaryDark,
        PrimaryLight = Palette.Light.PrimaryLight,
        Text = Palette.Light.Text,
        Muted = Palette.Light.Muted,
        Border = Palette.Light.Border,
        InputBg = Palette.Light.InputBg,
        ButtonFill = Palette.Light.ButtonFill,
        ButtonHover = Palette.Light.ButtonHover,
        ButtonBorder = Palette.Light.ButtonBorder,
        HeaderBg = Palette.Light.HeaderBg,
        Selection = Palette.Light.Selection,
        Green = Palette.Light.Green,
        GreenBg = Palette.Light.GreenBg,
        Amber = Palette.Light.Amber,
        AmberBg = Palette.Light.AmberBg,
        Red = Palette.Light.Red,
        RedBg = Palette.Light.RedBg,
        GrayBg = Palette.Light.GrayBg,
        GrayText = Palette.Light.GrayText;

    /// <summary>
    /// Starts false to match the light-seeded fields; only ApplyTheme changes it, and
    /// ApplyGridScrollbarTheme reads it.
    /// </summary>
    public static bool IsDark { get; private set; }

    /// <summary>Fallback font family for glyph labels when the embedded icon font cannot be loaded.</summary>
    public const string IconFont = "Segoe MDL2 Assets";

    // Material Icons Regular, embedded as a manifest resource. Private font collection so the
    // glyphs render without installing anything system-wide (AddFontFile needs a real file, so
    // we materialize the embedded bytes to a temp path).
    private static System.Drawing.Text.PrivateFontCollection? _iconFonts;
    /// <summary>
    /// Set together with _iconFonts, and only when the collection reports at least one family.
    /// </summary>
    private static System.Drawing.FontFamily? _iconFontFamily;

    public static System.Drawing.FontFamily IconFontFamily
    {
        // If loading failed, _iconFonts stays null, so the next read tries loading again;
        // meanwhile callers get a family built from the IconFont name.
        get { CargarIconos(); return _iconFontFamily ?? new System.Drawing.FontFamily(IconFont); }
    }

    static void CargarIconos()
    {
        // After one successful load this returns at once, so the file write below happens once per
        // process on success.
        if (_iconFonts != null) return;
        try
        {
            using var s = AppResources.Open("Resources.MaterialIcons-Regular.ttf");
            // A missing resource leaves both fields null, which sends IconFontFamily to its
            // fallback.
            if (s == null) return;
            // A fixed path under the temp folder; File.Create overwrites any earlier copy on each
            // load attempt.
            string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "EduGestorAR",
                "MaterialIcons-Regular.ttf");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(tmp)!);
            // The using block closes the stream before AddFontFile reads the file, so the font
            // file is complete by then.
            using (var fs = System.IO.File.Create(tmp)) s.CopyTo(fs);
            var pfc = new System.Drawing.Text.PrivateFontCollection();
            pfc.AddFontFile(tmp);
            // A collection with no families is dropped, leaving the fallback in effect.
            if (pfc.Families.Length > 0)
            {
                _iconFonts = pfc;
                _iconFontFamily = pfc.Families[0];
            }
        }
        catch { }
    }

    /// <summary>Reads Windows' personal theme setting. AppsUseLightTheme: 1 = light, 0 = dark.</summary>
    public static bool SystemUsesDarkTheme()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key, a missing value or a non-int value all count as light; only an int
            // value of 0 means dark.
            return k?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch { return false; }
    }

    // The saved preference wins; anything else follows the Windows setting.
    public static bool ResolveDark()
    {
        // Only the exact strings "dark" and "light" override Windows; any other value, including
        // none, defers to the registry.
        return Settings.LoadTheme() switch
        {
            "dark" => true,
            "light" => false,
            _ => SystemUsesDarkTheme()
        };
    }

    /// <summary>Switches stock WinForms controls between the dark and classic color modes.</summary>
    public static void ApplyColorMode(bool dark)
    {
        // Any exception from SetColorMode is ignored, so the palette swap in ApplyTheme still
        // runs.
        try { Application.SetColorMode(dark ? System.Windows.Forms.SystemColorMode.Dark : System.Windows.Forms.SystemColorMode.Classic); }
        catch { }
    }

    public static void ApplyTheme(bool dark, Control root)
    {
        ApplyColorMode(dark);
        // With no mode change, old and fresh are the same palette, so tokens map to themselves,
        // but the walk still restyles grids, converts SystemColors.Control backgrounds to Bg or
        // Surface, and turns Surface-colored text white on controls added since the last pass.
        if (IsDark == dark) { var p0 = dark ? Palette.Dark : Palette.Light; RefreshTree(root, p0, p0); root.Invalidate(true); return; }
        // Must run before Assign, because RefreshTree needs the outgoing values to recognize which
        // token each control's color came from.
        var old = Capture();
        var np = dark ? Palette.Dark : Palette.Light;
        Assign(np);
        IsDark = dark;
        RefreshTree(root, old, np);
        root.Invalidate(true);
    }

    /// <summary>
    /// Copies the current field values into a new Palette so they survive Assign.
    /// </summary>
    static Palette Capture() => new() { Bg = Bg, Surface = Surface, Primary = Primary, PrimaryDark = PrimaryDark, PrimaryLight = PrimaryLight, Text = Text, Muted = Muted, Border = Border, InputBg = InputBg, ButtonFill = ButtonFill, ButtonHover = ButtonHover, ButtonBorder = ButtonBorder, HeaderBg = HeaderBg, Selection = Selection, Green = Green, GreenBg = GreenBg, Amber = Amber, AmberBg = AmberBg, Red = Red, RedBg = RedBg, GrayBg = GrayBg, GrayText = GrayText };
    static void Assign(Palette p)
    {
        Bg = p.Bg; Surface = p.Surface; Primary = p.Primary; PrimaryDark = p.PrimaryDark; PrimaryLight = p.PrimaryLight; Text = p.Text; Muted = p.Muted; Border = p.Border;
        InputBg = p.InputBg; ButtonFill = p.ButtonFill; ButtonHover = p.ButtonHover; ButtonBorder = p.ButtonBorder; HeaderBg = p.HeaderBg; Selection = p.Selection;
        Green = p.Green; GreenBg = p.GreenBg; Amber = p.Amber; AmberBg = p.AmberBg; Red = p.Red; RedBg = p.RedBg; GrayBg = p.GrayBg; GrayText = p.GrayText;
    }

    // Recolor every known token from the previous palette.
    static void RefreshTree(Control c, Palette old, Palette fresh)
    {
        // Only the first matching branch applies, in this order. Grids are restyled wholesale from
        // the current tokens and return without visiting their child controls.
        if (c is RoundedButton b) RefreshButton(b, old, fresh);
        else if (c is RoundedPanel p) RefreshPanel(p, old, fresh);
        else if (c is TextBox || c is ComboBox) RefreshInput(c, old, fresh);
        else if (c is Label lbl) RefreshLabel(lbl, old, fresh);
        else if (c is DataGridView g) { StyleGrid(g); g.Invalidate(); return; }
        else if (c is TableLayoutPanel || c is FlowLayoutPanel || c is UserControl || c is Form || c is Panel) RefreshBackColor(c, old, fresh);
        // Every other control, matched or not, passes the same old and fresh palettes down to its
        // children.
        foreach (Control child in c.Controls) RefreshTree(child, old, fresh);
        c.Invalidate();
    }

    static void RefreshBackColor(Control c, Palette old, Palette fresh)
    {
        var bg = c.BackColor;
        // Each chain stops at the first equal token, so if two old tokens share a color the
        // earlier check wins. SystemColors.Control marks a control whose color was never set: a
        // UserControl docked Fill gets Bg, anything else gets Surface.
        if (bg == old.Bg) c.BackColor = fresh.Bg;
        else if (bg == old.Surface) c.BackColor = fresh.Surface;
        else if (bg == SystemColors.Control) c.BackColor = (c is UserControl && c.Dock == DockStyle.Fill) ? fresh.Bg : fresh.Surface;
        else if (bg == old.Green) c.BackColor = fresh.Green;
        else if (bg == old.Amber) c.BackColor = fresh.Amber;
        else if (bg == old.Red) c.BackColor = fresh.Red;
    }

    static void RefreshLabel(Label l, Palette old, Palette fresh)
    {
        var bg = l.BackColor;
        // A label's background and foreground are matched separately, so either can change without
        // the other; colors that match no token listed here stay as they are.
        if (bg == old.Surface) l.BackColor = fresh.Surface;
        else if (bg == old.Bg) l.BackColor = fresh.Bg;
        else if (bg == old.Primary) l.BackColor = fresh.Primary;
        else if (bg == old.PrimaryLight) l.BackColor = fresh.PrimaryLight;
        else if (bg == old.GreenBg) l.BackColor = fresh.GreenBg;
        else if (bg == old.AmberBg) l.BackColor = fresh.AmberBg;
        else if (bg == old.RedBg) l.BackColor = fresh.RedBg;

        var fg = l.ForeColor;
        if (fg == old.Text) l.ForeColor = fresh.Text;
        else if (fg == old.Muted) l.ForeColor = fresh.Muted;
        else if (fg == old.Green) l.ForeColor = fresh.Green;
        else if (fg == old.Amber) l.ForeColor = fresh.Amber;
        else if (fg == old.Red) l.ForeColor = fresh.Red;
        else if (fg == old.Primary) l.ForeColor = fresh.Primary;
        else if (fg == old.PrimaryDark) l.ForeColor = fresh.PrimaryDark;
        else if (fg == old.Surface) l.ForeColor = Color.White;
    }

    static void RefreshInput(Control c, Palette old, Palette fresh)
    {
        var bg = c.BackColor;
        // Only Surface, InputBg and Bg backgrounds and Text or Muted foregrounds are remapped on
        // text boxes and combo boxes.
        if (bg == old.Surface) c.BackColor = fresh.Surface;
        else if (bg == old.InputBg) c.BackColor = fresh.InputBg;
        else if (bg == old.Bg) c.BackColor = fresh.Bg;
        var fg = c.ForeColor;
        if (fg == old.Text) c.ForeColor = fresh.Text;
        else if (fg == old.Muted) c.ForeColor = fresh.Muted;
    }

    static void RefreshPanel(RoundedPanel p, Palette old, Palette fresh)
    {
        // Fill, background, border and the two hover colors are each matched on their own; an
        // uncustomized SystemColors.Control background becomes Surface.
        Color f = p.FillColor;
        if (f == old.Surface) p.FillColor = fresh.Surface;
        else if (f == old.Primary) p.FillColor = fresh.Primary;
        else if (f == old.PrimaryLight) p.FillColor = fresh.PrimaryLight;
        else if (f == old.GreenBg) p.FillColor = fresh.GreenBg;
        else if (f == old.AmberBg) p.FillColor = fresh.AmberBg;
        else if (f == old.RedBg) p.FillColor = fresh.RedBg;
        else if (f == old.GrayBg) p.FillColor = fresh.GrayBg;
        else if (f == old.Bg) p.FillColor = fresh.Bg;
        var bg = p.BackColor;
        if (bg == old.Bg) p.BackColor = fresh.Bg;
        else if (bg == old.Surface) p.BackColor = fresh.Surface;
        else if (bg == SystemColors.Control) p.BackColor = fresh.Surface;
        Color bd = p.BorderColor;
        if (bd == old.Border) p.BorderColor = fresh.Border;
        else if (bd == old.ButtonBorder) p.BorderColor = fresh.ButtonBorder;
        else if (bd == old.PrimaryLight) p.BorderColor = fresh.PrimaryLight;
        if (p.HoverBorderColor == old.PrimaryLight) p.HoverBorderColor = fresh.PrimaryLight;
        else if (p.HoverBorderColor == old.Border) p.HoverBorderColor = fresh.Border;
        if (p.HoverFillColor == old.ButtonHover) p.HoverFillColor = fresh.ButtonHover;
    }

    static void RefreshButton(RoundedButton b, Palette old, Palette fresh)
    {
        var bg = b.BackColor;
        // Both a Surface background and an uncustomized SystemColors.Control background become the
        // new Surface.
        if (bg == old.Surface || bg == SystemColors.Control) b.BackColor = fresh.Surface;
        Color f = b.FillColor;
        if (f == old.ButtonFill) b.FillColor = fresh.ButtonFill;
        else if (f == old.Primary) b.FillColor = fresh.Primary;
        else if (f == old.PrimaryDark) b.FillColor = fresh.PrimaryDark;
        else if (f == old.Green) b.FillColor = fresh.Green;
        else if (f == old.Red) b.FillColor = fresh.Red;
        else if (f == old.Amber) b.FillColor = fresh.Amber;
        else if (f == old.Surface && b.SurfaceFill) b.FillColor = fresh.Surface;
        else if (f == old.Surface || f == old.Bg) b.FillColor = fresh.ButtonFill;
        Color hv = b.HoverColor;
        if (hv == old.ButtonHover) b.HoverColor = fresh.ButtonHover;
        else if (hv == old.PrimaryDark) b.HoverColor = fresh.PrimaryDark;
        else if (hv == old.Primary) b.HoverColor = fresh.Primary;
        else if (hv == old.ButtonFill) b.HoverColor = fresh.ButtonFill;
        Color bd = b.BorderColor;
        if (bd == old.ButtonBorder) b.BorderColor = fresh.ButtonBorder;
        else if (bd == old.Border) b.BorderColor = fresh.Border;
        var fg = b.ForeColor;
        if (fg == old.Text) b.ForeColor = fresh.Text;
        else if (fg == old.Muted) b.ForeColor = fresh.Muted;
        else if (fg == old.Surface) b.ForeColor = Color.White;
        else if (fg == old.Primary) b.ForeColor = fresh.Primary;
        Color gl = b.GlyphColor;
        if (gl == old.Muted) b.GlyphColor = fresh.Muted;
        else if (gl == old.Text) b.GlyphColor = fresh.Text;
        else if (gl == old.Surface) b.GlyphColor = Color.White;
    }

    public static void SetSurface(Control parent, Color surface) { }

    /// <summary>Multiplier applied to every F()/GlyphFont()/Px() size. 1.0 = 100% (design default).</summary>
    public static float FontScale { get; set; } = 1f;

    /// <summary>Segoe UI text style, scaled by <see cref="FontScale"/>.</summary>
    public static Font F(float size, FontStyle style = FontStyle.Regular)
        => new("Segoe UI", Math.Max(4, size * FontScale), style);

    /// <summary>
    /// Rounds to the nearest pixel, never below 1: with FontScale 1.25, Px(36) is 45. Math.Round
    /// rounds halves to even by default, so Px(10) at 1.25 gives 12.
    /// </summary>
    public static int Px(int size) => Math.Max(1, (int)Math.Round(size * FontScale));

    /// <summary>Single-line text in a card that ALWAYS fits: AutoSize off, width
    /// (card width − reserve), AutoEllipsis so an overlong text still ends with "…".</summary>
    public static void FitCardLine(Label label, Control card, int rightReserve)
    {
        // AutoSize is turned off so the fixed width holds; the width is card width minus
        // rightReserve, at least 24, and the height is at least 14.
        void Fit()
        {
            label.AutoSize = false;
            label.AutoEllipsis = true;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Size = new Size(Math.Max(24, card.Width - rightReserve), Math.Max(14, label.PreferredHeight));
        }
        Fit();
        // Each call adds another Resize handler holding the label and card, so the label is
        // refitted whenever the card's width changes.
        card.Resize += (s, e) => Fit();
    }

    /// <summary>Card title: capped to the card width and truncated with "…" — never clips.</summary>
    public static void FitCardTitle(Label title, Control card, int rightReserve = 68)
        => FitCardLine(title, card, rightReserve);

    /// <summary>Card subtitle: wraps inside the card width.</summary>
    public static void FitCardSubtitle(Label subtitle, Control card, int rightReserve = 28)
    {
        // A MaximumSize height of 0 leaves the height unlimited, so AutoSize grows downward and
        // wraps the text within the capped width, which is at least 40.
        void Fit() { subtitle.AutoSize = true; subtitle.MaximumSize = new Size(Math.Max(40, card.Width - rightReserve), 0); }
        Fit(); card.Resize += (s, e) => Fit();
    }

    /// <summary>Material icon glyph font, scaled by <see cref="FontScale"/>.</summary>
    public static Font GlyphFont(float size) => new(IconFontFamily, Math.Max(4, size * FontScale));

    /// <summary>Left-aligned cell text drawn at the given point, with no extra padding.</summary>
    public const TextFormatFlags TextLeft = TextFormatFlags.Left | TextFormatFlags.NoPadding;

    /// <summary>
    /// Without bg, BackColor takes the current Surface token, so RefreshLabel recognizes it on the
    /// next palette switch. Each label gets its own Font from F.
    /// </summary>
    public static Label Label(string text, float size, Color color, FontStyle style = FontStyle.Regular, Color? bg = null)
        => new Label { Text = text, Font = F(size, style), ForeColor = color, BackColor = bg ?? Surface, AutoSize = true, Margin = new Padding(0) };


    /// <summary>Glyph label rendered with the Material Icons font.</summary>
    public static Label Glyph(string glyph, float size, Color color, Color? bg = null)
        => new Label { Text = glyph, Font = GlyphFont(size), ForeColor = color, BackColor = bg ?? Surface, AutoSize = true, Margin = new Padding(0) };

    /// <summary>
    /// Centers a run of equal-size icons with a fixed gap inside a cell of
    /// <paramref name="cellWidth"/> px. Returns each icon's left offset.
    /// </summary>
    public static int[] ActionIconLayout(int cellWidth, int count, int iconWidth = 16, int gap = 12)
    {
        // Example: cellWidth 100, count 3, icons 16 wide, gap 12 gives a group width of 72, a
        // start of 14 and offsets 14, 42, 70. A count of 0 returns an empty array.
        var x = new int[count];
        if (count <= 0) return x;
        int groupWidth = count * iconWidth + (count - 1) * gap;
        // When the group is wider than the cell, start clamps to 0 and the icons run past the
        // right edge instead of starting left of the cell.
        int start = Math.Max(0, (cellWidth - groupWidth) / 2);
        for (int i = 0; i < count; i++) x[i] = start + i * (iconWidth + gap);
        return x;
    }

    // ----- DataGridView styling -----
    public static void StyleGrid(DataGridView g)
    {
        // Every color below comes from the current tokens, so RefreshTree can call this after
        // Assign to recolor a grid completely.
        g.BackgroundColor = Surface;
        g.BorderStyle = BorderStyle.None;
        g.AllowUserToAddRows = false; g.AllowUserToDeleteRows = false; g.AllowUserToResizeRows = false;
        // Only a new grid starts read-only: a restyle keeps the cells that its view made editable.
        if (g.Columns.Count == 0) g.ReadOnly = true;
        g.RowHeadersVisible = false;
        g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        g.MultiSelect = false;
        // Row and header heights grow with FontScale through Px.
        g.RowTemplate.Height = Px(36);
        g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        g.GridColor = Border;
        // Header visual styles must be off for the custom header colors and font below to show.
        g.EnableHeadersVisualStyles = false;
        g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        g.ColumnHeadersHeight = Px(40);
        // New style objects replace the previous ones on each call, so a restyle carries the
        // current token values.
        g.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = HeaderBg, ForeColor = Muted, SelectionBackColor = HeaderBg,
            Font = F(8.5f, FontStyle.Bold), Alignment = DataGridViewContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 0, 0), WrapMode = DataGridViewTriState.False
        };
        g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        g.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Surface, ForeColor = Text, SelectionBackColor = Selection, SelectionForeColor = Text,
            Font = F(9.0f), Padding = new Padding(8, 0, 0, 0), WrapMode = DataGridViewTriState.False
        };
        // Has no effect until the grid has a window handle; the HandleCreated handler covers grids
        // styled before that.
        ApplyGridScrollbarTheme(g);
        // Removing first keeps repeated StyleGrid calls, such as one on every theme switch, from
        // stacking duplicate handlers.
        g.HandleCreated -= Grid_HandleCreated;
        g.HandleCreated += Grid_HandleCreated;
        g.ColumnAdded -= Grid_ColumnAdded;
        g.ColumnAdded += Grid_ColumnAdded;
    }

    static void Grid_ColumnAdded(object? sender, DataGridViewColumnEventArgs e)
    {
        // At 100% new columns keep their widths and minimums.
        if (FontScale == 1f) return;
        // Above 100% the Fill-column minimum and fixed column widths grow with the font.
        if (e.Column.AutoSizeMode == DataGridViewAutoSizeColumnMode.Fill)
            e.Column.MinimumWidth = Math.Max(e.Column.MinimumWidth, Px(120));
        else
            e.Column.Width = Math.Max(e.Column.Width, Px(e.Column.Width));
    }

    static void Grid_HandleCreated(object? sender, EventArgs e)
    {
        // Applies the scrollbar theme each time the grid gets a new handle, since the theme is set
        // on the handle itself.
        if (sender is DataGridView grid) ApplyGridScrollbarTheme(grid);
    }

    [System.Runtime.InteropServices.DllImport("uxtheme.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int SetWindowTheme(IntPtr hWnd, string? pszSubAppName, string? pszSubIdList);

    static void ApplyGridScrollbarTheme(DataGridView grid)
    {
        if (!grid.IsHandleCreated) return;
        // Picks the dark or standard Explorer window theme from IsDark; the return value and any
        // exception are ignored.
        try { SetWindowTheme(grid.Handle, IsDark ? "DarkMode_Explorer" : "Explorer", null); } catch { }
    }

    public static void FillCellBackground(DataGridViewCellPaintingEventArgs e, bool selected)
    {
        // Selected cells use the Selection token and others use Surface; the brush is disposed on
        // return.
        using var bg = new SolidBrush(selected ? Selection : Surface);
        e.Graphics.FillRectangle(bg, e.CellBounds);
    }

    /// <summary>
    /// Two lines joined by '\n': the first in bold, the second muted below it. A missing value
    /// is treated as an empty string, so the split always yields at least one part.
    /// </summary>
    public static void PaintTwoLineCell(DataGridViewCellPaintingEventArgs e)
    {
        FillCellBackground(e, e.State.HasFlag(DataGridViewElementStates.Selected));
        var r = e.CellBounds;
        // Example: "Title\nDetail" draws "Title" in bold and "Detail" muted below; any lines past
        // the second are not drawn.
        var lines = (e.Value?.ToString() ?? "").Split('\n');
        // Both fonts are created per painted cell and disposed here.
        using var bold = F(9f, FontStyle.Bold);
        using var small = F(8f);
        // The text offsets of 6, 8 and 25 px are fixed and do not scale with FontScale, unlike the
        // fonts.
        TextRenderer.DrawText(e.Graphics, lines[0], bold, new Point(r.X + 6, r.Y + 8), Text, TextLeft);
        if (lines.Length > 1) TextRenderer.DrawText(e.Graphics, lines[1], small, new Point(r.X + 6, r.Y + 25), Muted, TextLeft);
        // Marking the event handled stops the grid from painting the default content over this
        // drawing.
        e.Handled = true;
    }

    /// <summary>The row's actions glyph, placed by <see cref="ActionIconLayout"/> like the other grids.</summary>
    public static void PaintActionsCell(DataGridViewCellPaintingEventArgs e)
    {
        FillCellBackground(e, e.State.HasFlag(DataGridViewElementStates.Selected));
        var r = e.CellBounds;
        using var glyph = GlyphFont(11f);
        const int iconSize = 16;
        // With one icon the offset centers it: a 60 px cell gives a group of 16 and a left offset
        // of 22.
        int x = ActionIconLayout(r.Width, 1, iconSize, 12)[0];
        // Vertically centered by taking the icon size from the cell height and halving the rest.
        TextRenderer.DrawText(e.Graphics, "\uE5D4", glyph, new Point(r.X + x, r.Y + (r.Height - iconSize) / 2), Muted, TextLeft);
        e.Handled = true;
    }

    /// <summary>Rounded status pill.</summary>
    public static void PaintStatusChip(DataGridViewCellPaintingEventArgs e, string val, Color bg, Color fg, string? icon = null)
    {
        // Anti-aliasing smooths the rounded edges of the pill path.
        var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        FillCellBackground(e, e.State.HasFlag(DataGridViewElementStates.Selected));
        // The icon font is built only when an icon is given and is disposed in finally, even if
        // measuring or drawing throws.
        Font? iconFont = string.IsNullOrEmpty(icon) ? null : GlyphFont(9f);
        try
        {
            using var f = F(8.5f, FontStyle.Bold);
            int iconW = iconFont != null ? TextRenderer.MeasureText(icon!, iconFont).Width : 0;
            var ts = TextRenderer.MeasureText(val, f);
            // Example: text 40 px wide with a 12 px icon gives 40 + 12 + 18 = 70, but a 60 px cell
            // caps the chip at 48.
            int chipW = Math.Min(ts.Width + iconW + 18, e.CellBounds.Width - 12);
            // The chip is 6 px taller than the text, centered vertically, and its corner radius of
            // half its height makes the ends fully round.
            var chip = new Rectangle(e.CellBounds.X + 6, e.CellBounds.Y + (e.CellBounds.Height - ts.Height - 6) / 2, chipW, ts.Height + 6);
            using (var gp = RoundedPanel.Round(chip, chip.Height / 2))
            using (var fill = new SolidBrush(bg)) g.FillPath(fill, gp);
            int cx = chip.X + 6;
            if (iconFont != null)
            {
                TextRenderer.DrawText(g, icon!, iconFont, new Point(cx, chip.Y + (chip.Height - iconFont.Height) / 2), fg, TextFormatFlags.NoPadding);
                // The label starts 3 px after the icon's measured width.
                cx += iconW + 3;
            }
            // The text box runs from cx to 4 px short of the chip's right edge and is vertically
            // centered within the chip.
            TextRenderer.DrawText(g, val, f, new Rectangle(cx, chip.Y, chip.Width - (cx - chip.X) - 4, chip.Height), fg, TextFormatFlags.VerticalCenter);
        }
        finally { iconFont?.Dispose(); }
        e.Handled = true;
    }
}
