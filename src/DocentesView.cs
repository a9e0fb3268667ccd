/*
 * Lists users in a grid filtered by a search box and lets the operator add, edit or delete them,
 * or open subject assignment for the selected one. Build creates the toolbar, grid and count label
 * once. Reload is the one path that fills the grid; it runs from RefreshData, on every search
 * keystroke and after each successful action. Each grid row carries its Usuario object in Tag, and
 * SelectedDocente reads it back, so the action handlers work on the selected record without
 * another lookup. The constructor loads no data, so the grid stays empty until RefreshData is
 * called or the search text changes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App1
{
    /// <summary>
    /// Gestión de docentes. Listado + ABM de usuarios docente.
    /// </summary>
    [System.ComponentModel.DesignerCategory("UserControl")]
    public class DocentesView : UserControl
    {
        /// <summary>
        /// Trimmed search text; when it is empty, Reload shows every user.
        /// </summary>
        string _search = "";

        /// <summary>
        /// Both fields are assigned in Build, which the constructor calls. Reload and
        /// SelectedDocente read them, so neither may run before Build.
        /// </summary>
        DataGridView _grid = null!;
        Label _info = null!;

        public DocentesView()
        {
            BackColor = Theme.Bg;
            Padding   = new Padding(16, 14, 16, 16);
            DoubleBuffered = true;
            // This only builds the controls; rows appear once RefreshData or a search triggers
            // Reload.
            Build();
        }

        /// <summary>
        /// Lets the host rerun Reload, which reads all users from the database again.
        /// </summary>
        public void RefreshData() => Reload();

        // ── Layout ─────────────────────────────────────────────────

        void Build()
        {
            // The rounded card fills the padded view and holds a one-column table: a fixed 96 px
            // toolbar, the grid taking the remaining height, and a 44 px row for the count.
            var card = new RoundedPanel
            {
                Dock = DockStyle.Fill, CornerRadius = 10,
                FillColor = Theme.Surface, BackColor = Theme.Bg,
                BorderColor = Theme.Border, BorderSize = 1,
                Margin = new Padding(0), Padding = new Padding(0)
            };

            var tl = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
                BackColor = Theme.Surface, Margin = new Padding(0), Padding = new Padding(0)
            };
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 96f));   // toolbar (2 filas ajustables)
            tl.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));   // grid
            tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));   // info
            card.Controls.Add(tl);

            tl.Controls.Add(BuildToolbar(), 0, 0);

            _grid = BuildGrid();
            _grid.Dock   = DockStyle.Fill;
            _grid.Margin = new Padding(16, 0, 16, 0);
            tl.Controls.Add(_grid, 0, 1);

            _info = Theme.Label("", 8.5f, Theme.Muted, FontStyle.Regular, Theme.Surface);
            _info.Dock      = DockStyle.Fill;
            _info.TextAlign = ContentAlignment.MiddleRight;
            _info.Margin    = new Padding(16, 0, 16, 0);
            tl.Controls.Add(_info, 0, 2);

            Controls.Add(card);
        }

        Control BuildToolbar()
        {
            var tb = new Panel
            {
                Dock = DockStyle.Fill, BackColor = Theme.Surface,
                Margin = new Padding(0)
            };

            var searchBox = UiFactory.SearchBox(
                L10n.T("Buscar docente por nombre o usuario..."), new Size(260, 36), out TextBox s1);
            // Every keystroke rereads and refilters the whole user list. Because the text is
            // trimmed, a query of only spaces counts as empty.
            s1.TextChanged += (_, __) => { _search = s1.Text.Trim(); Reload(); };
            searchBox.Location = new Point(16, 12);
            tb.Controls.Add(searchBox);

            var nuevo    = UiFactory.ActionButton(L10n.T("Agregar docente"), "\uE145",
                                Theme.Primary, Color.White, Color.Empty, 140);
            var editar   = UiFactory.ActionButton(L10n.T("Editar docente"), "\uE3C9",
                                Theme.Surface, Theme.Text, Theme.Border, 132);
            var eliminar = UiFactory.ActionButton(L10n.T("Eliminar docente"), "\uE872",
                                Theme.Surface, Theme.Text, Theme.Border, 140);
            var materias = UiFactory.ActionButton(L10n.T("Asignar materias"), "\uEA19",
                                Theme.Surface, Theme.Text, Theme.Border, 150);

            nuevo.Click    += (_, __) => Nuevo();
            editar.Click   += (_, __) => Editar();
            eliminar.Click += (_, __) => Eliminar();
            materias.Click += (_, __) => GestionarMaterias();

            tb.Controls.Add(nuevo);
            tb.Controls.Add(editar);
            tb.Controls.Add(eliminar);
            tb.Controls.Add(materias);

            // Places the buttons from right to left starting with materias, so on screen they read
            // Agregar, Editar, Eliminar, Asignar, 8 px apart. The 24 in needW is those three gaps.
            // The 284 is the search box's 16 px left offset plus its 260 px width plus an 8 px
            // gap. When stacked, the buttons go to y = 54, below the 36 px box that starts at y =
            // 12.
            void LayoutBtns()
            {
                // Si no hay espacio suficiente en la fila, apilar verticalmente.
                int needW = nuevo.Width + editar.Width + eliminar.Width + materias.Width + 24;
                int avail = tb.Width - 16;
                // If the buttons keep the widths passed above (140, 132, 140, 150), needW is 586,
                // so avail below 870 (a toolbar narrower than 886 px) stacks them.
                bool stacked = avail - needW < 284;

                int y = stacked ? 54 : 12;
                int right = tb.Width - 16;
                foreach (var b in new[] { materias, eliminar, editar, nuevo })
                {
                    b.Location = new Point(right - b.Width, y);
                    right -= b.Width + 8;
                }
            }

            // Hooked to both events so that the first layout, and not only later resizes,
            // positions the buttons.
            tb.Resize += (_, __) => LayoutBtns();
            tb.Layout += (_, __) => LayoutBtns();
            return tb;
        }

        DataGridView BuildGrid()
        {
            var g = new DataGridView { Dock = DockStyle.Fill, Margin = new Padding(0) };
            Theme.StyleGrid(g);

            // Nombre and Usuario split the spare width 32:24, while Rol and Materias stay fixed.
            // The column order matches the four values Reload passes to Rows.Add.
            g.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "nombre", HeaderText = L10n.T("NOMBRE"),
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 32
            });
            g.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "usuario", HeaderText = L10n.T("USUARIO"),
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 24
            });
            g.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "rol", HeaderText = L10n.T("ROL"), Width = 130
            });
            g.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "materias", HeaderText = L10n.T("MATERIAS"), Width = 90
            });

            // RowIndex is -1 for the header row, so double-clicking a header does not open the
            // editor.
            g.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Editar(); };
            return g;
        }

        // ── Datos ──────────────────────────────────────────────────

        void Reload()
        {
            // Rereads every user on each call. The filter is a case-insensitive substring match on
            // either the display name or the login name.
            var all = Database.GetUsuarios();
            var list = string.IsNullOrEmpty(_search)
                ? all
                : all.Where(u => u.Nombre.Contains(_search, StringComparison.OrdinalIgnoreCase)
                              || u.UsuarioNombre.Contains(_search, StringComparison.OrdinalIgnoreCase))
                     .ToList();

            // The rows are rebuilt from scratch, so any previous selection is lost.
            _grid.Rows.Clear();
            foreach (var d in list)
            {
                // Admins show a dash instead of a count. Every other user costs one
                // GetMateriasProfesor call per reload. The "N0" format adds the culture's group
                // separator, so 1234 appears as 1,234 in an English culture.
                string cantMat = d.EsAdmin ? "—"
                    : Database.GetMateriasProfesor(d.Id).Count.ToString("N0");

                int i = _grid.Rows.Add(d.Nombre, d.UsuarioNombre, d.RolLabel, cantMat);
                // SelectedDocente depends on this Tag holding the Usuario.
                _grid.Rows[i].Tag = d;
            }
            // Nothing stays selected after a reload, so every action needs a fresh selection.
            _grid.ClearSelection();
            _info.Text = L10n.F("{0} docente(s)", list.Count);
        }

        Usuario? SelectedDocente()
        {
            // Only the first selected row is used; a row whose Tag is not a Usuario also yields
            // null.
            if (_grid.SelectedRows.Count == 0) return null;
            return _grid.SelectedRows[0].Tag as Usuario;
        }

        // ── Acciones ───────────────────────────────────────────────

        void Nuevo()
        {
            // A null result means the dialog was cancelled. Otherwise the tuple carries login,
            // password, display name and role.
            var r = UsuarioDialog.Show(this, editing: false);
            if (r == null) return;
            try
            {
                // Reload runs only if the insert succeeds. On an exception the message is shown
                // and the grid keeps its old rows.
                Database.AddUsuario(r.Value.usuario, r.Value.password, r.Value.nombre, r.Value.rol);
                Reload();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, L10n.T("No se pudo guardar: ") + ex.Message,
                    L10n.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        void Editar()
        {
            var d = SelectedDocente();
            if (d == null)
            {
                MessageBox.Show(this, L10n.T("Seleccione un docente."),
                    L10n.T("Editar"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The dialog opens in edit mode with the selected user. The update uses the Id from
            // the grid row, not from the dialog result.
            var r = UsuarioDialog.Show(this, editing: true, d);
            if (r == null) return;
            try
            {
                Database.UpdateUsuario(d.Id, r.Value.usuario, r.Value.password, r.Value.nombre, r.Value.rol);
                Reload();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, L10n.T("No se pudo actualizar: ") + ex.Message,
                    L10n.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        void Eliminar()
        {
            // Unlike Editar, an empty selection returns here without any message.
            var d = SelectedDocente();
            if (d == null) return;

            // no permitir borrarse a uno mismo ni borrar el único admin
            if (Sesion.Usuario?.Id == d.Id)
            {
                MessageBox.Show(this, L10n.T("No puede eliminar el usuario con el que está conectado."),
                    L10n.T("No se puede eliminar"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The admin count is queried fresh at click time. With a count of 1, the last admin
            // cannot be deleted; this check never stops a non-admin.
            if (d.EsAdmin && Database.CountAdmins() <= 1)
            {
                MessageBox.Show(this, L10n.T("Debe existir al menos un administrador."),
                    L10n.T("No se puede eliminar"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Any answer other than Yes aborts the deletion.
            if (MessageBox.Show(this, L10n.F("¿Eliminar el usuario \"{0}\"?", d.Nombre),
                L10n.T("Confirmar"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            // Runs only after the user confirms. A database error here is shown in a message.
            try
            {
                Database.DeleteUsuario(d.Id);
                Reload();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, L10n.T("No se pudo eliminar: ") + ex.Message,
                    L10n.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        void GestionarMaterias()
        {
            var d = SelectedDocente();
            if (d == null)
            {
                MessageBox.Show(this, L10n.T("Seleccione un docente."),
                    L10n.T("Materias"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Admins are refused here, matching the dash that Reload shows in their Materias
            // column.
            if (d.EsAdmin)
            {
                MessageBox.Show(this, L10n.T("El administrador gestiona todas las materias."),
                    L10n.T("Materias"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Reloads only when the dialog returns true, which refreshes the subject count column.
            if (MateriasProfesorDialog.Show(this, d))
                Reload();
        }
    }
}
