/*
 * Shows a modal form for creating or editing a user, with name, login, password and role fields.
 * Its only entry point is the static Show method. Show builds the dialog, runs it modally and, on
 * OK, reads the fields into a tuple, or returns null when the dialog is cancelled. Guardar
 * validates the input before setting DialogResult to OK, which closes the dialog. In edit mode a
 * blank password comes back as null, meaning the password is left as it is.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace App1;

[DesignerCategory("Form")]
public class UsuarioDialog : Form
{
    private readonly TextBox _nombre, _usuario, _clave;
    private readonly ComboBox _rol;
    /// <summary>
    /// Decides whether a blank password is accepted and how Show reports it.
    /// </summary>
    private readonly bool _isEdit;

    /// <summary>
    /// `existing` pre-fills the name, login and role, but never the password.
    /// </summary>
    private UsuarioDialog(bool isEdit, Usuario? existing)
    {
        UiFit.Enable(this);
        _isEdit = isEdit;
        Text = isEdit ? L10n.T("Editar Docente") : L10n.T("Nuevo Docente");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Icon = AppIcon.Value;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Theme.Surface;
        Font = Theme.F(9);
        ClientSize = new Size(420, 300);

        // Grilla 2 columnas: etiqueta y campo alineados.
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 6,
            BackColor = Theme.Surface, Padding = new Padding(16, 14, 16, 14), Margin = new Padding(0)
        };
        // The label column is fixed at 130 pixels and the field column takes the remaining width.
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        for (int i = 0; i < 6; i++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));

        _nombre = Field(L10n.T("Nombre y apellido"));
        _usuario = Field(L10n.T("Usuario de ingreso"));
        _clave = Field(isEdit ? L10n.T("Dejar vacío para no cambiar") : L10n.T("Contraseña"));
        if (isEdit) _clave.PlaceholderText = L10n.T("Dejar vacío para no cambiar");
        _rol = new ComboBox
        {
            Font = Theme.F(9.5f),
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.InputBg,
            ForeColor = Theme.Text,
            Dock = DockStyle.Fill
        };
        // The item order matters: index 1 is read as admin both here (EsAdmin) and in Show, and
        // every other index as profesor.
        _rol.Items.Add(L10n.T("Profesor"));
        _rol.Items.Add(L10n.T("Administrador"));

        int r = 0;
        AddRow(grid, L10n.T("Nombre"), _nombre, r++);
        AddRow(grid, L10n.T("Usuario"), _usuario, r++);
        AddRow(grid, L10n.T("Contraseña"), _clave, r++);
        AddRow(grid, L10n.T("Rol"), _rol, r++);

        // Because the panel flows right to left, Guardar, added first, sits rightmost and Cancelar
        // sits to its left.
        var botones = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false, BackColor = Theme.Surface, Margin = new Padding(0)
        };
        var cancel = UiFactory.ActionButton(L10n.T("Cancelar"), "", Theme.Surface, Theme.Text, Theme.Border, 100);
        // Setting DialogResult on a modal form closes it, so ShowDialog returns Cancel.
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        var save = UiFactory.ActionButton(L10n.T("Guardar"), "\uE5CA", Theme.Primary, Color.White, Color.Empty, 120);
        save.Click += (_, _) => Guardar();
        botones.Controls.Add(save);
        botones.Controls.Add(cancel);
        // By this point r is 4, so the buttons fill row 4 and span both columns.
        grid.Controls.Add(botones, 0, r);
        grid.SetColumnSpan(botones, 2);
        Controls.Add(grid);

        if (existing != null)
        {
            _nombre.Text = existing.Nombre;
            _usuario.Text = existing.UsuarioNombre;
            _rol.SelectedIndex = existing.EsAdmin ? 1 : 0;
        }
        else
        {
            _rol.SelectedIndex = 0;
        }
    }

    public static (string nombre, string usuario, string? password, string rol)? Show(
        IWin32Window owner, bool editing, Usuario? existing = null)
    {
        // The `using` declaration disposes the dialog only when the method ends, after its fields
        // have been read.
        using var dlg = new UsuarioDialog(editing, existing);
        if (dlg.ShowDialog(owner) != DialogResult.OK) return null;
        // Name and login come back trimmed, but the password keeps its exact text. When editing,
        // an empty or whitespace-only password returns null, so "  " gives null while " abc "
        // gives " abc ". A blank password for a new user cannot reach this point, because Guardar
        // rejects it.
        string? clave = dlg._clave.Text.Trim().Length == 0 && editing ? null : dlg._clave.Text;
        return (dlg._nombre.Text.Trim(), dlg._usuario.Text.Trim(), clave,
            dlg._rol.SelectedIndex == 1 ? "admin" : "profesor");
    }

    private TextBox Field(string placeholder) => new TextBox
    {
        Font = Theme.F(9.5f), BorderStyle = BorderStyle.FixedSingle,
        BackColor = Theme.InputBg, ForeColor = Theme.Text, PlaceholderText = placeholder, Dock = DockStyle.Fill
    };

    private static void AddRow(TableLayoutPanel grid, string label, Control input, int row)
    {
        var l = Theme.Label(label, 9, Theme.Muted, FontStyle.Regular, Theme.Surface);
        l.Dock = DockStyle.Fill; l.TextAlign = ContentAlignment.MiddleLeft;
        grid.Controls.Add(l, 0, row);
        grid.Controls.Add(input, 1, row);
    }

    private void Guardar()
    {
        // Whitespace-only input counts as missing. The warning returns without setting
        // DialogResult, so the dialog stays open.
        if (string.IsNullOrWhiteSpace(_nombre.Text) || string.IsNullOrWhiteSpace(_usuario.Text))
        {
            MessageBox.Show(this, L10n.T("Complete nombre y usuario."), L10n.T("Datos incompletos"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Only new users must enter a password.
        if (!_isEdit && _clave.Text.Trim().Length == 0)
        {
            MessageBox.Show(this, L10n.T("Ingrese una contraseña."), L10n.T("Datos incompletos"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        DialogResult = DialogResult.OK;
    }
}
