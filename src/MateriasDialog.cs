/*
 * Edits the subjects of one career in a modal dialog. The static Show method creates the dialog,
 * shows it and disposes it. The constructor builds a three-row layout (toolbar, grid, count label)
 * and then fills the grid. Add, rename, delete and the correlatives editor each call Database and
 * then rebuild the whole grid through LoadMaterias. Each row's Tag holds the subject id, which
 * maps the selection back to the database. The "clases" column is edited in place: CellValidating
 * rejects bad input and CellEndEdit saves the value at once.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App1;

/// <summary>
/// Gestión CRUD de materias de una carrera.
/// </summary>
[System.ComponentModel.DesignerCategory("Form")]
public class MateriasDialog : Form
{
    /// <summary>
    /// Every read and insert in the dialog is scoped to this career id.
    /// </summary>
    private readonly int _carreraId;
    private readonly DataGridView _grid;
    private readonly Label _info;

    /// <summary>
    /// Private, so the dialog is only reached through Show, whose using statement disposes it after
    /// ShowDialog returns.
    /// </summary>
    private MateriasDialog(int carreraId, string carreraNombre)
    {
        UiFit.Enable(this);
        _carreraId = carreraId;
        Text = L10n.F("Materias - {0}", carreraNombre);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Icon = AppIcon.Value;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Theme.Surface;
        Font = Theme.F(9f);
        ClientSize = new Size(820, 480);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
            BackColor = Theme.Surface, Margin = new Padding(0),
            Padding = new Padding(16, 14, 16, 14)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The toolbar row is 40 pixels, the grid takes all remaining height and the status row is
        // 44 pixels.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        Controls.Add(layout);

        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false, BackColor = Theme.Surface, Margin = new Padding(0)
        };
        var btnNew = UiFactory.ActionButton(L10n.T("Agregar materia"), "\uE145", Theme.Primary, Color.White, Color.Empty, 140);
        btnNew.Click += (_, _) => Nueva();
        var btnEdit = UiFactory.ActionButton(L10n.T("Editar nombre de materia"), "\uE3C9", Theme.Surface, Theme.Text, Theme.Border, 190);
        btnEdit.Click += (_, _) => Editar();
        var btnDel = UiFactory.ActionButton(L10n.T("Eliminar materia"), "\uE872", Theme.Surface, Theme.Text, Theme.Border, 140);
        btnDel.Click += (_, _) => Eliminar();
        var btnCorr = UiFactory.ActionButton(L10n.T("Editar correlativas"), "\uE873", Theme.Surface, Theme.Text, Theme.Border, 150);
        btnCorr.Click += (_, _) => GestionarCorrelativas();
        var btnClose = UiFactory.ActionButton(L10n.T("Cerrar"), "", Theme.Surface, Theme.Text, Theme.Border, 84);
        btnClose.Click += (_, _) => Close();
        // With RightToLeft flow, the first control added sits at the right edge. Adding in reverse
        // order puts Cerrar rightmost and Agregar materia leftmost.
        toolbar.Controls.Add(btnClose);
        toolbar.Controls.Add(btnCorr);
        toolbar.Controls.Add(btnDel);
        toolbar.Controls.Add(btnEdit);
        toolbar.Controls.Add(btnNew);
        layout.Controls.Add(toolbar, 0, 0);

        _grid = new DataGridView { Dock = DockStyle.Fill, Margin = new Padding(0) };
        Theme.StyleGrid(_grid);
        // MATERIA y CORRELATIVAS son solo lectura; CLASES es editable en-lugar.
        _grid.ReadOnly = false;
        // The grid as a whole is editable, but nombre and correlativas are ReadOnly, so only
        // clases accepts in-place edits.
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "nombre", HeaderText = L10n.T("MATERIA"),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "clases", HeaderText = L10n.T("CLASES"), Width = 90 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "correlativas", HeaderText = L10n.T("CORRELATIVAS"), Width = 110,
            ReadOnly = true
        });
        _grid.CellDoubleClick += (_, e) =>
        {
            // Double-clicks on headers (index -1) are ignored. The clases column is excluded so a
            // double-click there starts an in-place edit instead of the rename prompt.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name != "clases")
                Editar();
        };
        _grid.CellValidating += Grid_CellValidating;
        _grid.CellEndEdit += Grid_CellEndEdit;
        layout.Controls.Add(_grid, 0, 1);

        _info = Theme.Label("", 8.5f, Theme.Muted, FontStyle.Regular, Theme.Surface);
        _info.Dock = DockStyle.Fill;
        _info.TextAlign = ContentAlignment.MiddleLeft;
        layout.Controls.Add(_info, 0, 2);

        LoadMaterias();
    }

    public static void Show(IWin32Window? owner, int carreraId, string carreraNombre)
    {
        using var dlg = new MateriasDialog(carreraId, carreraNombre);
        dlg.ShowDialog(owner);
    }

    private void LoadMaterias()
    {
        var materias = Database.GetMaterias(_carreraId);
        _grid.Rows.Clear();
        foreach (var m in materias)
        {
            // Each row costs one extra CountCorrelativas call. The count is stored as text, and
            // the subject id goes into the row Tag for later lookups.
            int rowIdx = _grid.Rows.Add(m.Nombre, m.ClasesTotales, Database.CountCorrelativas(m.Id).ToString());
            _grid.Rows[rowIdx].Tag = m.Id;
        }
        // Clears the default selection after a reload, so every action needs the user to pick a
        // row first.
        _grid.ClearSelection();
        _info.Text = L10n.F("{0} materia(s)", materias.Count);
    }

    private void Grid_CellValidating(object? sender, DataGridViewCellValidatingEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        if (_grid.Columns[e.ColumnIndex].Name != "clases") return;
        string text = e.FormattedValue?.ToString()?.Trim() ?? "";
        // Blank input passes here; CellEndEdit later stores it as 0.
        if (text.Length == 0) return;
        // Rejects non-integers and values outside 0 to 999, such as "1000" or "-3". CancelEdit
        // discards the typed text and e.Cancel stops the cell from committing.
        if (!int.TryParse(text, out int n) || n < 0 || n > 999)
        {
            _grid.CancelEdit();
            e.Cancel = true;
        }
    }

    private void Grid_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        if (_grid.Columns[e.ColumnIndex].Name != "clases") return;
        // Rows without an int id in Tag are skipped and nothing is saved for them.
        if (_grid.Rows[e.RowIndex].Tag is not int materiaId) return;
        var raw = _grid.Rows[e.RowIndex].Cells["clases"].Value?.ToString()?.Trim() ?? "";
        // "12" becomes 12, while blank or unparsable text becomes 0. Clamp keeps the value in 0 to
        // 999 even when validation was bypassed.
        int clases = int.TryParse(raw, out int n) ? Math.Clamp(n, 0, 999) : 0;
        // Saved on every end of an edit, even if the value did not change.
        Database.SetClasesTotalesMateria(materiaId, clases);
        // Normalizar lo que muestra la celda con el valor ya acotado al guardar.
        _grid.Rows[e.RowIndex].Cells["clases"].Value = clases.ToString();
    }

    private int? SelectedMateriaId()
    {
        if (_grid.SelectedRows.Count == 0) return null;
        // Uses the first selected row. The result is null when no row is selected or the Tag holds
        // no int.
        return _grid.SelectedRows[0].Tag as int?;
    }

    private void Nueva()
    {
        string? nombre = PromptDialog.Show(this, L10n.T("Nueva Materia"), L10n.T("Nombre de la materia:"), "");
        // Null means the prompt was cancelled. Any other text, including an empty string, goes to
        // AddMateria.
        if (nombre == null) return;
        try
        {
            // Every new subject gets the same year label, "1° Año".
            Database.AddMateria(_carreraId, nombre, "1° Año");
            LoadMaterias();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, L10n.T("No se pudo guardar: ") + ex.Message, L10n.T("Error"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void Editar()
    {
        int? id = SelectedMateriaId();
        if (id == null)
        {
            MessageBox.Show(this, L10n.T("Seleccione una materia."), L10n.T("Editar"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Re-reads the subject list to get the current name. If the id is no longer present, it
        // returns without showing anything.
        var materia = Database.GetMaterias(_carreraId).FirstOrDefault(m => m.Id == id);
        if (materia == null) return;
        string? nombre = PromptDialog.Show(this, L10n.T("Editar Materia"), L10n.T("Nombre de la materia:"), materia.Nombre);
        if (nombre == null) return;
        try
        {
            Database.UpdateMateria(id.Value, nombre);
            LoadMaterias();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, L10n.T("No se pudo actualizar: ") + ex.Message, L10n.T("Error"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void Eliminar()
    {
        int? id = SelectedMateriaId();
        if (id == null) return;
        var confirm = MessageBox.Show(this, L10n.T("¿Eliminar esta materia?\nTambién se borrarán las notas y correlativas asociadas."),
            L10n.T("Confirmar"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        // Any answer other than Yes aborts. On failure the exception message is shown and the grid
        // is not reloaded.
        if (confirm != DialogResult.Yes) return;
        try
        {
            Database.DeleteMateria(id.Value);
            LoadMaterias();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, L10n.T("No se pudo eliminar: ") + ex.Message, L10n.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void GestionarCorrelativas()
    {
        int? id = SelectedMateriaId();
        if (id == null)
        {
            MessageBox.Show(this, L10n.T("Seleccione una materia."), L10n.T("Correlativas"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var materia = Database.GetMaterias(_carreraId).FirstOrDefault(m => m.Id == id);
        if (materia == null) return;
        CorrelativasDialog.Show(this, _carreraId, id.Value, materia.Nombre);
        // Reloads even if nothing changed, because the correlatives count shown in the grid may be
        // different after the dialog closes.
        LoadMaterias();   // recuenta correlativas al volver
    }
}
