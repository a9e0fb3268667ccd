/*
 * Shows the exams scheduled for one day in a grid and lets the user add, edit or delete them. The
 * list can be narrowed to a set of carreras, which are read from the final parenthesised suffix of
 * each subject name. The constructor builds a three-row layout (toolbar, grid, count label) and
 * then loads the rows. Every change goes through ExamenDialog or a confirmation box, is written to
 * Database, and is followed by a full reload from Database. Each row's Tag holds its Examen, which
 * is how a selected row maps back to the record. Callers use the static Show, which disposes the
 * form once the modal session ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App1
{
    [DesignerCategory("Form")]
    public class ExamenesDiaDialog : Form
    {
        private readonly DateTime _dia;
        private readonly DataGridView _grid;
        private readonly Label _info;
        private readonly HashSet<string> _carrerasPermitidas; // null = todas

        private ExamenesDiaDialog(DateTime dia, HashSet<string> carrerasPermitidas)
        {
            UiFit.Enable(this);

            _dia = dia;
            _carrerasPermitidas = carrerasPermitidas;
            Text = L10n.F("Exámenes del {0}", dia.ToString("dd/MM/yyyy"));
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = AppIcon.Value;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Theme.Surface;
            Font = Theme.F(9f);
            ClientSize = new Size(640, 380);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Theme.Surface,
                Margin = new Padding(0),
                Padding = new Padding(16, 14, 16, 14)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            Controls.Add(root);

            var toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = Theme.Surface,
                Margin = new Padding(0)
            };
            var agregar = UiFactory.ActionButton(L10n.T("Agregar examen"), "\uE145", Theme.Primary, Color.White, Color.Empty, 140);
            agregar.Click += (s, e) => Agregar();
            var editar = UiFactory.ActionButton(L10n.T("Editar examen"), "\uE3C9", Theme.Surface, Theme.Text, Theme.Border, 132);
            editar.Click += (s, e) => Editar();
            var eliminar = UiFactory.ActionButton(L10n.T("Eliminar examen"), "\uE872", Theme.Surface, Theme.Text, Theme.Border, 140);
            eliminar.Click += (s, e) => Eliminar();
            var cerrar = UiFactory.ActionButton(L10n.T("Cerrar"), "", Theme.Surface, Theme.Text, Theme.Border, 84);
            cerrar.Click += (s, e) => Close();
            toolbar.Controls.Add(cerrar);     // RTL → cerrar queda a la derecha
            toolbar.Controls.Add(eliminar);
            toolbar.Controls.Add(editar);
            toolbar.Controls.Add(agregar);
            root.Controls.Add(toolbar, 0, 0);

            _grid = new DataGridView { Dock = DockStyle.Fill, Margin = new Padding(0) };
            Theme.StyleGrid(_grid);
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "materia", HeaderText = L10n.T("MATERIA"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "tipo", HeaderText = L10n.T("TIPO"), Width = 130 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "descripcion", HeaderText = L10n.T("DESCRIPCIÓN"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            // Header double-clicks report RowIndex -1, and this guard ignores them.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Editar(); };
            root.Controls.Add(_grid, 0, 1);

            _info = Theme.Label("", 8.5f, Theme.Muted, FontStyle.Regular, Theme.Surface);
            _info.Dock = DockStyle.Fill;
            _info.TextAlign = ContentAlignment.MiddleLeft;
            root.Controls.Add(_info, 0, 2);

            // Runs last because it fills _grid and _info, so both must already exist.
            LoadExamenes();
        }

        /// <summary>
        /// The using block disposes the dialog and its controls as soon as ShowDialog returns.
        /// </summary>
        public static void Show(IWin32Window owner, DateTime dia, HashSet<string> carrerasPermitidas = null)
        {
            using (var dlg = new ExamenesDiaDialog(dia, carrerasPermitidas))
                dlg.ShowDialog(owner);
        }

        /// <summary>Carrera final de una materia guardada, p.ej. "Matemática 1 (LPEF)"
        /// → "LPEF". Vacía si no la trae.</summary>
        private static string CarreraDe(string materiaCompleta)
        {
            // Only the last '(' and the last ')' are used, so "Física (1) (LPEF)" yields "LPEF".
            // If ')' comes before '(' or either one is missing, the result is empty.
            int i = materiaCompleta.LastIndexOf('(');
            int j = materiaCompleta.LastIndexOf(')');
            return (i >= 0 && j > i) ? materiaCompleta.Substring(i + 1, j - i - 1).Trim() : "";
        }

        private bool PerteneceCarrera(string materiaCompleta)
        {
            var carrera = CarreraDe(materiaCompleta);
            // Subjects without a carrera suffix are always kept. The rest must match an entry of
            // the set exactly through Contains.
            return carrera.Length == 0 || _carrerasPermitidas.Contains(carrera);
        }

        private void LoadExamenes()
        {
            var lista = Database.GetExamenesDelDia(_dia);
            // The filter runs only when a set was supplied, because PerteneceCarrera dereferences
            // _carrerasPermitidas.
            if (_carrerasPermitidas != null)
                lista = lista.Where(e => PerteneceCarrera(e.Materia)).ToList();
            // The grid is rebuilt from scratch on each load, so rows always reflect the latest
            // query for _dia.
            _grid.Rows.Clear();
            foreach (var e in lista)
            {
                int i = _grid.Rows.Add(e.Materia, e.Tipo, e.Descripcion);
                _grid.Rows[i].Tag = e;
            }
            // Nothing stays selected after a reload, so Editar and Eliminar need the user to pick
            // a row again.
            _grid.ClearSelection();
            _info.Text = L10n.F("{0} examen(es) agendado(s).", lista.Count);
        }

        private Examen SelectedExamen()
        {
            if (_grid.SelectedRows.Count == 0) return null;
            // The cast returns null for a row whose Tag is not an Examen, and callers treat that
            // the same as no selection.
            return _grid.SelectedRows[0].Tag as Examen;
        }

        private void Agregar()
        {
            // Passing null asks ExamenDialog for a new exam, with this dialog's day as its date.
            // If the user cancels, Database is left untouched.
            if (!ExamenDialog.Show(this, null, _dia, out var nuevo)) return;
            Database.AddExamen(nuevo);
            LoadExamenes();
        }

        private void Editar()
        {
            var sel = SelectedExamen();
            if (sel == null)
            {
                MessageBox.Show(this, L10n.T("Seleccione un examen."), L10n.T("Editar"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The exam's own date is passed here. If the user moves it to another day, it
            // disappears after the reload, because LoadExamenes only queries _dia.
            if (!ExamenDialog.Show(this, sel, sel.Fecha, out var editado)) return;
            Database.UpdateExamen(editado);
            LoadExamenes();
        }

        private void Eliminar()
        {
            var sel = SelectedExamen();
            // With no selection this returns silently, unlike Editar, which shows a message.
            if (sel == null) return;
            if (MessageBox.Show(this, L10n.F("¿Eliminar el examen de {0} ({1})?", sel.Materia, sel.Tipo),
                L10n.T("Confirmar"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Deletion is by Id, and only after an explicit Yes.
            Database.DeleteExamen(sel.Id);
            LoadExamenes();
        }
    }
}
