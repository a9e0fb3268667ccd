/*
 * Shows a modal dialog for checking one or more pending CSV imports before they are applied. Each
 * entry pairs a data set with a read file and a map from screen column names to file column
 * indexes, and the dialog shows one entry at a time, chosen by _indice. CargarEntrada copies the
 * entry's separator and header flag into the controls, then ConstruirColumnas rebuilds the mapping
 * combos and ActualizarVistaPrevia redraws the grid and status. Changing the separator or header
 * flag rereads the file through Releer. The _cargando flag keeps event handlers quiet while
 * controls are set from code. Import is allowed only when every entry has its required columns
 * mapped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App1;

// Diálogo de verificación de la importación: muestra el archivo, el separador
// y una vista previa de las filas, y deja ajustar a mano qué columna del
// archivo corresponde a cada campo de la pantalla.
[System.ComponentModel.DesignerCategory("Form")]
internal sealed class ImportarDatosDialog : Form
{
    /// <summary>
    /// Caps only the rows drawn in the grid. The row count label still reports every row in the
    /// file.
    /// </summary>
    private const int MaxFilasVista = 100;

    /// <summary>
    /// A copy of the caller's list. Releer and the mapping combos write Archivo and Mapeo through
    /// its items.
    /// </summary>
    private readonly List<ImportacionCsv> _entradas;
    private readonly Label _lblFilas;
    private readonly Label _lblEstado;
    private readonly RoundedButton _btnImportar;

    private readonly ComboBox _archivoCombo = new();
    private readonly ComboBox _separadorCombo = new();
    private readonly CheckBox _encabezados = new();
    private readonly Panel _panelMapa = new();
    private readonly TableLayoutPanel _tablaMapa = new();
    private readonly DataGridView _grid = new();

    /// <summary>
    /// Position in _entradas of the entry on screen. Only the file combo changes it after
    /// construction.
    /// </summary>
    private int _indice;
    /// <summary>
    /// While true, the change handlers return early, so values set from code are not taken as user
    /// edits.
    /// </summary>
    private bool _cargando;

    private ImportarDatosDialog(IReadOnlyList<ImportacionCsv> entradas)
    {
        _entradas = entradas.ToList();
        UiFit.Enable(this);

        Text = L10n.T("Verificar datos importados");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Icon = AppIcon.Value;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Theme.Bg;
        Font = Theme.F(9);
        ClientSize = new Size(980, 640);

        var lblAyuda = Theme.Label(L10n.T("Revise la vista previa y ajuste las columnas si es necesario. Esta acción no se puede deshacer."), 9.5f, Theme.Muted, bg: Theme.Bg);
        lblAyuda.Location = new Point(16, 12);
        Controls.Add(lblAyuda);
        var lblArchivo = Theme.Label(L10n.T("Archivo:"), 9, Theme.Text, FontStyle.Bold, bg: Theme.Bg);
        lblArchivo.Location = new Point(16, 47);
        Controls.Add(lblArchivo);
        _archivoCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        _archivoCombo.FlatStyle = FlatStyle.Flat;
        _archivoCombo.BackColor = Theme.Surface;
        _archivoCombo.ForeColor = Theme.Text;
        _archivoCombo.Font = Theme.F(9);
        _archivoCombo.Location = new Point(80, 43);
        _archivoCombo.Width = 470;
        foreach (var entrada in _entradas)
        {
            _archivoCombo.Items.Add(L10n.T(entrada.Conjunto.Titulo) + " · " + System.IO.Path.GetFileName(entrada.Archivo.Ruta));
        }
        // The handler is attached after this line, so this selection does not trigger a load. It
        // needs at least one entry, which Show ensures.
        _archivoCombo.SelectedIndex = 0;
        // With a single file there is nothing to switch to.
        _archivoCombo.Enabled = _entradas.Count > 1;
        _archivoCombo.SelectedIndexChanged += (_, _) =>
        {
            if (_cargando) return;
            _indice = _archivoCombo.SelectedIndex;
            CargarEntrada();
        };
        Controls.Add(_archivoCombo);

        var lblSeparador = Theme.Label(L10n.T("Separador:"), 9, Theme.Text, FontStyle.Bold, bg: Theme.Bg);
        lblSeparador.Location = new Point(566, 47);
        Controls.Add(lblSeparador);
        _separadorCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        _separadorCombo.FlatStyle = FlatStyle.Flat;
        _separadorCombo.BackColor = Theme.Surface;
        _separadorCombo.ForeColor = Theme.Text;
        _separadorCombo.Font = Theme.F(9);
        _separadorCombo.Location = new Point(640, 43);
        _separadorCombo.Width = 84;
        // The item order is the contract for both switches: 0 is ';', 1 is ',', 2 is '|' and 3 is
        // tab.
        _separadorCombo.Items.AddRange(new object[] { ";", ",", "|", "Tab" });
        _separadorCombo.SelectedIndex = 0;
        _separadorCombo.SelectedIndexChanged += (_, _) =>
        {
            // Skipped while CargarEntrada is restoring the controls, which would otherwise reread
            // the file again.
            if (!_cargando) Releer();
        };
        Controls.Add(_separadorCombo);

        _encabezados.Text = L10n.T("La primera fila contiene encabezados");
        _encabezados.AutoSize = true;
        _encabezados.ForeColor = Theme.Text; _encabezados.BackColor = Theme.Bg;
        _encabezados.Location = new Point(738, 45);
        _encabezados.CheckedChanged += (_, _) =>
        {
            if (!_cargando) Releer();
        };
        Controls.Add(_encabezados);

        _lblFilas = Theme.Label("", 8.5f, Theme.Muted, bg: Theme.Bg);
        _lblFilas.Location = new Point(16, 74);
        _lblFilas.AutoSize = true;
        Controls.Add(_lblFilas);

        var lblColumnas = Theme.Label(L10n.T("Columnas"), 9, Theme.Text, FontStyle.Bold, bg: Theme.Bg);
        lblColumnas.Location = new Point(16, 104);
        Controls.Add(lblColumnas);
        var lblVista = Theme.Label(L10n.T("Vista previa"), 9, Theme.Text, FontStyle.Bold, bg: Theme.Bg);
        lblVista.Location = new Point(372, 104);
        Controls.Add(lblVista);

        _panelMapa.Location = new Point(16, 126);
        _panelMapa.Size = new Size(340, 450);
        _panelMapa.BackColor = Theme.Bg;
        _panelMapa.AutoScroll = true;
        Controls.Add(_panelMapa);
        _tablaMapa.Dock = DockStyle.Top;
        // Las filas se añaden después (al construir las columnas): AutoSize
        // recalcula la altura en cuanto hay contenido, y el panel hace scroll.
        _tablaMapa.AutoSize = true;
        _tablaMapa.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _tablaMapa.ColumnCount = 2;
        _tablaMapa.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        _tablaMapa.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        _panelMapa.Controls.Add(_tablaMapa);

        _grid.Location = new Point(372, 126);
        _grid.Size = new Size(592, 450);
        Theme.StyleGrid(_grid);
        Controls.Add(_grid);

        _lblEstado = Theme.Label("", 8.5f, Theme.Muted, FontStyle.Bold, bg: Theme.Bg);
        _lblEstado.Location = new Point(16, 592);
        _lblEstado.Size = new Size(690, 30);
        _lblEstado.AutoSize = false;
        _lblEstado.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        Controls.Add(_lblEstado);

        _btnImportar = UiFactory.ActionButton(L10n.T("Importar"), "\uE5CA", Theme.Primary, Color.White, Color.Empty, 130);
        _btnImportar.Location = new Point(726, 590);
        _btnImportar.Click += (_, _) => Aceptar();
        Controls.Add(_btnImportar);
        var btnCancelar = UiFactory.ActionButton(L10n.T("Cancelar"), "", Theme.Surface, Theme.Text, Theme.Border, 100);
        btnCancelar.Location = new Point(864, 590);
        btnCancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; };
        Controls.Add(btnCancelar);
        // Enter goes through Aceptar's checks, and Escape closes with Cancel.
        AcceptButton = _btnImportar;
        CancelButton = btnCancelar;

        // Al mostrarse la ventana, el grid no debe quedar con una celda
        // seleccionada.
        Shown += (_, _) =>
        {
            _grid.CurrentCell = null;
            _grid.ClearSelection();
        };

        // First load shows entry 0, since _indice starts at zero.
        CargarEntrada();
    }

    public static bool Show(IWin32Window owner, IReadOnlyList<ImportacionCsv> entradas)
    {
        // An empty list returns false without opening any window.
        if (entradas.Count == 0) return false;
        using var dialog = new ImportarDatosDialog(entradas);
        return dialog.ShowDialog(owner) == DialogResult.OK;
    }

    private void CargarEntrada()
    {
        var entrada = _entradas[_indice];
        _cargando = true;
        // Any separator other than ',', '|' or tab shows as ';' (index 0). The flag is cleared
        // before ConstruirColumnas, which sets and clears it on its own.
        _separadorCombo.SelectedIndex = entrada.Archivo.Separador switch { ',' => 1, '|' => 2, '\t' => 3, _ => 0 };
        _encabezados.Checked = entrada.Archivo.ConEncabezado;
        _cargando = false;
        ConstruirColumnas();
        ActualizarVistaPrevia();
    }

    /// <summary>
    /// Rereads the current file with the chosen separator and header flag. It then recomputes the
    /// automatic mapping, which discards any manual choices made for this entry.
    /// </summary>
    private void Releer()
    {
        try
        {
            var entrada = _entradas[_indice];
            var separador = _separadorCombo.SelectedIndex switch { 1 => ',', 2 => '|', 3 => '\t', _ => ';' };
            var archivo = CsvDatos.LeerArchivo(entrada.Archivo.Ruta, separador, _encabezados.Checked);
            // Assigned only after LeerArchivo returns, so a failed read leaves the previous file
            // and mapping in place.
            entrada.Archivo = archivo;
            entrada.Mapeo = CsvDatos.MapeoAutomatico(entrada.Conjunto, archivo);
            ConstruirColumnas();
            ActualizarVistaPrevia();
        }
        catch (Exception ex)
        {
            // After the message, CargarEntrada sets the controls back to match the data that was
            // kept.
            MessageBox.Show(this, ex.Message, L10n.T("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            // The separator and header controls go back to the values of the data that is kept.
            CargarEntrada();
        }
    }

    private void ConstruirColumnas()
    {
        var entrada = _entradas[_indice];
        _tablaMapa.SuspendLayout();
        while (_tablaMapa.Controls.Count > 0) _tablaMapa.Controls[0].Dispose();
        _tablaMapa.RowStyles.Clear();
        _tablaMapa.RowCount = 0;
        // Guards the initial SelectedIndex assignments below, so building the combos never writes
        // to Mapeo.
        _cargando = true;
        foreach (var columna in entrada.Conjunto.Columnas)
        {
            var etiqueta = Theme.Label(columna.Nombre + (columna.Obligatoria ? " *" : ""), 8.5f, Theme.Muted, FontStyle.Bold, bg: Theme.Bg);
            // Con AutoSize y anclada a la izquierda, la etiqueta toma solo la
            // altura del texto y no se extiende sobre el ComboBox contiguo.
            etiqueta.AutoSize = true;
            etiqueta.Anchor = AnchorStyles.Left;
            etiqueta.Margin = new Padding(0, 9, 6, 0);
            var combo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Theme.Surface,
                ForeColor = Theme.Text,
                Font = Theme.F(8.5f),
                Width = 180,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 4, 0, 0)
            };
            combo.Items.Add(L10n.T("— Sin usar —"));
            foreach (var encabezado in entrada.Archivo.Encabezados)
            {
                combo.Items.Add(encabezado);
            }
            // Combo item 0 is "unused", so file column i sits at item i + 1. An index outside the
            // headers, such as 5 with three headers, shows item 0 but stays in Mapeo.
            var mapeado = entrada.Mapeo.TryGetValue(columna.Nombre, out var indice) ? indice : -1;
            combo.SelectedIndex = mapeado >= 0 && mapeado < entrada.Archivo.Encabezados.Count ? mapeado + 1 : 0;
            var columnaActual = columna;
            combo.SelectedIndexChanged += (_, _) =>
            {
                if (_cargando) return;
                // Item 0 gives -1, which removes the key rather than storing a negative index.
                var seleccionado = combo.SelectedIndex - 1;
                if (seleccionado >= 0)
                {
                    entrada.Mapeo[columnaActual.Nombre] = seleccionado;
                }
                else
                {
                    entrada.Mapeo.Remove(columnaActual.Nombre);
                }
                ActualizarVistaPrevia();
            };
            // Each field gets a fixed 34-pixel row, and RowCount doubles as the index of the next
            // row to fill.
            _tablaMapa.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            _tablaMapa.Controls.Add(etiqueta, 0, _tablaMapa.RowCount);
            _tablaMapa.Controls.Add(combo, 1, _tablaMapa.RowCount);
            _tablaMapa.RowCount++;
        }
        _cargando = false;
        _tablaMapa.ResumeLayout();
    }

    private void ActualizarVistaPrevia()
    {
        var entrada = _entradas[_indice];
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        _grid.Columns.Clear();
        // Only mapped columns appear in the preview. Their order follows the data set, not the
        // file.
        var visibles = entrada.Conjunto.Columnas.Where(c => entrada.Mapeo.TryGetValue(c.Nombre, out var indice) && indice >= 0).ToList();
        foreach (var columna in visibles)
        {
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = columna.Nombre,
                HeaderText = columna.Nombre + (columna.Obligatoria ? " *" : ""),
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                Width = 140,
                ReadOnly = true
            });
        }
        // For example, 250 file rows give 100 preview rows, and 40 file rows give 40.
        var filas = Math.Min(MaxFilasVista, entrada.Archivo.Filas.Count);
        for (var i = 0; i < filas; i++)
        {
            var fila = entrada.Archivo.Filas[i];
            var valores = visibles.Select(c =>
            {
                var indice = entrada.Mapeo[c.Nombre];
                // A row shorter than the mapped index shows an empty cell instead of throwing.
                return indice < fila.Length ? fila[indice] : "";
            }).ToArray();
            // Rows whose visible cells are all blank are skipped, so the grid can hold fewer rows
            // than filas.
            if (!valores.All(string.IsNullOrWhiteSpace))
            {
                _grid.Rows.Add(valores);
            }
        }
        _grid.ResumeLayout();
        // Tras reconstruir el grid se quita la celda actual y la selección.
        _grid.CurrentCell = null;
        _grid.ClearSelection();
        // Counts the whole file, including blank rows the grid left out.
        _lblFilas.Text = L10n.F("{0:N0} filas de datos en el archivo", entrada.Archivo.Filas.Count);
        ActualizarEstado();
    }

    /// <summary>
    /// Checks every entry, not just the one on screen. A missing required column in any file
    /// disables import, and each affected data set is listed with its missing columns.
    /// </summary>
    private void ActualizarEstado()
    {
        var faltantes = new List<string>();
        foreach (var entrada in _entradas)
        {
            var columnas = CsvDatos.ColumnasFaltantes(entrada.Conjunto, entrada.Mapeo);
            if (columnas.Count > 0)
            {
                faltantes.Add(L10n.T(entrada.Conjunto.Titulo) + ": " + string.Join(", ", columnas));
            }
        }
        if (faltantes.Count > 0)
        {
            _lblEstado.ForeColor = Theme.Red;
                _lblEstado.Text = L10n.F("Faltan columnas obligatorias: {0}", string.Join(" · ", faltantes));
            _btnImportar.Enabled = false;
            return;
        }
        // An empty current file is reported but does not block import. Only missing required
        // columns disable the button.
        var vacio = _entradas[_indice].Archivo.Filas.Count == 0;
        _lblEstado.ForeColor = vacio ? Theme.Muted : Theme.Green;
        _lblEstado.Text = vacio ? L10n.T("Este archivo no tiene filas de datos.") : L10n.T("Todo listo para importar.");
        _btnImportar.Enabled = true;
    }

    /// <summary>
    /// Repeats the same missing-column check that ActualizarEstado uses, so the dialog only closes
    /// with OK when no entry lacks a required mapping.
    /// </summary>
    private void Aceptar()
    {
        foreach (var entrada in _entradas)
        {
            // Returns without changing DialogResult, which leaves the dialog open.
            if (CsvDatos.ColumnasFaltantes(entrada.Conjunto, entrada.Mapeo).Count > 0) return;
        }
        DialogResult = DialogResult.OK;
    }
}
