/*
 * A modal form that collects a date, subject, exam type and description and returns them as an
 * Examen. The private constructor builds a five-row table and preloads the fields, either from an
 * existing Examen or from the given date. Callers go through the static Show, which runs the form
 * and hands back Resultado. Guardar checks that a subject was entered and builds Resultado before
 * closing with OK, so Resultado holds the user's input only when Show returns true.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace App1
{
    /// <summary>
    /// Diálogo modal para crear / editar una entrada del calendario de exámenes.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Form")]
    public class ExamenDialog : Form
    {
        readonly DateTimePicker _fecha;
        readonly ComboBox _materia, _tipo;
        readonly TextBox  _descripcion;
        /// <summary>
        /// Id of the entry being edited, or 0 for a new one; Guardar copies it unchanged into
        /// Resultado.
        /// </summary>
        readonly int      _id;

        /// <summary>
        /// Starts as an empty Examen and is replaced only by Guardar.
        /// </summary>
        public Examen Resultado { get; private set; } = new Examen();

        ExamenDialog(Examen? examen, DateTime fechaInicial)
        {
            UiFit.Enable(this);
            _id = examen?.Id ?? 0;
            Text = examen == null ? L10n.T("Agendar Examen") : L10n.T("Editar Examen");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // mismo icono que la ventana principal (barra de título)
            Icon = AppIcon.Value;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            BackColor = Theme.Surface;
            Font = Theme.F(9f);
            // The fixed rows below add up to 206 px, plus 28 px of vertical padding, which leaves
            // 20 px of the 254 px client height spare.
            ClientSize = new Size(460, 254);

            var tl = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5,
                BackColor = Theme.Surface, Margin = new Padding(0),
                Padding = new Padding(16, 14, 16, 14)
            };
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // ajuste holgado para que las filas no se compriman y se pisen
            tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));   // Fecha
            tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));   // Materia
            tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));   // Tipo
            tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));   // Descripción
            tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));   // Botones
            Controls.Add(tl);

            _fecha = AddFechaPicker();
            tl.Controls.Add(BuildRow(L10n.T("Fecha:"), _fecha), 0, 0);

            _materia = AddMateriaCombo();
            tl.Controls.Add(BuildRow(L10n.T("Materia:"), _materia), 0, 1);

            _tipo = AddTipoCombo();
            tl.Controls.Add(BuildRow(L10n.T("Tipo:"), _tipo), 0, 2);

            _descripcion = AddDescripcion();
            tl.Controls.Add(BuildRow(L10n.T("Descripción:"), _descripcion), 0, 3);

            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false, BackColor = Theme.Surface, Margin = new Padding(0)
            };
            var save = UiFactory.ActionButton(L10n.T("Guardar"), "\uE5CA", Theme.Primary, Color.White, Color.Empty, 104);
            save.Click += (_, __) => Guardar();
            var cancel = UiFactory.ActionButton(L10n.T("Cancelar"), "", Theme.Surface, Theme.Text, Theme.Border, 96);
            // Cancel sets DialogResult directly, which closes the modal form without touching
            // Resultado.
            cancel.Click += (_, __) => DialogResult = DialogResult.Cancel;
            bar.Controls.Add(save);
            bar.Controls.Add(cancel);
            tl.Controls.Add(bar, 0, 4);

            // Enter maps to the save button and Escape maps to cancel.
            AcceptButton = save;
            CancelButton = cancel;

            // Field values are set only after all controls exist. The subject is set as text
            // because the saved value need not match any list item.
            _fecha.Value = examen?.Fecha ?? fechaInicial;
            _materia.Text = examen?.Materia ?? "";
            _tipo.SelectedItem = examen?.Tipo;
            // A missing or unknown type leaves the index at -1, so the combo falls back to its
            // first item, Parcial.
            if (_tipo.SelectedIndex < 0) _tipo.SelectedIndex = 0;
            _descripcion.Text = examen?.Descripcion ?? "";
        }

        /// <summary>
        /// The dialog is disposed on return. resultado is always assigned, but on cancel it is the
        /// default empty Examen, so callers must check the return value first.
        /// </summary>
        public static bool Show(IWin32Window? owner, Examen? examen, DateTime fechaInicial, out Examen resultado)
        {
            using var dlg = new ExamenDialog(examen, fechaInicial);
            bool ok = dlg.ShowDialog(owner) == DialogResult.OK;
            resultado = dlg.Resultado;
            return ok;
        }

        static TableLayoutPanel BuildRow(string label, Control input)
        {
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
                BackColor = Theme.Surface, Margin = new Padding(0)
            };
            // Labels get a fixed 96 px column and the input fills the rest.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            var l = Theme.Label(label, 9f, Theme.Muted, FontStyle.Bold, Theme.Surface);
            l.Dock = DockStyle.Fill; l.TextAlign = ContentAlignment.MiddleLeft;
            row.Controls.Add(l, 0, 0);
            row.Controls.Add(input, 1, 0);
            return row;
        }

        /// <summary>
        /// Shows the date only as day/month/year; Guardar drops the time part anyway.
        /// </summary>
        static DateTimePicker AddFechaPicker() => new DateTimePicker
        {
            Dock = DockStyle.Fill, Format = DateTimePickerFormat.Custom,
            CustomFormat = "dd/MM/yyyy", Font = Theme.F(9.5f),
            BackColor = Theme.InputBg, ForeColor = Theme.Text
        };

        static ComboBox AddMateriaCombo()
        {
            // The DropDown style lets the user type a subject that is not in the list, with list
            // items suggested while typing.
            var c = new ComboBox
            {
                Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown,
                FlatStyle = FlatStyle.Flat, BackColor = Theme.InputBg,
                ForeColor = Theme.Text, Font = Theme.F(9.5f),
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.ListItems
            };
            var user = Sesion.Usuario;
            // cada docente agenda exámenes solo de SUS materias.
            // Se muestra "Materia (Carrera)" para que, si dos profesores de
            // distintas carreras comparten materia con el mismo nombre, se
            // distingan.
            var lista = user != null && !user.EsAdmin
                ? Database.GetMateriasConCarrera(user.Id)
                : Database.GetMateriasConCarrera();
            // Admins and the no-session case get every subject. Each item reads as the subject
            // plus its career in parentheses, and a picked item is saved with that suffix, because
            // Guardar stores the combo text as it stands.
            foreach (var (_, materia, carrera) in lista)
                c.Items.Add($"{materia} ({carrera})");
            return c;
        }

        static ComboBox AddTipoCombo()
        {
            var c = new ComboBox
            {
                Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat, BackColor = Theme.InputBg,
                ForeColor = Theme.Text, Font = Theme.F(9.5f)
            };
            // The DropDownList style limits the type to these four fixed strings.
            c.Items.AddRange(new object[] { "Parcial", "Recuperatorio", "Final", "Trabajo Práctico" });
            return c;
        }

        static TextBox AddDescripcion() => new TextBox
        {
            Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle,
            Font = Theme.F(9.5f), BackColor = Theme.InputBg, ForeColor = Theme.Text
        };

        void Guardar()
        {
            // Only the subject is required. A blank or whitespace-only entry shows a notice and
            // returns without setting DialogResult, so Resultado is unchanged.
            string materia = _materia.Text.Trim();
            if (materia.Length == 0)
            {
                MessageBox.Show(this, L10n.T("Ingrese una materia."), L10n.T("Examen"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Fecha keeps only the date, and the Parcial fallback covers a null selection.
            Resultado = new Examen
            {
                Id          = _id,
                Fecha       = _fecha.Value.Date,
                Materia     = materia,
                Tipo        = _tipo.SelectedItem?.ToString() ?? "Parcial",
                Descripcion = _descripcion.Text.Trim()
            };
            // Setting DialogResult closes the modal form and makes Show return true.
            DialogResult = DialogResult.OK;
        }
    }
}
