/*
 * Draws the application's header strip, with the Archivo and Ayuda menu buttons on the left, a
 * centred title, and the user's name and role aligned to the right. Menu entries do not apply
 * changes themselves. They raise events, and the host reports the current theme and font scale
 * back through UpdateThemeMenu and UpdateFontScaleMenu so the check marks are correct the next
 * time a menu opens. Language entries are the exception: they call L10n.Set directly. The bar also
 * subscribes to L10n.Changed to refresh its texts and button sizes, and it unsubscribes when
 * disposed. A 2-pixel Theme.Primary line is painted along the bottom edge.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App1;

[DesignerCategory("UserControl")]
public class TopBar : UserControl
{
    private readonly Label _userName;
    private readonly Label _userRole;
    private readonly Label _title;
    /// <summary>
    /// Used only to decide which theme entry is checked; it changes only through UpdateThemeMenu.
    /// </summary>
    private string _themePref = "system";
    /// <summary>
    /// Starts from Theme.FontScale at construction and is used only for the check mark in the size
    /// menu.
    /// </summary>
    private float _fontScale = Theme.FontScale;
    private RoundedButton _archivoBtn;
    private RoundedButton _ayudaBtn;
    /// <summary>
    /// Holds the most recently shown menu so it can be disposed when the next one opens.
    /// </summary>
    private ContextMenuStrip? _menu;

    public event Action? SalirRequested;
    public event Action? CerrarSesionRequested;
    public event Action<string>? ThemePreferenceRequested;
    public event Action<float>? FontScaleRequested;
    public event Action<string>? ExportarDatosRequested;
    public event Action<string>? ImportarDatosRequested;
    public event Action? ExportarTodoRequested;
    public event Action? ImportarTodoRequested;
	public event Action<bool>? ManualRequested;

    /// <summary>
    /// Read every time the Archivo menu is built; when true, the import and export submenus are
    /// added.
    /// </summary>
    public bool DatosCompletosDisponibles { get; set; }

    public TopBar()
    {
        BackColor = Theme.Surface;
        Font = Theme.F(9);
        DoubleBuffered = true;

        // Both user labels start empty, and LayoutAll leaves them unpositioned until Configure
        // supplies a name.
        _userName = Theme.Label("", 9.5f, Theme.Text, FontStyle.Bold, Theme.Surface);
        Controls.Add(_userName);
        _userRole = Theme.Label("", 8, Theme.Muted, FontStyle.Regular, Theme.Surface);
        Controls.Add(_userRole);

        _title = Theme.Label(L10n.T("EduGestionAR - Sistema Gestion Escolar (DEMO)"), 10.5f, Theme.Text, FontStyle.Bold);
        Controls.Add(_title);

        // Menus "Archivo" / "Ayuda" desplegables clickeables.
        _archivoBtn = MenuButton(L10n.T("Archivo"), 16);
        _archivoBtn.Click += (_, _) => ShowMenu(_archivoBtn, BuildArchivoMenu());
        // Places Ayuda 8 pixels to the right of Archivo's current right edge.
        _ayudaBtn = MenuButton(L10n.T("Ayuda"), _archivoBtn.Right + 8);
        _ayudaBtn.Click += (_, _) => ShowMenu(_ayudaBtn, BuildAyudaMenu());
        LayoutAll();
        Resize += (_, _) => LayoutAll();
        // L10n.Changed is reached through the type, so the subscription outlives this control
        // unless Dispose removes it.
        L10n.Changed += UpdateStaticText;
    }

    /// <summary>Actualiza los textos estáticos de la barra (llamado al cambiar idioma).</summary>
    private void UpdateStaticText()
    {
        _title.Text = L10n.T("EduGestionAR - Sistema Gestion Escolar (DEMO)");
        _archivoBtn.Text = L10n.T("Archivo");
        using (var f = Theme.F(9.5f))
        {
            // Each button is as wide as its measured text plus 20 pixels and 30 pixels tall. Ayuda
            // is moved afterwards because Archivo's width may have changed with the new text.
            _archivoBtn.Size = new Size(TextRenderer.MeasureText(_archivoBtn.Text, f).Width + 20, 30);
            _ayudaBtn.Text = L10n.T("Ayuda");
            _ayudaBtn.Size = new Size(TextRenderer.MeasureText(_ayudaBtn.Text, f).Width + 20, 30);
            _ayudaBtn.Location = new Point(_archivoBtn.Right + 8, 15);
            LayoutAll();
        }
    }

    public void Configure(string nombre, string rolLabel)
    {
        _userName.Text = nombre;
        _userRole.Text = rolLabel;
        LayoutAll();
    }

    private void LayoutAll()
    {
        // Centres the title horizontally; Math.Max stops the position going negative when the bar
        // is narrower than the title. For example, Width 800 with a 300-wide title gives x = 250.
        _title.Location = new Point(Math.Max(0, (Width - _title.Width) / 2), 19);
        // With no user name, only the title is positioned.
        if (_userName.Text.Length == 0) return;
        int pad = 16;
        int right = Width - pad;
        using var f1 = Theme.F(9.5f, FontStyle.Bold);
        using var f2 = Theme.F(8f);
        int w1 = TextRenderer.MeasureText(_userName.Text, f1).Width;
        int w2 = TextRenderer.MeasureText(_userRole.Text, f2).Width;
        // Both labels share one left edge so that the wider text ends 16 pixels from the right.
        // For example, Width 1000 with a name 140 wide and a role 90 wide gives x = 984 - 140 =
        // 844.
        int colW = Math.Max(w1, w2);
        _userName.Location = new Point(right - colW, 12);
        _userRole.Location = new Point(right - colW, 29);
    }

    private RoundedButton MenuButton(string text, int x)
    {
        var f = Theme.F(9.5f);
        var b = new RoundedButton
        {
            Text = text,
            Font = f,
            ForeColor = Theme.Text,
            FillColor = Theme.Surface,
            HoverColor = Theme.ButtonHover,
            BorderColor = Color.Empty,
            BorderSize = 0,
            ShowShadow = false,
            SurfaceFill = true,
            Radius = 4,
            Size = new Size(TextRenderer.MeasureText(text, f).Width + 20, 30),
            Location = new Point(x, 15)
        };
        Controls.Add(b);
        return b;
    }

    /// <summary>
    /// A new menu is built on every click, so check marks and the data entries reflect the current
    /// state when it opens. The menu before it is disposed.
    /// </summary>
    private void ShowMenu(RoundedButton button, ToolStripItem[] items)
    {
        _menu?.Dispose();
        var cms = _menu = new ContextMenuStrip { ShowImageMargin = false };
        cms.Items.AddRange(items);
        // Opens the menu directly below the button's bottom-left corner, in the button's own
        // coordinates.
        cms.Show(button, new Point(0, button.Height));
    }

    private ToolStripItem[] BuildArchivoMenu()
    {
        var items = new List<ToolStripItem>
        {
            BuildIdiomaMenu(),
            BuildTemaMenu(),
            BuildFontScaleMenu()
        };
        if (DatosCompletosDisponibles)
        {
            items.Add(new ToolStripSeparator());
            items.Add(BuildDatosMenu(exportar: true));
            items.Add(BuildDatosMenu(exportar: false));
        }
        items.Add(new ToolStripSeparator());
        items.Add(new ToolStripMenuItem(L10n.T("Cerrar Sesión"), null,
            (_, _) => CerrarSesionRequested?.Invoke()));
        items.Add(new ToolStripMenuItem(L10n.T("Salir"), null,
            (_, _) => SalirRequested?.Invoke()));
        return items.ToArray();
    }

    private ToolStripItem[] BuildAyudaMenu()
    {
        return new ToolStripItem[]
        {
			new ToolStripMenuItem(L10n.T("Manual de usuario (Español)"), null,
				(_, _) => ManualRequested?.Invoke(false)),
			new ToolStripMenuItem(L10n.T("Manual de usuario (Inglés)"), null,
				(_, _) => ManualRequested?.Invoke(true))
        };
    }

    private ToolStripMenuItem BuildDatosMenu(bool exportar)
    {
        // Adds one entry for each set in CsvDatos.Conjuntos, and each entry passes that set's
        // Clave to the event. A final entry after a separator raises the parameterless
        // whole-folder event instead.
        var raiz = new ToolStripMenuItem(L10n.T(exportar ? "Exportar datos" : "Importar datos"));
        foreach (var conjunto in CsvDatos.Conjuntos)
        {
            string clave = conjunto.Clave;
            var item = new ToolStripMenuItem(L10n.T(conjunto.Titulo));
            if (exportar)
                item.Click += (_, _) => ExportarDatosRequested?.Invoke(clave);
            else
                item.Click += (_, _) => ImportarDatosRequested?.Invoke(clave);
            raiz.DropDownItems.Add(item);
        }
        raiz.DropDownItems.Add(new ToolStripSeparator());
        var all = new ToolStripMenuItem(L10n.T(exportar ? "Todo en una carpeta..." : "Todo desde una carpeta..."));
        if (exportar)
            all.Click += (_, _) => ExportarTodoRequested?.Invoke();
        else
            all.Click += (_, _) => ImportarTodoRequested?.Invoke();
        raiz.DropDownItems.Add(all);
        return raiz;
    }

    private ToolStripMenuItem BuildIdiomaMenu()
    {
        var raiz = new ToolStripMenuItem(L10n.T("Idioma"));
        // The language names are passed as literals rather than through L10n.T, so each one keeps
        // its own spelling whatever language is active.
        raiz.DropDownItems.Add(IdiomaItem("Español", AppLang.Es));
        raiz.DropDownItems.Add(IdiomaItem("English", AppLang.En));
        return raiz;
    }

    private ToolStripMenuItem BuildTemaMenu()
    {
        var raiz = new ToolStripMenuItem(L10n.T("Tema"));
        raiz.DropDownItems.Add(TemaItem(L10n.T("Claro"), "light"));
        raiz.DropDownItems.Add(TemaItem(L10n.T("Oscuro"), "dark"));
        raiz.DropDownItems.Add(TemaItem(L10n.T("Sistema"), "system"));
        return raiz;
    }
    private ToolStripMenuItem BuildFontScaleMenu()
    {
        var raiz = new ToolStripMenuItem(L10n.T("Tamaño de interfaz"));
        raiz.DropDownItems.Add(FontScaleItem(L10n.T("Chico (90%)"), 0.90f));
        raiz.DropDownItems.Add(FontScaleItem(L10n.T("Normal (100%)"), 1.00f));
        raiz.DropDownItems.Add(FontScaleItem(L10n.T("Grande (115%)"), 1.15f));
        raiz.DropDownItems.Add(FontScaleItem(L10n.T("Muy grande (130%)"), 1.30f));
        return raiz;
    }
    private ToolStripMenuItem FontScaleItem(string label, float scale)
    {
        // Compares the scales with a 0.01 tolerance so that float rounding still checks the right
        // entry; for example, a stored 1.1500001 still checks 1.15.
        var item = new ToolStripMenuItem(label) { Checked = Math.Abs(scale - _fontScale) < 0.01f };
        item.Click += (_, _) => FontScaleRequested?.Invoke(scale);
        return item;
    }

    private ToolStripMenuItem IdiomaItem(string label, AppLang lang)
    {
        var item = new ToolStripMenuItem(label) { Checked = L10n.Current == lang };
        // Applies the language directly and raises no TopBar event.
        item.Click += (_, _) => L10n.Set(lang);
        return item;
    }

    private ToolStripMenuItem TemaItem(string label, string pref)
    {
        // Clicking only raises the event. The check mark moves only after the host calls
        // UpdateThemeMenu.
        var item = new ToolStripMenuItem(label) { Checked = pref == _themePref };
        item.Click += (_, _) => ThemePreferenceRequested?.Invoke(pref);
        return item;
    }

    /// <summary>
    /// Only stores the value; it shows up the next time a menu is built, because menus are rebuilt
    /// on every click.
    /// </summary>
    public void UpdateThemeMenu(string pref) { _themePref = pref; }
    /// <summary>
    /// Besides storing the scale, re-measures the menu buttons and runs the layout again.
    /// </summary>
    public void UpdateFontScaleMenu(float scale) { _fontScale = scale; UpdateStaticText(); }

    protected override void Dispose(bool disposing)
    {
        // Removes the static subscription only on explicit disposal, not on the finalizer path.
        if (disposing) L10n.Changed -= UpdateStaticText;
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // With a 2-pixel pen, drawing at Height - 2 keeps the line inside the client area.
        using (var p = new Pen(Theme.Primary, 2))
            e.Graphics.DrawLine(p, 0, Height - 2, Width, Height - 2);
    }
}
