/*
 * Builds the dashboard's home view in code and then fills it with figures from Database on demand.
 * The constructor creates the two greeting labels and calls Build, which lays out a greeting card,
 * a spacer and a body holding six metric cards beside an exam calendar. Each metric card registers
 * its value, delta and caption labels in _stats in creation order, and RefreshData writes the
 * counts and averages into them by index. Clicking anywhere on a card raises CardClicked with that
 * card's destination. The nested logo control draws a resource image from a static cache that is
 * rebuilt when the theme switches between dark and light.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace App1
{
    // Vista "Inicio" del panel lateral: saludo, tarjetas de métricas y calendario de exámenes.
    // Se construye en C# sobre las clases base del diseñador (sin código generado).
    [System.ComponentModel.DesignerCategory("UserControl")]
    public class DashboardView : UserControl
    {
        /// <summary>
        /// Raised with the fixed destination passed to BuildStatCard for the clicked card, whether
        /// the click lands on the card or on any child it had when wired.
        /// </summary>
        public event Action<DashboardDestination> CardClicked;

        // Referencias que se actualizan con los datos reales en RefreshData.
        private readonly Label _saludo;
        private readonly Label _subSaludo;
        /// <summary>
        /// One entry per metric card, appended in the order BuildCards creates them: 0 Alumnos, 1
        /// Carreras, 2 Promedio, 3 Aprobadas, 4 Asistencia, 5 Materias. RefreshData indexes by
        /// these positions, so reordering the cards in BuildCards must be mirrored there.
        /// </summary>
        private readonly List<(Label Value, Label Delta, Label Sub)> _stats = new();
        /// <summary>
        /// Not readonly because Build, not the constructor, assigns it and the calendar field, and
        /// C# only allows readonly fields to be set in a constructor or initializer.
        /// </summary>
        private Label _horaLabel;
        private CalendarioExamenes _calendario;

        public DashboardView()
        {
            BackColor = Theme.Bg;
            Padding = new Padding(16, 14, 16, 16);
            DoubleBuffered = true;

            // The greeting labels are created before Build because BuildSaludo places them on the
            // card; their text stays empty until Saludar is called.
            _saludo = Theme.Label("", 20f, Theme.Text, FontStyle.Bold, Theme.Surface);
            _saludo.Name = "saludo";
            _subSaludo = Theme.Label("", 9.5f, Theme.Muted, FontStyle.Regular, Theme.Surface);
            _subSaludo.Name = "subSaludo";

            Build();
        }

        /// <summary>
        /// Forwards straight to the calendar, which exists from the end of the constructor onward,
        /// so this can be called at any time after construction.
        /// </summary>
        public void SetRestriccionCarreras(System.Collections.Generic.IEnumerable<string> carreras)
        {
            _calendario.SetRestriccionCarreras(carreras);
        }

        // Texto dinámico del encabezado: saluda por el nombre y muestra el rol y la fecha actual.
        public void Saludar(string nombre, string rol)
        {
            _saludo.Text = L10n.F("¡Hola, {0}!", nombre);
            // Chooses a culture-specific long-date pattern: the English one puts the month before
            // the day, and the Spanish one puts the day first and joins it to the month with a
            // literal "de".
            string formatoFecha = L10n.IsEn ? "dddd, MMMM d, yyyy" : "dddd, dd 'de' MMMM yyyy";
            _subSaludo.Text = rol + " · " + DateTime.Now.ToString(formatoFecha, L10n.Culture);
        }

        /// <summary>
        /// Reads every figure from Database again on each call, with nothing cached, then writes it
        /// into the cards by _stats position. The hour label keeps its "--:--" placeholder until
        /// the first call and only changes when this runs again.
        /// </summary>
        public void RefreshData()
        {
            // --- Cálculos sobre la base actual ---
            int alumnos = Database.CountAlumnos("", "", "", "");
            int carreras = Database.GetCarreras().Count;
            int materias = Database.CountMateriasTotal();
            double prom = Database.PromedioNotas(null);
            int aprobadas = Database.CountNotasEstado("Aprobado", null);
            int desaprobadas = Database.CountNotasEstado("Desaprobado", null);
            int promocionables = Database.CountNotasMinimo(7.0, null);
            double asistencia = Database.AsistenciaPromedio(0);

            // --- Volcado a las tarjetas ---
            _stats[0].Value.Text = alumnos.ToString("N0");
            _stats[1].Value.Text = carreras.ToString("N0");
            // "0.00" rounds to two decimals, so an average of 7.456 shows as "7.46".
            _stats[2].Value.Text = prom.ToString("0.00");
            _stats[3].Value.Text = aprobadas.ToString("N0");
            // Only the fourth card's caption is replaced with live counts; the other captions keep
            // the subtitle given in BuildCards.
            _stats[3].Sub.Text = L10n.F("Desaprobadas: {0:N0} · Con promoción: {1:N0}", desaprobadas, promocionables);
            // One decimal plus a literal percent sign, so 87.46 shows as "87.5%".
            _stats[4].Value.Text = asistencia.ToString("0.0") + "%";
            _stats[5].Value.Text = materias.ToString("N0");

            _horaLabel.Text = L10n.T("Hora local · ") + DateTime.Now.ToString("HH:mm");

            _calendario.RefreshData();
        }

        // =============================================================
        //  Construcción
        // =============================================================

        private void Build()
        {
            // Todo el espacio central se reparte en tres filas: la tarjeta de saludo
            // (altura fija, escalada por Theme.Px), un separador y el cuerpo con métricas + calendario.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
                BackColor = Theme.Bg, Margin = new Padding(0), Padding = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Only the card row goes through Theme.Px; the 16-pixel spacer row is absolute and
            // unscaled, and the body row takes whatever height is left.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.Px(132)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 16));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);

            root.Controls.Add(BuildSaludo(), 0, 0);
            root.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Margin = new Padding(0) }, 0, 1);

            // --- Cuerpo: métricas (izquierda, reparto proporcional) y calendario (derecha) ---
            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
                BackColor = Theme.Bg, Margin = new Padding(0), Padding = new Padding(0)
            };
            // The two percentages add up to 100, so the metrics get 42% of the body width and the
            // calendar 58%.
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f)); // izquierda: 42%
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f)); // derecha: 58%
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Métricas: se reparten la columna de forma proporcional.
            var left = BuildCards();
            left.Dock = DockStyle.Fill;
            // The right margin leaves a 12-pixel gap between the metric grid and the calendar.
            left.Margin = new Padding(0, 0, 12, 0);

            // Calendario en un panel redondeado, sobre un fondo igual al del resto:
            // el redondeo se ve recortando las esquinas sobre ese fondo.
            var calHolder = new RoundedPanel
            {
                Dock = DockStyle.Fill, CornerRadius = 10, FillColor = Theme.Surface,
                BackColor = Theme.Bg, BorderColor = Theme.Border, BorderSize = 1,
                Margin = new Padding(0), Padding = new Padding(0)
            };
            // Stored so that RefreshData and SetRestriccionCarreras can reach the calendar after
            // construction.
            _calendario = new CalendarioExamenes { Dock = DockStyle.Fill, Margin = new Padding(0) };
            calHolder.Controls.Add(_calendario);

            body.Controls.Add(left, 0, 0);
            body.Controls.Add(calHolder, 1, 0);
            root.Controls.Add(body, 0, 2);
        }

        // =============================================================
        //  Saludo (grande) — la marca va en una columna junto a él
        // =============================================================

        private Control BuildSaludo()
        {
            // --- Tarjeta de saludo ---
            var card = new RoundedPanel
            {
                Dock = DockStyle.Fill, CornerRadius = 10, FillColor = Theme.Surface,
                BackColor = Theme.Bg, BorderColor = Theme.Border, BorderSize = 1,
                Margin = new Padding(0), Padding = new Padding(0)
            };

            _saludo.Location = new Point(24, 22);
            card.Controls.Add(_saludo);

            _subSaludo.Location = new Point(24, 58);
            card.Controls.Add(_subSaludo);

            var descripcion = Theme.Label(
                L10n.T("Resumen general del sistema con la información más relevante del ciclo lectivo."),
                9f, Theme.Muted, FontStyle.Regular, Theme.Surface);
            descripcion.Location = new Point(24, 86);
            card.Controls.Add(descripcion);

            // Starts with the placeholder text; RefreshData replaces it with the current HH:mm
            // time.
            _horaLabel = Theme.Label(L10n.T("Hora local · ") + "--:--", 8.5f, Theme.Muted, FontStyle.Regular, Theme.Surface);
            _horaLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            card.Controls.Add(_horaLabel);
            // Recomputes the position on each card resize so the label sits 24 pixels from the
            // right edge and 30 from the bottom, regardless of the anchor set just before.
            card.Resize += (_, _) => _horaLabel.Location = new Point(card.Width - _horaLabel.Width - 24, card.Height - 30);

            // Marca arriba a la derecha
            var brand = BuildMarca();
            // Must equal the sum of the two column widths in BuildMarca, 44 + 151, or the brand
            // block will not line up 24 pixels from the right edge.
            int brandW = 195;
            // card.Width may not be final yet at this point, so the Resize handler below
            // recomputes the same position once the layout sizes the card.
            brand.Location = new Point(card.Width - brandW - 24, 20);
            card.Resize += (_, _) => brand.Location = new Point(card.Width - brandW - 24, 20);

            card.Controls.Add(brand);
            return card;
        }

        // Isotipo + imagen de marca: en el tema claro el isotipo se tiñe
        // con el color primario.
        private static Control BuildMarca()
        {
            // AutoSize with fixed columns and a 66-pixel row gives a 195 by 66 block that
            // BuildSaludo positions by hand.
            var t = new TableLayoutPanel
            {
                ColumnCount = 2, RowCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Theme.Surface, Margin = new Padding(0), Padding = new Padding(0),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 151));
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));

            var logo = new IsotipoLogo
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 7, 0, 7)
            };
            t.Controls.Add(logo, 0, 0);

            var brandImage = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Margin = new Padding(10, 1, 0, 1),
                Image = CargarImagen("digitalmente.png")
            };
            t.Controls.Add(brandImage, 1, 0);
            return t;
        }

        /// <summary>
        /// Returns null when the resource is missing or any exception is thrown; callers tolerate
        /// this, and the PictureBox or logo simply shows nothing.
        /// </summary>
        private static Image CargarImagen(string nombre)
        {
            try
            {
                using var stream = AppResources.Open("Resources." + nombre);
                if (stream == null) return null;
                using var original = new Bitmap(stream);
                // Copies the decoded image into a new Bitmap so the result no longer depends on
                // the stream, which is disposed when this method returns. A GDI+ Bitmap built from
                // a stream needs that stream to stay open for its lifetime.
                return new Bitmap(original);
            }
            catch
            {
                return null;
            }
        }

        private Control BuildCards()
        {
            // --- Fila de tarjetas de métricas (2 columnas x 3 filas) ---
            var cards = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3,
                BackColor = Theme.Bg, Margin = new Padding(0), Padding = new Padding(0)
            };
            for (int c = 0; c < 2; c++) cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            // Three rows of 100/3 percent each, so the six cards share the column height equally.
            for (int r = 0; r < 3; r++) cards.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / 3));

            var built = new[]
            {
                BuildStatCard(L10n.T("Alumnos"), "\uE7FD", Theme.PrimaryLight, Theme.Primary, L10n.T("Matrícula"),
                    Theme.Muted, L10n.T("Alumnos cargados en el sistema"), DashboardDestination.Notas),
                BuildStatCard(L10n.T("Carreras"), "\uE80C", Theme.PrimaryLight, Theme.Primary, L10n.T("Planes"),
                    Theme.Muted, L10n.T("Carreras disponibles"), DashboardDestination.Materias),
                BuildStatCard(L10n.T("Promedio de Notas"), "\uE85C", Theme.PrimaryLight, Theme.Primary, L10n.T("Escala 1-10"),
                    Theme.Muted, L10n.T("Promedio general de calificaciones"), DashboardDestination.Notas),
                BuildStatCard(L10n.T("Notas Aprobadas"), "\uE86C", Theme.GreenBg, Theme.Green, L10n.T("≥ 4"),
                    Theme.Green, L10n.T("Notas con calificación aprobada"), DashboardDestination.Notas),
                BuildStatCard(L10n.T("Asistencia"), "\uE614", Theme.PrimaryLight, Theme.Primary, L10n.T("Promedio"),
                    Theme.Muted, L10n.T("Presentismo medio de los alumnos"), DashboardDestination.Asistencia),
                BuildStatCard(L10n.T("Materias"), "\uEA19", Theme.PrimaryLight, Theme.Primary, L10n.T("Total"),
                    Theme.Muted, L10n.T("Materias de todos los planes"), DashboardDestination.Materias),
            };
            for (int i = 0; i < built.Length; i++)
            {
                built[i].Dock = DockStyle.Fill;
                // Fills the grid row by row, two cards per row: for example, i = 3 gives r = 1 and
                // c = 1.
                int r = i / 2, c = i % 2;
                // Puts a 6-pixel margin only on inner edges, which gives 12-pixel gaps between
                // cards while the outer edges stay flush. For i = 3 this yields left 6, top 6,
                // right 0, bottom 6.
                built[i].Margin = new Padding(c == 0 ? 0 : 6, r == 0 ? 0 : 6, c == 1 ? 0 : 6, r == 2 ? 0 : 6);
                cards.Controls.Add(built[i], c, r);
            }

            return cards;
        }

        private RoundedPanel BuildStatCard(string title, string iconGlyph, Color iconBg, Color iconFg,
            string deltaDefault, Color deltaColor, string subtitle, DashboardDestination destino)
        {
            var card = new RoundedPanel
            {
                CornerRadius = 10, FillColor = Theme.Surface, BackColor = Theme.Bg,
                BorderColor = Theme.Border, BorderSize = 1, HoverBorderColor = Theme.PrimaryLight,
                Margin = new Padding(0), Padding = new Padding(0)
            };

            var lblTitle = Theme.Label(title, 8.5f, Theme.Muted, FontStyle.Regular, Theme.Surface);
            lblTitle.Location = new Point(14, 12);
            card.Controls.Add(lblTitle);
            // Ajusta el título al ancho de la tarjeta, descontando la caja del icono.
            Theme.FitCardTitle(lblTitle, card, 14 + 32 + 22);

            // Caja del icono (cuadrado redondeado de color) con glifo centrado
            var iconBox = new RoundedPanel
            {
                Size = new Size(32, 32), CornerRadius = 8, FillColor = iconBg,
                BackColor = Theme.Surface, Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            var icono = Theme.Glyph(iconGlyph, 12f, iconFg, Color.Transparent);
            icono.AutoSize = false;
            icono.Dock = DockStyle.Fill;
            icono.TextAlign = ContentAlignment.MiddleCenter;
            iconBox.Controls.Add(icono);
            // Width - 46 leaves the 32-pixel box with a 14-pixel margin; the Resize handler
            // repeats this because the card has no final size when this runs.
            iconBox.Location = new Point(card.Width - 46, 12); // 14px de margen del borde derecho
            card.Resize += (_, _) => iconBox.Location = new Point(card.Width - 46, 12);
            card.Controls.Add(iconBox);

            // Valor grande + indicador de cambio lado a lado (fila de origen 36)
            var lblValue = Theme.Label("", 18f, Theme.Text, FontStyle.Bold, Theme.Surface);
            lblValue.Margin = new Padding(0, 0, 8, 0);

            var lblDelta = Theme.Label(deltaDefault, 8.5f, deltaColor, FontStyle.Bold, Theme.Surface);
            // The 9-pixel top margin lowers the smaller bold delta text so it sits alongside the
            // 18-point value in the same FlowLayoutPanel row.
            lblDelta.Margin = new Padding(0, 9, 0, 0);

            var valueRow = new FlowLayoutPanel
            {
                Location = new Point(10, 36), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false, BackColor = Theme.Surface, Margin = new Padding(0), Padding = new Padding(0)
            };
            valueRow.Controls.Add(lblValue);
            valueRow.Controls.Add(lblDelta);
            card.Controls.Add(valueRow);

            var lblSub = Theme.Label(subtitle, 8.5f, Theme.Muted, FontStyle.Regular, Theme.Surface);
            lblSub.Location = new Point(14, 84);
            card.Controls.Add(lblSub);
            // Brought to the front so the caption stays visible if the auto-sized value row grows
            // down to its y = 84 position.
            lblSub.BringToFront();
            // Lo mismo para la leyenda.
            Theme.FitCardLine(lblSub, card, 28);

            // The position in _stats is fixed by the order of the BuildStatCard calls in
            // BuildCards.
            _stats.Add((lblValue, lblDelta, lblSub));

            // Wired last because WireClick only covers children that already exist; a control
            // added after this line would not raise CardClicked.
            WireClick(card, () => CardClicked?.Invoke(destino));

            return card;
        }

        /// <summary>
        /// Walks the control tree recursively, giving each control a hand cursor and a Click
        /// handler that runs the same action, so a click on any label or icon counts as a click on
        /// the card.
        /// </summary>
        private static void WireClick(Control control, Action action)
        {
            control.Cursor = Cursors.Hand;
            control.Click += (_, _) => action();
            foreach (Control child in control.Controls)
                WireClick(child, action);
        }

        private sealed class IsotipoLogo : Control
        {
            /// <summary>
            /// These three fields are static, so every logo instance shares one image. _cacheListo
            /// stays true even when loading failed, so a missing image is not retried until
            /// Theme.IsDark changes.
            /// </summary>
            private static bool _cacheListo;
            private static bool _cacheOscuro;
            private static Image _cache;

            public IsotipoLogo()
            {
                SetStyle(ControlStyles.SupportsTransparentBackColor, true);
                DoubleBuffered = true;
                BackColor = Color.Transparent;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var original = Cargar();
                if (original == null) return;

                // Scales to fit while keeping the aspect ratio, then centers the result. Example:
                // a 100x80 image in a 44x52 control (the 66-pixel row minus 7 + 7 margin) gives
                // ratio 0.44 and a 44x35 target at y = 8.
                float ratio = Math.Min((float)Width / original.Width, (float)Height / original.Height);
                // Math.Max keeps the target at least 1 pixel in each direction, even for a very
                // small control.
                int ancho = Math.Max(1, (int)Math.Round(original.Width * ratio));
                int alto = Math.Max(1, (int)Math.Round(original.Height * ratio));
                var destino = new Rectangle((Width - ancho) / 2, (Height - alto) / 2, ancho, alto);

                e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                e.Graphics.DrawImage(original, destino);
            }

            private static Image Cargar()
            {
                // Reuses the cached image only while the theme's dark flag matches the one it was
                // built for; switching theme disposes the old image and rebuilds it.
                if (_cacheListo && _cacheOscuro == Theme.IsDark)
                    return _cache;

                _cache?.Dispose();
                _cacheOscuro = Theme.IsDark;
                _cacheListo = true;
                // Cleared before loading so that a failed load leaves null rather than the image
                // that was just disposed.
                _cache = null;

                using var original = CargarImagen("isotipo.png");
                if (original == null) return null;

                // Copied in the dark theme because original is disposed when this method returns;
                // in the light theme the tinted bitmap is already a new image.
                _cache = Theme.IsDark ? new Bitmap(original) : Tintar(original, Theme.Primary);
                return _cache;
            }

            /// <summary>
            /// The color matrix zeroes every source color channel, keeps alpha unchanged and adds
            /// the target color through the translation row. Each pixel therefore becomes the given
            /// color at the original pixel's opacity, which turns the image into a flat silhouette.
            /// </summary>
            private static Bitmap Tintar(Image original, Color color)
            {
                var tintado = new Bitmap(original.Width, original.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using var g = Graphics.FromImage(tintado);
                var matrix = new System.Drawing.Imaging.ColorMatrix(new[]
                {
                    new float[] { 0, 0, 0, 0, 0 },
                    new float[] { 0, 0, 0, 0, 0 },
                    new float[] { 0, 0, 0, 0, 0 },
                    new float[] { 0, 0, 0, 1, 0 },
                    new float[] { color.R / 255f, color.G / 255f, color.B / 255f, 0, 1 }
                });
                using var atributos = new System.Drawing.Imaging.ImageAttributes();
                atributos.SetColorMatrix(matrix);
                g.DrawImage(
                    original,
                    new Rectangle(0, 0, original.Width, original.Height),
                    0, 0, original.Width, original.Height,
                    GraphicsUnit.Pixel,
                    atributos);
                return tintado;
            }
        }
    }
}
