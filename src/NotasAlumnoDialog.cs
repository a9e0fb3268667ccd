/*
 * A modal form where one student's grades are entered per subject and stored through `Database`.
 * The constructor builds the layout and fills the student combo through `LoadAlumnos`. Each
 * selection change runs `CargarAlumno`, which rebuilds the grid with one row per subject and year
 * separator rows between them. Grade edits trigger `RecalcRow` and `UpdatePromedio`, which both
 * rely on `CalcularMateria`. `Guardar` validates every grade cell and sends them in one call.
 * `_materiasPermitidas` is shared by loading, filtering and saving: null means no subject
 * restriction, and a list limits everything to those subject ids.
 */
using System.Globalization;

#nullable enable

namespace App1;

/// <summary>
/// Carga de notas de un alumno: Parcial 1-4, Recuperatorio 1-2, Nota Final y
/// Recuperatorio de Final (1 a 10). Todas las columnas se guardan en la base de
/// datos. El promedio suma la nota final y reemplaza los
/// parciales desaprobados por su recuperatorio.
/// </summary>
[System.ComponentModel.DesignerCategory("Form")]
public class NotasAlumnoDialog : Form
{
    // columna de la grilla, tipo de nota en la DB, encabezado
    private static readonly (string Col, string Tipo, string Header)[] GradeCols =
    {
        ("p1",    "Parcial 1",           "PARC. 1"),
        ("p2",    "Parcial 2",           "PARC. 2"),
        ("p3",    "Parcial 3",           "PARC. 3"),
        ("p4",    "Parcial 4",           "PARC. 4"),
        ("r1",    "Recuperatorio 1",     "RECUP. 1"),
        ("r2",    "Recuperatorio 2",     "RECUP. 2"),
        ("final", "Nota Final",          "FINAL"),
        ("rfinal","Recuperatorio de Final", "RECUP. FINAL"),
    };

    /// <summary>
    /// Order matters: `CalcularMateria` walks the parciales in this order, so earlier failing
    /// parciales claim the recuperatorios first.
    /// </summary>
    private static readonly string[] ParcialCols = { "p1", "p2", "p3", "p4" };
    /// <summary>
    /// Recuperatorios are handed out in this order, so the first failing parcial gets the first
    /// non-empty recuperatorio.
    /// </summary>
    private static readonly string[] RecupCols = { "r1", "r2" };
    /// <summary>
    /// Column names of the eight editable grade cells, used to filter value-change, editing and
    /// painting events to those columns only.
    /// </summary>
    private static readonly HashSet<string> GradeColNames = GradeCols.Select(c => c.Col).ToHashSet();

    /// <summary>
    /// Combo entry wrapping an `Alumno`; `ToString` supplies the displayed text, and `SelectAlumno`
    /// finds entries by `Alumno.Id`.
    /// </summary>
    private sealed class AlumnoItem
    {
        public Alumno Alumno { get; }
        public AlumnoItem(Alumno a) { Alumno = a; }
        public override string ToString() => $"{Alumno.Apellido}, {Alumno.Nombre} — Leg. {Alumno.Legajo}";
    }

    private readonly ComboBox _alumnoCombo;
    private readonly TextBox _buscar;
    private readonly DataGridView _grid;
    private readonly Label _promedioLabel;
    private readonly int? _preselectId;
    // null = directivo (todas las materias); lista = profesor (solo sus materias)
    private readonly List<int>? _materiasPermitidas;
    /// <summary>
    /// Decided once from whether a list was passed; an empty list still counts as profesor and
    /// restricts everything to no subjects.
    /// </summary>
    private readonly bool _esProfesor;

