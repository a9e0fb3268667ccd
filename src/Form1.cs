/*
 * Main window that hosts the top bar, the side navigation and a content panel whose views depend
 * on the user's role. An administrator gets the dashboard plus student, subject and user views at
 * nav indexes 0 to 3. Any other role gets the dashboard plus the grades view at indexes 0 and 1.
 * Language changes, font scale changes and data imports all rebuild these views through BuildViews
 * and ConfigureForRole, then return to the saved _currentNav index. Closing leaves DialogResult as
 * Retry for logout and OK otherwise, and OnLoad starts a fade-in timer and a five-second dashboard
 * refresh timer.
 */
using System.ComponentModel;
using System.Linq;

namespace App1
{
    [DesignerCategory("Form")]
    public partial class Form1 : Form
    {
        // Animación y refresco en vivo
        private System.Windows.Forms.Timer _fadeTimer;
        /// <summary>
        /// Both timers stay null until OnLoad creates them, which is why OnFormClosing disposes
        /// them with the null-conditional operator.
        /// </summary>
        private System.Windows.Forms.Timer _liveTimer;

        // Sesión y vistas
        private readonly Usuario _usuario;
        /// <summary>
        /// Fixed at construction. It decides which views BuildViews creates, so the fields for the
        /// other role's views stay null and every role branch must check it before touching them.
        /// </summary>
        private readonly bool _esAdmin;
        /// <summary>
        /// A new instance replaces this on every BuildViews, so code that runs later must read the
        /// field rather than keep an old reference.
        /// </summary>
        private DashboardView _dashboard;
        /// <summary>
        /// Set only by OnCerrarSesion, so OnFormClosing does not overwrite the Retry result with
        /// OK.
        /// </summary>
        private bool _logoutRequested;
        /// <summary>
        /// Last index passed to OnNavChanged. Rebuilds copy it first because ConfigureForRole
        /// navigates to 0 and overwrites it.
        /// </summary>
        private int _currentNav;

        /// <summary>
        /// Creates a user with the translated administrator name and Rol "admin", then runs the
        /// same setup as a login.
        /// </summary>
        public Form1() : this(new Usuario { Nombre = L10n.T("Administrador"), Rol = "admin" }) { }

        /// <summary>
        /// The order matters. contentPanel exists only after InitializeComponent, BuildViews must
        /// create the views before ConfigureForRole uses them, and the greeting needs the dashboard
        /// that BuildViews creates.
        /// </summary>
        public Form1(Usuario usuario)
        {
            // Solo se usa con el login
            _usuario = usuario;
            // Captured before BuildViews, because it decides which view set is created.
            _esAdmin = usuario.EsAdmin;
            InitializeComponent();
            UiFit.Enable(this);
            Icon = AppIcon.Value;
            Text = L10n.T("EduGestionAR - Sistema Gestion Escolar (DEMO)");

            // Crea las pantallas del panel central
            BuildViews();

            // Arranca maximizado
            WindowState = FormWindowState.Maximized;

            // sideNav1 and topBar1 are never rebuilt, so these subscriptions are made once here
            // and survive every view rebuild.
            sideNav1.NavChanged += OnNavChanged;
            // Suscribir al evento global de cambio de idioma
            L10n.Changed += OnLanguageChanged;

            // Exit sets OK before closing. OnFormClosing would also set OK here, because no logout
            // was requested.
            topBar1.SalirRequested += () =>
            {
                DialogResult = DialogResult.OK;
                Close();
            };
            topBar1.CerrarSesionRequested += OnCerrarSesion;
            topBar1.ThemePreferenceRequested += OnThemePreferenceChanged;
            topBar1.FontScaleRequested += OnFontScaleRequested;
            topBar1.ExportarDatosRequested += OnExportarDatosRequested;
            topBar1.ImportarDatosRequested += OnImportarDatosRequested;
            topBar1.ExportarTodoRequested += OnExportarTodoRequested;
            topBar1.ImportarTodoRequested += OnImportarTodoRequested;
            topBar1.ManualRequested += Ayuda.AbrirManual;
            // Restaurar (exportar/importar) requiere ser admin
            topBar1.DatosCompletosDisponibles = _esAdmin;
            // Runs again after every rebuild so the bar shows the user's name and role label.
            topBar1.Configure(_usuario.Nombre, _usuario.RolLabel);

            // Navegación según rol del usuario
            ConfigureForRole();
            // Must follow ConfigureForRole, which has already shown the dashboard by navigating to
            // index 0.
            _dashboard.Saludar(_usuario.Nombre, _usuario.RolLabel);
        }

