/*
 * Shows a modal dialog that lists every subject with its degree program in a checkbox grid, with
 * the subjects already linked to the given teacher checked. The static Show builds the dialog,
 * whose constructor lays out the controls and then loads the rows, each row keeping its subject id
 * in Tag. Checkbox edits, the mark-all and clear-all buttons and loading all refresh a count
 * label. Saving collects the checked ids, passes them to Database.SetMateriasProfesor and sets
 * DialogResult to OK, which closes the dialog; Cancelar closes it without writing anything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App1;

// Diálogo para asignar a un profesor las materias que puede gestionar.
[System.ComponentModel.DesignerCategory("Form")]
public class MateriasProfesorDialog : Form
{
    /// <summary>
    /// Taken once from the teacher and used both to read the current assignments and to save the
    /// new ones.
    /// </summary>
    private readonly int _idProfesor;
    private readonly DataGridView _grid;
    /// <summary>
    /// Count label that sits in the selection-button row rather than in a row of its own.
    /// </summary>
    private readonly Label _info;

    /// <summary>
    /// Private, so callers must go through Show, which disposes the dialog. Builds four rows (hint,
    /// selection buttons, grid, save and cancel) and loads the data last.
    /// </summary>
    private MateriasProfesorDialog(Usuario profesor)
    {
        UiFit.Enable(this);
        _idProfesor = profesor.Id;

        Text = L10n.F("Materias - {0}", profesor.Nombre);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Icon = AppIcon.Value; StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Theme.Surface;
        Font = Theme.F(9f);
        ClientSize = new Size(480, 460);

        TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Theme.Surface, Margin = new Padding(0), Padding = new Padding(16, 14, 16, 14) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
        Controls.Add(root);

        Label hint = Theme.Label(L10n.T("Marque las materias que este profesor puede gestionar:"), 8.5f, Theme.Muted, bg: Theme.Surface);
        hint.Dock = DockStyle.Fill;
        hint.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        root.Controls.Add(hint, 0, 0);

        FlowLayoutPanel sel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Theme.Surface, Margin = new Padding(0) };
        RoundedButton all = UiFactory.ActionButton(L10n.T("Marcar todas"), "", Theme.Surface, Theme.Text, Theme.Border, 108);
        all.Click += (s, e) => SetAll(true);
        RoundedButton none = UiFactory.ActionButton(L10n.T("Desmarcar todas"), "", Theme.Surface, Theme.Text, Theme.Border, 126);
        none.Click += (s, e) => SetAll(false);
        sel.Controls.Add(all);
        sel.Controls.Add(none);
        root.Controls.Add(sel, 0, 1);

        _grid = new DataGridView { Dock = DockStyle.Fill, Margin = new Padding(0) };
        Theme.StyleGrid(_grid);
        _grid.ReadOnly = false;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "check", HeaderText = "", Width = 40, ReadOnly = false, Resizable = DataGridViewTriState.False });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "materia", HeaderText = L10n.T("MATERIA"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "carrera", HeaderText = L10n.T("CARRERA"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });
        // A checkbox edit is committed as soon as it is made, so CellValueChanged follows at once.
        // The index checks skip header cells, where the index is -1.
        _grid.CellContentClick += (s, e) => _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        // Only the check column triggers a recount, since the two text columns are read-only.
        _grid.CellValueChanged += (s, e) => { if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "check") UpdateInfo(); };
        root.Controls.Add(_grid, 0, 2);

        // RightToLeft places Guardar at the far right, with Cancelar to its left.
        FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = Theme.Surface, Margin = new Padding(0) };
        RoundedButton save = UiFactory.ActionButton(L10n.T("Guardar"), "\uE5CA", Theme.Primary, Color.White, Color.Empty, 110);
        save.Click += (s, e) => Guardar();
        RoundedButton cancel = UiFactory.ActionButton(L10n.T("Cancelar"), "", Theme.Surface, Theme.Text, Theme.Border, 96);
        cancel.Click += (s, e) => Close();
        buttons.Controls.Add(save);
        buttons.Controls.Add(cancel);
        root.Controls.Add(buttons, 0, 3);

        _info = Theme.Label("", 8.5f, Theme.Muted, bg: Theme.Surface);
        _info.Dock = DockStyle.Fill;
        _info.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
        // Created before LoadMaterias runs, because UpdateInfo writes to this label.
        sel.Controls.Add(_info);

        LoadMaterias();
    }

    /// <summary>
    /// Returns true only after Guardar has set DialogResult to OK; Cancelar or closing the window
    /// returns false.
    /// </summary>
    public static bool Show(IWin32Window owner, Usuario profesor)
    {
        using MateriasProfesorDialog dialog = new MateriasProfesorDialog(profesor);
        return dialog.ShowDialog(owner) == DialogResult.OK;
    }

    private void LoadMaterias()
    {
        // A set gives a quick membership test for each row, and duplicate ids collapse into one.
        HashSet<int> selected = Database.GetMateriasProfesorIds(_idProfesor).ToHashSet();
        _grid.Rows.Clear();
        var materias = Database.GetMateriasConCarrera();
        foreach (var (id, nombre, carrera) in materias)
        {
            int idx = _grid.Rows.Add(selected.Contains(id), nombre, carrera);
            // The grid shows only names, so Tag is the sole link from a row back to its subject
            // id.
            _grid.Rows[idx].Tag = id;
        }
        // Clears the highlight that the grid puts on its first row by default.
        _grid.ClearSelection();
        UpdateInfo();
    }

    private void UpdateInfo()
    {
        // Convert.ToBoolean turns a null cell value into false, so cells never set are not
        // counted; with five rows and two checked, the label reads "2 asignada(s)".
        int n = _grid.Rows.Cast<DataGridViewRow>().Count(r => Convert.ToBoolean(r.Cells["check"].Value));
        _info.Text = L10n.F("{0} asignada(s)", n);
    }

    private void SetAll(bool value)
    {
        foreach (DataGridViewRow row in _grid.Rows)
        {
            row.Cells["check"].Value = value;
        }
        // This call also covers an empty grid, where no cell changes at all.
        UpdateInfo();
    }

    private void Guardar()
    {
        var ids = new List<int>();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (Convert.ToBoolean(row.Cells["check"].Value))
            {
                // LoadMaterias sets Tag on every row, so this cast finds an int.
                ids.Add((int)row.Tag!);
            }
        }
        // When nothing is checked, an empty list is passed.
        Database.SetMateriasProfesor(_idProfesor, ids);
        // Setting DialogResult closes the modal form. If the database call throws, this line is
        // never reached and the dialog stays open.
        DialogResult = DialogResult.OK;
    }
}