    public NotasAlumnoDialog(int? preselectId = null, IEnumerable<int>? materiaIds = null)
    {
        UiFit.Enable(this);
        _preselectId = preselectId;
        // `ToList` materializes the ids once, and a null argument stays null, which means no
        // restriction.
        _materiasPermitidas = materiaIds?.ToList();
        _esProfesor = _materiasPermitidas != null;
        Text = L10n.T("Cargar Notas");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Icon = AppIcon.Value;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Theme.Surface;
        Font = Theme.F(9f);
        ClientSize = new Size(900, 560);

        // --- layout raíz ---
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            BackColor = Theme.Surface,
            Margin = new Padding(0),
            Padding = new Padding(16, 14, 16, 14),
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));   // alumno
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));   // buscar
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));   // instrucciones
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));   // grilla
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));   // pie
        Controls.Add(root);

        // --- fila: alumno ---
        var top = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Theme.Surface,
            Margin = new Padding(0),
        };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160f));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        var lblAlumno = Theme.Label(L10n.T("Alumno:"), 9f, Theme.Muted, FontStyle.Bold, Theme.Surface);
        lblAlumno.Dock = DockStyle.Fill;
        lblAlumno.TextAlign = ContentAlignment.MiddleLeft;
        top.Controls.Add(lblAlumno, 0, 0);
        _alumnoCombo = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.InputBg,
            ForeColor = Theme.Text,
            Font = Theme.F(9.5f),
        };
        // Any index change, including those made by `LoadAlumnos` and `SelectAlumno`, rebuilds the
        // grid from the database.
        _alumnoCombo.SelectedIndexChanged += (_, _) => CargarAlumno();
        top.Controls.Add(_alumnoCombo, 1, 0);
        root.Controls.Add(top, 0, 0);

        // --- fila: buscador ---
        var search = UiFactory.SearchBox(L10n.T("Buscar alumno por nombre, DNI o legajo..."), new Size(340, 30), out _buscar);
        search.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        search.Location = new Point(0, 4);
        // Every keystroke re-queries the student list with the trimmed text as filter.
        _buscar.TextChanged += (_, _) => LoadAlumnos(_buscar.Text.Trim());
        root.Controls.Add(search, 0, 1);

        // --- fila: instrucciones ---
        var hint = Theme.Label(
            L10n.T("Cargue Parciales, Recuperatorios, Nota Final y Recuperatorio de Final (1 a 10). El promedio suma la Nota Final y reemplaza los desaprobados por su recuperatorio. Deje vacío para quitar."),
            8.5f, Theme.Muted, FontStyle.Regular, Theme.Surface);
        hint.Dock = DockStyle.Fill;
        hint.TextAlign = ContentAlignment.MiddleLeft;
        root.Controls.Add(hint, 0, 2);

        // --- grilla ---
        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
        };
        Theme.StyleGrid(_grid);
        // Set after `Theme.StyleGrid` so this value overrides any `ReadOnly` setting that call
        // applies.
        _grid.ReadOnly = false;
        // Columns must exist before any row is added, because `CargarAlumno` and
        // `AddAnioSeparator` pass cell values by position: subject name, then the eight grade
        // cells.
        BuildColumns();
        _grid.CellValueChanged += Grid_CellValueChanged;
        _grid.CellPainting += Grid_CellPainting;
        _grid.EditingControlShowing += Grid_EditingControlShowing;
        root.Controls.Add(_grid, 0, 3);

        // --- pie: promedio + botones ---
        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Theme.Surface,
            Margin = new Padding(0),
        };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220f));
        _promedioLabel = Theme.Label(L10n.T("Promedio general: -"), 9.5f, Theme.Primary, FontStyle.Bold, Theme.Surface);
        _promedioLabel.Dock = DockStyle.Fill;
        _promedioLabel.TextAlign = ContentAlignment.MiddleLeft;
        footer.Controls.Add(_promedioLabel, 0, 0);
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Theme.Surface,
            Margin = new Padding(0),
        };
        var saveBtn = UiFactory.ActionButton(L10n.T("Guardar"), "\uE5CA", Theme.Primary, Color.White, Color.Empty, 104);
        saveBtn.Click += (_, _) => Guardar();
        var cancel = UiFactory.ActionButton(L10n.T("Cancelar"), "", Theme.Surface, Theme.Text, Theme.Border, 96);
        cancel.Click += (_, _) => Close();
        buttons.Controls.Add(saveBtn);
        buttons.Controls.Add(cancel);
        footer.Controls.Add(buttons, 1, 0);
        root.Controls.Add(footer, 0, 4);

        // The empty filter lists everyone allowed and selects the first entry. A preselected id
        // then switches to that student only if it appears in the list; otherwise the first entry
        // stays.
        LoadAlumnos("");
        if (_preselectId is int pid) SelectAlumno(pid);
    }

    /// <param name="materiaIds">
    /// null = directivo (todas las materias). Lista de ids = profesor: solo puede
    /// cargar notas de sus materias y ve una fila por cada una (no el promedio
    /// consolidado de todas las materias del alumno).
    /// </param>
    public static void Open(IWin32Window owner, int? alumnoId = null, IEnumerable<int>? materiaIds = null)
    {
        // The dialog is disposed as soon as the modal loop returns.
        using var d = new NotasAlumnoDialog(alumnoId, materiaIds);
        d.ShowDialog(owner);
    }

    // -----------------------------------------------------------------
    //  Construcción de la grilla
    // -----------------------------------------------------------------
    private void BuildColumns()
    {
        // The subject column comes first so positional `Rows.Add` values land in it.
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "materia",
            HeaderText = L10n.T("MATERIA"),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            ReadOnly = true,
        });
        // One editable column per `GradeCols` entry, in array order, named by its `Col` key so
        // cells are addressed by name everywhere else.
        foreach (var (col, _, header) in GradeCols)
        {
            var c = new DataGridViewTextBoxColumn
            {
                Name = col,
                HeaderText = L10n.T(header),
                Width = 62,
            };
            c.DefaultCellStyle.BackColor = Theme.InputBg;
            c.DefaultCellStyle.ForeColor = Theme.Text;
            c.DefaultCellStyle.SelectionBackColor = Theme.InputBg;
            c.DefaultCellStyle.SelectionForeColor = Theme.Text;
            c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            c.DefaultCellStyle.Padding = new Padding(4, 6, 4, 6);
            _grid.Columns.Add(c);
        }
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "promedio",
            HeaderText = L10n.T("PROMEDIO"),
            Width = 78,
            ReadOnly = true,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "estado",
            HeaderText = L10n.T("ESTADO"),
            Width = 100,
            ReadOnly = true,
        });
    }

    private void SelectAlumno(int alumnoId)
    {
        // Linear search; when the id is not in the current list the selection is left unchanged.
        for (int i = 0; i < _alumnoCombo.Items.Count; i++)
        {
            if (_alumnoCombo.Items[i] is AlumnoItem it && it.Alumno.Id == alumnoId)
            {
                _alumnoCombo.SelectedIndex = i;
                return;
            }
        }
    }

    private void LoadAlumnos(string filter)
    {
        // Conserva el alumno seleccionado y recarga la lista filtrada.
        var selected = _alumnoCombo.SelectedItem as AlumnoItem;
        _alumnoCombo.Items.Clear();

        // Si es profesor (tiene materias asignadas), solo ve alumnos de sus materias;
        // si no, ve todos los alumnos.
        if (_esProfesor)
        {
            foreach (var a in Database.GetAlumnosPorMaterias(_materiasPermitidas, filter))
                _alumnoCombo.Items.Add(new AlumnoItem(a));
        }
        else
        {
            foreach (var a in Database.GetAlumnos(filter))
                _alumnoCombo.Items.Add(new AlumnoItem(a));
        }

        // Selecting index 0 loads that student's grid; with no match the combo is disabled and the
        // grid and label are reset by hand.
        if (_alumnoCombo.Items.Count > 0)
        {
            _alumnoCombo.SelectedIndex = 0;
            _alumnoCombo.Enabled = true;
        }
        else
        {
            _alumnoCombo.Enabled = false;
            _grid.Rows.Clear();
            _promedioLabel.Text = L10n.T("Promedio general: -");
        }

        // If the previous student survived the filter, selection moves back to it. When it differs
        // from index 0, the grid is loaded a second time. If that student was filtered out, the
        // first match stays selected.
        if (selected != null)
            SelectAlumno(selected.Alumno.Id);
    }

    private void CargarAlumno()
    {
        var item = _alumnoCombo.SelectedItem as AlumnoItem;
        // With nothing selected, the grid and general average are cleared and no database call is
        // made.
        if (item == null) { _grid.Rows.Clear(); _promedioLabel.Text = L10n.T("Promedio general: -"); return; }
        _grid.Rows.Clear();

        // Grades are filtered to the allowed subjects and grouped by subject id, so each row can
        // look up its own grades in one dictionary access.
        var materias = Database.GetMateriasAlumno(item.Alumno.Id, _materiasPermitidas);
        var notasPorMateria = Database.GetNotasAlumno(item.Alumno.Id)
            .Where(n => _materiasPermitidas == null || _materiasPermitidas.Contains(n.MateriaId))
            .GroupBy(n => n.MateriaId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Un profesor solo ve sus materias: si el alumno no cursa ninguna, lo avisa.
        if (_esProfesor && materias.Count == 0)
        {
            _promedioLabel.Text = L10n.T("Este alumno no cursa materias asignadas a usted.");
            _grid.ClearSelection();
            return;
        }

        // Starting from null gives the first subject a separator unless its `Anio` is null. A
        // separator is added only when consecutive subjects differ in year, so unsorted years
        // would repeat headers.
        string? lastAnio = null;
        foreach (var materia in materias)
        {
            // Separador de año cuando cambia el año de la materia.
            if (!string.Equals(materia.Anio, lastAnio, StringComparison.OrdinalIgnoreCase))
            {
                lastAnio = materia.Anio;
                AddAnioSeparator(materia.Anio);
            }

            // Nine values fill `materia` and the eight grade columns; `promedio` and `estado` are
            // filled by `RecalcRow`.
            int idx = _grid.Rows.Add(materia.Nombre, "", "", "", "", "", "", "", "");
            var row = _grid.Rows[idx];
            // The subject id in `Tag` is what `Guardar` saves under and what distinguishes real
            // rows from separators.
            row.Tag = materia.Id;
            if (notasPorMateria.TryGetValue(materia.Id, out var notas))
            {
                foreach (var n in notas)
                {
                    // Unknown tipos are skipped. When two stored grades map to the same column,
                    // such as "Parcial" and "Parcial 1", the later one in the list wins. The "0.0"
                    // text uses the current culture, so "7,5" may appear; `ParseNota` accepts both
                    // separators.
                    var col = TipoToColumn(n.Tipo);
                    if (col != null) row.Cells[col].Value = n.Nota.ToString("0.0");
                }
            }
            // Computes this row's average and state from the cell texts just written.
            RecalcRow(row);
        }

        _grid.ClearSelection();
        UpdatePromedio();
    }

    // Separador de sección (por año): solo muestra el encabezado, Tag = null.
    private void AddAnioSeparator(string anio)
    {
        // The year text goes into the `materia` cell, and the grade cells stay empty so averaging
        // ignores the row.
        int idx = _grid.Rows.Add(anio, "", "", "", "", "", "", "", "");
        var row = _grid.Rows[idx];
        row.ReadOnly = true;          // ignorado por el guardado (Tag == null)
        row.Tag = null;
        row.Height = 30;
        row.DefaultCellStyle.BackColor = Theme.Bg;
        row.DefaultCellStyle.SelectionBackColor = Theme.Bg;
        row.DefaultCellStyle.SelectionForeColor = Theme.PrimaryDark;
    }

    private static bool IsSeparator(DataGridViewRow row) => row.Tag == null;

    /// <summary>
    /// Trims the tipo and matches it case-insensitively against `GradeCols`, so "parcial 2 " maps
    /// to "p2". Unnumbered legacy names map to the first slot of their kind, so "Parcial" maps to
    /// "p1". Anything else returns null and is not shown.
    /// </summary>
    private static string? TipoToColumn(string tipo)
    {
        var t = tipo.Trim();
        foreach (var c in GradeCols)
            if (string.Equals(c.Tipo, t, StringComparison.OrdinalIgnoreCase)) return c.Col;

        // Compatibilidad con tipos de nota sin número
        if (string.Equals(t, "Recuperatorio", StringComparison.OrdinalIgnoreCase)) return "r1";
        if (string.Equals(t, "Parcial", StringComparison.OrdinalIgnoreCase)) return "p1";
        if (string.Equals(t, "Final", StringComparison.OrdinalIgnoreCase)) return "final";

        return null;
    }

    /// <summary>
    /// A comma is turned into a dot before invariant parsing, so "7,5" and "7.5" both give 7.5.
    /// Only values from 1 to 10 inclusive pass, so "0" and "11" return false. When the range check
    /// fails, `nota` keeps the parsed value.
    /// </summary>
    private static bool ParseNota(string? value, out double nota)
    {
        nota = 0;
        return value != null
               && double.TryParse(value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out nota)
               && nota >= 1 && nota <= 10;
    }

    /// <summary>
    /// Promedio de una materia: los parciales desaprobados (nota &lt; 4) se
    /// reemplazan por su recuperatorio (1°/2° en orden) y la nota final por el
    /// recuperatorio de final. Devuelve (promedio, mínima, cantidad notas).
    /// </summary>
    private static (double Prom, double Min, int Cant) CalcularMateria(DataGridViewRow row)
    {
        // Empty or invalid parciales are skipped entirely and do not count as zero.
        var parciales = new List<double>();
        foreach (var c in ParcialCols)
            if (ParseNota(row.Cells[c].Value?.ToString(), out var p)) parciales.Add(p);

        var recups = new List<double>();
        foreach (var c in RecupCols)
            if (ParseNota(row.Cells[c].Value?.ToString(), out var r)) recups.Add(r);

        // `min` starts at `MaxValue` and only has meaning when `cant` is above zero.
        double suma = 0, min = double.MaxValue;
        int cant = 0, ri = 0;

        // Parciales: el desaprobado se reemplaza por el próximo recuperatorio
        foreach (var p in parciales)
        {
            double n = p;
            // A recuperatorio replaces a failing parcial even if it is lower. Example: p1=2, p2=8,
            // p3=3, r1=6, r2 empty. p1 becomes 6; p3 stays 3 because the recuperatorios are used
            // up. Sum 17, count 3, average 5.67, min 3. If only r2 holds 6, it still goes to p1.
            if (n < 4 && ri < recups.Count) n = recups[ri++];
            suma += n;
            if (n < min) min = n;
            cant++;
        }

        // Nota final: si está desaprobada, se reemplaza por el recuperatorio de final
        if (ParseNota(row.Cells["final"].Value?.ToString(), out var fin))
        {
            double nf = fin;
            if (nf < 4 && ParseNota(row.Cells["rfinal"].Value?.ToString(), out var rf))
                nf = rf;
            suma += nf;
            if (nf < min) min = nf;
            cant++;
        }

        // A zero count means no valid grade in the row, which callers treat as blank.
        if (cant == 0) return (0, 0, 0);
        return (suma / cant, min, cant);
    }

    private void RecalcRow(DataGridViewRow row)
    {
        var (prom, min, cant) = CalcularMateria(row);
        // "0.00" uses the current culture; `Grid_CellPainting` swaps comma for dot before parsing
        // it back.
        row.Cells["promedio"].Value = cant > 0 ? prom.ToString("0.00") : "";
        // The state depends only on the lowest effective grade. A minimum of 3 gives "Libre", 6
        // gives "Regular" and 7 gives "Promocionado". These Spanish keys are matched literally by
        // `Grid_CellPainting` and translated only when drawn.
        row.Cells["estado"].Value = cant == 0
            ? ""
            : (min < 4 ? "Libre" : (min >= 7 ? "Promocionado" : "Regular"));
    }

    /// <summary>
    /// Unweighted mean of the subject averages, read from the current cell texts, so unsaved edits
    /// count. Subjects and separators without grades are skipped: 8.00, 6.00 and a blank subject
    /// give 7.00.
    /// </summary>
    private void UpdatePromedio()
    {
        double suma = 0; int cant = 0;
        foreach (DataGridViewRow row in _grid.Rows)
        {
            var (prom, _, c) = CalcularMateria(row);
            if (c > 0) { suma += prom; cant++; }
        }
        _promedioLabel.Text = cant > 0
            ? L10n.F("Promedio general: {0}", (suma / cant).ToString("0.00"))
            : L10n.T("Promedio general: -");
    }

    private void Grid_CellValueChanged(object? sender, DataGridViewCellEventArgs e)
    {
        // Negative indices are header cells.
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        // Only grade edits recalculate, so the `promedio` and `estado` writes made by `RecalcRow`
        // do not start another recalculation.
        if (!GradeColNames.Contains(_grid.Columns[e.ColumnIndex].Name)) return;
        RecalcRow(_grid.Rows[e.RowIndex]);
        UpdatePromedio();
    }

    private void Grid_EditingControlShowing(object? sender, DataGridViewEditingControlShowingEventArgs e)
    {
        // Only the grade columns get the centred, bold editing text box; other columns keep the
        // default editor.
        if (_grid.CurrentCell?.OwningColumn is not { } col || !GradeColNames.Contains(col.Name)) return;
        if (e.Control is TextBox tb)
        {
            tb.BackColor = Theme.InputBg;
            tb.ForeColor = Theme.Text;
            tb.BorderStyle = BorderStyle.None;
            tb.TextAlign = HorizontalAlignment.Center;
            tb.Font = Theme.F(9.5f, FontStyle.Bold);
        }
    }

    private void Guardar()
    {
        var item = _alumnoCombo.SelectedItem as AlumnoItem;
        if (item == null)
        {
            MessageBox.Show(this, L10n.T("Seleccione un alumno."), L10n.T("Cargar Notas"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Every grade cell of every subject row is collected, blanks included.
        var notas = new List<(int MateriaId, string Tipo, double? Nota)>();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            // Separator rows have a null `Tag` and are skipped.
            if (row.Tag is not int mid) continue; // separador de sección o fila vacía
            foreach (var (col, tipo, hdr) in GradeCols)
            {
                var text = row.Cells[col].Value?.ToString()?.Trim() ?? "";
                if (text.Length == 0)
                {
                    // A blank cell is still sent, with a null grade, for its subject and tipo.
                    notas.Add((mid, tipo, null));
                    continue;
                }
                // The first invalid value aborts the whole save before anything is sent.
                if (!ParseNota(text, out var n))
                {
                    MessageBox.Show(this,
                        L10n.F("Nota inválida en \"{0}\" ({1}): {2}\nUse un valor entre 1 y 10.",
                            row.Cells["materia"].Value, L10n.T(hdr), text),
                        L10n.T("Nota inválida"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Rounded to one decimal with the default midpoint-to-even rule, so 7.25 is sent
                // as 7.2. The cell keeps the typed text.
                notas.Add((mid, tipo, Math.Round(n, 1)));
            }
        }

        try
        {
            // The permitted subject ids go with the grades, so the save is scoped the same way as
            // the load.
            Database.SaveNotasAlumno(item.Alumno.Id, notas, _materiasPermitidas);
            // The grid is not reloaded after saving; the label is recomputed from the current
            // cells.
            UpdatePromedio();
            MessageBox.Show(this, L10n.T("Notas guardadas."), L10n.T("Cargar Notas"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Any exception from the save is shown with its message and the grid keeps the unsaved
            // values.
            MessageBox.Show(this, L10n.T("No se pudieron guardar: ") + ex.Message, L10n.T("Error"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // -----------------------------------------------------------------
    //  Dibujo de celdas
    // -----------------------------------------------------------------
    private void Grid_CellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        // Header cells fall through to default painting.
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        var grid = (DataGridView)sender!;
        string colName = grid.Columns[e.ColumnIndex].Name;
        bool selected = e.State.HasFlag(DataGridViewElementStates.Selected);

        // Separador de año: banda de fondo + encabezado del año e.g. "3.º AÑO"
        if (IsSeparator(grid.Rows[e.RowIndex]))
        {
            var sg = e.Graphics;
            using (var bg = new SolidBrush(Theme.Bg))
                sg.FillRectangle(bg, e.CellBounds);
            if (colName == "materia")
            {
                var title = e.Value?.ToString() ?? "";
                var rect = new Rectangle(e.CellBounds.X + 8, e.CellBounds.Y, e.CellBounds.Width - 8, e.CellBounds.Height);
                TextRenderer.DrawText(sg, title.ToUpperInvariant(), Theme.F(9f, FontStyle.Bold), rect,
                    Theme.PrimaryDark, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
            }
            // `Handled` stops the default painting from drawing over the custom output.
            e.Handled = true;
            return;
        }

        // Grade cells are drawn as a rounded input box whose border is stronger when it holds a
        // valid grade.
        if (GradeColNames.Contains(colName))
        {
            Theme.FillCellBackground(e, selected);
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var r = new Rectangle(e.CellBounds.X + 4, e.CellBounds.Y + 6, e.CellBounds.Width - 8, e.CellBounds.Height - 12);
            var text = e.Value?.ToString() ?? "";
            // Invalid or empty text has no value, so it is drawn in regular weight with the plain
            // text colour.
            bool hasValue = ParseNota(text, out var nota);
            var accent = hasValue ? Theme.Primary : Theme.PrimaryLight;

            using (var path = RoundedPanel.Round(r, 6))
            using (var fill = new SolidBrush(Theme.InputBg))
                g.FillPath(fill, path);
            using (var path = RoundedPanel.Round(r, 6))
            using (var pen = new Pen(accent, 1.5f))
                g.DrawPath(pen, path);

            var color = Theme.Text;
            // 7 and above is green, 4 to below 7 uses `PrimaryDark`, below 4 is red; for example
            // 6.5 uses `PrimaryDark`.
            if (hasValue) color = nota >= 7 ? Theme.Green : (nota >= 4 ? Theme.PrimaryDark : Theme.Red);
            TextRenderer.DrawText(g, text, Theme.F(9.5f, hasValue ? FontStyle.Bold : FontStyle.Regular),
                r, color, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            e.Handled = true;
            return;
        }

        if (colName == "promedio")
        {
            Theme.FillCellBackground(e, selected);
            var text = e.Value?.ToString() ?? "";
            if (string.IsNullOrEmpty(text)) { e.Handled = true; return; }
            // The parse result is not checked; unparsable text leaves `p` at 0 and gets the
            // below-4 colour.
            double.TryParse(text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var p);
            var color = p >= 7 ? Theme.Green : (p >= 4 ? Theme.PrimaryDark : Theme.Red);
            TextRenderer.DrawText(e.Graphics, text, Theme.F(9.5f, FontStyle.Bold), new Rectangle(e.CellBounds.X + 6, e.CellBounds.Y, e.CellBounds.Width - 12, e.CellBounds.Height), color,  TextFormatFlags.VerticalCenter);
            e.Handled = true;
            return;
        }

        if (colName == "estado")
        {
            Theme.FillCellBackground(e, selected);
            var text = e.Value?.ToString() ?? "";
            if (string.IsNullOrEmpty(text)) { e.Handled = true; return; }
            Color bg, fg;
            // Any other non-empty state, in practice "Regular", uses the primary colours.
            if (text == "Promocionado") { bg = Theme.GreenBg; fg = Theme.Green; }
            else if (text == "Libre") { bg = Theme.RedBg; fg = Theme.Red; }
            else { bg = Theme.PrimaryLight; fg = Theme.Primary; }

            // Translation happens only at draw time; the cell keeps the Spanish key matched above.
            var traducido = L10n.T(text);
            var g = e.Graphics;
            using var font = Theme.F(8f, FontStyle.Bold);
            var sz = TextRenderer.MeasureText(traducido, font);
            // The pill is sized to the measured text plus padding but never wider than the cell
            // minus its margins.
            int pillW = Math.Min(sz.Width + 14, e.CellBounds.Width - 12);
            // The pill is centred vertically by offsetting half of the height left over after the
            // text plus six pixels.
            var pill = new Rectangle(e.CellBounds.X + 6, e.CellBounds.Y + (e.CellBounds.Height - sz.Height - 6) / 2, pillW, sz.Height + 6);
            using (var path = RoundedPanel.Round(pill, pill.Height / 2))
            using (var fill = new SolidBrush(bg))
                g.FillPath(fill, path);
            TextRenderer.DrawText(g, traducido, font, pill, fg, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            e.Handled = true;
        }
    }
}
