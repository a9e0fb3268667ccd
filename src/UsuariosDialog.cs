/*
 * A modal dialog lists users in a grid and lets the operator add, edit and delete them and assign
 * subjects to non-admin users. Each action gets its input from another dialog or a confirmation
 * box, writes through Database, sets _changed and reloads the whole grid from Database. Each row's
 * Tag holds its Usuario, which SelectedUsuario reads back for every action. Open is the only way
 * in: it creates the dialog, shows it modally and disposes it, then reports OK only if some action
 * changed data. Exceptions from Database writes are shown in a message box and leave _changed and
 * the grid untouched.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace App1;

[System.ComponentModel.DesignerCategory("Form")]
public class UsuariosDialog : Form
{
    private readonly DataGridView _grid;
    private readonly Label _info;
    /// <summary>
    /// Set only after a successful add, edit, delete or subject assignment; Open turns it into
    /// DialogResult.OK so the caller knows stored users changed.
    /// </summary>
    private bool _changed;

    /// <summary>
    /// Private, so instances come only from Open, which owns showing and disposal; the grid is
    /// filled before the form is shown.
    /// </summary>
    private UsuariosDialog()
    {
        UiFit.Enable(this);
        Text = L10n.T("Gestión de Usuarios");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Icon = AppIcon.Value;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Theme.Surface;
        Font = Theme.F(9f, FontStyle.Regular);
        ClientSize = new Size(780, 460);

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
            BackColor = Theme.Surface, Margin = new Padding(0), Padding = new Padding(16, 14, 16, 14)
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Three rows: a 40px action bar, the grid taking all remaining height, and a 44px status
        // line.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
        Controls.Add(root);

        // Fila de acciones
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false,
            BackColor = Theme.Surface, Margin = new Padding(0)
        };
        var add = UiFactory.ActionButton(L10n.T("Agregar docente"), "\uE145", Theme.Primary, Color.White, Color.Empty, 140);
        add.Click += (s, e) => Nuevo();
        var edit = UiFactory.ActionButton(L10n.T("Editar docente"), "\uE3C9", Theme.Surface, Theme.Text, Theme.Border, 132);
        edit.Click += (s, e) => Editar();
        var del = UiFactory.ActionButton(L10n.T("Eliminar docente"), "\uE872", Theme.Surface, Theme.Text, Theme.Border, 140);
        del.Click += (s, e) => Eliminar();
        var materias = UiFactory.ActionButton(L10n.T("Asignar materias"), "\uEA19", Theme.Surface, Theme.Text, Theme.Border, 150);
        materias.Click += (s, e) => GestionarMaterias();
        var btnCerrar = UiFactory.ActionButton(L10n.T("Cerrar"), "", Theme.Surface, Theme.Text, Theme.Border, 84);
        btnCerrar.Click += (s, e) => Close();
        // With RightToLeft flow the first control added sits at the right edge, so buttons are
        // added in reverse visual order: Cerrar ends rightmost and "Agregar docente" leftmost.
        actions.Controls.Add(btnCerrar);
        actions.Controls.Add(materias);
        actions.Controls.Add(del);
        actions.Controls.Add(edit);
        actions.Controls.Add(add);
        root.Controls.Add(actions, 0, 0);

        // Grilla
        _grid = new DataGridView { Dock = DockStyle.Fill, Margin = new Padding(0) };
        Theme.StyleGrid(_grid);
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "nombre", HeaderText = L10n.T("NOMBRE"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 30 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "usuario", HeaderText = L10n.T("USUARIO"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 22 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "rol", HeaderText = L10n.T("ROL"), Width = 130 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "materias", HeaderText = L10n.T("MATERIAS"), Width = 90 });
        // Header double-clicks report RowIndex -1 and are ignored; Editar then works from the
        // current selection rather than from e.RowIndex.
        _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Editar(); };
        root.Controls.Add(_grid, 0, 1);

        _info = Theme.Label("", 8.5f, Theme.Muted, FontStyle.Regular, Theme.Surface);
        _info.Dock = DockStyle.Fill;
        _info.TextAlign = ContentAlignment.MiddleLeft;
        root.Controls.Add(_info, 0, 2);

        LoadUsuarios();
    }

    public static DialogResult Open(IWin32Window owner)
    {
        // Forms shown with ShowDialog are not disposed on close, so the using declaration disposes
        // it after it returns.
        using var dlg = new UsuariosDialog();
        dlg.ShowDialog(owner);
        // How the dialog was closed is ignored; the result says only whether any data changed.
        return dlg._changed ? DialogResult.OK : DialogResult.Cancel;
    }

    private void LoadUsuarios()
    {
        var datos = Database.GetUsuarios();
        // Rows are cleared before refilling so repeated reloads do not duplicate entries.
        _grid.Rows.Clear();
        foreach (var u in datos)
        {
            // Admins show a dash because they manage all subjects; other users cost one extra
            // query each, and N0 formats the count with group separators, e.g. 1234 as "1,234" in
            // en-US.
            string materias = u.EsAdmin ? "—" : Database.GetMateriasProfesor(u.Id).Count.ToString("N0");
            int idx = _grid.Rows.Add(u.Nombre, u.UsuarioNombre, u.RolLabel, materias);
            // The Tag maps a row back to its Usuario and Id without reading cell text.
            _grid.Rows[idx].Tag = u;
        }
        // After each reload no row is selected, so every action needs a fresh selection.
        _grid.ClearSelection();
        _info.Text = L10n.F("{0} docente(s)", datos.Count);
    }

    private Usuario? SelectedUsuario()
    {
        // Returns null with no selection; with several rows selected only the first is used.
        if (_grid.SelectedRows.Count == 0) return null;
        return _grid.SelectedRows[0].Tag as Usuario;
    }

    private void Nuevo()
    {
        // False and null open the entry dialog for a new user; a null result means the user
        // cancelled.
        var data = UsuarioDialog.Show(this, false, null);
        if (data == null) return;
        try
        {
            Database.AddUsuario(data.Value.usuario, data.Value.password, data.Value.nombre, data.Value.rol);
            _changed = true;
            LoadUsuarios();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, L10n.T("No se pudo guardar: ") + ex.Message, L10n.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void Editar()
    {
        var u = SelectedUsuario();
        if (u == null)
        {
            MessageBox.Show(this, L10n.T("Seleccione un docente."), L10n.T("Editar"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // True and the selected user open the same dialog in edit mode for that user.
        var data = UsuarioDialog.Show(this, true, u);
        if (data == null) return;
        try
        {
            Database.UpdateUsuario(u.Id, data.Value.usuario, data.Value.password, data.Value.nombre, data.Value.rol);
            _changed = true;
            LoadUsuarios();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, L10n.T("No se pudo actualizar: ") + ex.Message, L10n.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void Eliminar()
    {
        var u = SelectedUsuario();
        // Unlike Editar, no selection here returns silently without a message.
        if (u == null) return;
        // Blocks deleting the logged-in account; with no session user the comparison is false and
        // the check passes.
        if (Sesion.Usuario?.Id == u.Id)
        {
            MessageBox.Show(this, L10n.T("No puede eliminar el usuario con el que está conectado."), L10n.T("No se puede eliminar"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Keeps at least one administrator; the count comes from the database, and the
        // short-circuit skips that query for non-admins.
        if (u.EsAdmin && Database.CountAdmins() <= 1)
        {
            MessageBox.Show(this, L10n.T("Debe existir al menos un administrador."), L10n.T("No se puede eliminar"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Any answer other than Yes cancels the deletion.
        if (MessageBox.Show(this, L10n.F("¿Eliminar el usuario \"{0}\"?", u.Nombre), L10n.T("Confirmar"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            Database.DeleteUsuario(u.Id);
            _changed = true;
            LoadUsuarios();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, L10n.T("No se pudo eliminar: ") + ex.Message, L10n.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void GestionarMaterias()
    {
        var u = SelectedUsuario();
        if (u == null)
        {
            MessageBox.Show(this, L10n.T("Seleccione un docente."), L10n.T("Materias"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (u.EsAdmin)
        {
            MessageBox.Show(this, L10n.T("El administrador gestiona todas las materias."), L10n.T("Materias"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // A true result means assignments were saved, so the grid is reloaded to refresh the
        // MATERIAS count.
        if (MateriasProfesorDialog.Show(this, u))
        {
            _changed = true;
            LoadUsuarios();
        }
    }
}
