/*
 * Runs the student list screen: four summary cards above a toolbar, a paged grid and a pager.
 * Build creates every control while _cargando is true, so combo events and Reload do nothing until
 * the grid, pager and cards exist; then it does the first load. Each Reload counts the students
 * that match the search, career and state filters, lets the pager settle the page, loads only that
 * page's slice and refreshes the cards. Each grid row carries its Alumno in Tag. The toolbar, the
 * double-click and the actions-cell menu all read that object. Add, edit, delete and grade entry
 * each end by reloading the current page.
 */
namespace App1
{
    /// <summary>
    /// Pantalla "Alumnos › Listado": tarjetas de matrícula, el listado paginado con búsqueda y
    /// filtros, y el alta, edición, baja, notas, legajo y constancia de cada alumno.
    /// </summary>
    [System.ComponentModel.DesignerCategory("UserControl")]
    public class AlumnosView : UserControl
    {
        /// <summary>
        /// Rows per page; the database offset is (page - 1) * 25, so page 3 skips 50 students.
        /// </summary>
        private const int PageSize = 25;
        /// <summary>Valores del filtro de estado tal como los guarda la base; el índice 0 es "todos".</summary>
        private static readonly string[] Estados = { "", "Regular", "Condicional", "Irregular" };

        private DataGridView _grid = null!;
        private GridPager _pager = null!;
        private ComboBox _carreraCombo = null!;
        private ComboBox _estadoCombo = null!;
        /// <summary>
        /// Value and delta labels of the four cards, in the order BuildStatCard is called during
        /// Build.
        /// </summary>
        private readonly List<(Label Value, Label Delta)> _stats = new();
        /// <summary>
        /// Trimmed search text, passed unchanged to both the count query and the page query.
        /// </summary>
        private string _search = "";
        /// <summary>
        /// Starts true so Reload returns early during construction; FillCarreras also raises it
        /// briefly while it refills the career combo.
        /// </summary>
        private bool _cargando = true;

