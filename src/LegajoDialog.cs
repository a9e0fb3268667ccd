/*
 * Builds and shows a modal dialog with one student's record: a header card of personal fields, a
 * tab of per-subject regularity with that subject's grades, and a tab of class attendance filtered
 * by subject. Show looks the student up by id and builds the dialog only when one is found. The
 * constructor stores the student before it calls BuildHeader, BuildTabs and BuildFooter in that
 * order, because all three read it. Data is loaded while the dialog is built, except attendance,
 * which reloads whenever the subject selection changes. Two CellPainting handlers pick their
 * column by name and draw coloured rounded chips through PaintChip.
 */
using System.Drawing.Drawing2D;

namespace App1;

// Legajo del alumno en vista detallada: datos personales, resumen académico,
// regularidad por materia y el detalle de asistencia.
[System.ComponentModel.DesignerCategory("Form")]
public class LegajoDialog : Form
{
    /// <summary>
    /// Set once in the constructor and read by every Build method.
    /// </summary>
    private readonly Alumno _alumno;

    /// <summary>
    /// Private, so the only way in is Show, which passes a student it has already checked is not
    /// null.
    /// </summary>
    private LegajoDialog(Alumno alumno)
    {
        UiFit.Enable(this);
        // Must be assigned before the Build calls below, since they read it.
        _alumno = alumno;

        Text = L10n.F("Legajo - {0}, {1}", alumno.Apellido, alumno.Nombre);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Icon = AppIcon.Value;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Theme.Bg;
        Font = Theme.F(9f);
        ClientSize = new Size(720, 560);

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Theme.Bg,
            Padding = new Padding(16, 14, 16, 14),
            Margin = new Padding(0),
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Header row fixed at 118, footer at 48, tabs take the rest; at 720x560 with 14 px top and
        // bottom padding the tabs get 560 - 28 - 118 - 48 = 366.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 118f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
        Controls.Add(root);

        root.Controls.Add(BuildHeader(), 0, 0);
        root.Controls.Add(BuildTabs(), 0, 1);
        root.Controls.Add(BuildFooter(), 0, 2);
    }

