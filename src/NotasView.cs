/*
 * Runs the grade screen in two modes: a per-student summary with grade entry, and an average per
 * subject. MostrarModo rebuilds the grid columns for the chosen mode and reloads. Reload fetches
 * the full list for the mode, filtered by career and, when one is set, by the subject restriction,
 * then pages it in memory. SetRestriccionMaterias stores the permitted subject ids and limits the
 * career combo to careers that own one of those subjects. Each row keeps its record object in Tag,
 * which CargarNotas and the click handler read. _cargando keeps combo events from reloading during
 * construction and during career refills.
 */
namespace App1
{
    /// <summary>
    /// Pantalla "Alumnos › Notas" (y "Mis Materias y Notas" de un profesor): tarjetas de notas, el
    /// resumen por alumno o el promedio por materia, y la carga de notas. Con una restricción de
    /// materias, todo se limita a esas materias.
    /// </summary>
    [System.ComponentModel.DesignerCategory("UserControl")]
    public class NotasView : UserControl
    {
        /// <summary>
        /// Rows per page, applied in memory with Skip and Take.
        /// </summary>
        private const int PageSize = 25;

        private DataGridView _grid = null!;
        private GridPager _pager = null!;
        private ComboBox _carreraCombo = null!;
        private RoundedButton _chipListado = null!;
        private RoundedButton _chipMaterias = null!;
        private readonly List<(Label Value, Label Delta)> _stats = new();
        private string _search = "";
        /// <summary>
        /// Picks the columns, the data source, the pager label and whether a double-click opens
        /// grade entry.
        /// </summary>
        private bool _porMateria;
        private bool _cargando = true;
        /// <summary>null = administrador (todas las materias); una lista = las materias del profesor.</summary>
        private List<int>? _materiaIds;
        /// <summary>
        /// null lists every career in the database; otherwise only the names of careers that own a
        /// permitted subject.
        /// </summary>
        private List<string>? _carrerasPermitidas;

        public NotasView()
        {
            BackColor = Theme.Bg;
            Padding = new Padding(16, 14, 16, 16);
            DoubleBuffered = true;
            Build();
        }