        public AlumnosView()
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
            // Fixed 16-unit gap row between the cards and the list panel.
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 16));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Controls.Add(page);

            page.Controls.Add(UiFactory.CardRow(
                BuildStatCard(L10n.T("Matrícula Total"), "\uE7FD", Theme.PrimaryLight, Theme.Primary, L10n.T("Ciclo lectivo"), Theme.Muted, L10n.T("Alumnos activos ciclo lectivo")),
                BuildStatCard(L10n.T("Alumnos Regulares"), "\uE86C", Theme.GreenBg, Theme.Green, L10n.T("del total"), Theme.Green, L10n.T("Condición regular confirmada")),
                BuildStatCard(L10n.T("Promedio General"), "\uE85C", Theme.PrimaryLight, Theme.Primary, "", Theme.Muted, L10n.T("Rendimiento académico global")),
                BuildStatCard(L10n.T("Condicional / Irregular"), "\uE002", Theme.RedBg, Theme.Red, L10n.T("Requieren atención"), Theme.Red, L10n.T("Falta documentación o notas"))), 0, 0);
            page.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Margin = new Padding(0) }, 0, 1);
            page.Controls.Add(BuildPanel(), 0, 2);

            // Cleared only once the toolbar, grid, pager and all four cards exist, because Reload
            // and UpdateStats use every one of them.
            _cargando = false;
            Reload(1);
        }

        private RoundedPanel BuildStatCard(string title, string iconGlyph, Color iconBg, Color iconFg, string deltaDefault, Color deltaColor, string subtitle)
        {
            var card = UiFactory.StatCard(title, iconGlyph, iconBg, iconFg, deltaDefault, deltaColor, subtitle, out var value, out var delta);
            // UpdateStats writes by position: 0 enrolment, 1 regular, 2 average, 3 conditional.
            _stats.Add((value, delta));
            return card;
        }

        private void UpdateStats()
        {
            // The cards use the unfiltered totals, so the search box and the combos change the
            // grid but not the cards.
            int total = Database.CountAlumnos();
            int regulares = Database.CountEstado("Regular");
            _stats[0].Value.Text = total.ToString("N0");
            _stats[1].Value.Text = regulares.ToString("N0");
            // Percentage of regular students, rounded with Math.Round's default to-even rule: 137
            // of 200 gives 68.5, which becomes 68. When the total is zero it shows 0 instead of
            // dividing by zero.
            _stats[1].Delta.Text = (total > 0 ? (int)Math.Round(regulares * 100d / total) : 0) + L10n.T("% del total");
            _stats[2].Value.Text = Database.PromedioGeneral().ToString("0.00");
            // Conditional and irregular students are counted separately and added for the one
            // card.
            _stats[3].Value.Text = (Database.CountEstado("Condicional") + Database.CountEstado("Irregular")).ToString("N0");
        }

        private Control BuildPanel()
        {
            var panel = new RoundedPanel { Dock = DockStyle.Fill, CornerRadius = 10, FillColor = Theme.Surface, BackColor = Theme.Bg, BorderColor = Theme.Border, BorderSize = 1, Margin = new Padding(0), Padding = new Padding(0) };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Theme.Surface, Margin = new Padding(0), Padding = new Padding(0) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // Fixed 50-unit row at the bottom for the pager.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f));
            panel.Controls.Add(layout);

            layout.Controls.Add(BuildToolbar(), 0, 0);
            _grid = BuildGrid();
            _grid.Margin = new Padding(16, 0, 16, 0);
            layout.Controls.Add(_grid, 0, 1);
            _pager = new GridPager();
            // The pager only asks for a page; Reload fetches it and hands the clamped page back to
            // the pager.
            _pager.PageRequested += p => Reload(p);
            layout.Controls.Add(_pager, 0, 2);
            return panel;
        }

        /// <summary>Buscador, filtros de carrera y estado, y los botones de constancia y alta.</summary>
        private Control BuildToolbar()
        {
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, BackColor = Theme.Surface, Padding = new Padding(16, 12, 16, 6), Margin = new Padding(0) };

            var searchBox = UiFactory.SearchBox(L10n.T("Buscar por DNI o apellido..."), new Size(220, 36), out var search);
            // Each keystroke starts again from page 1, because the old page may lie past the end
            // of the new result.
            search.TextChanged += (_, _) => { _search = search.Text.Trim(); Reload(1); };
            var carreraBox = UiFactory.Combo(new[] { L10n.T("Todas las Carreras") }, new Size(220, 36), out _carreraCombo);
            // Skipped while FillCarreras refills the items, so that one refill does not trigger a
            // reload for each index change.
            _carreraCombo.SelectedIndexChanged += (_, _) => { if (!_cargando) Reload(1); };
            // The states show translated; Estados holds the Spanish value that goes to the query.
            var estadoBox = UiFactory.Combo(new[] { L10n.T("Todos los Estados") }.Concat(Estados.Skip(1).Select(L10n.T)).ToArray(), new Size(170, 36), out _estadoCombo);
            _estadoCombo.SelectedIndexChanged += (_, _) => { if (!_cargando) Reload(1); };
            var certificado = UiFactory.ActionButton(L10n.T("Emitir certificado"), "\uE873", Theme.Surface, Theme.Text, Theme.Border, 150);
            // Uses the selected row, which may be none; EmitirCertificado answers a missing
            // student with a message.
            certificado.Click += (_, _) => EmitirCertificado(SelectedAlumno());
            var nuevo = UiFactory.ActionButton(L10n.T("Agregar alumno"), "\uE7FE", Theme.Primary, Color.White, Color.Empty, 150);
            nuevo.Click += (_, _) => NuevoAlumno();
            foreach (var c in new Control[] { searchBox, carreraBox, estadoBox, certificado, nuevo })
            {
                c.Margin = new Padding(0, 0, 8, 6);
                bar.Controls.Add(c);
            }
            // Runs while _cargando is still true, so setting the index does not reload yet.
            FillCarreras();
            return bar;
        }

        private DataGridView BuildGrid()
        {
            var grid = new DataGridView { Dock = DockStyle.Fill, Margin = new Padding(0) };
            Theme.StyleGrid(grid);
            grid.RowTemplate.Height = Theme.Px(44);
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "legajo", HeaderText = L10n.T("LEGAJO"), Width = 100 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "alumno", HeaderText = L10n.T("APELLIDO Y NOMBRE"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 30 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "carrera", HeaderText = L10n.T("CARRERA"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 26 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "anio", HeaderText = L10n.T("AÑO"), Width = 80 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "estado", HeaderText = L10n.T("ESTADO"), Width = 120 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "promedio", HeaderText = L10n.T("PROMEDIO GENERAL"), Width = 140 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "acciones", HeaderText = L10n.T("ACCIONES"), Width = 90 });
            grid.CellMouseClick += Grid_CellMouseClick;
            grid.CellPainting += Grid_CellPainting;
            // Header double-clicks have row index -1 and are ignored. The dialog opens for the
            // selected row's student, identified by Id.
            grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && SelectedAlumno() is { } a) LegajoDialog.Show(this, a.Id); };
            return grid;
        }

        /// <summary>
        /// Index 0 is the "all careers" entry and maps to an empty filter; any other index sends
        /// the item's text.
        /// </summary>
        private string Carrera => _carreraCombo.SelectedIndex > 0 ? _carreraCombo.SelectedItem?.ToString() ?? "" : "";
        /// <summary>
        /// Maps the combo index to the stored Spanish value, not the translated text on screen:
        /// index 2 sends "Condicional".
        /// </summary>
        private string Estado => _estadoCombo.SelectedIndex > 0 ? Estados[_estadoCombo.SelectedIndex] : "";

        private void Reload(int page)
        {
            if (_cargando) return;
            // Counts with the same three filters as the page query, so the pager total matches the
            // rows it pages over.
            int total = Database.CountAlumnos(_search, Carrera, Estado);
            _pager.Update(total, page, PageSize, L10n.T("alumnos"));
            // The pager clamps the page to the new total, so the slice is read back from it.
            int p = _pager.Page;
            // Clears the old page before adding the new slice, which can have up to 25 rows.
            _grid.Rows.Clear();
            foreach (var a in Database.GetAlumnos(_search, Carrera, Estado, PageSize, (p - 1) * PageSize))
            {
                // The name cell holds two lines that the painter splits: the name, then the DNI.
                int i = _grid.Rows.Add(a.Legajo, $"{a.Apellido}, {a.Nombre}\nDNI {a.Dni}", a.Carrera, a.Anio, a.Estado, a.Promedio.ToString("0.00"), "");
                // Stores the whole Alumno so the menu, the double-click and the certificate button
                // work on the record rather than on the cell text.
                _grid.Rows[i].Tag = a;
            }
            // Leaves no row preselected, so the certificate button asks for a choice until the
            // user clicks a row.
            _grid.ClearSelection();
            // The cards are refreshed on every reload, page changes included.
            UpdateStats();
        }

        /// <summary>
        /// Keeps the current page; Reload clamps it if the data has shrunk.
        /// </summary>
        public void RefreshData() => Reload(_pager.Page);

        /// <summary>Vuelve a llenar el filtro de carreras; la carrera elegida se conserva si sigue existiendo.</summary>
        public void RefreshCarreras()
        {
            FillCarreras();
            // Goes back to page 1 because the refill may have reset the career filter to "all".
            Reload(1);
        }

        private void FillCarreras()
        {
            // Reads the chosen career before the items are cleared.
            var elegida = Carrera;
            // Restores the earlier flag instead of setting false, so a refill during construction
            // leaves _cargando true.
            bool cargando = _cargando;
            _cargando = true;
            _carreraCombo.Items.Clear();
            _carreraCombo.Items.Add(L10n.T("Todas las Carreras"));
            foreach (var c in Database.GetCarreras()) _carreraCombo.Items.Add(c);
            int i = elegida.Length > 0 ? _carreraCombo.Items.IndexOf(elegida) : -1;
            // If the chosen career is gone, IndexOf gives -1 and the combo falls back to index 0,
            // "all careers"; an index of 0 could only be that same entry.
            _carreraCombo.SelectedIndex = i > 0 ? i : 0;
            _cargando = cargando;
        }

        /// <summary>
        /// Takes the first selected row and reads the Alumno stored in its Tag; with no selection
        /// it returns null.
        /// </summary>
        private Alumno? SelectedAlumno() =>
            _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Tag as Alumno : null;

        public void NuevoAlumno()
        {
            // Opens the dialog in create mode with no student; a null result means it was
            // cancelled and nothing is saved.
            var a = AlumnoDialog.Show(this, false, null);
            if (a == null) return;
            try
            {
                Database.AddAlumno(a);
                // Reloads the current page so the new student and the updated totals show up.
                Reload(_pager.Page);
            }
            catch (Exception ex)
            {
                // On a database error the message is shown and the list is not reloaded.
                MessageBox.Show(this, L10n.T("No se pudo guardar: ") + ex.Message, L10n.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void Editar(Alumno alumno)
        {
            // Opens the same dialog in edit mode, prefilled with this student; null again means
            // cancelled.
            var a = AlumnoDialog.Show(this, true, alumno);
            if (a == null) return;
            try
            {
                Database.UpdateAlumno(a);
                Reload(_pager.Page);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, L10n.T("No se pudo actualizar: ") + ex.Message, L10n.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void Eliminar(Alumno a)
        {
            // Only an explicit Yes goes on to delete; No or closing the box returns.
            if (MessageBox.Show(this, L10n.F("¿Eliminar el legajo de {0}, {1}?\nEsta acción también borra sus notas, asistencia y regularidad.", a.Apellido, a.Nombre),
                    L10n.T("Confirmar eliminación"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                // Deletes by Id, the key stored in the row's Alumno.
                Database.DeleteAlumno(a.Id);
                Reload(_pager.Page);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, L10n.T("No se pudo eliminar: ") + ex.Message, L10n.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CargarNotas(Alumno a)
        {
            NotasAlumnoDialog.Open(this, a.Id);
            // Saving grades changes the student's average and the cards.
            Reload(_pager.Page);
        }

        /// <summary>Constancia de alumno regular del alumno elegido, como PDF.</summary>
        private void EmitirCertificado(Alumno? a)
        {
            if (a == null)
            {
                MessageBox.Show(this, L10n.T("Seleccione un alumno para emitir el certificado."), L10n.T("Certificado"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Suggests a file name built from the student's DNI.
            using var dlg = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = $"constancia_alumno_regular_{a.Dni}.pdf" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // The PDF gets a title, the label and value rows and the body paragraphs built by the
            // two helpers below.
            CertificadoPdf.Guardar(dlg.FileName, L10n.T("Constancia de Alumno Regular"), DatosCertificado(a), ParrafosCertificado(a), "Córdoba");
            MessageBox.Show(this, L10n.F("Certificado generado en\n{0}", dlg.FileName), L10n.T("Certificado"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Three label and value rows for the certificate. The study-plan row queries the student's
        /// subjects by Id and shows only how many there are.
        /// </summary>
        internal static List<(string k, string v)> DatosCertificado(Alumno a) => new()
        {
            (L10n.T("ESCUELA"), "INSTITUTO DEMO"),
            (L10n.T("CARRERA"), a.Carrera),
            (L10n.T("PLAN DE ESTUDIO"), L10n.F("Materias: {0}", Database.GetMateriasAlumno(a.Id).Count)),
        };

        /// <summary>
        /// Body paragraphs. Name, DNI, career, year of study and the current calendar year are
        /// wrapped in double asterisks inside the text passed to CertificadoPdf.Guardar.
        /// </summary>
        internal static List<string> ParrafosCertificado(Alumno a) => new()
        {
            L10n.F("Se hace constar que el alumno **{0}**, con DNI **{1}**, es alumno regular de la carrera **{2}** en el ciclo lectivo **{3}** y está cursando materias de **{4}** de la misma.",
                a.Apellido + ", " + a.Nombre, a.Dni, a.Carrera, DateTime.Now.Year, a.Anio),
            L10n.T("Se extiende el presente certificado para ser presentado ante quien corresponda."),
        };

        private void Grid_CellMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
        {
            // Only left clicks on data cells; header clicks have a negative row or column index.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.Button != MouseButtons.Left) return;
            if (_grid.Columns[e.ColumnIndex].Name != "acciones") return;
            // Rows without an Alumno in Tag get no menu.
            if (_grid.Rows[e.RowIndex].Tag is not Alumno a) return;
            // The menu opens under the clicked cell, in grid coordinates.
            var rect = _grid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false);
            // Builds a new menu on each click, so every handler closes over this row's student.
            var menu = new ContextMenuStrip { Font = Theme.F(9), ShowImageMargin = false };
            menu.Items.Add(L10n.T("Ver legajo completo")).Click += (_, _) => LegajoDialog.Show(this, a.Id);
            menu.Items.Add(L10n.T("Editar datos del alumno")).Click += (_, _) => Editar(a);
            menu.Items.Add(L10n.T("Cargar notas del alumno")).Click += (_, _) => CargarNotas(a);
            menu.Items.Add(L10n.T("Emitir certificado")).Click += (_, _) => EmitirCertificado(a);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(L10n.T("Eliminar")).Click += (_, _) => Eliminar(a);
            menu.Show(_grid, new Point(rect.Left, rect.Bottom));
        }

        private void Grid_CellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string col = _grid.Columns[e.ColumnIndex].Name;
            // Splits the two-line name cell that Reload wrote.
            if (col == "alumno") Theme.PaintTwoLineCell(e);
            else if (col == "estado")
            {
                // The stored Spanish value picks the colours and is translated only for display.
                var estado = e.Value?.ToString() ?? "";
                // Anything other than Regular or Condicional, including Irregular or an empty
                // value, gets the red chip.
                var (bg, fg) = estado == "Regular" ? (Theme.GreenBg, Theme.Green)
                    : estado == "Condicional" ? (Theme.AmberBg, Theme.Amber) : (Theme.RedBg, Theme.Red);
                Theme.PaintStatusChip(e, L10n.T(estado), bg, fg);
            }
            else if (col == "acciones") Theme.PaintActionsCell(e);
        }
    }
}
