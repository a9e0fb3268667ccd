/*
 * Builds the attendance screen as a three-row layout: four summary cards on top, a spacer, and a
 * rounded panel holding a toolbar, a paged grid of students and a pager. Every filter change
 * (search text, selected subject, class count) and every pager request goes through Reload, which
 * fetches the filtered list from Database, slices one page in memory, refills the grid and then
 * refreshes the cards through UpdateStats. The selected subject id is shared state read by Reload,
 * UpdateStats and the class-count box, with 0 meaning all subjects. Grid cells are owner-drawn in
 * Grid_CellPainting, and the student id stored in each row's Tag feeds the record dialog and the
 * per-row actions menu.
 */
using System.Drawing.Drawing2D;

namespace App1
{
    /// <summary>Pantalla "Asistencia": tarjetas resumen y el listado de alumnos con su presentismo por materia.</summary>
    [System.ComponentModel.DesignerCategory("UserControl")]
    public class AsistenciaView : UserControl
    {
        /// <summary>
        /// Rows per grid page; Reload uses it both to slice the list and to tell the pager how to
        /// count pages.
        /// </summary>
        private const int PageSize = 25;

        private DataGridView _grid = null!;
        private GridPager _pager = null!;
        private string _search = "";
        /// <summary>
        /// 0 means no subject filter: the combo's first entry maps to 0, and ActualizarClases
        /// disables the class-count box for any value of 0 or below.
        /// </summary>
        private int _idMateria;
        /// <summary>
        /// Kept in the same order as the combo items, shifted by one because the combo's first
        /// entry is the all-subjects option.
        /// </summary>
        private readonly List<(int Id, string Nombre, string Carrera)> _materias = new();
        /// <summary>
        /// Filled in card creation order, so UpdateStats relies on index 0 being average
        /// attendance, 1 classes given, 2 high attendance and 3 at risk.
        /// </summary>
        private readonly List<(Label Value, Label Delta)> _stats = new();
        /// <summary>
        /// Stays false until the first Reload in BuildPanel has run, so combo selection events
        /// raised while the toolbar is being built are ignored.
        /// </summary>
        private bool _ready;
        private NumericUpDown _clasesTotales = null!;
        private RoundedPanel _clasesWrap = null!;
        private Label _clasesLbl = null!;
        /// <summary>
        /// True while ActualizarClases writes the class-count box, so its ValueChanged handler does
        /// not save that value back to the database.
        /// </summary>
        private bool _updatingClases;
        private ContextMenuStrip? _menu;
        /// <summary>
        /// The panel's inner layout, kept so ArrangeToolbar can change the height of its toolbar
        /// row.
        /// </summary>
        private TableLayoutPanel _cardLayout = null!;

