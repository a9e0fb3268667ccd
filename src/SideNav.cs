/*
 * Shows a vertical column of rounded navigation buttons and reports which one the user clicks. The
 * constructor loads four entries through SetItems, which rebuilds the buttons and wires each click
 * to raise NavChanged with that button's position. LayoutButtons stacks the buttons and runs again
 * on every Resize. Clicking a button only raises NavChanged and does not move the highlight; the
 * host must call Select to recolour the buttons. OnPaint draws a one-pixel divider along the right
 * edge.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App1;

[DesignerCategory("UserControl")]
public class SideNav : UserControl
{
    /// <summary>
    /// Carries the zero-based position of the clicked item, in the order the items were passed to
    /// SetItems.
    /// </summary>
    public event Action<int>? NavChanged;

    /// <summary>
    /// Buttons in display order, so a button's position in this list is the index used by
    /// NavChanged and Select.
    /// </summary>
    private readonly List<RoundedButton> _buttons = new();

    public SideNav()
    {
        BackColor = Theme.Surface;
        Font = Theme.F(10);
        DoubleBuffered = true;

        SetItems(new[]
        {
            (L10n.T("Alumnos"), "\uE7FD"),
            (L10n.T("Gestión de Notas"), "\uE85C"),
            (L10n.T("Estado de Regularidad"), "\uF0C5"),
            (L10n.T("Asistencia y Legajos"), "\uE614")
        });
        LayoutButtons();
        // Re-runs the layout on every resize so the button widths follow the control's width.
        Resize += (_, _) => LayoutButtons();
    }

    /// <summary>
    /// Rebuilds every button from scratch, so calling it again disposes the old buttons and the first
    /// item ends up highlighted.
    /// </summary>
    public void SetItems(params (string text, string icon)[] items)
    {
        // Clears the previous buttons and child controls so that repeated calls replace the items
        // instead of adding to them.
        foreach (var old in _buttons) old.Dispose();
        _buttons.Clear();
        Controls.Clear();
        for (int i = 0; i < items.Length; i++)
        {
            // Copies the loop counter so each click handler keeps its own index; capturing `i`
            // would give every handler the final value, items.Length.
            int idx = i;
            var b = new RoundedButton
            {
                Text = items[i].text,
                Glyph = items[i].icon,
                GlyphSize = 12f,
                GlyphColor = Theme.Muted,
                ForeColor = Theme.Text,
                FillColor = Theme.ButtonFill,
                HoverColor = Theme.ButtonHover,
                BorderColor = Theme.ButtonBorder,
                BorderSize = 1,
                Radius = 8,
                CenterContent = false,
                ContentPadding = 14,
                Font = Theme.F(9f),
                Height = 44
            };
            b.Click += (_, _) => NavChanged?.Invoke(idx);
            _buttons.Add(b);
            Controls.Add(b);
        }
        LayoutButtons();
        // With an empty item array the Select loop does nothing, so no button is highlighted.
        Select(0);
    }

    private void LayoutButtons()
    {
        // The first button sits at y = 22 and each later one 52 pixels lower (44 height plus an
        // 8-pixel gap), so the third button is at 22 + 104 = 126. The width keeps 16 pixels free
        // on each side with a minimum of 80: a 240-wide control gives 208, and a 100-wide control
        // gives 80.
        int y = 22;
        foreach (var b in _buttons)
        {
            b.Location = new Point(16, y);
            b.Width = Math.Max(80, Width - 32);
            y += 52;
        }
    }

    /// <summary>
    /// Only the button at `index` gets the selected colours; an out-of-range value such as -1
    /// leaves every button in the unselected style.
    /// </summary>
    public void Select(int index)
    {
        for (int i = 0; i < _buttons.Count; i++)
        {
            var sel = i == index;
            var b = _buttons[i];
            b.FillColor = sel ? Theme.Primary : Theme.ButtonFill;
            b.ForeColor = sel ? Color.White : Theme.Text;
            b.GlyphColor = sel ? Color.White : Theme.Muted;
            b.HoverColor = sel ? Theme.PrimaryDark : Theme.ButtonHover;
            b.BorderColor = sel ? Color.Empty : Theme.ButtonBorder;
            // Forces a repaint so the new colours show at once.
            b.Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Divisor de la barra lateral.
        using (var p = new Pen(Theme.Border))
            e.Graphics.DrawLine(p, Width - 1, 0, Width - 1, Height);
    }
}
