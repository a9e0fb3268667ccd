/*
 * Shows a paged, searchable grid of per-student subject records with condition, attendance and
 * average, above three cards that count subjects by condition, and exports a CSV of "Libre"
 * records or a PDF certificate for the selected row. Build adds the cards before the grid panel
 * because the panel's first Reload fills the cards through _stats. Each Reload asks Database for a
 * count and one page of records and stores each record in its grid row's Tag. The painter, the
 * actions menu, VerLegajo and ExportarCertificado later read that Tag back. The search box and the
 * pager both drive Reload, and RefreshData repeats the current page.
 */
namespace App1 {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Windows.Forms;

    /// <summary>
    /// Vista "Regularidad": listado de materias por alumno con su condicion
    /// (Promocionado/Regular/Libre), asistencia y promedio, con filtros y
    /// exportacion a CSV / certificado PDF.
    /// </summary>
    [DesignerCategory("UserControl")]
    public class RegularidadView : UserControl {
        /// <summary>
        /// Rows per page. Reload turns page n into offset (n - 1) * 25, so page 3 starts at record
        /// 50.
        /// </summary>
        const int PageSize = 25;

        DataGridView _grid;
        GridPager _pager;
        /// <summary>
        /// Keeps the last actions menu so ShowAccionesMenu can dispose it before it creates the
        /// next one.
        /// </summary>
        ContextMenuStrip _menu;
        /// <summary>
        /// Holds one (value, delta) label pair per stat card, appended by BuildStatCard in build
        /// order: index 0 is Promocionado, 1 is Regular and 2 is Libre. UpdateStats depends on that
        /// order and on all three pairs existing before the first Reload.
        /// </summary>
        readonly List<(Label value, Label delta)> _stats = new List<(Label, Label)>();
        /// <summary>
        /// Holds the trimmed search text, which goes to both the count query and the page query so
        /// the pager total and the rows use the same filter. Empty means no filter.
        /// </summary>
        string _search = "";

        public RegularidadView() {
            BackColor = Theme.Bg;
            Padding = new Padding(16, 14, 16, 16);
            DoubleBuffered = true;
            // Build does all the layout and the first data load, so the control is filled as soon
            // as it is constructed.
            Build();
        }