        /// <summary>
        /// Disposing a control removes it from contentPanel.Controls, so the count drops on each
        /// pass and the loop always takes index 0 until the panel is empty.
        /// </summary>
        private void BuildViews()
        {
            // Every rebuild disposes and replaces all views and the dashboard. Handlers are attached
            // again to the new instances.
            while (contentPanel.Controls.Count > 0) contentPanel.Controls[0].Dispose();

            // Starts hidden like every other view. Only OnNavChanged decides which one is visible.
            _dashboard = new DashboardView
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Bg,
                Padding = new Padding(24, 20, 24, 24),
                Visible = false
            };
            _dashboard.CardClicked += OnDashboardCardClicked;
            contentPanel.Controls.Add(_dashboard);

            if (_esAdmin)
            {
                // Administrador: panel de alumnos, materias y docentes
                alumnosSection1 = BuildView(new AlumnosSectionView());
                materiasView1 = BuildView(new MateriasView());
                docentesView1 = BuildView(new DocentesView());
                // Un cambio de materias debe reflejarse en Alumnos y Notas.
                materiasView1.CarrerasChanged += () =>
                {
                    // Reads alumnosSection1 when the event fires, so it reaches the section
                    // created in the same rebuild as materiasView1.
                    alumnosSection1.Alumnos.RefreshCarreras();
                    alumnosSection1.Notas.RefreshCarreras();
                };
            }
            else
            {
                // Profesor: solo carga de notas (restringido a sus materias)
                notasView1 = BuildView(new NotasView());
            }
        }

        /// <summary>
        /// Returns the view with its concrete type so the typed fields can be assigned directly.
        /// Every view gets the same dock, background and padding as the dashboard and starts
        /// hidden.
        /// </summary>
        private T BuildView<T>(T view) where T : UserControl
        {
            view.Dock = DockStyle.Fill;
            view.BackColor = Theme.Bg;
            view.Padding = new Padding(24, 20, 24, 24);
            view.Visible = false;
            // Adding the view to contentPanel lets the next BuildViews dispose it.
            contentPanel.Controls.Add(view);
            return view;
        }