    public static void Show(IWin32Window owner, int alumnoId)
    {
        // A missing id comes back as null and gets a warning instead of a dialog.
        var alumno = Database.GetAlumno(alumnoId);
        if (alumno == null)
        {
            MessageBox.Show(owner, L10n.T("No se encontró el alumno."), L10n.T("Legajo"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The using disposes the form once the modal ShowDialog returns.
        using var dlg = new LegajoDialog(alumno);
        dlg.ShowDialog(owner);
    }

    private Control BuildHeader()
    {
        var card = new RoundedPanel
        {
            Dock = DockStyle.Fill,
            CornerRadius = 10,
            FillColor = Theme.Surface,
            BackColor = Theme.Bg,
            Margin = new Padding(0, 0, 0, 12),
            Padding = new Padding(16, 14, 16, 12),
        };

        var nombre = Theme.Label(_alumno.Apellido + ", " + _alumno.Nombre, 14f, Theme.Text, FontStyle.Bold,
            Theme.Surface);
        // Name and info table are placed by absolute position inside the card; the table starts at
        // y 44, below the 14 pt name.
        nombre.Location = new Point(16, 12);
        card.Controls.Add(nombre);

        // Only the count is used here; BuildAsistenciaTab queries the same list again for its
        // combo.
        int materias = Database.GetMateriasAlumno(_alumno.Id).Count;

        // Width matches the card's 16 px side padding on both sides.
        var info = new TableLayoutPanel
        {
            Location = new Point(16, 44),
            Width = card.Width - 32,
            Height = 60,
            ColumnCount = 4,
            RowCount = 2,
            BackColor = Theme.Surface,
            Margin = new Padding(0),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        // Four equal 25% columns over two rows give eight cells for seven fields, so column 3 of
        // row 1 stays empty.
        for (int c = 0; c < 4; c++)
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
        info.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        info.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

        AddInfo(info, L10n.F("Legajo: {0}", _alumno.Legajo), 0, 0);
        AddInfo(info, L10n.F("DNI: {0}", _alumno.Dni), 1, 0);
        AddInfo(info, L10n.F("Carrera: {0}", _alumno.Carrera), 2, 0);
        AddInfo(info, L10n.F("Año: {0}", _alumno.Anio), 3, 0);
        AddInfo(info, L10n.F("Estado: {0}", _alumno.Estado), 0, 1);
        // Two decimals in the current culture, so 7.5 shows as "7.50", or "7,50" under a
        // comma-decimal culture.
        AddInfo(info, L10n.F("Promedio: {0}", _alumno.Promedio.ToString("0.00")), 1, 1);
        AddInfo(info, L10n.F("Materias: {0}", materias), 2, 1);

        card.Controls.Add(info);
        // Keeps the table 32 px narrower than the card as the card resizes.
        card.Resize += (_, _) => info.Width = card.Width - 32;
        return card;
    }

    private static void AddInfo(TableLayoutPanel table, string text, int col, int row)
    {
        // AutoSize off with Dock Fill makes the label fill its cell, so MiddleLeft centres the
        // text vertically.
        var lbl = Theme.Label(text, 8.5f, Theme.Muted, bg: Theme.Surface);
        lbl.Dock = DockStyle.Fill;
        lbl.AutoSize = false;
        lbl.TextAlign = ContentAlignment.MiddleLeft;
        table.Controls.Add(lbl, col, row);
    }

    private Control BuildTabs()
    {
        var tabs = new TabControl
        {
            Dock = DockStyle.Fill,
            Font = Theme.F(9f),
            Padding = new Point(16, 6),
        };
        tabs.TabPages.Add(BuildRegularidadTab());
        tabs.TabPages.Add(BuildAsistenciaTab());
        return tabs;
    }

    private TabPage BuildRegularidadTab()
    {
        var page = new TabPage(L10n.T("Regularidad por Materia")) { BackColor = Theme.Surface };

        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
        };
        Theme.StyleGrid(grid);
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "materia", HeaderText = L10n.T("MATERIA"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "condicion", HeaderText = L10n.T("CONDICIÓN"), Width = 110 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "asistencia", HeaderText = L10n.T("ASIST."), Width = 70 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "presentismo", HeaderText = L10n.T("PRESENTISMO"), Width = 96 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "promedio", HeaderText = L10n.T("PROMEDIO"), Width = 80 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "notas", HeaderText = L10n.T("NOTAS"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        // PaintCondicion matches the column by the name "condicion", so renaming that column stops
        // the chips.
        grid.CellPainting += PaintCondicion;

        // Grades are fetched once and grouped by subject id, so each regularity row below only
        // needs a dictionary lookup.
        var notasPorMateria = Database.GetNotasAlumno(_alumno.Id)
            .GroupBy(n => n.MateriaId)
            .ToDictionary(g => g.Key, g => g.ToList());

        foreach (var r in Database.GetRegularidadPorMateria(_alumno.Id))
        {
            // A subject with no grades is not a key, so notas stays null; the next line shows "-"
            // for null or empty.
            notasPorMateria.TryGetValue(r.MateriaId, out var notas);
            string notasResumen = notas == null || notas.Count == 0
                ? "-"
                : string.Join(" · ", notas.Select(n => n.Tipo + ": " + n.Nota.ToString("0.0") + " (" + n.Estado + ")"));

            grid.Rows.Add(
                r.Materia,
                r.Condicion,
                r.ClasesPresentes + " / " + r.ClasesTotales,
                r.Presentismo + "%",
                r.Promedio.ToString("0.0"),
                notasResumen);
        }
        // Leaves no row highlighted when the tab first shows.
        grid.ClearSelection();

        page.Controls.Add(grid);
        return page;
    }

    private TabPage BuildAsistenciaTab()
    {
        var page = new TabPage(L10n.T("Asistencia")) { BackColor = Theme.Surface };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Theme.Surface,
            Margin = new Padding(0),
            Padding = new Padding(12, 10, 12, 10),
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        // Combo items follow this list's order, and Load relies on that to map SelectedIndex back
        // to a subject id.
        var materias = Database.GetMateriasAlumno(_alumno.Id);
        var comboSurface = UiFactory.Combo(materias.Select(m => m.Nombre).ToArray(), new Size(320, 34), out var combo);
        comboSurface.Margin = new Padding(0, 4, 0, 6);
        layout.Controls.Add(comboSurface, 0, 0);

        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
        };
        Theme.StyleGrid(grid);
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "clase", HeaderText = L10n.T("CLASE"), Width = 90 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "fecha", HeaderText = L10n.T("FECHA"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "estado", HeaderText = L10n.T("ESTADO"), Width = 130 });
        grid.CellPainting += PaintAsistencia;
        layout.Controls.Add(grid, 0, 1);

        void Load()
        {
            int idx = combo.SelectedIndex;
            // With no selection (-1) or an index past the list, the query gets 0 as the subject
            // id.
            int materiaId = idx >= 0 && idx < materias.Count ? materias[idx].Id : 0;
            // Clearing first makes a new selection replace the rows rather than add to them.
            grid.Rows.Clear();
            foreach (var c in Database.GetAsistenciaDetalle(_alumno.Id, materiaId))
            {
                // Text the current culture can parse is shown as dd/MM/yyyy; anything else is
                // shown exactly as stored.
                string fecha = DateTime.TryParse(c.Fecha, out var dt) ? dt.ToString("dd/MM/yyyy") : c.Fecha;
                // "Presente" must stay identical to the string PaintAsistencia compares, or every
                // row paints red.
                grid.Rows.Add(L10n.F("Clase {0}", c.Clase), fecha, c.Presente ? "Presente" : "Ausente");
            }
            grid.ClearSelection();
        }

        // The handler reloads on every selection change; the direct call below fills the grid for
        // the initial selection.
        combo.SelectedIndexChanged += (_, _) => Load();
        page.Controls.Add(layout);
        Load();
        return page;
    }

    private Control BuildFooter()
    {
        // RightToLeft flow with no wrapping keeps the single button against the right edge.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Theme.Bg,
            Margin = new Padding(0),
        };

        var cerrar = UiFactory.ActionButton(L10n.T("Cerrar"), "", Theme.Surface, Theme.Text, Theme.Border, 100);
        cerrar.Click += (_, _) => Close();
        buttons.Controls.Add(cerrar);
        return buttons;
    }

    private static void PaintCondicion(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        var grid = (DataGridView)sender!;
        // Header cells (index -1) and other columns return without setting Handled, so the grid
        // paints them normally.
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        if (grid.Columns[e.ColumnIndex].Name != "condicion") return;

        Theme.FillCellBackground(e, e.State.HasFlag(DataGridViewElementStates.Selected));
        string val = e.Value?.ToString() ?? "";
        Color bg, fg;
        // Prefix matching on the raw value: "Promocionado…" is green, "Libre…" is red, and
        // anything else, including empty, gets primary colours.
        if (val.StartsWith("Promocionado"))     { bg = Theme.GreenBg;   fg = Theme.Green; }
        else if (val.StartsWith("Libre"))        { bg = Theme.RedBg;     fg = Theme.Red; }
        else                                      { bg = Theme.PrimaryLight; fg = Theme.Primary; }

        PaintChip(e, L10n.T(val), bg, fg);
    }

    private static void PaintAsistencia(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        var grid = (DataGridView)sender!;
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        // Only the "estado" column is custom painted.
        if (grid.Columns[e.ColumnIndex].Name != "estado") return;

        Theme.FillCellBackground(e, e.State.HasFlag(DataGridViewElementStates.Selected));
        string val = e.Value?.ToString() ?? "";
        // The cell holds the Spanish text from Load and is translated only here, for display.
        bool presente = val == "Presente";
        PaintChip(e, L10n.T(val), presente ? Theme.GreenBg : Theme.RedBg, presente ? Theme.Green : Theme.Red);
    }

    private static void PaintChip(DataGridViewCellPaintingEventArgs e, string val, Color bg, Color fg)
    {
        using var font = Theme.F(8f, FontStyle.Bold);
        var textSize = TextRenderer.MeasureText(val, font);
        var cell = e.CellBounds;
        // Chip is the text width plus 14, capped at the cell width minus 12, so it keeps a 6 px
        // margin on each side.
        int w = Math.Min(textSize.Width + 14, cell.Width - 12);
        // Vertically centred, with 6 px added to the text height: 15 px text in a 30 px cell gives
        // a 21 px chip at y + 4.
        var chip = new Rectangle(cell.X + 6, cell.Y + (cell.Height - textSize.Height - 6) / 2, w, textSize.Height + 6);
        // Radius is half the height (21 / 2 = 10 in integer division), which rounds the ends into
        // a pill.
        using (var path = RoundedPanel.Round(chip, chip.Height / 2))
        using (var br = new SolidBrush(bg))
            e.Graphics.FillPath(br, path);
        TextRenderer.DrawText(e.Graphics, val, font, chip, fg,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        // Stops the grid drawing the cell's default content over the chip.
        e.Handled = true;
    }
}