        void Build() {
            var host = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Theme.Bg,
                Margin = new Padding(0),
                Padding = new Padding(0),
            };
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Fixed-height row for the stat cards, scaled through Theme.Px. The 16 px row below is
            // only a spacer, and the grid panel takes the rest.
            host.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.Px(140)));
            host.RowStyles.Add(new RowStyle(SizeType.Absolute, 16));
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(host);

            // The cards must be added before BuildPanel runs, because BuildPanel calls Reload,
            // whose UpdateStats writes into the labels collected in _stats.
            host.Controls.Add(BuildCards(), 0, 0);
            host.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Margin = new Padding(0) }, 0, 1);
            host.Controls.Add(BuildPanel(), 0, 2);
        }

        Control BuildCards() {
            var row = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Theme.Bg,
                Margin = new Padding(0),
                Padding = new Padding(0),
            };
            for (int i = 0; i < 3; i++)
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 3));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Control[] cards = {
                    BuildStatCard(L10n.T("MATERIAS PROMOCIONADAS"), "\uF0C5", Theme.GreenBg, Theme.Green, L10n.T("por materia"), Theme.Green),
                    BuildStatCard(L10n.T("MATERIAS REGULARES"), "\uE92D", Theme.PrimaryLight, Theme.Primary, L10n.T("por materia"), Theme.Muted),
                    BuildStatCard(L10n.T("MATERIAS LIBRES"), "\uE002", Theme.RedBg, Theme.Red, L10n.T("por materia"), Theme.Red),
                };
            for (int i = 0; i < cards.Length; i++) {
                cards[i].Dock = DockStyle.Fill;
                // Each outer card has no margin on its outer edge and 6 px on its inner edge, so
                // each gap between cards is 12 px while the row stays flush with the panel below.
                cards[i].Margin = new Padding(i == 0 ? 0 : 6, 0, i == 2 ? 0 : 6, 0);
                row.Controls.Add(cards[i], i, 0);
            }
            return row;
        }

        /// <summary>
        /// Builds one card with a title, a corner icon, a large value label and a caption label,
        /// and registers the last two in _stats for UpdateStats to fill.
        /// </summary>
        RoundedPanel BuildStatCard(string title, string iconGlyph, Color iconBg, Color iconFg, string deltaDefault, Color deltaColor) {
            var card = new RoundedPanel {
                CornerRadius = 10,
                FillColor = Theme.Surface,
                BackColor = Theme.Bg,
                BorderColor = Theme.Border,
                BorderSize = 1,
                HoverBorderColor = Theme.PrimaryLight,
                Margin = new Padding(0),
                Padding = new Padding(0),
            };
            var lblTitle = Theme.Label(title, 8.5f, Theme.Muted, FontStyle.Regular, Theme.Surface);
            lblTitle.Location = new Point(14, 12);
            card.Controls.Add(lblTitle);
            Theme.FitCardTitle(lblTitle, card, rightReserve: 68);

            var iconBox = new RoundedPanel {
                Size = new Size(32, 32),
                CornerRadius = 8,
                FillColor = iconBg,
                BackColor = Theme.Surface,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
            };
            var icon = Theme.Glyph(iconGlyph, 12f, iconFg, Color.Transparent);
            icon.AutoSize = false;
            icon.Dock = DockStyle.Fill;
            icon.TextAlign = ContentAlignment.MiddleCenter;
            iconBox.Controls.Add(icon);
            // The 32 px icon box sits 46 px from the right edge, which leaves 14 px to its right
            // to match the title's 14 px inset on the left. The Resize handler applies the same
            // position again whenever the card's width changes.
            iconBox.Location = new Point(card.Width - 46, 12);
            card.Resize += (s, e) => {
                iconBox.Location = new Point(card.Width - 46, 12);
            };
            card.Controls.Add(iconBox);

            var lblValue = Theme.Label("", 18f, Theme.Text, FontStyle.Bold, Theme.Surface);
            lblValue.Location = new Point(14, 36);
            card.Controls.Add(lblValue);

            // The caption starts with the card's default text, and UpdateStats replaces it on
            // every reload.
            var lblDelta = Theme.Label(deltaDefault, 8.5f, deltaColor, FontStyle.Bold, Theme.Surface);
            lblDelta.Location = new Point(14, 84);
            card.Controls.Add(lblDelta);
            // This card's position in _stats equals its position in the cards array of BuildCards.
            _stats.Add((lblValue, lblDelta));

            // Barra de acento en el borde inferior (queda detras del texto).
            var bar = new Panel {
                BackColor = deltaColor,
                Height = 3,
                Width = 100,
                Location = new Point(0, card.Height - 3),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
            };
            card.Controls.Add(bar);
            card.Resize += (s, e) => {
                // The bar is half the card's width but never under 60 px: a 300 px card gets 150
                // px and a 100 px card gets 60 px. Until the first resize it keeps its starting
                // 100 px.
                bar.Width = Math.Max(60, card.Width / 2);
            };
            return card;
        }

        /// <summary>
        /// Puts the toolbar, the grid and the pager in one rounded panel, then loads page 1. It
        /// runs after BuildCards, so the stats labels already exist.
        /// </summary>
        Control BuildPanel() {
            var panel = new RoundedPanel {
                Dock = DockStyle.Fill,
                CornerRadius = 10,
                FillColor = Theme.Surface,
                BackColor = Theme.Bg,
                BorderColor = Theme.Border,
                BorderSize = 1,
                Margin = new Padding(0),
                Padding = new Padding(0),
            };
            var layout = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Theme.Surface,
                Margin = new Padding(0),
                Padding = new Padding(0),
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Toolbar row of 56 px, the grid in the remaining height, and a 50 px pager footer.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            panel.Controls.Add(layout);

            layout.Controls.Add(BuildToolbar(), 0, 0);

            _grid = BuildGrid();
            _grid.Dock = DockStyle.Fill;
            _grid.Margin = new Padding(16, 0, 16, 0);
            layout.Controls.Add(_grid, 0, 1);

            // The pager must exist before Reload(1), because Reload both updates it and reads its
            // page back. PageRequested sends the chosen page into Reload.
            _pager = new GridPager();
            _pager.PageRequested += page => Reload(page);
            layout.Controls.Add(_pager, 0, 2);

            Reload(1);
            return panel;
        }

        Control BuildToolbar() {
            // Los botones de exportacion van en un panel de ancho fijo a la
            // derecha y la busqueda en otro a la izquierda, asi el texto no se
            // solapa con los botones.
            var bar = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Margin = new Padding(0) };

            var exports = new FlowLayoutPanel {
                Dock = DockStyle.Right,
                Width = 380,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = Theme.Surface,
                Padding = new Padding(0, 4, 16, 0),
                Margin = new Padding(0),
            };
            var btnLibres = UiFactory.ActionButton(L10n.T("Ver listado de libres"), "\uE873", Theme.Surface, Theme.Text, Theme.Border, 176);
            btnLibres.Click += (s, e) => ExportarLibres();
            var btnCert = UiFactory.ActionButton(L10n.T("Emitir certificado"), "\uE873", Theme.Surface, Theme.Text, Theme.Border, 156);
            btnCert.Click += (s, e) => ExportarCertificado();
            // With right-to-left flow, the first button added (btnLibres) ends up at the far right
            // and btnCert sits to its left.
            exports.Controls.Add(btnLibres);
            exports.Controls.Add(btnCert);
            bar.Controls.Add(exports);

            var searchSlot = new Panel { Dock = DockStyle.Left, Width = 260, BackColor = Theme.Surface, Margin = new Padding(0) };
            var search = UiFactory.SearchBox(L10n.T("Buscar por alumno o DNI..."), new Size(240, 34), out var searchBox);
            // Each keystroke stores the trimmed text and returns to page 1, so the pager cannot
            // point past the end of a shorter filtered result. Each change queries the database
            // again.
            searchBox.TextChanged += (s, e) => { _search = searchBox.Text.Trim(); Reload(1); };
            search.Location = new Point(16, 4);
            searchSlot.Controls.Add(search);
            bar.Controls.Add(searchSlot);
            return bar;
        }

        DataGridView BuildGrid() {
            var grid = new DataGridView { Dock = DockStyle.Fill, Margin = new Padding(0) };
            Theme.StyleGrid(grid);
            // Only the student and subject columns stretch, sharing the leftover width 22:18. The
            // other columns keep fixed pixel widths.
            grid.Columns.Add(new DataGridViewTextBoxColumn {
                Name = "alumno",
                HeaderText = L10n.T("ALUMNO / LEGAJO"),
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                FillWeight = 22,
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn {
                Name = "materia",
                HeaderText = L10n.T("MATERIA"),
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                FillWeight = 18,
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn {
                Name = "condicion",
                HeaderText = L10n.T("CONDICIÓN"),
                Width = 100,
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn {
                Name = "asistencia",
                HeaderText = L10n.T("ASIST."),
                Width = 62,
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn {
                Name = "presentismo",
                HeaderText = L10n.T("PRESENTISMO"),
                Width = 106,
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn {
                Name = "nota",
                HeaderText = L10n.T("PROMEDIO"),
                Width = 96,
            });
            // This cell holds no text. Grid_CellPainting draws it, and Grid_CellMouseClick opens
            // the actions menu from it.
            grid.Columns.Add(new DataGridViewTextBoxColumn {
                Name = "acciones",
                HeaderText = L10n.T("ACC."),
                Width = 62,
            });

            grid.CellMouseClick += Grid_CellMouseClick;
            grid.CellPainting += Grid_CellPainting;
            // Header double clicks have RowIndex -1 and are ignored. VerLegajo opens the selected
            // row, which is not necessarily the row that was clicked.
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) VerLegajo(); };
            return grid;
        }

        public void RefreshData() {
            // Reloads the page the pager shows now, keeping the search text and the position.
            Reload(_pager.Page);
        }

        /// <summary>Abre el legajo del alumno seleccionado en la fila activa.</summary>
        void VerLegajo() {
            // The record comes from the row's Tag set in Reload. With no selection or an untagged
            // row, the user sees a notice and no legajo opens.
            if (_grid.SelectedRows.Count == 0 ||
                !(_grid.SelectedRows[0].Tag is RegularidadMateria row)) {
                MessageBox.Show(this, L10n.T("Seleccione un alumno del listado."), L10n.T("Ver Legajo"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            LegajoDialog.Show(this, row.AlumnoId);
        }

        /// <summary>
        /// Refills the grid with one page for the current search, updates the pager and the stat
        /// cards, and attaches each row's record and pending prerequisites.
        /// </summary>
        void Reload(int page) {
            // The count uses the same search and the same empty condition filter as the page query
            // below, so the pager pages over exactly these rows.
            int total = Database.CountRegularidadMaterias(_search, "");
            _pager.Update(total, page, PageSize, L10n.T("registros"));
            // The offset comes from the page the pager holds after Update, not straight from the
            // argument, so the grid and the pager stay in agreement.
            int safe = _pager.Page;

            _grid.Rows.Clear();
            // Both caches last only for this reload. Each subject's prerequisite list and each
            // student's condition map are fetched at most once per page, however many rows share
            // them.
            var condCache = new Dictionary<int, Dictionary<int, string>>();
            var corrCache = new Dictionary<int, List<Materia>>();
            foreach (var r in Database.GetRegularidadMaterias(_search, "", PageSize, (safe - 1) * PageSize)) {
                double av = r.Promedio;
                // The result is stored on the record itself so the materia painter can read it
                // later from the row's Tag.
                r.CorrelativasPendientes = CorrelativasPendientes(r.AlumnoId, r.MateriaId, condCache, corrCache);
                // The format uses the current culture and may produce a decimal comma. The nota
                // painter turns it back into a dot before parsing.
                var notaTxt = av.ToString("0.0");
                // The label is chosen by thresholds: 9.2 gives "(Nueve)", 7.5 gives "(Siete)", 5.0
                // gives "(Regular)" and 3.9 gives "(Libre)". Every value of 9 or more, including
                // 10, takes the first branch.
                var notaLabel = av >= 9 ? L10n.T("(Nueve)") :
                    av >= 8 ? L10n.T("(Ocho)") :
                    av >= 7 ? L10n.T("(Siete)") :
                    av >= 4 ? L10n.T("(Regular)") : L10n.T("(Libre)");
                // Values follow the column order. The "\n" in the student and attendance texts
                // makes the two lines that PaintTwoLineCell draws, and the empty last value is the
                // acciones cell.
                var idx = _grid.Rows.Add(
                    $"{r.Apellido}, {r.Nombre}\nLeg. {r.Legajo} / DNI {r.Dni}",
                    r.Materia,
                    r.Condicion,
                    $"{r.ClasesPresentes} / {r.ClasesTotales}\n{L10n.T("clases")}",
                    r.Presentismo,
                    notaTxt + " " + notaLabel,
                    "");
                // Every added row must carry its record, because the painter, the menu, VerLegajo
                // and ExportarCertificado all read it back from the Tag.
                _grid.Rows[idx].Tag = r;
            }
            // After each reload, the legajo and certificate actions need the user to choose a row
            // again.
            _grid.ClearSelection();
            UpdateStats();
        }

        /// <summary>
        /// Correlativas de la materia que el alumno tiene en condicion "Libre",
        /// separadas por coma; vacio si no hay ninguna.
        /// El set de correlativas y las condiciones del alumno se cachean por
        /// pagina para no pegar a la base por cada fila de la grilla.
        /// </summary>
        static string CorrelativasPendientes(
            int alumnoId,
            int materiaId,
            Dictionary<int, Dictionary<int, string>> cacheCond,
            Dictionary<int, List<Materia>> cacheCorr) {
            // Prerequisites are fetched once per subject and reused for every row on the page with
            // that subject.
            if (!cacheCorr.TryGetValue(materiaId, out var corr)) {
                corr = Database.GetCorrelativas(materiaId);
                cacheCorr[materiaId] = corr;
            }
            // A subject with no prerequisites returns before the student's conditions are looked
            // up, so no database call is made for that row.
            if (corr.Count == 0) {
                return "";
            }
            if (!cacheCond.TryGetValue(alumnoId, out var condiciones)) {
                // When a student has several records for one subject, only the condition of the
                // first record returned is kept.
                condiciones = Database.GetRegularidadPorMateria(alumnoId)
                    .GroupBy(x => x.MateriaId)
                    .ToDictionary(g => g.Key, g => g.First().Condicion);
                cacheCond[alumnoId] = condiciones;
            }
            // A prerequisite counts only if the student has a record for it whose condition is
            // exactly "Libre"; one with no record is not listed. For prerequisites A ("Libre") and
            // B ("Regular"), the result is "A".
            var pendientes = corr
                .Where(c => condiciones.TryGetValue(c.Id, out var cond) && cond == "Libre")
                .Select(c => c.Nombre)
                .ToList();
            return pendientes.Count > 0 ? string.Join(", ", pendientes) : "";
        }

        void UpdateStats() {
            // The counts use an empty search, so the cards show totals for all students whatever
            // filter the grid has.
            int promocionado = Database.CountRegularidadMaterias("", "Promocionado");
            int regular = Database.CountRegularidadMaterias("", "Regular");
            int libre = Database.CountRegularidadMaterias("", "Libre");
            _stats[0].value.Text = promocionado.ToString("N0");
            _stats[1].value.Text = regular.ToString("N0");
            _stats[2].value.Text = libre.ToString("N0");
            _stats[0].delta.Text = L10n.T("materia(s)");
            _stats[1].delta.Text = L10n.T("materia(s)");
            _stats[2].delta.Text = L10n.T("materia(s)");
        }

        /// <summary>
        /// Clic izquierdo en la celda de acciones => despliega el menu desde ese
        /// punto.
        /// </summary>
        void Grid_CellMouseClick(object sender, DataGridViewCellMouseEventArgs e) {
            // Clicks on headers and row headers carry index -1 and are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (e.Button != MouseButtons.Left) return;
            if (_grid.Columns[e.ColumnIndex].Name != "acciones") return;
            if (!(_grid.Rows[e.RowIndex].Tag is RegularidadMateria row)) return;

            // GetCellDisplayRectangle gives coordinates relative to the grid, and Show(_grid,
            // point) also takes grid-relative coordinates, so the menu opens under the cell's
            // lower-left corner.
            var cell = _grid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false);
            ShowAccionesMenu(new Point(cell.Left, cell.Bottom), row.AlumnoId);
        }

        void ShowAccionesMenu(Point screenPos, int alumnoId) {
            // Only the latest actions menu is kept; the one before it is disposed.
            _menu?.Dispose();
            var menu = _menu = new ContextMenuStrip {
                Font = Theme.F(9f, FontStyle.Regular),
            };
            menu.ShowImageMargin = false;
            // The handler captures alumnoId, so each new menu opens the student of the row that
            // was clicked.
            menu.Items.Add(L10n.T("Ver legajo completo")).Click += (s, e) => LegajoDialog.Show(this, alumnoId);
            menu.Show(_grid, screenPos);
        }

        void ExportarLibres() {
            using (var dlg = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "listado_materias_libres.csv" }) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Fields are separated by semicolons. The header is one of the rows, which is why
                // the message reports rows.Count - 1 records.
                var rows = new List<string> {
                        "Legajo;Apellido;Nombre;DNI;Materia;Condición;Asistencia;Promedio",
                    };
                // The current search and page are ignored here. Only the condition filter "Libre"
                // is passed.
                foreach (var r in Database.GetRegularidadMaterias("", "Libre", 0, 0)) {
                    // Attendance is written as "present/total", and the average with one decimal
                    // in the current culture.
                    rows.Add($"{r.Legajo};{r.Apellido};{r.Nombre};{r.Dni};{ r.Materia};{r.Condicion};" +
                           $"{r.ClasesPresentes}/{r.ClasesTotales};{r.Promedio.ToString("0.0")}");
                }
                // Encoding.UTF8 writes a byte-order mark before the text.
                File.WriteAllLines(dlg.FileName, rows, Encoding.UTF8);
                MessageBox.Show(this, L10n.F("Se exportaron {0:N0} registros a\n{1}", rows.Count - 1, dlg.FileName),
                    L10n.T("Listado Libres"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Builds a regularity certificate for the selected row and saves it as a PDF at a location
        /// the user picks. The prerequisites line and its paragraph appear only when they apply.
        /// </summary>
        void ExportarCertificado() {
            if (_grid.SelectedRows.Count == 0 ||
                !(_grid.SelectedRows[0].Tag is RegularidadMateria row)) {
                MessageBox.Show(this, L10n.T("Seleccione una materia del listado para emitir el certificado."),
                    L10n.T("Certificado"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // When no student is found, the career is printed as empty text.
            var alu = Database.GetAlumno(row.AlumnoId);
            var carreraNombre = alu?.Carrera ?? "";
            using (var dlg = new SaveFileDialog {
                Filter = "PDF|*.pdf",
                FileName = $"certificado_regularidad_{row.Dni}_{row.Materia.Replace(" ", "_")}.pdf",
            }) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                // corr decides whether a CORRELATIVAS line appears at all. correLibres, fetched
                // here rather than taken from the page cache, decides between listing pending
                // names and showing "Cumplidas".
                var corr = Database.GetCorrelativas(row.MateriaId);
                var correLibres = Database.GetCorrelativasLibres(row.AlumnoId, row.MateriaId);
                var datos = new List<(string k, string v)> {
                        (L10n.T("ESCUELA"), "INSTITUTO DEMO"),
                        (L10n.T("CARRERA"), carreraNombre),
                        (L10n.T("MATERIA"), row.Materia),
                    };
                if (corr.Count > 0) {
                    datos.Add((L10n.T("CORRELATIVAS"),
                        correLibres.Count > 0
                        ? L10n.F("Pendientes: {0}", string.Join(", ", correLibres.Select(c => c.Nombre)))
                        : L10n.T("Cumplidas")));
                }
                // In the text, {5}/{6} are classes present and total, {7} is the presentismo
                // percent and {8} is the average with one decimal. The condition is translated
                // through L10n before it is inserted.
                var parrafos = new List<string> {
                        L10n.F("Se hace constar que el alumno **{0}**, con DNI **{1}**, en la materia **{2}** de la carrera **{3}**, reviste la condición de **{4}**, con una asistencia de **{5}/{6} clases ({7}%)** y un promedio de **{8}**.",
                            row.Apellido + ", " + row.Nombre, row.Dni, row.Materia, carreraNombre, L10n.T(row.Condicion),
                            row.ClasesPresentes, row.ClasesTotales, row.Presentismo, row.Promedio.ToString("0.0")),
                    };
                // The pending-prerequisites paragraph is added only when at least one prerequisite
                // is "Libre".
                if (correLibres.Count > 0) {
                    parrafos.Add(L10n.F("Se deja constancia de que la materia registra correlativas pendientes de rendir: **{0}**.",
                                        string.Join(", ", correLibres.Select(c => c.Nombre))));
                }
                // The closing paragraph always comes last.
                parrafos.Add(L10n.T("Se extiende el presente certificado para ser presentado ante quien corresponda."));

                CertificadoPdf.Guardar(dlg.FileName,
                    L10n.T("Constancia de Regularidad"),
                    datos,
                    parrafos,
                    "Córdoba");
                MessageBox.Show(this, L10n.F("Certificado generado en\n{0}", dlg.FileName),
                        L10n.T("Certificado"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Draws each data cell by column name. Custom-drawn cells set Handled so the grid does not
        /// paint the raw value on top.
        /// </summary>
        void Grid_CellPainting(object sender, DataGridViewCellPaintingEventArgs e) {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            var grid = (DataGridView)sender;
            var col = grid.Columns[e.ColumnIndex].Name;
            var g = e.Graphics;
            // The selection state goes to FillCellBackground so custom-drawn cells still show the
            // selection highlight.
            bool sel = e.State.HasFlag(DataGridViewElementStates.Selected);
            var r = e.CellBounds;

            switch (col) {
                case "alumno":
                case "asistencia":
                    // Both two-line columns depend on the "\n" that Reload puts in their text.
                    Theme.PaintTwoLineCell(e);
                    break;
                case "condicion": {
                    var cond = e.Value?.ToString() ?? "";
                    Color bg, fg;
                    string icon;
                    // Colors are chosen with StartsWith on the untranslated value. Any value that
                    // does not start with "Promocionado" or "Libre", including empty, gets the
                    // Regular colors.
                    if (cond.StartsWith("Promocionado")) {
                        bg = Theme.GreenBg;
                        fg = Theme.Green;
                        icon = "\uE5CA";
                    } else if (cond.StartsWith("Libre")) {
                        bg = Theme.RedBg;
                        fg = Theme.Red;
                        icon = "\uE5C9";
                    } else {
                        bg = Theme.PrimaryLight;
                        fg = Theme.Primary;
                        icon = "\uE5CA";
                    }
                    // Only the chip text is translated; the color choice above used the raw value.
                    Theme.PaintStatusChip(e, L10n.T(cond), bg, fg, icon);
                    break;
                }
                case "presentismo": {
                    Theme.FillCellBackground(e, sel);
                    int val;
                    // A missing or non-integer value is drawn as 0%.
                    if (!int.TryParse(e.Value?.ToString(), out val)) {
                        val = 0;
                    }
                    // 85 and above is green, 60 to 84 is PrimaryDark and below 60 is red, so 72 is
                    // drawn in PrimaryDark.
                    Color fg = val >= 85 ? Theme.Green : (val >= 60 ? Theme.PrimaryDark : Theme.Red);

                    // The track is 64 by 7 px, 6 px in from the cell's left edge and centered
                    // vertically.
                    int bar = 64, h = 7;
                    int bx = r.X + 6;
                    int by = r.Y + (r.Height - h) / 2;
                    // Track
                    using (var path = RoundedPanel.Round(new Rectangle(bx, by, bar, h), h / 2))
                    using (var br = new SolidBrush(Theme.GrayBg)) g.FillPath(br, path);
                    // Fill
                    int fillW = (int)(bar * (val / 100f));
                    // The fill width scales with the value: 50% gives 32 px and 100% gives 64 px.
                    // A zero width skips the fill path.
                    if (fillW > 0) {
                        using (var path = RoundedPanel.Round(new Rectangle(bx, by, fillW, h), h / 2))
                        using (var br = new SolidBrush(fg)) g.FillPath(br, path);
                    }
                    // Percent
                    TextRenderer.DrawText(g, val + "%", Theme.F(8.5f, FontStyle.Bold),
                        new Point(bx + bar + 8, r.Y + (r.Height - 16) / 2), fg, Theme.TextLeft);
                    // Without this, the grid would also paint the raw number over the bar.
                    e.Handled = true;
                    break;
                }
                case "nota": {
                    Theme.FillCellBackground(e, sel);
                    var text = e.Value?.ToString() ?? "";
                    // "7.5 (Siete)" splits at the first space into "7.5" and " (Siete)". Text with
                    // no space, or with a space at the start, is drawn entirely as the number.
                    int sp = text.IndexOf(' ');
                    var main = sp > 0 ? text.Substring(0, sp) : text;
                    var label = sp > 0 ? text.Substring(sp) : "";
                    // Posicion del valor y de la etiqueta, midiendo sus anchos
                    // antes de dibujar, asi la etiqueta queda SIEMPRE a la
                    // derecha del numero aunque cambie su tamaño.
                    var mainSize = TextRenderer.MeasureText(main, Theme.F(9.5f, FontStyle.Bold));

                    // The comma is turned into a dot and parsed with invariant culture, so "7,5"
                    // reads as 7.5. A failed parse leaves av at 0, which is drawn red.
                    double.TryParse(main.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var av);
                    // The color breaks at 7 and 4, the same thresholds Reload uses for "(Siete)"
                    // and "(Regular)".
                    var mainColor = av >= 7 ? Theme.Green : (av >= 4 ? Theme.PrimaryDark : Theme.Red);

                    TextRenderer.DrawText(g, main, Theme.F(9.5f, FontStyle.Bold),
                        new Point(r.X + 6, r.Y + (r.Height - mainSize.Height) / 2), mainColor, Theme.TextLeft);
                    // The label starts 4 px after the measured width of the number, and its
                    // baseline is nudged 2 px down to line up with the larger number.
                    TextRenderer.DrawText(g, label, Theme.F(8f, FontStyle.Regular),
                        new Point(r.X + 6 + mainSize.Width + 4, r.Y + (r.Height - 14) / 2 + 2), Theme.Muted, Theme.TextLeft);
                    e.Handled = true;
                    break;
                }
                case "materia": {
                    Theme.FillCellBackground(e, sel);
                    // The pending list comes from the row's record. It is empty when nothing is
                    // pending or the row has no record.
                    var corr = (grid.Rows[e.RowIndex].Tag as RegularidadMateria)?.CorrelativasPendientes ?? "";
                    // With nothing pending, the name is centered on one line. Otherwise the name
                    // moves up to y+6 and a red 13 px line at y+22 lists the prerequisites, cut
                    // with an ellipsis when it is wider than the cell.
                    if (corr.Length == 0) {
                        TextRenderer.DrawText(g, e.Value?.ToString() ?? "", Theme.F(9f, FontStyle.Bold),
                            new Point(r.X + 6, r.Y + (r.Height - 16) / 2), Theme.Text, Theme.TextLeft);
                    } else {
                        TextRenderer.DrawText(g, e.Value?.ToString() ?? "", Theme.F(9f, FontStyle.Bold),
                            new Point(r.X + 6, r.Y + 6), Theme.Text, Theme.TextLeft);
                        TextRenderer.DrawText(g, L10n.F("Correlativa pendiente: {0}", corr),
                            Theme.F(8f, FontStyle.Regular),
                            new Rectangle(r.X + 6, r.Y + 22, r.Width - 10, 13),
                            Theme.Red, Theme.TextLeft | TextFormatFlags.EndEllipsis);
                    }
                    e.Handled = true;
                    break;
                }
                case "acciones":
                    Theme.PaintActionsCell(e);
                    break;
            }
        }
    }
}