        /// <summary>
        /// Same rebuild as RefrescarVistas, plus the window title and theme menu. The index is
        /// copied first because ConfigureForRole resets _currentNav to 0.
        /// </summary>
        private void OnLanguageChanged()
        {
            // Guardar la posición actual y reconstruir
            int idx = _currentNav;
            Text = L10n.T("EduGestionAR - Sistema Gestion Escolar (DEMO)");

            // Reconstruye vistas/nav respetando el rol del usuario
            BuildViews();
            // The new controls get only Theme.Bg from BuildViews, so the full current theme is
            // applied to the whole form again.
            Theme.ApplyTheme(Theme.IsDark, this);
            topBar1.Configure(_usuario.Nombre, _usuario.RolLabel);

            ConfigureForRole();
            // Returns to the section that was open before the rebuild, replacing the reset to 0.
            OnNavChanged(idx);
            _dashboard.Saludar(_usuario.Nombre, _usuario.RolLabel);
            // When no theme preference is saved, LoadTheme gives null and the menu marks "system".
            topBar1.UpdateThemeMenu(Settings.LoadTheme() ?? "system");
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // L10n.Changed is a static event. Without this line it would keep a reference to the
            // closed form and rebuild its views on later language changes.
            L10n.Changed -= OnLanguageChanged;
            // The timers would keep a closed form alive and refreshing its dashboard.
            _fadeTimer?.Dispose();
            _liveTimer?.Dispose();
            // Salir definitivo: cierra también el login
            if (!_logoutRequested) DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// The order of nav items must match the indexes in OnNavChanged: for admins Inicio 0,
        /// Alumnos 1, Materias 2, Usuarios 3; for others Inicio 0 and the grades view 1.
        /// </summary>
        private void ConfigureForRole()
        {
            if (_esAdmin)
            {
                sideNav1.SetItems(
                    (L10n.T("Inicio"), "\uE80F"),
                    (L10n.T("Alumnos"), "\uE7FD"),
                    (L10n.T("Materias"), "\uEA19"),
                    (L10n.T("Usuarios"), "\uF233"));
                OnNavChanged(0);
            }
            else
            {
                sideNav1.SetItems(
                    (L10n.T("Inicio"), "\uE80F"),
                    (L10n.T("Mis Materias y Notas"), "\uE85C"));
                // Queried again on every rebuild, because the new NotasView instance needs the
                // professor's subject restriction set again.
                var mias = Database.GetMateriasProfesor(_usuario.Id);
                notasView1.SetRestriccionMaterias(mias);
                // The career of each subject, without duplicates.
                _dashboard.SetRestriccionCarreras(Database.GetMateriasConCarrera(_usuario.Id).Select(m => m.carrera).Distinct().ToList());
                // Both branches end on the dashboard, which sets _currentNav to 0.
                OnNavChanged(0);
            }
        }

        /// <summary>
        /// The flag must be set before Close, because OnFormClosing checks it while the form
        /// closes.
        /// </summary>
        private void OnCerrarSesion()
        {
            // Cierra sesión y vuelve al login sin cerrar la app
            _logoutRequested = true;
            Sesion.Cerrar();
            DialogResult = DialogResult.Retry;
            Close();
        }

        private void ApplyTheme(bool dark)
        {
            // Aplica los colores al formulario y controles
            Theme.ApplyTheme(dark, this);
        }

        private void OnThemePreferenceChanged(string pref)
        {
            // Guarda la preferencia para recordarla entre ejecuciones
            bool dark = pref == "dark" || (pref != "light" && Theme.SystemUsesDarkTheme());
            Settings.SaveTheme(pref);
            ApplyTheme(dark);
            topBar1.UpdateThemeMenu(pref);
        }

        /// <summary>
        /// A scale within 0.001 of the current one only syncs the menu check and skips the costly
        /// rebuild.
        /// </summary>
        private void OnFontScaleRequested(float scale)
        {
            float prev = Theme.FontScale;
            if (Math.Abs(scale - prev) < 0.001f)
            {
                topBar1.UpdateFontScaleMenu(scale);
                return;
            }
            // Relative factor for fonts that are already scaled. For example, going from 1.25 to
            // 1.0 gives 0.8, which brings a 10-point font at 1.25 (12.5 points) back to 10.
            float ratio = scale / prev;
            Theme.FontScale = scale;
            Settings.SaveFontScale(scale);
            // Escala solo la barra superior y la lateral (su fuente es del Diseñador y no la
            // actualiza el diagramador); el contenido lo reajusta el diagramador al reconstruir.
            UiFit.ScaleFonts(topBar1, ratio);
            UiFit.ScaleFonts(sideNav1, ratio);
            // Rebuilds the content views so they pick up the new Theme.FontScale.
            RefrescarVistas();
            topBar1.UpdateFontScaleMenu(scale);
        }

        private void OnDashboardCardClicked(DashboardDestination destino)
        {
            // Professors have only the grades view, so any card opens index 1.
            if (!_esAdmin)
            {
                OnNavChanged(1);
                return;
            }
            switch (destino)
            {
                case DashboardDestination.Materias:
                    OnNavChanged(2);
                    break;
                case DashboardDestination.Asistencia:
                    OnNavChanged(1);
                    // Navigating first makes the section visible and refreshes it, then the
                    // sub-view is chosen.
                    alumnosSection1.Mostrar(3);
                    break;
                default:
                    OnNavChanged(1);
                    alumnosSection1.Mostrar(1);
                    break;
            }
        }

        /// <summary>
        /// Every view is hidden unless its index matches, so an index out of range leaves the panel
        /// empty. Only the view that becomes visible reloads its data.
        /// </summary>
        private void OnNavChanged(int index)
        {
            _currentNav = index;
            if (_esAdmin)
            {
                _dashboard.Visible = index == 0;
                alumnosSection1.Visible = index == 1;
                materiasView1.Visible = index == 2;
                docentesView1.Visible = index == 3;
                sideNav1.Select(index);
                if (index == 0) _dashboard.RefreshData();
                if (index == 1) alumnosSection1.RefreshData();
                if (index == 2) materiasView1.RefreshData();
                if (index == 3) docentesView1.RefreshData();
            }
            else
            {
                _dashboard.Visible = index == 0;
                notasView1.Visible = index == 1;
                sideNav1.Select(index);
                if (index == 0) _dashboard.RefreshData();
                if (index == 1) notasView1.RefreshData();
            }
        }

        private void OnNuevoAlumno()
        {
            // Salta al módulo Alumnos y dispara "Nuevo alumno"
            OnNavChanged(1);
            // Admin only, because alumnosSection1 is null for other roles.
            alumnosSection1.Alumnos.NuevoAlumno();
        }

        // ------------------------------------------------------------------
        // Exportar/importar datos a CSV (archivos plaintext comunes)
        // ------------------------------------------------------------------
        private void OnExportarDatosRequested(string clave)
        {
            // Exporta un conjunto de datos a un archivo .csv
            var c = CsvDatos.Buscar(clave);
            // An unknown key returns silently without opening a dialog.
            if (c == null) return;
            using var dlg = new SaveFileDialog
            {
                Filter = "CSV|*.csv",
                FileName = c.Archivo,
                InitialDirectory = CarpetaDatosInicial(),
                Title = L10n.F("Exportar {0}", L10n.T(c.Titulo))
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // Returns the number of records written, shown with N0 grouping, for example 1234
                // as "1,234" in cultures that use that separator.
                int n = CsvDatos.Exportar(c, dlg.FileName);
                MessageBox.Show(this, L10n.F("Se exportaron {0:N0} registros de {1} a\n{2}", n, L10n.T(c.Titulo), dlg.FileName),
                    L10n.T("Datos exportados"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MostrarErrorCsv(L10n.T("No se pudo exportar: "), ex); }
        }

        private void OnImportarDatosRequested(string clave)
        {
            // Importa un conjunto de datos desde un archivo .csv
            var c = CsvDatos.Buscar(clave);
            if (c == null) return;
            using var dlg = new OpenFileDialog
            {
                Filter = "CSV|*.csv",
                InitialDirectory = CarpetaDatosInicial(),
                Title = L10n.F("Importar {0}", L10n.T(c.Titulo))
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                var archivo = CsvDatos.LeerArchivo(dlg.FileName);
                // The automatic column mapping is only a proposal. The dialog below lets the user
                // confirm the mapping before anything is imported.
                var trabajo = new ImportacionCsv(c, archivo, CsvDatos.MapeoAutomatico(c, archivo));
                // Returns false on cancel, and then ImportarVarios is never called.
                if (!ImportarDatosDialog.Show(this, new[] { trabajo })) return;
                var r = CsvDatos.ImportarVarios(new[] { trabajo });
                // Rebuilds the views before the summary so the screen already shows the imported
                // rows.
                DespuesDeImportar();
                MessageBox.Show(this, L10n.F("Se importaron {0:N0} registros de {1} ({2:N0} nuevos, {3:N0} actualizados).",
                    r.Leidos, L10n.T(c.Titulo), r.Nuevos, r.Actualizados),
                    L10n.T("Datos importados"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MostrarErrorCsv(L10n.T("No se pudo importar: "), ex); }
        }

        private void OnExportarTodoRequested()
        {
            // Exporta todos los datos a una carpeta (seleccionada por el usuario)
            using var dlg = new FolderBrowserDialog
            {
                Description = L10n.F("Seleccione dónde crear la carpeta \"{0}\"", CsvDatos.NombreCarpeta),
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true,
                SelectedPath = CarpetaDatosInicial()
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // The summary and the open-folder offer use r.Carpeta from ExportarTodo, not the
                // path chosen in the dialog.
                var r = CsvDatos.ExportarTodo(dlg.SelectedPath);
                if (MessageBox.Show(this, L10n.F("Se exportaron {0} archivos CSV a\n{1}\n\n¿Desea abrir la carpeta?",
                        r.Archivos.Count, r.Carpeta),
                        L10n.T("Datos exportados"), MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    AbrirCarpeta(r.Carpeta);
            }
            catch (Exception ex) { MostrarErrorCsv(L10n.T("No se pudo exportar: "), ex); }
        }

        private void OnImportarTodoRequested()
        {
            // Restaura todos los datos leyendo los .csv de la carpeta seleccionada
            using var dlg = new FolderBrowserDialog
            {
                Description = L10n.F("Seleccione la carpeta \"{0}\"", CsvDatos.NombreCarpeta),
                UseDescriptionForTitle = true,
                SelectedPath = CarpetaDatosInicial()
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // A null result means no usable folder was found, so the user is warned and no file is
            // read.
            var carpeta = CsvDatos.ResolverCarpetaImportacion(dlg.SelectedPath);
            if (carpeta == null)
            {
                MessageBox.Show(this, L10n.F("No se encontraron archivos CSV de EduGestionAR en:\n{0}", dlg.SelectedPath),
                    L10n.T("Importar datos"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                var trabajos = new List<ImportacionCsv>();
                var faltantes = new List<string>();
                // A missing file does not stop the other datasets. Its name is collected and
                // reported in the final message.
                foreach (var c in CsvDatos.Conjuntos)
                {
                    string path = Path.Combine(carpeta, c.Archivo);
                    if (!File.Exists(path)) { faltantes.Add(c.Archivo); continue; }
                    var archivo = CsvDatos.LeerArchivo(path);
                    trabajos.Add(new ImportacionCsv(c, archivo, CsvDatos.MapeoAutomatico(c, archivo)));
                }
                // This can happen when the folder was resolved but none of the expected files
                // exist in it.
                if (trabajos.Count == 0)
                {
                    MessageBox.Show(this, L10n.F("No se encontraron archivos CSV de EduGestionAR en:\n{0}", carpeta),
                        L10n.T("Importar datos"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (!ImportarDatosDialog.Show(this, trabajos)) return;
                var r = CsvDatos.ImportarVarios(trabajos);
                DespuesDeImportar();
                string msg = L10n.F("Se importaron {0:N0} registros ({1:N0} nuevos, {2:N0} actualizados).",
                    r.Leidos, r.Nuevos, r.Actualizados);
                // For example, with two files missing the summary lists both names and uses the
                // warning icon instead of information.
                if (faltantes.Count > 0) msg += "\n\n" + L10n.F("No se encontraron estos archivos: {0}", string.Join(", ", faltantes));
                MessageBox.Show(this, msg, L10n.T("Datos importados"), MessageBoxButtons.OK,
                    faltantes.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            catch (Exception ex) { MostrarErrorCsv(L10n.T("No se pudo importar: "), ex); }
        }

        /// <summary>
        /// Used as the start location for every file and folder dialog. It checks the data folder
        /// first, then Documents, and returns an empty string when neither exists.
        /// </summary>
        private static string CarpetaDatosInicial()
        {
            // Carpeta de "EduGestionAR - Datos" si existe; si no, Documentos
            var preferida = CsvDatos.CarpetaPredeterminada;
            if (Directory.Exists(preferida)) return preferida;
            var documentos = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return Directory.Exists(documentos) ? documentos : "";
        }

        private static void AbrirCarpeta(string carpeta)
        {
            // UseShellExecute lets the shell open the folder. Any failure is ignored because the
            // export itself has already succeeded.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = carpeta, UseShellExecute = true }); }
            catch { /* sin explorador disponible: no es crítico */ }
        }

        private void MostrarErrorCsv(string prefijo, Exception ex)
        {
            // The caller's translated prefix is joined to the exception message.
            MessageBox.Show(this, prefijo + ex.Message, L10n.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void DespuesDeImportar()
        {
            // Recalcula promedios (una materia puede haber cambiado de promedio mínimo) y refresca
            try { Database.RecalcularTodas(); } catch { /* base de datos no disponible: no es crítico */ }
            RefrescarVistas();
        }

        /// <summary>
        /// Same steps as OnLanguageChanged without the title and theme menu. The index is copied
        /// first because ConfigureForRole navigates to 0.
        /// </summary>
        private void RefrescarVistas()
        {
            int idx = _currentNav;
            BuildViews();
            Theme.ApplyTheme(Theme.IsDark, this);
            topBar1.Configure(_usuario.Nombre, _usuario.RolLabel);
            ConfigureForRole();
            OnNavChanged(idx);
            _dashboard.Saludar(_usuario.Nombre, _usuario.RolLabel);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Toma la preferencia guardada (o el tema del sistema)
            string savedTheme = Settings.LoadTheme();
            // Same rule as OnThemePreferenceChanged, applied to the saved preference, where null
            // also follows the system.
            bool dark = savedTheme == "dark" || (savedTheme != "light" && Theme.SystemUsesDarkTheme());
            ApplyTheme(dark);
            topBar1.UpdateThemeMenu(savedTheme ?? "system");

            // Fade-in from invisible: every 12 ms the opacity rises by 0.08, so 12 ticks reach
            // 0.96 and the 13th is capped at 1.0. The 0.999 check stops the timer and pins the
            // value to exactly 1.0.
            Opacity = 0;
            _fadeTimer = new System.Windows.Forms.Timer { Interval = 12 };
            _fadeTimer.Tick += (s, e2) =>
            {
                Opacity = Math.Min(1.0, Opacity + 0.08);
                if (Opacity >= 0.999) { _fadeTimer.Stop(); Opacity = 1.0; }
            };
            _fadeTimer.Start();

            _liveTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            // Refreshes only while the dashboard is shown. It reads the _dashboard field on each
            // tick, so it keeps working after rebuilds replace the dashboard.
            _liveTimer.Tick += (s, e2) => { if (_dashboard.Visible) _dashboard.RefreshData(); };
            _liveTimer.Start();
        }
    }
}
