namespace App1;

/// <summary>
/// Ajuste de formularios a la pantalla: escala cada formulario una sola vez según
/// Theme.FontScale y lo encaja en el área útil del monitor. ConditionalWeakTable marca
/// cada formulario escalado sin retenerlo en memoria.
/// </summary>
internal static class UiFit
{
    // Margen mínimo entre formulario y borde útil de la pantalla.
    private const int ScreenMargin = 8;
    /// <summary>
    /// Weak keys record which forms are already scaled without keeping closed forms alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Form, object> _escaladas = new();

    public static void Enable(Form form)
    {
        // Forms that already declare their own scale dimensions keep them; the rest get 96
        // dpi-based scaling.
        if (form.AutoScaleDimensions.IsEmpty)
        {
            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.AutoScaleDimensions = new SizeF(96f, 96f);
        }
        // Fits the unscaled size first; the Shown handler scales and fits again.
        form.Load += (_, _) =>
        {
            FitToScreen(form);
        };
        form.Shown += (_, _) =>
        {
            // Escala y encaje diferidos hasta que el formulario terminó de mostrarse.
            form.BeginInvoke(new Action(() =>
            {
                // Two nested BeginInvoke calls postpone the work to later turns of the message
                // loop, after Shown and the initial layout have finished.
                form.BeginInvoke(new Action(() =>
                {
                    AplicarEscala(form);
                    FitToScreen(form);
                }));
            }));
        };
    }

    private static void AplicarEscala(Form form)
    {
        float r = Theme.FontScale;
        // A ratio that is zero or less, or within 0.001 of 1, means nothing to scale.
        if (r <= 0f || Math.Abs(r - 1f) < 0.001f) return;
        // Only a Normal-state form is scaled; a maximized or minimized form is not marked, so it
        // stays unscaled.
        if (form.WindowState != FormWindowState.Normal) return;
        // Prevents scaling the same form twice if this runs again.
        if (_escaladas.TryGetValue(form, out _)) return;
        _escaladas.Add(form, new object());
        form.Scale(new SizeF(r, r));
    }

    /// <summary>
    /// Escala recursivamente las fuentes de un control, sus hijos y las grillas que contenga.
    /// </summary>
    public static void ScaleFonts(Control root, float ratio)
    {
        if (Math.Abs(ratio - 1f) < 0.001f) return;
        root.SuspendLayout();
        try { EscalarFuentes(root, null, ratio); }
        finally { root.ResumeLayout(true); }
        root.PerformLayout();
        root.Invalidate(true);
    }

    /// <param name="fuentePadre">Fuente del padre ya escalada; null para la raíz, que siempre se escala.
    /// Un control hijo que la comparte por referencia es el que HEREDA la fuente (no tiene una
    /// asignada), y ya tiene el tamaño escalado del padre: no se escala una vez más.</param>
    private static void EscalarFuentes(Control control, Font? fuentePadre, float ratio)
    {
        Font original = control.Font;
        if (!(fuentePadre != null && ReferenceEquals(original, fuentePadre)))
            control.Font = new Font(original.FontFamily, Math.Max(4f, original.Size * ratio), original.Style);

        if (control is DataGridView grid)
            EscalarGrilla(grid, ratio);

        foreach (Control child in control.Controls)
            EscalarFuentes(child, control.Font, ratio);
    }

    private static void EscalarGrilla(DataGridView grid, float ratio)
    {
        EscalarEstilo(grid.DefaultCellStyle, ratio);
        EscalarEstilo(grid.ColumnHeadersDefaultCellStyle, ratio);

        foreach (DataGridViewColumn col in grid.Columns)
        {
            if (col.HasDefaultCellStyle) EscalarEstilo(col.DefaultCellStyle, ratio);
            // Fill columns take their width from the layout, so only fixed-width columns are
            // multiplied.
            if (col.AutoSizeMode != DataGridViewAutoSizeColumnMode.Fill)
                col.Width = Math.Max(1, (int)Math.Round(col.Width * ratio));
        }

        grid.RowTemplate.Height = Math.Max(1, (int)Math.Round(grid.RowTemplate.Height * ratio));
        foreach (DataGridViewRow row in grid.Rows)
            row.Height = Math.Max(1, (int)Math.Round(row.Height * ratio));

        // Header height is scaled only when it is fixed; the auto-size modes compute it
        // themselves.
        if (grid.ColumnHeadersHeightSizeMode == DataGridViewColumnHeadersHeightSizeMode.DisableResizing)
            grid.ColumnHeadersHeight = Math.Max(1, (int)Math.Round(grid.ColumnHeadersHeight * ratio));
    }

    private static void EscalarEstilo(DataGridViewCellStyle estilo, float ratio)
    {
        Font? fuente = estilo.Font;
        if (fuente is not null)
            estilo.Font = new Font(fuente.FontFamily, Math.Max(4f, fuente.Size * ratio), fuente.Style);
    }

    private static void FitToScreen(Form form)
    {
        // Pantalla del propietario si lo hay; si no, la del Parent, y como último
        // recurso la pantalla primaria.
        Screen? screen = Screen.PrimaryScreen ?? Screen.AllScreens[0];
        if (form.Owner is not null)
            screen = Screen.FromControl(form.Owner);
        else if (form.Parent is not null)
            screen = Screen.FromControl(form.Parent);
        var workingArea = screen.WorkingArea;
        // Floors of 320×240 apply even on a very small working area.
        int maxWidth = Math.Max(320, workingArea.Width - ScreenMargin * 2);
        int maxHeight = Math.Max(240, workingArea.Height - ScreenMargin * 2);
        // The minimum size is lowered first, because otherwise the form would refuse the smaller
        // Size set below.
        if (form.MinimumSize.Width > maxWidth || form.MinimumSize.Height > maxHeight)
            form.MinimumSize = new Size(Math.Min(form.MinimumSize.Width, maxWidth), Math.Min(form.MinimumSize.Height, maxHeight));
        if (form.WindowState != FormWindowState.Normal) return;
        if (form.Width <= maxWidth && form.Height <= maxHeight) return;
        bool hasDocking = false;
        foreach (Control control in form.Controls)
        {
            if (control.Dock != DockStyle.None)
            {
                hasDocking = true;
                break;
            }
        }
        // With no docked top-level control nothing reflows, so scrolling keeps the original client
        // area reachable.
        if (!hasDocking)
        {
            form.AutoScroll = true;
            form.AutoScrollMinSize = form.ClientSize;
        }
        form.Size = new Size(Math.Min(form.Width, maxWidth), Math.Min(form.Height, maxHeight));
        // Centres on the chosen screen only once; after that StartPosition is Manual and later
        // fits keep the current location.
        if (form.StartPosition != FormStartPosition.Manual)
        {
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(
                workingArea.Left + (workingArea.Width - form.Width) / 2,
                workingArea.Top + (workingArea.Height - form.Height) / 2);
        }
    }

}
