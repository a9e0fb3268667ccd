/*
 * A month calendar of exams for WinForms, laid out as a header with month navigation and add/today
 * buttons, a weekday row, and a 7×6 grid of day cells starting on a Monday. RefreshData is the
 * single path for every change: it loads the exams for the 42 visible days from Database,
 * optionally filtered by career, and calls RebuildGrilla only when the month, the selected day or
 * the loaded exams differ from the last drawing. RebuildGrilla recreates every cell as a
 * DiaCalendario, which paints its own background, day number, colored exam badges and a "+N"
 * overflow count. Clicks on cells and header buttons update _mesVisible or _diaSeleccionado and
 * then call RefreshData again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Linq;

namespace App1
{
    [DesignerCategory("UserControl")]
    public class CalendarioExamenes : UserControl
    {
        /// <summary>
        /// _mesVisible is always the first day of a month, because every assignment builds it with
        /// day 1 or moves it with AddMonths from such a value.
        /// </summary>
        private DateTime _mesVisible;
        private DateTime? _diaSeleccionado;
        /// <summary>
        /// Month and selected day as of the last RebuildGrilla. At first _mesDibujado holds
        /// default(DateTime), so the first RefreshData never matches it and always draws.
        /// </summary>
        private DateTime _mesDibujado;
        private DateTime? _diaDibujado;

        private TableLayoutPanel _grilla;
        private Label _tituloMes;

        /// <summary>
        /// Career names compare case-insensitively.
        /// </summary>
        private HashSet<string> _carrerasPermitidas; // null = sin restriccion

        /// <summary>
        /// Null removes the filter. An empty sequence yields an empty set, which still lets through
        /// subjects with no career, because PerteneceCarrera accepts an empty career. Blank entries
        /// are dropped and the rest are trimmed before insertion.
        /// </summary>
        public void SetRestriccionCarreras(IEnumerable<string>? carreras)
        {
            _carrerasPermitidas = carreras != null ? new HashSet<string>(
                carreras.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()),
                StringComparer.OrdinalIgnoreCase) : null;
            RefreshData();
        }

        // Snapshot de los exámenes actualmente dibujados, para no regenerar toda
        // la grilla cuando RefreshData se llama repetido con los mismos datos.
        private Dictionary<DateTime, List<Examen>> _examenesDibujados = new Dictionary<DateTime, List<Examen>>();

        /// <summary>
        /// The visible month starts at the current month and the selection at today. Build runs
        /// last because it reads both fields through RefreshData.
        /// </summary>
        public CalendarioExamenes()
        {
            _mesVisible = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            _diaSeleccionado = DateTime.Today;
            BackColor = Theme.Surface;
            DoubleBuffered = true;
            Build();
        }

        /// <summary>Recarga los datos y redibuja solo si cambió la grilla o el día
        /// visible/seleccionado desde el último redibujado.</summary>
        public void RefreshData()
        {
            // Guards against calls made before Build has created the grid.
            if (_grilla == null) return;
            var examenes = CargarExamenes();
            // Exams are reloaded on every call, so changes made elsewhere in Database are picked
            // up even when the month and selection stay the same.
            if (_mesDibujado == _mesVisible && _diaDibujado == _diaSeleccionado
                && ExamenesIguales(examenes, _examenesDibujados))
                return;
            _examenesDibujados = examenes;
            RebuildGrilla();
        }

        /// <summary>Compara dos diccionarios de exámenes por contenido relevante
        /// (Id/Tipo/Materia) sin requerir que Examen implemente su propio Equals.</summary>
        private static bool ExamenesIguales(Dictionary<DateTime, List<Examen>> a, Dictionary<DateTime, List<Examen>> b)
        {
            // Lists are compared position by position, so equal content counts as equal only in
            // the same order. CargarExamenes sorts each day by Id to keep that order stable.
            if (a.Count != b.Count) return false;
            foreach (var kv in a)
            {
                if (!b.TryGetValue(kv.Key, out var otros) || otros.Count != kv.Value.Count) return false;
                for (int i = 0; i < kv.Value.Count; i++)
                {
                    if (kv.Value[i].Id != otros[i].Id || kv.Value[i].Tipo != otros[i].Tipo || kv.Value[i].Materia != otros[i].Materia) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// One ToolTip is shared by all day cells and is cleared on each rebuild.
        /// </summary>
        private readonly ToolTip _tip = new ToolTip { AutoPopDelay = 6000, InitialDelay = 300, ReshowDelay = 100 };

        /// <summary>
        /// The header has to be built before the grid, because RebuildGrilla, reached through
        /// RefreshData, writes the month title into _tituloMes.
        /// </summary>
        private void Build()
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Theme.Surface, Margin = new Padding(0), Padding = new Padding(12, 10, 12, 12) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));   // encabezado de mes
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));   // fila LUN…DOM
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // grilla de días
            Controls.Add(root);

            root.Controls.Add(BuildHeader(), 0, 0);
            root.Controls.Add(BuildDiasSemana(), 0, 1);

            // 42 cells in equal percentage rows and columns, enough for any month with a Monday
            // start: at most 6 leading days plus 31 days fits in 6 weeks.
            _grilla = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 7, RowCount = 6, BackColor = Theme.Surface, Margin = new Padding(0) };
            for (int i = 0; i < 7; i++) _grilla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 7));
            for (int i = 0; i < 6; i++) _grilla.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / 6));
            root.Controls.Add(_grilla, 0, 2);

            RefreshData();
        }

        private Control BuildHeader()
        {
            // Dos filas: arriba la navegación de mes [◀][texto][▶]; abajo los
            // botones "Agregar examen" y "Hoy".
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Theme.Surface, Margin = new Padding(0), Padding = new Padding(0) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));

            // ---- Fila 1: navegación de mes ----
            var nav = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Theme.Surface, Margin = new Padding(0), Padding = new Padding(0) };
            // Each arrow moves the month by one and redraws. The selected day is kept even when it
            // falls outside the new month.
            var prev = UiFactory.ActionButton("", "\uE5CB", Theme.Surface, Theme.Text, Theme.Border, 40);
            prev.Click += (s, e) => { _mesVisible = _mesVisible.AddMonths(-1); RefreshData(); };
            nav.Controls.Add(prev);

            _tituloMes = Theme.Label("", 12, Theme.Text, FontStyle.Bold, Theme.Surface);
            _tituloMes.AutoSize = false;
            _tituloMes.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            _tituloMes.Height = 34;
            nav.Controls.Add(_tituloMes);

            var next = UiFactory.ActionButton("", "\uE5CC", Theme.Surface, Theme.Text, Theme.Border, 40);
            next.Click += (s, e) => { _mesVisible = _mesVisible.AddMonths(1); RefreshData(); };
            nav.Controls.Add(next);

            // Ajusta el ancho del título al espacio libre entre prev y next.
            nav.Resize += (s, e) => _tituloMes.Width = Math.Max(120, nav.Width - prev.Width - next.Width - 12);

            panel.Controls.Add(nav, 0, 0);

            // Because the flow runs right to left, "Agregar examen" is added first and sits at the
            // far right, with "Hoy" to its left.
            var acciones = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = Theme.Surface, Margin = new Padding(0), Padding = new Padding(0, 2, 0, 0) };
            var agregar = UiFactory.ActionButton(L10n.T("Agregar examen"), "\uE145", Theme.Primary, Color.White, Color.Empty, 140);
            // New exams default to the selected day, or to today if nothing is selected.
            agregar.Click += (s, e) => AgregarExamen(_diaSeleccionado ?? DateTime.Today);
            acciones.Controls.Add(agregar);

            var hoy = UiFactory.ActionButton(L10n.T("Hoy"), "\uE8DF", Theme.Surface, Theme.Text, Theme.Border, 72);
            hoy.Click += (s, e) => { _mesVisible = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); _diaSeleccionado = DateTime.Today; RefreshData(); };
            acciones.Controls.Add(hoy);

            panel.Controls.Add(acciones, 0, 1);
            return panel;
        }

        // Alinea con la grilla: cada columna mide 1/7 y el contenido va centrado.
        private Control BuildDiasSemana()
        {
            // Uses the same 7 columns at 100/7 percent as _grilla, so the labels line up with the
            // day cells below.
            var grilla = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 7, RowCount = 1, BackColor = Theme.Surface, Margin = new Padding(0) };
            for (int i = 0; i < 7; i++) grilla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 7));
            string[] dias = new[] { L10n.T("LUN"), L10n.T("MAR"), L10n.T("MIÉ"), L10n.T("JUE"), L10n.T("VIE"), L10n.T("SÁB"), L10n.T("DOM") };
            for (int i = 0; i < 7; i++)
            {
                var lbl = Theme.Label(dias[i], 8, Theme.Muted, FontStyle.Bold, Theme.Surface);
                lbl.Dock = DockStyle.Fill;
                lbl.TextAlign = ContentAlignment.MiddleCenter;
                lbl.AutoSize = false;
                grilla.Controls.Add(lbl, i, 0);
            }
            return grilla;
        }

        /// <summary>
        /// Returns exams grouped by calendar date (time stripped) for the 6-week range the grid
        /// shows.
        /// </summary>
        private Dictionary<DateTime, List<Examen>> CargarExamenes()
        {
            var lista = new Dictionary<DateTime, List<Examen>>();
            var primerDiaMes = _mesVisible;
            // Turns .NET's Sunday-first DayOfWeek into a Monday-first index. If the 1st is a
            // Wednesday (3), (3+6)%7 = 2, so the grid starts two days earlier, on Monday. If it is
            // a Sunday (0), it gives 6.
            int offset = ((int)primerDiaMes.DayOfWeek + 6) % 7; // lunes = 0
            var inicioGrilla = primerDiaMes.AddDays(-offset);
            // The range ends 41 days after the start, the date shown in the last of the 42 cells.
            var finGrilla = inicioGrilla.AddDays(41);

            // Un solo query para todo el rango visible (6 semanas).
            foreach (var e in Database.GetExamenes(inicioGrilla, finGrilla))
            {
                // Si hay restricción por carrera, solo mostramos los
                // exámenes de las materias de esas carreras (o libres).
                if (_carrerasPermitidas != null && !PerteneceCarrera(e.Materia)) continue;
                // Grouping by the date part lets exams at different times on the same day share
                // one cell.
                var clave = e.Fecha.Date;
                if (!lista.TryGetValue(clave, out var porDia))
                {
                    porDia = new List<Examen>();
                    lista[clave] = porDia;
                }
                porDia.Add(e);
            }
            // Orden estable por Id dentro de cada día.
            foreach (var porDia in lista.Values)
                porDia.Sort((x, y) => x.Id.CompareTo(y.Id));
            return lista;
        }

        private bool PerteneceCarrera(string materiaCompleta)
        {
            // For example, "Álgebra (Ingeniería)" gives "Ingeniería", and "Álgebra" gives "" and
            // is always accepted.
            var carrera = CarreraDe(materiaCompleta); // "" si la materia es libre
            return carrera.Length == 0 || _carrerasPermitidas.Contains(carrera);
        }

        /// <summary>Extrae la carrera del texto guardado: "Nombre (Carrera)".</summary>
        private static string CarreraDe(string materiaCompleta)
        {
            // The last parenthesized group counts as the career. If there is no '(' or the ')'
            // comes before it, the subject counts as free and "" is returned.
            int a = materiaCompleta.LastIndexOf('(');
            int b = materiaCompleta.LastIndexOf(')');
            return (a >= 0 && b > a) ? materiaCompleta.Substring(a + 1, b - a - 1).Trim() : "";
        }

        // Paleta consistente: el MISMO índice de carrera siempre da el mismo color.
        private static Dictionary<string, int> _carreraIndice;
        /// <summary>
        /// The index map is static. It is built on the first call from Database.GetCarreras and
        /// then reused by all instances. Duplicate names keep their first index, and unknown names
        /// return -1.
        /// </summary>
        private static int IndiceCarrera(string carrera)
        {
            if (_carreraIndice == null)
            {
                _carreraIndice = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                int i = 0;
                foreach (var c in Database.GetCarreras())
                    if (!_carreraIndice.ContainsKey(c)) _carreraIndice[c] = i++;
            }
            return _carreraIndice.TryGetValue(carrera, out var idx) ? idx : -1;
        }

        private static Color CarreraColor(string carrera)
        {
            if (carrera.Length == 0) return Theme.Muted;
            // There are nine palette colors, so indices that differ by 9 share a color.
            var paleta = new[] { Theme.Primary, Color.FromArgb(249, 115, 22), Theme.Green, Color.FromArgb(124, 58, 237), Theme.Red, Color.FromArgb(8, 145, 178), Color.FromArgb(219, 39, 119), Theme.Amber, Theme.PrimaryDark };
            var idx = IndiceCarrera(carrera);
            if (idx < 0) // carrera desconocida: color estable por hash
            {
                int h = 0;
                // A case-insensitive polynomial hash, kept non-negative by the mask so the modulo
                // below cannot give a negative index. For example, "ab" gives 'A'*31+'B' =
                // 65*31+66 = 2081, and 2081 % 9 = 2, which picks Theme.Green.
                foreach (var ch in carrera) h = (h * 31 + char.ToUpperInvariant(ch)) & 0x7fffffff;
                idx = h;
            }
            return paleta[idx % paleta.Length];
        }

        private void RebuildGrilla()
        {
            // Layout is suspended while 42 controls are removed and added, so it runs once at
            // ResumeLayout.
            _grilla.SuspendLayout();
            // The old cells' tooltips are dropped and the cells disposed before all 42 are
            // recreated. Only days with exams get a new tooltip.
            _tip.RemoveAll();
            while (_grilla.Controls.Count > 0) _grilla.Controls[0].Dispose();
            var primerDiaMes = _mesVisible;
            int offset = ((int)primerDiaMes.DayOfWeek + 6) % 7; // lunes = 0
            var inicioGrilla = primerDiaMes.AddDays(-offset);
            // Mostramos año y mes juntos (p.ej. "JUNIO 2026").
            _tituloMes.Text = primerDiaMes.ToString("MMMM yyyy", L10n.Culture).ToUpper();
            for (int i = 0; i < 42; i++)
            {
                var dia = inicioGrilla.AddDays(i);
                // Only the month number is compared, which works because the grid spans at most 42
                // days and can't reach the same month in another year.
                bool enMes = dia.Month == _mesVisible.Month;
                _examenesDibujados.TryGetValue(dia.Date, out var examenes);
                var celda = new DiaCalendario(dia, examenes ?? new List<Examen>())
                {
                    Dock = DockStyle.Fill,
                    Margin = new Padding(2),
                    EnMesActual = enMes,
                    EsHoy = dia.Date == DateTime.Today,
                    Seleccionado = _diaSeleccionado.HasValue && dia.Date == _diaSeleccionado.Value.Date
                };
                // dia is declared inside the loop, so each handler captures its own date. Clicking
                // selects the day, and RefreshData redraws because the selection changed.
                celda.DiaClicked += () => { _diaSeleccionado = dia.Date; RefreshData(); };
                celda.DiaDobleClicked += () => AbrirDia(dia);
                // Tooltip con los exámenes del día.
                if (examenes != null && examenes.Count > 0)
                    _tip.SetToolTip(celda, string.Join("\n", examenes.Select(e => L10n.T(e.Tipo) + " · " + e.Materia)));
                // Cell i goes to column i % 7 and row i / 7. For example, i = 10 lands in row 1,
                // column 3 (Thursday of the second week).
                _grilla.Controls.Add(celda, i % 7, i / 7);
            }
            _grilla.ResumeLayout();
            // Recorded after drawing so that RefreshData can skip redundant rebuilds.
            _mesDibujado = _mesVisible;
            _diaDibujado = _diaSeleccionado;
        }

        /// <summary>
        /// The current career filter is passed to the dialog. RefreshData runs after Show returns
        /// so that changes made there appear on the grid.
        /// </summary>
        private void AbrirDia(DateTime dia)
        {
            _diaSeleccionado = dia.Date;
            ExamenesDiaDialog.Show(this, dia, _carrerasPermitidas);
            RefreshData();
        }

        private void AgregarExamen(DateTime dia)
        {
            // Only a confirmed dialog result is stored. The view then jumps to the month and day
            // of the saved exam's date, which may differ from the day that was passed in.
            if (ExamenDialog.Show(this, null, dia, out var examen))
            {
                Database.AddExamen(examen);
                _diaSeleccionado = examen.Fecha.Date;
                _mesVisible = new DateTime(examen.Fecha.Year, examen.Fecha.Month, 1);
                RefreshData();
            }
        }

        /// <summary>
        /// A single day cell drawn entirely in OnPaint. Its exam list is fixed at construction, so
        /// new data always means a new cell from RebuildGrilla.
        /// </summary>
        private sealed class DiaCalendario : Control
        {
            private readonly DateTime _dia;
            private readonly List<Examen> _examenes;
            private bool _hovered;

            public bool EnMesActual { get; set; }
            public bool EsHoy { get; set; }
            public bool Seleccionado { get; set; }
            public event Action DiaClicked;
            public event Action DiaDobleClicked;

            public DiaCalendario(DateTime dia, List<Examen> examenes)
            {
                _dia = dia;
                _examenes = examenes;
                // UserPaint plus double buffering lets the cell draw without flicker, and
                // ResizeRedraw repaints it when the grid resizes it.
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
                Cursor = Cursors.Hand;
            }

            /// <summary>
            /// Hover only changes the background color, so Invalidate is enough to show it.
            /// </summary>
            protected override void OnMouseEnter(EventArgs e) { _hovered = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { _hovered = false; Invalidate(); base.OnMouseLeave(e); }
            protected override void OnClick(EventArgs e) { base.OnClick(e); DiaClicked?.Invoke(); }
            protected override void OnDoubleClick(EventArgs e) { base.OnDoubleClick(e); DiaDobleClicked?.Invoke(); }

            private static string MateriaCorta(string materia)
            {
                // Cuts at the first " (", while CarreraDe reads the last parentheses. "Física
                // (Medicina)" shows as "Física". A match at position 0 is not cut.
                int i = materia.IndexOf(" (", StringComparison.Ordinal);
                return i > 0 ? materia.Substring(0, i) : materia;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // One pixel is taken off each side so the rounded outline stays inside the
                // control.
                var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
                Color fondo = Seleccionado ? Theme.PrimaryLight : _hovered ? Theme.GrayBg : Theme.Surface;
                using (var path = RoundedPanel.Round(bounds, 8))
                using (var brush = new SolidBrush(fondo))
                    g.FillPath(brush, path);

                // Today's border is drawn over the fill and can be combined with the selected
                // background.
                if (EsHoy)
                    using (var path = RoundedPanel.Round(bounds, 8))
                    using (var pen = new Pen(Theme.Primary, 2))
                        g.DrawPath(pen, path);

                Color colNro = EnMesActual ? Theme.Text : Theme.GrayText;
                string nro = _dia.Day.ToString();
                TextRenderer.DrawText(g, nro, Theme.F(9, FontStyle.Bold), new Point(8, 6), colNro,
                    TextFormatFlags.NoPadding);

                if (_examenes.Count > 0)
                {
                    int y = 26;
                    // Badges start at y = 26, below the day number, and stop 4 px above the
                    // bottom.
                    int areaAlto = Height - y - 4;
                    const int itemH = 17;
                    // For a cell 80 px high, areaAlto = 50, so cabe = 50/17 = 2. With 5 exams
                    // mostrar = 2 and "+3" follows. A cell 40 px high fits none, so only "+5" is
                    // drawn.
                    int cabe = Math.Max(0, areaAlto / itemH);
                    int maxItems = Math.Min(_examenes.Count, cabe); // cap duro: no desborda la celda
                    const int maxPorDia = 2; // tope visual (sigue el overflow "+N")
                    int mostrar = Math.Min(maxItems, maxPorDia);

                    for (int i = 0; i < mostrar; i++)
                    {
                        var ex = _examenes[i];
                        string texto = MateriaCorta(ex.Materia);
                        // The badge color comes from the subject's career, and free subjects use
                        // Theme.Muted.
                        Color badge = CarreraColor(CarreraDe(ex.Materia));
                        var rect = new Rectangle(6, y, Math.Max(10, Width - 12), 15);
                        using (var path = RoundedPanel.Round(rect, 4))
                        using (var brush = new SolidBrush(badge))
                            g.FillPath(brush, path);
                        TextRenderer.DrawText(g, texto, Theme.F(6.8f, FontStyle.Bold), rect, Color.White,
                            TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
                        y += itemH;
                    }
                    // The count covers every exam not shown as a badge, whether it was left out by
                    // the two-badge cap or by a lack of height.
                    if (_examenes.Count > mostrar)
                    {
                        TextRenderer.DrawText(g, "+" + (_examenes.Count - mostrar), Theme.F(7, FontStyle.Bold), new Point(8, y), Theme.PrimaryDark,
                            TextFormatFlags.NoPadding);
                    }
                }
            }
        }
    }
}
