/*
 * Shows a modal checklist for choosing which other subjects of the same career must be passed
 * before one subject can be taken. LoadMaterias lists the career's subjects except the subject
 * itself and ticks those returned by GetCorrelativas. It stores each subject id in the row Tag.
 * Ticking a box, the mark-all and clear-all buttons and the live counter all act on the "check"
 * column. Nothing is written until Guardar sends the ticked ids to SetCorrelativas and closes with
 * OK, so Show returns true only in that case.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App1;

[DesignerCategory("Form")]
public class CorrelativasDialog : Form
{
    /// <summary>
    /// _materiaId is the subject being edited and is left out of the list; _carreraId decides which
    /// subjects are offered.
    /// </summary>
    readonly int _materiaId;
    readonly int _carreraId;
    readonly DataGridView _grid;
    readonly Label _info;

    CorrelativasDialog(int carreraId, int materiaId, string materiaNombre)
    {
        UiFit.Enable(this);
        _carreraId = carreraId;
        _materiaId = materiaId;
        Text = L10n.F("Correlativas - {0}", materiaNombre);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Icon = AppIcon.Value;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Theme.Surface;
        Font = Theme.F(9.0f);
        ClientSize = new Size(460, 400);

        var container = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            BackColor = Theme.Surface,
            Margin = new Padding(0),
            Padding = new Padding(16, 14, 16, 14),
        };
        container.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Row heights are a 40 px description, a 44 px row for the quick buttons and counter, the
        // remaining space for the grid, and a 44 px save/cancel bar.
        container.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        container.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        container.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        container.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        Controls.Add(container);

        // Descripcion
        var desc = Theme.Label(L10n.T("Seleccione las materias que deben estar aprobadas para cursar esta materia:"),
            8.5f, Theme.Muted, bg: Theme.Surface);
        desc.Dock = DockStyle.Fill;
        desc.TextAlign = ContentAlignment.MiddleLeft;
        container.Controls.Add(desc, 0, 0);

        var quick = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Theme.Surface,
            Margin = new Padding(0),
        };
        var selAll = UiFactory.ActionButton(L10n.T("Marcar todas"), "", Theme.Surface, Theme.Text, Theme.Border, 108);
        selAll.Click += (s, e) => SetAll(true);
        var selNone = UiFactory.ActionButton(L10n.T("Desmarcar todas"), "", Theme.Surface, Theme.Text, Theme.Border, 126);
        selNone.Click += (s, e) => SetAll(false);
        quick.Controls.Add(selAll);
        quick.Controls.Add(selNone);
        container.Controls.Add(quick, 0, 1);


        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
        };
        Theme.StyleGrid(_grid);
        // Set after StyleGrid so the grid accepts edits; only the check column can change, because
        // the name column is ReadOnly.
        _grid.ReadOnly = false;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "check", HeaderText = "", Width = 40, ReadOnly = false, Resizable = DataGridViewTriState.False });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "materia", HeaderText = L10n.T("MATERIA"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });
        // A ticked box is committed at once, so CellValueChanged updates the count without leaving
        // the cell.
        _grid.CellContentClick += (s, e) => _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        _grid.CellValueChanged += (s, e) =>
        {
            // Header indexes (-1) and edits in the name column are ignored, so the counter is
            // refreshed only when a checkbox value changes.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "check")
                UpdateInfo();
        };
        container.Controls.Add(_grid, 0, 2);

        // Acciones
        var actionBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Theme.Surface,
            Margin = new Padding(0),
        };
        var cancelBtn = UiFactory.ActionButton(L10n.T("Cancelar"), "", Theme.Surface, Theme.Text, Theme.Border, 96);
        // Closing without setting DialogResult makes ShowDialog return Cancel, so Show returns
        // false and nothing is saved.
        cancelBtn.Click += (s, e) => Close();
        var okBtn = UiFactory.ActionButton(L10n.T("Guardar"), "\uE5CA", Theme.Primary, Color.White, Color.Empty, 110);
        okBtn.Click += (s, e) => Guardar();
        // The bar flows RightToLeft, so Guardar, added first, sits at the right edge and Cancelar
        // sits to its left.
        actionBar.Controls.Add(okBtn);
        actionBar.Controls.Add(cancelBtn);
        container.Controls.Add(actionBar, 0, 3);

        _info = Theme.Label("", 8.5f, Theme.Muted, bg: Theme.Surface);
        _info.Dock = DockStyle.Fill;
        _info.TextAlign = ContentAlignment.MiddleRight;
        // The counter goes into the quick-button row, after the two buttons in left-to-right
        // order.
        quick.Controls.Add(_info);

        LoadMaterias();
    }

    public static bool Show(IWin32Window owner, int carreraId, int materiaId, string materiaNombre)
    {
        using var dialog = new CorrelativasDialog(carreraId, materiaId, materiaNombre);
        return dialog.ShowDialog(owner) == DialogResult.OK;
    }

    void LoadMaterias()
    {
        // Leaving out the subject's own id keeps it from being offered as its own prerequisite.
        var todas = Database.GetMaterias(_carreraId).Where(m => m.Id != _materiaId).ToList();
        // A HashSet holds the current prerequisite ids, so marking each row is a single lookup.
        var correlativas = Database.GetCorrelativas(_materiaId).Select(m => m.Id).ToHashSet();

        _grid.Rows.Clear();
        foreach (var mat in todas)
        {
            // Cell values follow the column order: the tick state first, then the name.
            var rowIdx = _grid.Rows.Add(correlativas.Contains(mat.Id), mat.Nombre);
            _grid.Rows[rowIdx].Tag = mat.Id;
        }
        _grid.ClearSelection();
        UpdateInfo();
    }

    void UpdateInfo()
    {
        var count = _grid.Rows.Cast<DataGridViewRow>()
            .Count(r => Convert.ToBoolean(r.Cells["check"].Value));
        _info.Text = L10n.F("{0} marcada(s)", count);
    }

    void SetAll(bool value)
    {
        // Values set from code do not go through CellContentClick, so UpdateInfo is called
        // explicitly afterwards.
        foreach (DataGridViewRow row in _grid.Rows)
            row.Cells["check"].Value = value;
        UpdateInfo();
    }

    void Guardar()
    {
        var selected = new List<int>();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (Convert.ToBoolean(row.Cells["check"].Value))
                selected.Add((int)row.Tag!);
        }

        // The full ticked list is sent, and it is empty when nothing is ticked.
        Database.SetCorrelativas(_materiaId, selected);
        // Setting DialogResult on a modal form closes it, so Show sees OK and returns true.
        DialogResult = DialogResult.OK;
    }
}
