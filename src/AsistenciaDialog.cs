/*
 * Shows a modal form that records one class's attendance for one subject. The constructor builds
 * the form and selects the first subject. That makes ElegirMateria move the class number to the
 * next unused one and then call CargarClase, which fills one row per student with a check box. A
 * change of class number calls CargarClase again; ElegirMateria raises _cargando while it sets the
 * number itself, so the rows load only once. Each row's Tag holds the student id; Registros reads
 * those ids for both the live count and the save. Guardar writes the whole class in one call and
 * closes the form with OK.
 */
using System.ComponentModel;

namespace App1;

/// <summary>
/// Carga de asistencia de una clase: materia, número de clase y fecha, y el presente de cada
/// alumno que cursa la materia en su año. Un número de clase ya cargado se abre para editarlo.
/// </summary>
[DesignerCategory("Form")]
public class AsistenciaDialog : Form
{
    /// <summary>
    /// Loaded once when the form is created. The combo's items are built from this list in the same
    /// order, so a combo index is also an index into this list.
    /// </summary>
    private readonly List<(int id, string nombre, string carrera)> _materias = Database.GetMateriasConCarrera();
    private readonly ComboBox _materia;
    private readonly NumericUpDown _clase;
    private readonly DateTimePicker _fecha;
    private readonly DataGridView _grid;
    private readonly Label _estado;
    private readonly Label _presentes;
    /// <summary>
    /// True only while ElegirMateria sets the class number, so that value change does not load the
    /// class a second time.
    /// </summary>
    private bool _cargando;