        private void Build()
        {
            var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Theme.Bg, Margin = new Padding(0), Padding = new Padding(0) };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.Px(122)));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 16));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Controls.Add(page);

            page.Controls.Add(UiFactory.CardRow(
                BuildStatCard(L10n.T("Promedio de Notas"), "\uE85C", Theme.PrimaryLight, Theme.Primary, L10n.T("Escala 1-10"), Theme.Muted, L10n.T("Promedio de todas las calificaciones")),
                BuildStatCard(L10n.T("Aprobadas"), "\uE86C", Theme.GreenBg, Theme.Green, L10n.T("Nota ≥ 4"), Theme.Green, L10n.T("Notas con calificación aprobada")),
                BuildStatCard(L10n.T("Desaprobadas"), "\uE5C9", Theme.RedBg, Theme.Red, L10n.T("Nota < 4"), Theme.Red, L10n.T("Notas con calificación desaprobada")),
                BuildStatCard(L10n.T("En Promoción"), "\uE8E5", Theme.PrimaryLight, Theme.Primary, L10n.T("Nota ≥ 7"), Theme.Primary, L10n.T("Notas con calificación de promoción"))), 0, 0);
            page.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Margin = new Padding(0) }, 0, 1);
            page.Controls.Add(BuildPanel(), 0, 2);

            _cargando = false;
            // Starts in per-student mode; this also does the first load, once _cargando is false.
            MostrarModo(false);
        }

        private RoundedPanel BuildStatCard(string title, string iconGlyph, Color iconBg, Color iconFg, string deltaDefault, Color deltaColor, string subtitle)
        {
            var card = UiFactory.StatCard(title, iconGlyph, iconBg, iconFg, deltaDefault, deltaColor, subtitle, out var value, out var delta);
            // UpdateStats writes by position: 0 average, 1 passed, 2 failed, 3 promotion.
            _stats.Add((value, delta));
            return card;
        }

        private void UpdateStats()
        {
            // The cards follow the subject restriction but not the search text or the career
            // filter.
            _stats[0].Value.Text = Database.PromedioNotas(_materiaIds).ToString("0.00");
            _stats[1].Value.Text = Database.CountNotasEstado("Aprobado", _materiaIds).ToString("N0");
            _stats[2].Value.Text = Database.CountNotasEstado("Desaprobado", _materiaIds).ToString("N0");
            // Counts grades of at least 7, matching the threshold on the promotion card.
            _stats[3].Value.Text = Database.CountNotasMinimo(7, _materiaIds).ToString("N0");
        }

        private Control BuildPanel()
        {
            var panel = new RoundedPanel { Dock = DockStyle.Fill, CornerRadius = 10, FillColor = Theme.Surface, BackColor = Theme.Bg, BorderColor = Theme.Border, BorderSize = 1, Margin = new Padding(0), Padding = new Padding(0) };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Theme.Surface, Margin = new Padding(0), Padding = new Padding(0) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f));
            panel.Controls.Add(layout);

            layout.Controls.Add(BuildToolbar(), 0, 0);
            _grid = new DataGridView { Dock = DockStyle.Fill, Margin = new Padding(16, 0, 16, 0) };
            Theme.StyleGrid(_grid);
            _grid.RowTemplate.Height = Theme.Px(44);
            _grid.CellMouseClick += Grid_CellMouseClick;
            _grid.CellPainting += Grid_CellPainting;
            // Only student rows lead to grade entry, so double-clicks in per-subject mode do
            // nothing.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && !_porMateria) CargarNotas(); };
            layout.Controls.Add(_grid, 0, 1);
            _pager = new GridPager();
            _pager.PageRequested += p => Reload(p);
            layout.Controls.Add(_pager, 0, 2);
            return panel;
        }

        private Control BuildToolbar()
        {
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, BackColor = Theme.Surface, Padding = new Padding(16, 12, 16, 6), Margin = new Padding(0) };

            var searchBox = UiFactory.SearchBox(L10n.T("Buscar alumno por nombre, DNI o legajo..."), new Size(240, 36), out var search);
            // Reloads in both modes, but only the per-student query takes the search text.
            search.TextChanged += (_, _) => { _search = search.Text.Trim(); Reload(1); };
            var carreraBox = UiFactory.Combo(new[] { L10n.T("Todas las Carreras") }, new Size(220, 36), out _carreraCombo);
            _carreraCombo.SelectedIndexChanged += (_, _) => { if (!_cargando) Reload(1); };
            _chipListado = UiFactory.Chip(L10n.T("Listado"), true);
            _chipListado.Click += (_, _) => MostrarModo(false);
            _chipMaterias = UiFactory.Chip(L10n.T("Promedio por Materia"), false);
            _chipMaterias.Click += (_, _) => MostrarModo(true);
            var cargar = UiFactory.ActionButton(L10n.T("Cargar Notas"), "\uE3C9", Theme.Primary, Color.White, Color.Empty, 140);
            cargar.Click += (_, _) => CargarNotas();
            foreach (var c in new Control[] { searchBox, carreraBox, _chipListado, _chipMaterias, cargar })
            {
                // The 30 px chips sit 3 px lower to line up with the 36 px boxes.
                c.Margin = new Padding(0, c is RoundedButton { Height: 30 } ? 3 : 0, 8, 6);
                bar.Controls.Add(c);
            }
            FillCarreras();
            return bar;
        }

        /// <summary>Limita la pantalla a las materias dadas (las de un profesor); una lista vacía no muestra notas.</summary>
        public void SetRestriccionMaterias(List<Materia> materias)
        {
            // The ids are passed to every stats and list query. An empty list is still a
            // restriction, not the null that means everything.
            _materiaIds = materias.Select(m => m.Id).ToList();
            var carreras = Database.GetCarrerasConId();
            // Keeps a career name if any permitted subject has its id as CarreraId: subjects in
            // careers 2 and 5 leave only those two careers.
            _carrerasPermitidas = carreras.Where(c => materias.Any(m => m.CarreraId == c.id)).Select(c => c.nombre).ToList();
            // Refills the combo from the new list and reloads from page 1.
            RefreshCarreras();
        }

        public void RefreshData() => Reload(_pager.Page);

        /// <summary>Vuelve a llenar el filtro de carreras; la carrera elegida se conserva si sigue existiendo.</summary>
        public void RefreshCarreras()
        {
            FillCarreras();
            Reload(1);
        }

        private void FillCarreras()
        {
            var elegida = Carrera;
            bool cargando = _cargando;
            _cargando = true;
            _carreraCombo.Items.Clear();
            _carreraCombo.Items.Add(L10n.T("Todas las Carreras"));
            // Uses the restricted career names when set, otherwise every career from the database.
            foreach (var c in _carrerasPermitidas ?? Database.GetCarreras()) _carreraCombo.Items.Add(c);
            int i = elegida.Length > 0 ? _carreraCombo.Items.IndexOf(elegida) : -1;
            // A career that is no longer listed gives IndexOf -1 and falls back to index 0, "all
            // careers".
            _carreraCombo.SelectedIndex = i > 0 ? i : 0;
            _cargando = cargando;
        }

        private string Carrera => _carreraCombo.SelectedIndex > 0 ? _carreraCombo.SelectedItem?.ToString() ?? "" : "";

        /// <summary>Cambia entre el listado por alumno y el promedio por materia.</summary>
        private void MostrarModo(bool porMateria)
        {
            _porMateria = porMateria;
            AlumnosSectionView.SetChip(_chipListado, !porMateria);
            AlumnosSectionView.SetChip(_chipMaterias, porMateria);
            // Rows are cleared before the columns, so no row is left with cells for the other
            // mode's columns.
            _grid.Rows.Clear();
            _grid.Columns.Clear();
            if (porMateria)
            {
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "materia", HeaderText = L10n.T("MATERIA"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 30 });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "carrera", HeaderText = L10n.T("CARRERA"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 26 });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "alumnos", HeaderText = L10n.T("ALUMNOS"), Width = 100 });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "notas", HeaderText = L10n.T("NOTAS"), Width = 100 });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "promedio", HeaderText = L10n.T("PROMEDIO"), Width = 110 });
            }
            else
            {
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "alumno", HeaderText = L10n.T("ALUMNO"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 30 });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "carrera", HeaderText = L10n.T("CARRERA"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 24 });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "materias", HeaderText = L10n.T("MATERIAS"), Width = 90 });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "aprobadas", HeaderText = L10n.T("APROBADAS"), Width = 100 });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "desaprobadas", HeaderText = L10n.T("DESAPROBADAS"), Width = 120 });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "promedio", HeaderText = L10n.T("PROMEDIO"), Width = 100 });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "acciones", HeaderText = L10n.T("ACC."), Width = 62 });
            }
            // Each mode change starts again at page 1, since the two lists differ in length.
            Reload(1);
        }

        private void Reload(int page)
        {
            if (_cargando) return;
            // Both lists come whole from the database and are paged here.
            var filas = _porMateria
                ? Database.GetPromediosPorMateria(Carrera, _materiaIds).Cast<object>().ToList()
                : Database.GetResumenNotas(_search, Carrera, _materiaIds).Cast<object>().ToList();
            // Clamps the page to the new count; the label changes with the mode.
            _pager.Update(filas.Count, page, PageSize, L10n.T(_porMateria ? "materias" : "alumnos"));
            int p = _pager.Page;
            _grid.Rows.Clear();
            // Pages the list here: page 2 skips 25 rows and takes the next 25.
            foreach (var fila in filas.Skip((p - 1) * PageSize).Take(PageSize))
            {
                // The row layout is chosen by record type; an unknown type gives -1 and adds no
                // row.
                int i = fila is PromedioMateria m
                    ? _grid.Rows.Add(m.MateriaNombre, m.Carrera, m.CantidadAlumnos, m.CantidadNotas, m.Promedio.ToString("0.00"))
                    : fila is ResumenNotasAlumno r
                    ? _grid.Rows.Add($"{r.Apellido}, {r.Nombre}\nLeg. {r.Legajo} / DNI {r.Dni}", r.Carrera, r.Materias, r.Aprobadas, r.Desaprobadas, r.Promedio.ToString("0.00"), "")
                    : -1;
                // The record kept in Tag is how CargarNotas and the menu recognise student rows.
                if (i >= 0) _grid.Rows[i].Tag = fila;
            }
            _grid.ClearSelection();
            UpdateStats();
        }

        /// <summary>Abre la carga de notas del alumno elegido (o sin alumno) y recarga al cerrar.</summary>
        private void CargarNotas()
        {
            // The selected student's id, or null when nothing is selected or the row is a subject
            // average.
            int? alumnoId = _grid.SelectedRows.Count > 0 && _grid.SelectedRows[0].Tag is ResumenNotasAlumno r ? r.AlumnoId : null;
            // Passes the restriction on so the dialog works within the same subjects; the list
            // reloads afterwards so averages and cards reflect the new grades.
            NotasAlumnoDialog.Open(this, alumnoId, _materiaIds);
            Reload(_pager.Page);
        }

        private void Grid_CellMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.Button != MouseButtons.Left) return;
            if (_grid.Columns[e.ColumnIndex].Name != "acciones") return;
            // Only per-student rows get a menu.
            if (_grid.Rows[e.RowIndex].Tag is not ResumenNotasAlumno) return;
            // Selects the clicked row so CargarNotas, which reads the selection, opens that
            // student.
            _grid.Rows[e.RowIndex].Selected = true;
            var rect = _grid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false);
            var menu = new ContextMenuStrip { Font = Theme.F(9), ShowImageMargin = false };
            menu.Items.Add(L10n.T("Editar Notas")).Click += (_, _) => CargarNotas();
            menu.Show(_grid, new Point(rect.Left, rect.Bottom));
        }

        private void Grid_CellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string col = _grid.Columns[e.ColumnIndex].Name;
            var rc = e.CellBounds;
            if (col == "alumno") Theme.PaintTwoLineCell(e);
            else if (col == "promedio")
            {
                // Same cut points as the grades: 7 promotes, 4 passes.
                Theme.FillCellBackground(e, e.State.HasFlag(DataGridViewElementStates.Selected));
                // The value is the "0.00" text written by Reload; text that does not parse leaves
                // 0 and paints red. "6.50" parses to 6.5 and gets the middle color.
                double.TryParse(e.Value?.ToString(), out var prom);
                var color = prom >= 7 ? Theme.Green : prom >= 4 ? Theme.PrimaryDark : Theme.Red;
                TextRenderer.DrawText(e.Graphics, e.Value?.ToString() ?? "", Theme.F(9.5f, FontStyle.Bold), new Rectangle(rc.X + 6, rc.Y, rc.Width - 12, rc.Height), color, TextFormatFlags.VerticalCenter);
                // Marks the cell as painted so the grid does not draw its default text over it.
                e.Handled = true;
            }
            else if (col == "acciones") Theme.PaintActionsCell(e);
        }
    }
}
