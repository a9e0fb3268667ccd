/*
 * A WinForms user control that shows the subjects of one selected degree program in a grid. It
 * lets the user add, rename and delete programs and subjects, edit prerequisites, and change a
 * subject's year and class count inside the grid. Build runs once from the constructor to wire the
 * toolbar, grid and status label; RefreshData then calls CargarCarreras, which refills the program
 * and year combos from Database and ends in Reload. Reload re-queries Database, applies the year
 * filter, the name search and the current sort, and rebuilds every row with the subject id in its
 * Tag. The _cargando flag is raised while combos or rows are filled from code, so their change
 * events neither reload nor write back.
 */
using System.ComponentModel;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace App1;

/// <summary>
/// Gestión de materias por carrera.
/// </summary>
[DesignerCategory("UserControl")]
public class MateriasView : UserControl
{
    /// <summary>
    /// Created by BuildGrid and assigned in Build; it stays null until the constructor has run
    /// Build, so nothing may touch it before that.
    /// </summary>
    private DataGridView _grid = null!;
    /// <summary>
    /// Assigned through the out parameter of UiFactory.Combo in BuildToolbar. Item 0 is a
    /// placeholder and item k (k ≥ 1) is _carreras[k - 1].Nombre, an offset that CarreraActual and
    /// CargarCarreras rely on.
    /// </summary>
    private ComboBox _carreraCombo = null!;
    /// <summary>
    /// Item 0 means no year filter; the other items are year strings that Reload compares by exact
    /// text against each subject's year.
    /// </summary>
    private ComboBox _anioCombo = null!;
    private Label _info = null!;
    /// <summary>
    /// True while combos or rows are filled from code; the SelectedIndexChanged handlers and
    /// Grid_CellValueChanged do nothing while it is set.
    /// </summary>
    private bool _cargando;
    /// <summary>
    /// Trimmed search text; empty means no name filter.
    /// </summary>
    private string _search = "";
    /// <summary>
    /// Holds a grid column Name; any value other than nombre, clases or correlativas sorts by year.
    /// </summary>
    private string _sortCol = "anio";
    private bool _sortAsc = true;
    /// <summary>
    /// Program ids and names, in the same order as _carreraCombo lists them after the placeholder.
    /// </summary>
    private readonly List<(int ID, string Nombre)> _carreras = new();

    public MateriasView()
    {
        BackColor = Theme.Bg;
        Padding = new Padding(16, 14, 16, 16);
        DoubleBuffered = true;
        // Must run here because every control field is assigned inside Build.
        Build();
    }

    /// <summary>Se invoca al activar la pestaña: recarga carreras y materias.</summary>
    public void RefreshData() => CargarCarreras();

    /// <summary>Se dispara cuando se agrega / edita / elimina una carrera.</summary>
    public event Action? CarrerasChanged;

    private void Build()
    {
        var cardOuter = new RoundedPanel { Dock = DockStyle.Fill, CornerRadius = 10, FillColor = Theme.Surface, BackColor = Theme.Bg, BorderColor = Theme.Border, BorderSize = 1, Margin = new Padding(0), Padding = new Padding(0) };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Theme.Surface,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Three rows: the toolbar sizes to its wrapped content, the grid takes the remaining
        // height and the status label gets a fixed 44 pixels.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        cardOuter.Controls.Add(layout);

        layout.Controls.Add(BuildToolbar(), 0, 0);

        _grid = BuildGrid();
        _grid.Dock = DockStyle.Fill;
        _grid.Margin = new Padding(16, 0, 16, 0);
        layout.Controls.Add(_grid, 0, 1);

        _info = Theme.Label("", 8.5f, Theme.Muted, FontStyle.Regular, Theme.Surface);
        _info.Dock = DockStyle.Fill;
        _info.TextAlign = ContentAlignment.MiddleLeft;
        _info.Margin = new Padding(16, 0, 16, 0);
        layout.Controls.Add(_info, 0, 2);

        Controls.Add(cardOuter);
    }