        public AsistenciaView()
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
            // Fixed, DPI-scaled height for the summary-card row; the grid panel takes all
            // remaining height.
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.Px(122)));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 16));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Controls.Add(page);

            page.Controls.Add(BuildCards(), 0, 0);
            page.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Margin = new Padding(0) }, 0, 1);
            page.Controls.Add(BuildPanel(), 0, 2);
        }

        // ----- Tarjetas resumen -----
        private Control BuildCards()
        {
            var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = Theme.Bg, Margin = new Padding(0), Padding = new Padding(0) };
            for (int i = 0; i < 4; i++) row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var cards = new Control[]
            {
                BuildStatCard(L10n.T("Asistencia Promedio"), "\uE7FB", Theme.GreenBg, Theme.Green, L10n.T("Ciclo 2026"), Theme.Muted, L10n.T("Presencia media en todas las materias")),
                BuildStatCard(L10n.T("Clases Dictadas"), "\uE616", Theme.PrimaryLight, Theme.Primary, L10n.T("Por materia"), Theme.Muted, L10n.T("Total de clases del cuatrimestre")),
                BuildStatCard(L10n.T("Asistencia Alta"), "\uE5CA", Theme.PrimaryLight, Theme.Primary, L10n.T(">= 85%"), Theme.Green, L10n.T("Alumnos con asistencia destacada")),
                BuildStatCard(L10n.T("En Riesgo"), "\uE5C9", Theme.RedBg, Theme.Red, L10n.T("< 60%"), Theme.Red, L10n.T("Alumnos con riesgo de pérdida de regularidad"))
            };
            for (int i = 0; i < 4; i++)
            {
                cards[i].Dock = DockStyle.Fill;
                // Splits a 12px gap between neighbouring cards: card 0 gets margins (0, 6), cards
                // 1 and 2 get (6, 6), and card 3 gets (6, 0), so the outer edges stay flush.
                cards[i].Margin = new Padding(i == 0 ? 0 : 6, 0, i == 3 ? 0 : 6, 0);
                row.Controls.Add(cards[i], i, 0);
            }
            return row;
        }

        private RoundedPanel BuildStatCard(string title, string iconGlyph, Color iconBg, Color iconFg, string deltaDefault, Color deltaColor, string subtitle)
        {
            var card = UiFactory.StatCard(title, iconGlyph, iconBg, iconFg, deltaDefault, deltaColor, subtitle, out var value, out var delta);
            // The value and delta labels returned by StatCard are stored so later reloads can
            // rewrite the numbers without rebuilding the cards.
            _stats.Add((value, delta));
            return card;
        }

        /// <summary>Recalcula los datos de las tarjetas resumen segun la materia seleccionada.</summary>
        private void UpdateStats()
        {
            // Every card query takes the current subject id, so the cards always follow the same
            // filter as the grid.
            _stats[0].Value.Text = Database.AsistenciaPromedio(_idMateria).ToString("0.0") + "%";
            _stats[1].Value.Text = Database.CountClasesDictadas(_idMateria).ToString("N0");
            _stats[2].Value.Text = Database.CountAsistenciaAlta(_idMateria).ToString("N0");
            _stats[3].Value.Text = Database.CountAsistenciaRiesgo(_idMateria).ToString("N0");
        }

        // ----- Panel de asistencia por alumno -----
        private Control BuildPanel()
        {
            var panel = new RoundedPanel { Dock = DockStyle.Fill, CornerRadius = 10, FillColor = Theme.Surface, BackColor = Theme.Bg, BorderColor = Theme.Border, BorderSize = 1, Margin = new Padding(0), Padding = new Padding(0) };

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Theme.Surface, Margin = new Padding(0), Padding = new Padding(0) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f));
            panel.Controls.Add(layout);
            // Kept before BuildToolbar runs, because the toolbar's Layout and Resize handlers call
            // ArrangeToolbar, which resizes row 0 of this layout.
            _cardLayout = layout;

            // Barra de búsqueda + botones de acción.
            var tb = BuildToolbar();
            layout.Controls.Add(tb, 0, 0);

            _grid = BuildGrid();
            _grid.Dock = DockStyle.Fill;
            _grid.Margin = new Padding(16, 0, 16, 0);
            layout.Controls.Add(_grid, 0, 1);

            _pager = new GridPager();
            // The pager reports the page the user asked for, and Reload does the fetching and
            // slicing.
            _pager.PageRequested += p => Reload(p);
            layout.Controls.Add(_pager, 0, 2);

            // The first load runs after the grid and pager exist, because Reload writes to both;
            // _ready is set only afterwards.
            Reload(1);
            _ready = true;
            return panel;
        }

        /// <summary>Barra con el buscador, el selector de materia, la cantidad de clases y los botones Cargar asistencia y Ver legajo.</summary>
        private Control BuildToolbar()
        {
            var tb = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Margin = new Padding(0) };

            var searchBox = UiFactory.SearchBox(L10n.T("Buscar por alumno o DNI..."), new Size(200, 36), out var search);
            // Any change in the search text goes back to page 1, since the old page number may not
            // exist in the new result set.
            search.TextChanged += (_, _) => { _search = search.Text.Trim(); Reload(1); };
            searchBox.Location = new Point(16, 12);
            tb.Controls.Add(searchBox);

            _materias.Clear();
            _materias.AddRange(Database.GetMateriasConCarrera());
            var items = new List<string> { L10n.T("Todas las materias") };
            items.AddRange(_materias.Select(m => m.Nombre + " (" + m.Carrera + ")"));
            var materiaBox = UiFactory.Combo(items.ToArray(), new Size(200, 36), out var materiaCombo);
            materiaCombo.SelectedIndexChanged += (_, _) =>
            {
                if (!_ready) return;
                // Turns the combo position into a subject id: index 0 gives -1 and so id 0 (all
                // subjects), while index 3 gives _materias[2].Id.
                int i = materiaCombo.SelectedIndex - 1;
                _idMateria = i >= 0 && i < _materias.Count ? _materias[i].Id : 0;
                // The class-count box is refreshed before the reload so it shows the new subject's
                // total.
                ActualizarClases();
                Reload(1);
            };
            materiaBox.Location = new Point(224, 12);
            tb.Controls.Add(materiaBox);

            // Total de clases de la materia seleccionada.
            int lblX = 440;
            _clasesLbl = Theme.Label(L10n.T("Clases de la materia"), 8.5f, Theme.Muted, bg: Theme.Surface);
            _clasesLbl.Location = new Point(lblX, 22);
            tb.Controls.Add(_clasesLbl);

            _clasesWrap = UiFactory.NumBox(0, 999, new Size(84, 36), out _clasesTotales);
            // Placed right after the label, using its measured width, so the box's Right edge
            // depends on the label text; ArrangeToolbar reads that edge.
            _clasesWrap.Location = new Point(lblX + _clasesLbl.Width + 8, 12);
            tb.Controls.Add(_clasesWrap);
            _clasesTotales.ValueChanged += (_, _) =>
            {
                // Skips writes made by ActualizarClases itself and any change while no single
                // subject is selected.
                if (_updatingClases || _idMateria <= 0) return;
                Database.SetClasesTotalesMateria(_idMateria, (int)_clasesTotales.Value);
                // Reloads because percentages and the classes-given card depend on the subject's
                // total classes.
                Reload(1);
            };

            var legajo = UiFactory.ActionButton(L10n.T("Ver legajo completo"), "\uE873", Theme.Surface, Theme.Text, Theme.Border, 150);
            legajo.Click += (_, _) => VerLegajo();
            var cargar = UiFactory.ActionButton(L10n.T("Cargar asistencia de la clase"), "\uE614", Theme.Primary, Color.White, Color.Empty, 200);
            cargar.Click += (_, _) => CargarAsistencia();
            tb.Controls.Add(cargar);
            tb.Controls.Add(legajo);

            // The layout is recalculated on both Resize and Layout, so the buttons are placed
            // again whenever the panel's size or contents change.
            tb.Resize += (_, _) => ArrangeToolbar(tb, legajo, cargar);
            tb.Layout += (_, _) => ArrangeToolbar(tb, legajo, cargar);
            return tb;
        }

        /// <summary>Acomoda los botones de la barra y la altura de su fila según el ancho disponible: si entran junto a los filtros quedan en la misma fila; si no, bajan a una fila propia.</summary>
        private void ArrangeToolbar(Panel tb, RoundedButton legajo, RoundedButton cargar)
        {
            // Example: toolbar 1000 wide with buttons 150 and 200 gives wButtons 358 and 626 free
            // pixels; if _clasesWrap.Right is 652, fitsSide fails, two holds (626 >= 285), and the
            // buttons drop to y 54 with a 102-high toolbar row.
            int wButtons = legajo.Width + cargar.Width + 8;
            bool fitsSide = tb.Width - 16 - wButtons >= _clasesWrap.Right + 8;
            bool two = tb.Width - 16 - wButtons >= 285;
            int firstRowY, grid2Y;
            if (fitsSide) { firstRowY = 12; grid2Y = 60; }
            else if (two) { firstRowY = 54; grid2Y = 102; }
            else { firstRowY = 96; grid2Y = 144; }

            // The toolbar row grows from 60 to 102 or 144 so the lower button rows stay visible
            // above the grid.
            if (_cardLayout != null && _cardLayout.RowStyles.Count > 0) _cardLayout.RowStyles[0].Height = grid2Y;

            int right = tb.Width - 16;
            // Buttons are placed from right to left: "Ver legajo" ends 16px from the edge and
            // "Cargar" sits 8px to its left.
            foreach (var b in new RoundedButton[] { legajo, cargar })
            {
                b.Location = new Point(right - b.Width, firstRowY);
                right -= b.Width + 8;
            }
        }

        /// <summary>Grilla con la asistencia de cada alumno: nombre + carrera, asistencia (presentes/total), barra de presentismo (%), última clase y acciones.</summary>
        private DataGridView BuildGrid()
        {
            var grid = new DataGridView { Dock = DockStyle.Fill, Margin = new Padding(0) };
            Theme.StyleGrid(grid);
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "alumno", HeaderText = L10n.T("ALUMNO"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 26 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "carrera", HeaderText = L10n.T("CARRERA"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 20 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "asistencia", HeaderText = L10n.T("ASIST."), Width = 88 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "presentismo", HeaderText = L10n.T("PRESENTISMO"), Width = 120 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ultima", HeaderText = L10n.T("ÚLTIMA CLASE"), Width = 118 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "acciones", HeaderText = L10n.T("ACC."), Width = 62 });

            grid.CellMouseClick += Grid_CellMouseClick;
            grid.CellPainting += Grid_CellPainting;
            grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) VerLegajo(); };
            return grid;
        }

        private void Reload(int page)
        {
            // The whole filtered list is loaded, and paging is done in memory with Skip/Take.
            var all = Database.GetAsistencia(_search, _idMateria);
            int total = all.Count;
            _pager.Update(total, page, PageSize, L10n.T("alumnos"));
            // Uses the page the pager settled on after Update rather than the requested one, so
            // the slice matches what the pager shows.
            int p = _pager.Page;

            _grid.Rows.Clear();
            foreach (var a in all.Skip((p - 1) * PageSize).Take(PageSize))
            {
                // Rounded percentage of classes attended, e.g. 17 of 20 gives 85; with zero total
                // classes it is 0, which avoids dividing by zero.
                int pct = a.ClasesTotales > 0 ? (int)Math.Round((double)a.ClasesPresentes / a.ClasesTotales * 100d) : 0;
                // The "\n" in the first and third values makes them two-line cells for
                // PaintTwoLineCell, and pct is stored as an int that the painting code parses
                // back.
                int i = _grid.Rows.Add($"{a.Apellido}, {a.Nombre}\nLeg. {a.Legajo} / DNI {a.Dni}", a.Carrera, $"{a.ClasesPresentes} / {a.ClasesTotales}\n{L10n.T("clases")}", pct, a.UltimaFecha, "");
                // The student id rides in the row Tag; VerLegajo and the actions menu read it back
                // from there.
                _grid.Rows[i].Tag = a.AlumnoId;
            }
            _grid.ClearSelection();
            UpdateStats();
        }

        /// <summary>Recarga el listado de asistencias (se llama al cambiar los datos de un alumno en Alumnos).</summary>
        public void RefreshData() => Reload(_pager.Page);

        /// <summary>Habilita y rellena el selector de cantidad de clases según si hay una materia seleccionada.</summary>
        private void ActualizarClases()
        {
            // The guard stays on during the Value assignment below, and finally clears it even if
            // the database read throws.
            _updatingClases = true;
            try
            {
                bool hay = _idMateria > 0;
                _clasesLbl.Enabled = hay;
                _clasesTotales.Enabled = hay;
                _clasesWrap.FillColor = hay ? Theme.Surface : Theme.GrayBg;
                _clasesTotales.BackColor = hay ? Theme.Surface : Theme.GrayBg;
                _clasesWrap.Invalidate();
                // Clamps the stored total to 0–999, the range passed to NumBox, so a stored total
                // outside it cannot be assigned to the box.
                _clasesTotales.Value = hay ? Math.Clamp(Database.GetClasesTotalesMateria(_idMateria), 0, 999) : 0;
            }
            finally { _updatingClases = false; }
        }

        private void CargarAsistencia()
        {
            // Reloads only when the dialog reports true, and keeps the user on the current page.
            if (AsistenciaDialog.Show(this)) Reload(_pager.Page);
        }

        private void VerLegajo()
        {
            // Uses 0 when nothing is selected or the Tag is not an int, and that case shows the
            // hint message instead of opening a dialog.
            int id = _grid.SelectedRows.Count > 0 && _grid.SelectedRows[0].Tag is int sel ? sel : 0;
            if (id == 0) { MessageBox.Show(this, L10n.T("Seleccione un alumno del listado."), L10n.T("Ver Legajo"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            LegajoDialog.Show(this, id);
        }

        private void Grid_CellMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
        {
            // Only left clicks on a data cell of the actions column with an int Tag open the menu;
            // header clicks come with index -1.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (e.Button != MouseButtons.Left) return;
            if (_grid.Columns[e.ColumnIndex].Name != "acciones") return;
            if (_grid.Rows[e.RowIndex].Tag is not int id) return;
            // With cutOverflow false this is the full cell rectangle, so the menu opens at the
            // cell's bottom-left corner.
            var rect = _grid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false);
            // Only the latest actions menu is kept; the one before it is disposed.
            _menu?.Dispose();
            var menu = _menu = new ContextMenuStrip { Font = Theme.F(9) };
            menu.ShowImageMargin = false;
            menu.Items.Add(L10n.T("Ver legajo completo")).Click += (_, _) => LegajoDialog.Show(this, id);
            menu.Show(_grid, new Point(rect.Left, rect.Bottom));
        }

        private void Grid_CellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string col = ((DataGridView)sender!).Columns[e.ColumnIndex].Name;
            var g = e.Graphics;
            bool selected = e.State.HasFlag(DataGridViewElementStates.Selected);
            var rc = e.CellBounds;

            // The two-line columns are painted by Theme.PaintTwoLineCell; every other column falls
            // through to the checks below.
            if (col == "alumno" || col == "asistencia") { Theme.PaintTwoLineCell(e); return; }
            if (col == "presentismo")
            {
                Theme.FillCellBackground(e, selected);
                int pct = int.TryParse(e.Value?.ToString(), out var v) ? v : 0;
                // Same limits as the cards: 85 and above is green, 60 to 84 uses the darker
                // primary colour, and below 60 is red.
                Color barColor = pct >= 85 ? Theme.Green : pct >= 60 ? Theme.PrimaryDark : Theme.Red;
                int barW = 64, barH = 7;
                // Centres the 7px bar vertically in the cell; the corner radius of half its height
                // gives round ends.
                int barY = rc.Y + (rc.Height - barH) / 2;
                using (var track = RoundedPanel.Round(new Rectangle(rc.X + 6, barY, barW, barH), barH / 2))
                using (var bg = new SolidBrush(Theme.GrayBg)) g.FillPath(bg, track);
                // Fill width is in proportion to the 64px track, e.g. 73% gives (int)46.72 = 46px;
                // at 0% the fill is skipped, since a zero-width path would not draw anything
                // useful.
                int fillW = (int)(barW * (pct / 100f));
                if (fillW > 0)
                    using (var fill = RoundedPanel.Round(new Rectangle(rc.X + 6, barY, fillW, barH), barH / 2))
                    using (var fb = new SolidBrush(barColor)) g.FillPath(fb, fill);
                // The percentage text sits 8px to the right of the track, in the same colour as
                // the bar.
                TextRenderer.DrawText(g, pct + "%", Theme.F(8.5f, FontStyle.Bold), new Point(rc.X + 6 + barW + 8, rc.Y + (rc.Height - 16) / 2), barColor, TextFormatFlags.NoPadding);
                // Handled stops the grid from painting the raw cell value over the custom drawing.
                e.Handled = true; return;
            }
            if (col == "ultima")
            {
                Theme.FillCellBackground(e, selected);
                TextRenderer.DrawText(g, e.Value?.ToString() ?? "", Theme.F(9), new Rectangle(rc.X + 6, rc.Y, rc.Width - 12, rc.Height), Theme.Muted, TextFormatFlags.VerticalCenter);
                e.Handled = true; return;
            }
            // The carrera column has no branch and keeps the grid's default painting.
            if (col == "acciones") Theme.PaintActionsCell(e);
        }
    }
}