    internal AsistenciaDialog()
    {
        UiFit.Enable(this);
        Text = L10n.T("Cargar Asistencia");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Icon = AppIcon.Value;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Theme.Surface;
        Font = Theme.F(9f);
        ClientSize = new Size(640, 560);

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = Theme.Surface, Margin = new Padding(0), Padding = new Padding(16, 14, 16, 14) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));   // materia
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));   // clase y fecha
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));   // estado
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));   // alumnos
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 88f));   // pie
        Controls.Add(root);

        _materia = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Theme.InputBg, ForeColor = Theme.Text, Font = Theme.F(9.5f), Width = 460 };
        // Each item shows the subject with its career in parentheses, which tells apart subjects
        // with the same name in different careers.
        _materia.Items.AddRange(_materias.Select(m => (object)(m.nombre + " (" + m.carrera + ")")).ToArray());
        _materia.SelectedIndexChanged += (_, _) => { if (!_cargando) ElegirMateria(); };
        root.Controls.Add(Fila(L10n.T("Materia:"), _materia), 0, 0);

        // Class numbers run from 1 to 999; ElegirMateria caps its suggestion at this maximum.
        _clase = new NumericUpDown { Minimum = 1, Maximum = 999, Width = 80, Font = Theme.F(9.5f), BackColor = Theme.InputBg, ForeColor = Theme.Text };
        _clase.ValueChanged += (_, _) => { if (!_cargando) CargarClase(); };
        _fecha = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 140, Font = Theme.F(9.5f), Margin = new Padding(0, 3, 0, 0) };
        var filaClase = Fila(L10n.T("Clase N°:"), _clase);
        var lblFecha = Theme.Label(L10n.T("Fecha:"), 9f, Theme.Muted, FontStyle.Bold, Theme.Surface);
        lblFecha.Margin = new Padding(24, 8, 8, 0);
        filaClase.Controls.Add(lblFecha);
        filaClase.Controls.Add(_fecha);
        root.Controls.Add(filaClase, 0, 1);

        _estado = Theme.Label("", 8.5f, Theme.Muted, FontStyle.Bold, Theme.Surface);
        _estado.Dock = DockStyle.Fill;
        _estado.AutoSize = false;
        _estado.TextAlign = ContentAlignment.MiddleLeft;
        root.Controls.Add(_estado, 0, 2);

        _grid = new DataGridView { Dock = DockStyle.Fill, Margin = new Padding(0) };
        Theme.StyleGrid(_grid);
        // The grid is made editable so the check box column can change; the legajo and name
        // columns stay read-only.
        _grid.ReadOnly = false;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "legajo", HeaderText = L10n.T("LEGAJO"), Width = 110, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "alumno", HeaderText = L10n.T("ALUMNO"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "presente", HeaderText = L10n.T("PRESENTE"), Width = 100 });
        // A click on a check box is committed at once, so the count below follows every click.
        _grid.CellContentClick += (_, _) => _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        // Updates the present count whenever a cell value changes, including values set by
        // MarcarTodos.
        _grid.CellValueChanged += (_, _) => ActualizarPresentes();
        root.Controls.Add(_grid, 0, 3);

        var pie = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Theme.Surface, Margin = new Padding(0, 6, 0, 0) };
        _presentes = Theme.Label("", 9.5f, Theme.Primary, FontStyle.Bold, Theme.Surface);
        _presentes.Dock = DockStyle.Fill;
        _presentes.AutoSize = false;
        _presentes.TextAlign = ContentAlignment.MiddleLeft;
        pie.Controls.Add(_presentes, 0, 0);
        // Right-to-left flow puts Guardar at the right edge, then Cancelar and the two bulk
        // buttons.
        var botones = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = Theme.Surface, Margin = new Padding(0) };
        var guardar = UiFactory.ActionButton(L10n.T("Guardar"), "\uE5CA", Theme.Primary, Color.White, Color.Empty, 110);
        guardar.Click += (_, _) => Guardar();
        var cancelar = UiFactory.ActionButton(L10n.T("Cancelar"), "", Theme.Surface, Theme.Text, Theme.Border, 100);
        // Setting DialogResult closes the modal form without saving; Show then returns false.
        cancelar.Click += (_, _) => DialogResult = DialogResult.Cancel;
        var ausentes = UiFactory.ActionButton(L10n.T("Todos ausentes"), "", Theme.Surface, Theme.Text, Theme.Border, 120);
        ausentes.Click += (_, _) => MarcarTodos(false);
        var presentes = UiFactory.ActionButton(L10n.T("Todos presentes"), "", Theme.Surface, Theme.Text, Theme.Border, 120);
        presentes.Click += (_, _) => MarcarTodos(true);
        botones.Controls.AddRange(new Control[] { guardar, cancelar, ausentes, presentes });
        pie.Controls.Add(botones, 0, 1);
        root.Controls.Add(pie, 0, 4);
        // Makes Esc act like Cancelar.
        CancelButton = cancelar;

        // Setting the index raises SelectedIndexChanged, which loads the first subject. With no
        // subjects the grid stays empty and Guardar only reports that there are no students.
        if (_materias.Count > 0) _materia.SelectedIndex = 0;
    }

    /// <summary>True when the class was saved; Cancelar writes nothing and gives false.</summary>
    public new static bool Show(IWin32Window owner)
    {
        using var dlg = new AsistenciaDialog();
        return dlg.ShowDialog(owner) == DialogResult.OK;
    }

    private static FlowLayoutPanel Fila(string etiqueta, Control campo)
    {
        var fila = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Theme.Surface, Margin = new Padding(0) };
        var lbl = Theme.Label(etiqueta, 9f, Theme.Muted, FontStyle.Bold, Theme.Surface);
        lbl.AutoSize = false;
        // A fixed 90-unit label width lines up the fields of the subject and class rows.
        lbl.Size = new Size(90, 28);
        lbl.TextAlign = ContentAlignment.MiddleLeft;
        fila.Controls.Add(lbl);
        fila.Controls.Add(campo);
        return fila;
    }

    /// <summary>
    /// 0 when no subject is selected; CargarClase then lists no students.
    /// </summary>
    private int IdMateria => _materia.SelectedIndex >= 0 ? _materias[_materia.SelectedIndex].id : 0;

    /// <summary>A new subject opens on its next class number, the one after the last class taken.</summary>
    private void ElegirMateria()
    {
        var clases = Database.GetClases(IdMateria);
        // The next class is one past the highest saved number: classes 1, 2 and 5 give 6, and no
        // classes give 1.
        int siguiente = clases.Count > 0 ? clases.Max(c => c.clase) + 1 : 1;
        _cargando = true;
        // Capped at 999 because the number box would not accept a larger value.
        _clase.Value = Math.Min(siguiente, (int)_clase.Maximum);
        _cargando = false;
        // Called directly because the ValueChanged handler was suppressed, and it would not fire
        // anyway if the number stayed the same.
        CargarClase();
    }

    /// <summary>
    /// Lists the subject's students. A class number already taken brings back its date and checks;
    /// a new one starts today with everybody present.
    /// </summary>
    private void CargarClase()
    {
        int clase = (int)_clase.Value;
        var existente = Database.GetClases(IdMateria).Where(c => c.clase == clase).ToList();
        // Saved presence by student id; only read when this class number already exists for the
        // subject.
        var guardada = existente.Count > 0 ? Database.GetAsistenciaPorClase(clase, IdMateria) : new Dictionary<int, bool>();
        // An existing class brings back its stored date if that text parses; otherwise, or for a
        // new class, the date is today.
        _fecha.Value = existente.Count > 0 && DateTime.TryParse(existente[0].fecha, out var fecha) ? fecha : DateTime.Today;

        _grid.Rows.Clear();
        var alumnos = IdMateria > 0 ? Database.GetAlumnosPorMaterias(new[] { IdMateria }) : new List<Alumno>();
        foreach (var a in alumnos)
        {
            // New class: everyone starts present. Existing class: a student is present only if
            // saved as present, so a student missing from the saved data appears absent.
            bool presente = existente.Count == 0 || (guardada.TryGetValue(a.Id, out var p) && p);
            int i = _grid.Rows.Add(a.Legajo, a.Apellido + ", " + a.Nombre, presente);
            // The student id in Tag is what Registros sends to the database.
            _grid.Rows[i].Tag = a.Id;
        }
        var materia = _materia.SelectedIndex >= 0 ? _materias[_materia.SelectedIndex].nombre : "";
        _estado.Text = existente.Count > 0
            ? L10n.F("Editando la clase {0}. {1} alumno(s) de {2}.", clase, alumnos.Count, materia)
            : L10n.F("Clase {0} nueva. {1} alumno(s) de {2}.", clase, alumnos.Count, materia);
        _grid.ClearSelection();
        // Recounts after the rows are rebuilt, because adding rows does not go through the check
        // box edit path.
        ActualizarPresentes();
    }

    /// <summary>The rows filled so far: a row gets its student id right after it is added.</summary>
    private IEnumerable<(int idAlumno, bool presente)> Registros() =>
        from DataGridViewRow r in _grid.Rows where r.Tag is int select ((int)r.Tag, r.Cells["presente"].Value is true);

    private void ActualizarPresentes()
    {
        var registros = Registros().ToList();
        int presentes = registros.Count(r => r.presente);
        // Rounded percentage: 17 of 23 present is about 73.9, shown as 74. An empty list shows 0
        // and does not divide by zero.
        int pct = registros.Count > 0 ? (int)Math.Round(presentes * 100d / registros.Count) : 0;
        _presentes.Text = L10n.F("Presentes: {0} / {1} ({2}%)", presentes, registros.Count, pct);
    }

    private void MarcarTodos(bool presente)
    {
        // Ends any open cell edit before the loop writes a value into every check box.
        _grid.EndEdit();
        foreach (DataGridViewRow r in _grid.Rows) r.Cells["presente"].Value = presente;
        ActualizarPresentes();
    }

    /// <summary>Saves the class with its date as yyyy-MM-dd; with no students it only says so.</summary>
    internal void Guardar()
    {
        // Commits a check box that may still be in edit mode, so the last click is part of what is
        // saved.
        _grid.EndEdit();
        if (_grid.Rows.Count == 0)
        {
            MessageBox.Show(this, L10n.T("No hay alumnos para registrar asistencia."), L10n.T("Cargar Asistencia"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Sends class number, date, subject id and one present or absent record per tagged row in
        // a single call.
        Database.SaveAsistencia((int)_clase.Value, _fecha.Value.ToString("yyyy-MM-dd"), IdMateria, Registros().ToList());
        // Closing with OK makes Show return true.
        DialogResult = DialogResult.OK;
    }
}
