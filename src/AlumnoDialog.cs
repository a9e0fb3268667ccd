/*
 * Shows a modal form for creating or editing one Alumno and returns the entered data as a new
 * Alumno, or null when the user cancels or closes it. Show builds the form, runs it with
 * ShowDialog and reads the inputs only after an OK result. Save is the only path that sets OK, and
 * it does so only after validation. Id, Estado and Promedio have no inputs, so they are copied
 * from the record being edited, or take defaults for a new one.
 */
using System.ComponentModel;

namespace App1;

[DesignerCategory("Form")]
public class AlumnoDialog : Form
{
    private readonly TextBox _dni;
    private readonly TextBox _apellido;
    private readonly TextBox _nombre;
    private readonly ComboBox _carrera;
    private readonly ComboBox _anio;
    /// <summary>
    /// Id of the record being edited, or 0 when there is none; it is copied into the result
    /// unchanged.
    /// </summary>
    private readonly int _alumnoId;
    /// <summary>
    /// Kept so BuildResult can carry over Estado and Promedio, which the form cannot change.
    /// </summary>
    private readonly Alumno? _existing;

    /// <summary>
    /// isEdit only picks the title, and existing alone decides prefilling, so isEdit true with a
    /// null existing gives an edit title over empty fields and Id 0.
    /// </summary>
    private AlumnoDialog(bool isEdit, Alumno? existing)
    {
        // Registers the Load and Shown handlers that later scale the form and fit it to the
        // screen, so it must run before ShowDialog.
        UiFit.Enable(this);
        _existing = existing;
        _alumnoId = existing?.Id ?? 0;
        Text = isEdit ? L10n.T("Editar Legajo") : L10n.T("Nuevo Alumno");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Icon = AppIcon.Value;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; BackColor = Theme.Surface; ClientSize = new Size(430, 268);
        Font = Theme.F(9f);

        // Six rows of 34 px hold the five inputs and the button row; 6 × 34 plus 28 px of vertical
        // padding is 232, which fits the 268 px client height.
        var grid = new TableLayoutPanel() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 6, BackColor = Theme.Surface, Padding = new Padding(16, 14, 16, 14), Margin = new Padding(0) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        for (int i = 0; i < 6; i++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));

        _dni = Field(L10n.T("DNI"));
        _apellido = Field(L10n.T("Apellido"));
        _nombre = Field(L10n.T("Nombre"));
        // Carreras are read once, when the form is built; an empty list leaves this combo
        // unselected, and Save catches that.
        _carrera = ComboField(L10n.T("Carrera"), Database.GetCarreras().ToArray());
        _anio = ComboField(L10n.T("Año"), Database.GetAnios().ToArray());

        // After the five AddRow calls r is 5, so the button panel lands in the sixth row.
        int r = 0;
        AddRow(grid, L10n.T("DNI"), _dni, r++);
        AddRow(grid, L10n.T("Apellido"), _apellido, r++);
        AddRow(grid, L10n.T("Nombre"), _nombre, r++);
        AddRow(grid, L10n.T("Carrera"), _carrera, r++);
        AddRow(grid, L10n.T("Año"), _anio, r++);

        // With RightToLeft flow the first control added sits at the right edge, so Guardar ends up
        // rightmost and Cancelar to its left.
        var panel = new FlowLayoutPanel() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = Theme.Surface, Margin = new Padding(0) };
        var cancel = UiFactory.ActionButton(L10n.T("Cancelar"), "", Theme.Surface, Theme.Text, Theme.Border, 100);
        // Setting DialogResult on a modal form closes it, and ShowDialog then returns Cancel, so
        // Show returns null.
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        var save = UiFactory.ActionButton(L10n.T("Guardar"), "\uE5CA", Theme.Primary, Color.White, Color.Empty, 120);
        save.Click += (_, _) => Save();
        panel.Controls.Add(save); panel.Controls.Add(cancel);
        grid.Controls.Add(panel, 0, r);
        grid.SetColumnSpan(panel, 2);
        Controls.Add(grid);

        if (existing is not null)
        {
            _dni.Text = existing.Dni; _apellido.Text = existing.Apellido; _nombre.Text = existing.Nombre;
            // A stored Carrera that is not among the loaded items leaves that combo unselected,
            // and Save then blocks saving.
            _carrera.SelectedItem = existing.Carrera; _anio.SelectedItem = existing.Anio;
        }
        else
        {
            if (_carrera.Items.Count > 0) _carrera.SelectedIndex = 0;
            _anio.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// The using block disposes the form only after BuildResult has read its controls, so the
    /// result is built from live inputs.
    /// </summary>
    public static Alumno? Show(IWin32Window owner, bool isEdit, Alumno? existing)
    {
        using var dlg = new AlumnoDialog(isEdit, existing);
        return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.BuildResult() : null;
    }

    private TextBox Field(string placeholder) => new()
    {
        Font = Theme.F(9.5f), BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.InputBg, ForeColor = Theme.Text, PlaceholderText = placeholder, Dock = DockStyle.Fill
    };
    private ComboBox ComboField(string placeholder, string[] items)
    {
        var combo = new ComboBox
        {
            Font = Theme.F(9.5f), DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Theme.InputBg, ForeColor = Theme.Text, Dock = DockStyle.Fill
        };
        combo.Items.AddRange(items);
        return combo;
    }

    private static void AddRow(TableLayoutPanel grid, string label, Control input, int row)
    {
        var lbl = Theme.Label(label, 9f, Theme.Muted, FontStyle.Regular, Theme.Surface);
        lbl.Dock = DockStyle.Fill; lbl.TextAlign = ContentAlignment.MiddleLeft;
        grid.Controls.Add(lbl, 0, row); grid.Controls.Add(input, 1, row);
    }

    /// <summary>
    /// Values are trimmed. Carrera falls back to an empty string, Anio falls back to "1° Año", and
    /// a new student gets Estado "Regular" and Promedio 0.
    /// </summary>
    private Alumno BuildResult() => new()
    {
        Id = _alumnoId,
        Dni = _dni.Text.Trim(),
        Apellido = _apellido.Text.Trim(),
        Nombre = _nombre.Text.Trim(),
        Carrera = _carrera.SelectedItem?.ToString() ?? "",
        Anio = _anio.SelectedItem?.ToString() ?? "1° Año",
        Estado = _existing?.Estado ?? "Regular",
        Promedio = _existing?.Promedio ?? 0
    };

    private void Save()
    {
        // The whitespace check matches the Trim in BuildResult, so an input of only spaces cannot
        // produce an empty DNI, apellido or nombre.
        if (string.IsNullOrWhiteSpace(_dni.Text) || string.IsNullOrWhiteSpace(_apellido.Text) || string.IsNullOrWhiteSpace(_nombre.Text))
        { MessageBox.Show(this, L10n.T("Complete DNI, apellido y nombre."), L10n.T("Datos incompletos"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (_carrera.SelectedItem is null) { MessageBox.Show(this, L10n.T("No hay carreras cargadas. Cree una desde la sección Materias."), L10n.T("Sin carreras"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        DialogResult = DialogResult.OK;
    }
}