    private Control BuildToolbar()
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            BackColor = Theme.Surface,
            Padding = new Padding(16, 10, 16, 4),
            Margin = new Padding(0)
        };

        // Buscador por nombre de materia.
        var srchBox = UiFactory.SearchBox(L10n.T("Buscar materia..."), new Size(240, 36), out var searchBox);
        // Every keystroke trims the text and calls Reload, which re-queries the subjects and keeps
        // names containing the text.
        searchBox.TextChanged += (_, _) => { _search = searchBox.Text.Trim(); Reload(); };
        srchBox.Margin = new Padding(0, 0, 12, 6);
        bar.Controls.Add(srchBox);

        // Selector de carrera.
        var carreraHost = UiFactory.Combo(new[] { L10n.T("Seleccione una carrera") }, new Size(Theme.Px(260), 36), out _carreraCombo);
        // Ignored while CargarCarreras refills the items, so that method ends in one Reload
        // instead of triggering one per change.
        _carreraCombo.SelectedIndexChanged += (_, _) => { if (!_cargando) Reload(); };
        bar.Controls.Add(GrupoCampo(L10n.T("Carrera:"), carreraHost));

        // Acciones de carrera.
        var btnCrearCarrera = UiFactory.ActionButton(L10n.T("Agregar carrera"), "\uE145", Theme.Surface, Theme.Text, Theme.Border, width: 132);
        btnCrearCarrera.Click += (_, _) => NuevaCarrera();
        var btnEditarCarrera = UiFactory.ActionButton(L10n.T("Editar nombre de carrera"), "\uE3C9", Theme.Surface, Theme.Text, Theme.Border, width: 190);
        btnEditarCarrera.Click += (_, _) => EditarCarrera();
        var btnEliminarCarrera = UiFactory.ActionButton(L10n.T("Eliminar carrera"), "\uE872", Theme.Surface, Theme.Text, Theme.Border, width: 150);
        btnEliminarCarrera.Click += (_, _) => EliminarCarrera();
        foreach (var b in new[] { btnCrearCarrera, btnEditarCarrera, btnEliminarCarrera })
        {
            b.Margin = new Padding(0, 0, 6, 6);
            bar.Controls.Add(b);
        }

        // Selector de año.
        var anioHost = UiFactory.Combo(new[] { L10n.T("Todos los Años") }.Concat(Database.GetAnios()).ToArray(), new Size(130, 36), out _anioCombo);
        // The year items above are read once at build time; CargarCarreras later rebuilds them and
        // keeps the prior choice by text.
        _anioCombo.SelectedIndexChanged += (_, _) => { if (!_cargando) Reload(); };
        bar.Controls.Add(GrupoCampo(L10n.T("Año:"), anioHost));

        // Acciones de materia.
        var btnAgregarMateria = UiFactory.ActionButton(L10n.T("Agregar materia"), "\uE145", Theme.Primary, Color.White, Color.Empty, width: 140);
        btnAgregarMateria.Click += (_, _) => NuevaMateria();
        var btnEditarMateria = UiFactory.ActionButton(L10n.T("Editar nombre de materia"), "\uE3C9", Theme.Surface, Theme.Text, Theme.Border, width: 190);
        btnEditarMateria.Click += (_, _) => EditarMateria();
        var btnEliminarMateria = UiFactory.ActionButton(L10n.T("Eliminar materia"), "\uE872", Theme.Surface, Theme.Text, Theme.Border, width: 140);
        btnEliminarMateria.Click += (_, _) => EliminarMateria();
        var btnCorrelativas = UiFactory.ActionButton(L10n.T("Editar correlativas"), "\uE873", Theme.Surface, Theme.Text, Theme.Border, width: 150);
        btnCorrelativas.Click += (_, _) => GestionarCorrelativas();
        foreach (var b in new[] { btnAgregarMateria, btnEditarMateria, btnEliminarMateria, btnCorrelativas })
        {
            b.Margin = new Padding(0, 0, 6, 6);
            bar.Controls.Add(b);
        }

        return bar;
    }

    /// <summary>
    /// Puts a bold caption and a field in one non-wrapping row, so the pair moves together when the
    /// toolbar wraps.
    /// </summary>
    private static FlowLayoutPanel GrupoCampo(string etiqueta, Control campo)
    {
        var panel = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            BackColor = Theme.Surface,
            Margin = new Padding(12, 0, 0, 6)
        };
        var lbl = Theme.Label(etiqueta, 9f, Theme.Muted, FontStyle.Bold, Theme.Surface);
        lbl.Margin = new Padding(0, 10, 6, 0);
        panel.Controls.Add(lbl);
        campo.Margin = new Padding(0);
        panel.Controls.Add(campo);
        return panel;
    }

    private DataGridView BuildGrid()
    {
        var grid = new DataGridView { Dock = DockStyle.Fill, Margin = new Padding(0) };
        Theme.StyleGrid(grid);
        grid.ReadOnly = false; // Para que las celdas de Año sean editables (ComboBox).

        // Editing is enabled for the whole grid, and nombre and correlativas are locked per
        // column, which leaves only anio and clases editable.
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "nombre",
            HeaderText = L10n.T("MATERIA"),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            ReadOnly = true
        });

        // Año: ComboBox plano con el texto alineado a la izquierda.
        var colAnio = new DataGridViewComboBoxColumn
        {
            Name = "anio",
            HeaderText = L10n.T("AÑO"),
            Width = 110,
            FlatStyle = FlatStyle.Flat,
            DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox,
            DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Theme.InputBg,
                ForeColor = Theme.Text,
                SelectionBackColor = Theme.Selection,
                SelectionForeColor = Theme.Text,
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                Padding = new Padding(6, 0, 0, 0)
            }
        };
        // The grid reports a cell value missing from these items through its DataError event, so
        // this list has to cover the years stored on subjects.
        colAnio.Items.AddRange(Database.GetAnios().ToArray());
        grid.Columns.Add(colAnio);

        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "clases", HeaderText = L10n.T("CLASES"), Width = 90 });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "correlativas",
            HeaderText = L10n.T("CORRELATIVAS"),
            Width = 110,
            ReadOnly = true
        });

        // With programmatic sort mode the grid never reorders rows itself and can still show a
        // header arrow; Grid_ColumnHeaderMouseClick sorts by reloading.
        foreach (DataGridViewColumn c in grid.Columns)
            c.SortMode = DataGridViewColumnSortMode.Programmatic;
        grid.ColumnHeaderMouseClick += Grid_ColumnHeaderMouseClick;
        // Double-clicking any cell outside clases opens the rename prompt; clases is left out so a
        // double-click there edits the count in place.
        grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && grid.Columns[e.ColumnIndex].Name != "clases") EditarMateria(); };
        grid.CellValidating += Grid_CellValidating;
        grid.CellEndEdit += Grid_CellEndEdit;
        grid.CellValueChanged += Grid_CellValueChanged;

        return grid;
    }

    // ---------- Datos ----------

    private void CargarCarreras()
    {
        // Raised for the whole refill, so clearing and refilling both combos and setting their
        // indexes fire no Reload; the single Reload runs after finally.
        _cargando = true;
        try
        {
            // The previous program is remembered by name, not by index, because the list may
            // change order or length; the placeholder counts as no previous choice.
            var anteriorTexto = _carreraCombo.SelectedIndex > 0 ? _carreraCombo.SelectedItem?.ToString() : null;
            _carreras.Clear();
            _carreras.AddRange(Database.GetCarrerasConId());

            _carreraCombo.Items.Clear();
            _carreraCombo.Items.Add(L10n.T("Seleccione una carrera"));
            foreach (var c in _carreras) _carreraCombo.Items.Add(c.Nombre);

            if (anteriorTexto != null)
            {
                var idx = _carreraCombo.Items.IndexOf(anteriorTexto);
                // A name that is no longer in the list falls back to the placeholder.
                _carreraCombo.SelectedIndex = idx >= 0 ? idx : 0;
            }
            else
            {
                // Primera carga: selecciona Administración si existe.
                var i = _carreras.FindIndex(c => c.Nombre.IndexOf("administraci", StringComparison.OrdinalIgnoreCase) >= 0);
                // When nothing was selected (first load or placeholder), the first program whose
                // name contains administraci in any case is picked, plus one for the placeholder.
                // With _carreras [Derecho, Administración], FindIndex gives 1 and SelectedIndex
                // becomes 2.
                _carreraCombo.SelectedIndex = i >= 0 ? i + 1 : 0;
            }

            // The year selection is restored the same way, by text, falling back to all years.
            var anioAnterior = _anioCombo.SelectedIndex > 0 ? _anioCombo.SelectedItem?.ToString() : null;
            _anioCombo.Items.Clear();
            _anioCombo.Items.Add(L10n.T("Todos los Años"));
            _anioCombo.Items.AddRange(Database.GetAnios().ToArray());
            var anioIdx = anioAnterior != null ? _anioCombo.Items.IndexOf(anioAnterior) : -1;
            _anioCombo.SelectedIndex = anioIdx >= 0 ? anioIdx : 0;

            // The grid's year column is refilled as well, so cell choices follow the same year
            // list as the filter.
            if (_grid.Columns["anio"] is DataGridViewComboBoxColumn colAnio)
            {
                colAnio.Items.Clear();
                colAnio.Items.AddRange(Database.GetAnios().ToArray());
            }
        }
        finally { _cargando = false; }
        Reload();
    }

    private int CarreraActual()
    {
        // Undoes the placeholder offset: SelectedIndex 2 maps to _carreras[1], while the
        // placeholder or no selection gives 0. Reload, the program actions and NuevaMateria treat
        // 0 as no program.
        var idx = _carreraCombo.SelectedIndex - 1;
        return idx >= 0 && idx < _carreras.Count ? _carreras[idx].ID : 0;
    }

    private void Reload()
    {
        // Rows are cleared first, so with no program the grid stays empty and only the hint text
        // shows.
        _grid.Rows.Clear();
        var carreraId = CarreraActual();
        if (carreraId == 0)
        {
            _info.Text = L10n.T("Seleccione una carrera para ver sus materias.");
            _grid.ClearSelection();
            return;
        }
        // Filters apply in order: exact year text, then a case-insensitive substring on the name.
        // With search ma, Matemática stays and Historia is dropped.
        var anioFiltro = AnioFiltroActual();
        var materias = Database.GetMaterias(carreraId);
        if (anioFiltro.Length > 0)
            materias = materias.Where(m => m.Anio == anioFiltro).ToList();
        if (_search.Length > 0)
            materias = materias.Where(m => m.Nombre.Contains(_search, StringComparison.OrdinalIgnoreCase)).ToList();

        // One count query per listed subject. It runs before sorting because both the correlativas
        // sort and the row text read this dictionary; ids must be distinct, since ToDictionary
        // rejects duplicate keys.
        var correlativas = materias.ToDictionary(m => m.Id, m => Database.CountCorrelativas(m.Id));
        materias = ApplySort(materias, correlativas);

        // Adding rows sets anio cell values and raises CellValueChanged; the flag keeps
        // Grid_CellValueChanged from writing those loaded years back to Database.
        _cargando = true;
        try
        {
            foreach (var m in materias)
            {
                var i = _grid.Rows.Add(m.Nombre, m.Anio, m.ClasesTotales, correlativas[m.Id].ToString());
                // The subject id is kept in the row Tag, where SelectedMateriaId and the cell-edit
                // handlers read it.
                _grid.Rows[i].Tag = m.Id;
            }
        }
        finally { _cargando = false; }
        // Selection is cleared after filling, so edit, delete and prerequisite actions need the
        // user to pick a row first.
        _grid.ClearSelection();
        UpdateSortGlyph();

        var carreraTexto = _carreraCombo.SelectedItem?.ToString() ?? "";
        // The count is for the filtered list, for example 5 subjects of Derecho followed by · 2°
        // Año when a year filter is set.
        _info.Text = L10n.F("{0} materia(s) de {1}", materias.Count, carreraTexto)
                   + (anioFiltro.Length > 0 ? " · " + anioFiltro : "");
    }

    private List<Materia> ApplySort(List<Materia> materias, Dictionary<int, int> correlativas)
    {
        // Each branch takes its key from _sortCol and its direction from _sortAsc; the default
        // branch covers anio and any other name.
        var ordenadas = _sortCol switch
        {
            "nombre" => _sortAsc
                ? materias.OrderBy(m => m.Nombre, StringComparer.OrdinalIgnoreCase)
                : materias.OrderByDescending(m => m.Nombre, StringComparer.OrdinalIgnoreCase),
            "clases" => _sortAsc
                ? materias.OrderBy(m => m.ClasesTotales)
                : materias.OrderByDescending(m => m.ClasesTotales),
            "correlativas" => _sortAsc
                ? materias.OrderBy(m => correlativas[m.Id])
                : materias.OrderByDescending(m => correlativas[m.Id]),
            // "anio": ordenar por número de año ("2° Año" → 2), con el nombre como desempate.
            _ => _sortAsc
                ? materias.OrderBy(m => AnioNumero(m.Anio))
                : materias.OrderByDescending(m => AnioNumero(m.Anio))
        };
        // Name ascending breaks ties for every column and direction, so equal counts or years fall
        // into alphabetical order.
        return ordenadas.ThenBy(m => m.Nombre, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static int AnioNumero(string anio)
    {
        // Takes the first run of digits: 2° Año gives 2 and 10° Año gives 10, so 10 sorts after 2,
        // whereas a text comparison would put it first.
        var m = Regex.Match(anio, @"\d+");
        // No digits, or digits too large for int, give int.MaxValue, which puts such years last
        // when ascending and first when descending.
        return m.Success && int.TryParse(m.Value, out var n) ? n : int.MaxValue;
    }

    private void UpdateSortGlyph()
    {
        // Every header is reset first so that only the active column shows an arrow.
        foreach (DataGridViewColumn col in _grid.Columns)
            col.HeaderCell.SortGlyphDirection = SortOrder.None;
        if (_grid.Columns.Contains(_sortCol))
            _grid.Columns[_sortCol].HeaderCell.SortGlyphDirection = _sortAsc ? SortOrder.Ascending : SortOrder.Descending;
    }

    private void Grid_ColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        // A negative index does not name a real column, so the click is ignored.
        if (e.ColumnIndex < 0) return;
        var col = _grid.Columns[e.ColumnIndex].Name;
        // Clicking the current column flips the direction; a different column always starts
        // ascending.
        if (_sortCol == col) _sortAsc = !_sortAsc;
        else { _sortCol = col; _sortAsc = true; }
        // Commits any open cell edit so its end-edit handler saves before Reload clears the rows.
        _grid.EndEdit();
        Reload();
    }

    /// <summary>
    /// Returns the empty string for all years (index 0) or for no selection, and otherwise the
    /// selected year text.
    /// </summary>
    private string AnioFiltroActual() => _anioCombo.SelectedIndex > 0 ? _anioCombo.SelectedItem?.ToString() ?? "" : "";

    private int? SelectedMateriaId()
    {
        if (_grid.SelectedRows.Count == 0) return null;
        // Only the first selected row is used; a row whose Tag is not an int gives null, the same
        // as no selection.
        return _grid.SelectedRows[0].Tag as int?;
    }

    // ---------- Carreras ----------

    private void NuevaCarrera()
    {
        // A null result is treated as a cancelled prompt, and nothing is written.
        var nombre = PromptDialog.Show(this, L10n.T("Nueva Carrera"), L10n.T("Nombre de la carrera:"));
        if (nombre == null) return;
        // On success the combos are rebuilt and CarrerasChanged notifies subscribers; any
        // exception in the block shows its message instead.
        try { Database.AddCarrera(nombre); CargarCarreras(); CarrerasChanged?.Invoke(); }
        catch (Exception ex) { MessageBox.Show(this, L10n.T("No se pudo guardar: ") + ex.Message, L10n.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void EditarCarrera()
    {
        var id = CarreraActual();
        // With the placeholder selected, the user gets a notice and no prompt; otherwise the
        // prompt starts with the current name.
        if (id == 0) { MessageBox.Show(this, L10n.T("Seleccione una carrera."), L10n.T("Editar Carrera"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        var actual = _carreraCombo.SelectedItem?.ToString() ?? "";
        var nombre = PromptDialog.Show(this, L10n.T("Editar Carrera"), L10n.T("Nombre de la carrera:"), actual);
        if (nombre == null) return;
        try { Database.UpdateCarrera(id, nombre); CargarCarreras(); CarrerasChanged?.Invoke(); }
        catch (Exception ex) { MessageBox.Show(this, L10n.T("No se pudo actualizar: ") + ex.Message, L10n.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void EliminarCarrera()
    {
        var id = CarreraActual();
        // With no program selected this returns without any message.
        if (id == 0) return;
        var nombre = _carreraCombo.SelectedItem?.ToString() ?? "";
        // A program with students is not deleted here, and that check comes before the
        // confirmation.
        var alumnos = Database.CountAlumnosByCarrera(id);
        if (alumnos > 0)
        {
            MessageBox.Show(this, L10n.F("No se puede eliminar \"{0}\": tiene {1} alumno(s) asociados.", nombre, alumnos),
                L10n.T("No se puede eliminar"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Only an explicit Yes proceeds.
        if (MessageBox.Show(this, L10n.F("¿Eliminar la carrera \"{0}\" y sus materias?", nombre),
                L10n.T("Confirmar"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // As with add and edit, a failed delete is reported in a message.
        try { Database.DeleteCarrera(id); CargarCarreras(); CarrerasChanged?.Invoke(); }
        catch (Exception ex) { MessageBox.Show(this, L10n.T("No se pudo eliminar: ") + ex.Message, L10n.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    // ---------- Materias ----------

    private void NuevaMateria()
    {
        var carreraId = CarreraActual();
        // A subject can only be added to a selected program.
        if (carreraId == 0) { MessageBox.Show(this, L10n.T("Seleccione una carrera."), L10n.T("Nueva Materia"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

        var nombre = PromptDialog.Show(this, L10n.T("Nueva Materia"), L10n.T("Nombre de la materia:"));
        if (nombre == null) return;

        var anioFiltro = AnioFiltroActual();
        // The new subject takes the year being filtered, or 1° Año when all years are shown, so
        // with no search text it appears in the current view after Reload.
        var anio = anioFiltro.Length > 0 ? anioFiltro : "1° Año";
        try { Database.AddMateria(carreraId, nombre, anio); Reload(); }
        catch (Exception ex) { MessageBox.Show(this, L10n.T("No se pudo guardar: ") + ex.Message, L10n.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void EditarMateria()
    {
        var id = SelectedMateriaId();
        if (id == null) { MessageBox.Show(this, L10n.T("Seleccione una materia."), L10n.T("Editar"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // The current name is re-read from Database by id within the selected program; a subject
        // not found there ends silently.
        var materia = Database.GetMaterias(CarreraActual()).FirstOrDefault(m => m.Id == id);
        if (materia == null) return;

        var nombre = PromptDialog.Show(this, L10n.T("Editar Materia"), L10n.T("Nombre de la materia:"), materia.Nombre);
        if (nombre == null) return;
        // Only the name changes here; year and class count are edited in the grid cells.
        try { Database.UpdateMateria(id.Value, nombre); Reload(); }
        catch (Exception ex) { MessageBox.Show(this, L10n.T("No se pudo actualizar: ") + ex.Message, L10n.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void EliminarMateria()
    {
        var id = SelectedMateriaId();
        // No selection returns without a message, unlike EditarMateria.
        if (id == null) return;
        if (MessageBox.Show(this, L10n.T("¿Eliminar esta materia?\nTambién se borrarán las notas y correlativas asociadas."),
                L10n.T("Confirmar"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try { Database.DeleteMateria(id.Value); Reload(); }
        catch (Exception ex) { MessageBox.Show(this, L10n.T("No se pudo eliminar: ") + ex.Message, L10n.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    // ---------- Correlativas ----------

    private void GestionarCorrelativas()
    {
        var id = SelectedMateriaId();
        if (id == null) { MessageBox.Show(this, L10n.T("Seleccione una materia."), L10n.T("Correlativas"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        var carreraId = CarreraActual();
        var materia = Database.GetMaterias(carreraId).FirstOrDefault(m => m.Id == id);
        if (materia == null) return;
        // Opens the prerequisite dialog with both the program id and the subject id.
        CorrelativasDialog.Show(this, carreraId, id.Value, materia.Nombre);
        Reload(); // refresca la cuenta
    }

    // ---------- Celda editable ----------

    private void Grid_CellValidating(object? sender, DataGridViewCellValidatingEventArgs e)
    {
        // Only clases cells are checked here; anio takes values from its combo items and the other
        // columns are read-only.
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        if (_grid.Columns[e.ColumnIndex].Name != "clases") return;

        var valor = e.FormattedValue?.ToString()?.Trim() ?? "";
        if (valor.Length == 0) return; // vacío = 0
        // The accepted range is 0 to 999. Values such as 1200, -3 or abc fail, so the typed value
        // is discarded and e.Cancel keeps the cell in edit mode.
        if (!int.TryParse(valor, out var n) || n < 0 || n > 999)
        {
            _grid.CancelEdit();
            e.Cancel = true;
        }
    }

    private void Grid_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        if (_grid.Columns[e.ColumnIndex].Name != "clases") return;

        // Rows without an int Tag have no subject to save, so they are skipped.
        if (_grid.Rows[e.RowIndex].Tag is not int materiaId) return;
        var valor = _grid.Rows[e.RowIndex].Cells["clases"].Value?.ToString()?.Trim() ?? "";
        // Empty text parses to 0 and the clamp repeats the validation range, so " 07 " becomes 7.
        var clases = int.TryParse(valor, out var n) ? Math.Clamp(n, 0, 999) : 0;
        // Saves every time a clases edit ends, then writes back the normalized text so the cell
        // shows 7 instead of 07. That write raises CellValueChanged, which ignores clases.
        Database.SetClasesTotalesMateria(materiaId, clases);
        _grid.Rows[e.RowIndex].Cells["clases"].Value = clases.ToString();
    }

    /// <summary>Guarda el año de la materia al cambiarlo desde la celda.</summary>
    private void Grid_CellValueChanged(object? sender, DataGridViewCellEventArgs e)
    {
        // Skips the values Reload sets, so loaded years are not written back.
        if (_cargando) return;
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        if (_grid.Columns[e.ColumnIndex].Name != "anio") return;
        if (_grid.Rows[e.RowIndex].Tag is not int materiaId) return;

        // The new year is saved right away without a reload, so under a year filter the row stays
        // visible until the next Reload.
        var anio = _grid.Rows[e.RowIndex].Cells["anio"].Value?.ToString() ?? "";
        if (anio.Length == 0) return;
        Database.SetMateriaAnio(materiaId, anio);
    }
}
