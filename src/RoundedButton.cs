using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace App1;

/// <summary>
/// Botón redondeado pintado a mano: cuerpo en FillColor (HoverColor con el mouse encima), borde
/// opcional y un glifo de Theme.GlyphFont antes del texto. Sigue siendo un Button, así que Click,
/// AcceptButton y CancelButton funcionan igual.
/// </summary>
[DesignerCategory("Code")]
public class RoundedButton : Button
{
    private bool _hover;

    public Color FillColor { get; set; } = Theme.ButtonFill;
    public Color HoverColor { get; set; } = Theme.ButtonHover;
    public Color BorderColor { get; set; } = Color.Empty;
    public int BorderSize { get; set; }
    public int Radius { get; set; } = 8;
    public string Glyph { get; set; } = "";
    public float GlyphSize { get; set; } = 10f;
    /// <summary>Color.Empty paints the glyph in ForeColor.</summary>
    public Color GlyphColor { get; set; } = Color.Empty;
    /// <summary>False places the glyph and text ContentPadding px from the left edge.</summary>
    public bool CenterContent { get; set; } = true;
    public int ContentPadding { get; set; } = 12;
    public bool ShowShadow { get; set; } = true;
    /// <summary>Marks a button filled with Surface on purpose, so a theme change keeps it Surface.</summary>
    public bool SurfaceFill { get; set; }

    public RoundedButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The shadow is a 1 px darker band under the body.
        int shadow = ShowShadow && Enabled ? 1 : 0;
        var body = new Rectangle(0, 0, Width - 1, Height - 1 - shadow);
        if (shadow > 0)
        {
            using var sombra = RoundedPanel.Round(new Rectangle(0, shadow, Width - 1, Height - 1 - shadow), Radius);
            using var brush = new SolidBrush(Color.FromArgb(28, 0, 0, 0));
            g.FillPath(brush, sombra);
        }
        var fill = !Enabled ? Theme.GrayBg : _hover && HoverColor != Color.Empty ? HoverColor : FillColor;
        using (var path = RoundedPanel.Round(body, Radius))
        {
            using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);
            if (BorderColor != Color.Empty && BorderSize > 0)
                using (var pen = new Pen(BorderColor, BorderSize)) g.DrawPath(pen, path);
        }

        var fore = Enabled ? ForeColor : Theme.GrayText;
        var glyphColor = !Enabled ? Theme.GrayText : GlyphColor == Color.Empty ? ForeColor : GlyphColor;
        const TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
        using var glyphFont = Theme.GlyphFont(GlyphSize);
        int glyphW = Glyph.Length > 0 ? TextRenderer.MeasureText(g, Glyph, glyphFont, Size.Empty, flags).Width : 0;
        var textSize = TextRenderer.MeasureText(g, Text, Font, Size.Empty, flags);
        int gap = glyphW > 0 && Text.Length > 0 ? 6 : 0;
        int total = glyphW + gap + textSize.Width;
        int x = CenterContent ? (Width - total) / 2 : ContentPadding;
        if (glyphW > 0)
        {
            var glyphSize = TextRenderer.MeasureText(g, Glyph, glyphFont, Size.Empty, flags);
            TextRenderer.DrawText(g, Glyph, glyphFont, new Point(x, (body.Height - glyphSize.Height) / 2 + 1), glyphColor, flags);
        }
        TextRenderer.DrawText(g, Text, Font, new Point(x + glyphW + gap, (body.Height - textSize.Height) / 2 + 1), fore, flags);
    }
}
