/*
 * Shows a modal list of careers with their subject and student counts, and lets the user add,
 * rename or delete a career or open the subject window for the selected one. Each action reads the
 * selected row's Tag id and "carrera" cell and calls the matching Database method. After a
 * successful save it sets _changed and rebuilds the whole grid through LoadCarreras. A failed save
 * shows the exception message and leaves the grid unchanged. Open shows the form modally and turns
 * _changed into OK or Cancel, so the caller learns whether careers were altered.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace App1;

[DesignerCategory("Form")]
public class CarrerasDialog : Form
{
    readonly DataGridView _grid;
    /// <summary>
    /// Set to true only after a successful add, rename or delete; opening the subject window never
    /// sets it, and Open reads it once the dialog has closed.
    /// </summary>
    bool _changed;
    /// <summary>
    /// Status strip under the grid; LoadCarreras rewrites it with the career count on every reload.
    /// </summary>
    Label _info;

    CarrerasDialog()
    {
        UiFit.Enable(this);
        Text = L10n.T("Gestión de Carreras");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Icon = AppIcon.Value;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Theme.Surface;
        Font = Theme.F(9.0f);
        ClientSize = new Size(760, 420);

        var container = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Theme.Surface,
            Margin = new Padding(0),
            Padding = new Padding(16, 14, 16, 14),
        };
        container.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Row heights are 40 px for the action bar, the remaining space for the grid, and 44 px
        // for the status strip.
        container.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        container.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        container.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        Controls.Add(container);

        // Barra de acciones
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Theme.Surface,
            Margin = new Padding(0),
        };

        var newButton = UiFactory.ActionButton(L10n.T("Agregar carrera"), "\uE145", Theme.Primary, Color.White, Color.Empty, 132);
        newButton.Click += (s, e) => Nueva();
        var editButton = UiFactory.ActionButton(L10n.T("Editar nombre de carrera"), "\uE3C9", Theme.Surface, Theme.Text, Theme.Border, 190);
        editButton.Click += (s, e) => Editar();
        var deleteButton = UiFactory.ActionButton(L10n.T("Eliminar carrera"), "\uE872", Theme.Surface, Theme.Text, Theme.Border, 150);
        deleteButton.Click += (s, e) => Eliminar();
        var materiasButton = UiFactory.ActionButton(L10n.T("Ver materias"), "\uEA19", Theme.Surface, Theme.Text, Theme.Border, 118);
        materiasButton.Click += (s, e) => GestionarMaterias();
        var closeButton = UiFactory.ActionButton(L10n.T("Cerrar"), "", Theme.Surface, Theme.Text, Theme.Border, 84);
        closeButton.Click += (s, e) => Close();

        // The bar flows RightToLeft, so the first control added sits at the right edge; adding
        // Close first and New last makes them read New, Edit, Delete, Materias, Close from left to
        // right.
        actions.Controls.Add(closeButton);
        actions.Controls.Add(materiasButton);
        actions.Controls.Add(deleteButton);
        actions.Controls.Add(editButton);
        actions.Controls.Add(newButton);
        container.Controls.Add(actions, 0, 0);

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
        };
        Theme.StyleGrid(_grid);
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "carrera", HeaderText = L10n.T("CARRERA"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "materias", HeaderText = L10n.T("MATERIAS"), Width = 90 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "alumnos", HeaderText = L10n.T("ALUMNOS"), Width = 90 });
        // RowIndex is -1 for a header double-click, which is ignored; Editar then works on the
        // selected row, not on e.RowIndex.
        _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Editar(); };
        container.Controls.Add(_grid, 0, 1);

        var stats = Theme.Label("", 8.5f, Theme.Muted, bg: Theme.Surface);
        stats.Dock = DockStyle.Fill;
        stats.TextAlign = ContentAlignment.MiddleLeft;
        container.Controls.Add(stats, 0, 2);
        _info = stats;

        LoadCarreras();
    }


    /// <summary>Muestra el diálogo; devuelve OK si se modificaron carreras.</summary>
    public static DialogResult Open(IWin32Window owner)
    {
        using var dialog = new CarrerasDialog();
        dialog.ShowDialog(owner);
        // The ShowDialog result is ignored, so closing with Cerrar still returns OK if any change
        // was saved during the session.
        return dialog._changed ? DialogResult.OK : DialogResult.Cancel;
    }

    void LoadCarreras()
    {
        // Each career costs two more count calls, so a reload issues 1 + 2n queries; with 5
        // careers that is 11.
        var carreras = Database.GetCarrerasConId();
        _grid.Rows.Clear();
        foreach (var (id, nombre) in carreras)
        {
            var rowIdx = _grid.Rows.Add(nombre, Database.CountMaterias(id).ToString(), Database.CountAlumnosByCarrera(id).ToString());
            // The grid shows only names and counts, so the database id is kept in the row Tag for
            // SelectedCarreraId to read back.
            _grid.Rows[rowIdx].Tag = id;
        }
        // No row stays selected after a reload, so every action needs the user to pick a row
        // again.
        _grid.ClearSelection();
        _info.Text = L10n.F("{0} carrera(s)", carreras.Count);
    }

    int? SelectedCarreraId()
    {
        if (_grid.SelectedRows.Count == 0)
            return null;
        // The first selected row is used; the `as` cast gives null if the Tag is not a boxed int.
        return _grid.SelectedRows[0].Tag as int?;
    }

    string? SelectedCarreraNombre()
    {
        if (_grid.SelectedRows.Count == 0)
            return null;
        // The name is read from the displayed cell and is null when that cell has no value.
        return _grid.SelectedRows[0].Cells["carrera"].Value?.ToString();
    }

    void Nueva()
    {
        var nombre = PromptDialog.Show(this, L10n.T("Nueva Carrera"), L10n.T("Nombre de la carrera:"), "");
        // A null result from the prompt ends the action without touching the database.
        if (nombre == null) return;
        try
        {
            Database.AddCarrera(nombre);
            _changed = true;
            LoadCarreras();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, L10n.T("No se pudo guardar: ") + ex.Message, L10n.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    void Editar()
    {
        var id = SelectedCarreraId();
        var actual = SelectedCarreraNombre();
        // With no row selected, a hint is shown instead of an empty prompt.
        if (id == null || actual == null)
        {
            MessageBox.Show(this, L10n.T("Seleccione una carrera."), L10n.T("Editar"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var nombre = PromptDialog.Show(this, L10n.T("Editar Carrera"), L10n.T("Nombre de la carrera:"), actual);
        if (nombre == null) return;
        try
        {
            Database.UpdateCarrera(id.Value, nombre);
            _changed = true;
            LoadCarreras();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, L10n.T("No se pudo actualizar: ") + ex.Message, L10n.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    void Eliminar()
    {
        var id = SelectedCarreraId();
        var name = SelectedCarreraNombre();
        // Unlike Editar and GestionarMaterias, an empty selection returns here without any
        // message.
        if (id == null || name == null) return;
        // Students are counted again at click time rather than taken from the grid column, so a
        // career that has students is refused before any confirmation is asked.
        var linked = Database.CountAlumnosByCarrera(id.Value);
        if (linked > 0)
        {
            MessageBox.Show(this, L10n.F("No se puede eliminar \"{0}\": tiene {1} alumno(s) asociados.", name, linked),
                L10n.T("No se puede eliminar"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (MessageBox.Show(this, L10n.F("¿Eliminar la carrera \"{0}\" y sus materias?", name),
                L10n.T("Confirmar"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            Database.DeleteCarrera(id.Value);
            _changed = true;
            LoadCarreras();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, L10n.T("No se pudo eliminar: ") + ex.Message, L10n.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    void GestionarMaterias()
    {
        var id = SelectedCarreraId();
        var nombre = SelectedCarreraNombre();
        if (id == null || nombre == null)
        {
            MessageBox.Show(this, L10n.T("Seleccione una carrera."), L10n.T("Materias"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The subject window can change subject counts, so the grid is reloaded once it closes,
        // whatever its result.
        MateriasDialog.Show(this, id.Value, nombre);
        LoadCarreras();
    }
}
