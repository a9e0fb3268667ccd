/*
 * Builds a fixed-size login dialog and returns the authenticated user to its caller. The
 * constructor places every control at fixed pixel coordinates, most of them inside a rounded card.
 * OnLoad then applies the light or dark theme, loads the matching logo and re-centres the credit
 * labels using their themed widths. Pressing Ingresar, or Enter in the password box, runs
 * IntentarLogin. On success it stores the user in UsuarioAutenticado, starts the session and sets
 * DialogResult to OK; a caller that receives OK can read the user from that property.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace App1;

[System.ComponentModel.DesignerCategory("Form")]
public class LoginForm : Form
{
    private readonly TextBox _usuario;
    private readonly TextBox _clave;
    private readonly Label _error;
    private readonly PictureBox _logo;
    private readonly Label _titulo;
    private readonly Label _subtitulo;
    private readonly Label _creditos;
    private readonly Label _creditosNombres;

    /// <summary>
    /// Stays null until a login succeeds. It is assigned just before Sesion.Iniciar and
    /// DialogResult = OK, so an OK result always comes with a non-null user.
    /// </summary>
    public Usuario? UsuarioAutenticado { get; private set; }

    public LoginForm()
    {
        UiFit.Enable(this);
        Text = L10n.T("Iniciar Sesión - EduGestionAR (DEMO)");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Icon = AppIcon.Value;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Theme.Bg;
        Font = Theme.F(9f);
        ClientSize = new Size(420, 496);

        // The card's 360-pixel width drives the child layout. Controls that are 328 wide start at
        // x 16 and those 296 wide start at x 32, so each has equal margins on both sides. The logo
        // is centred at (360 - 190) / 2 = 85.
        var card = new RoundedPanel
        {
            Size = new Size(360, 366), Location = new Point(30, 28),
            CornerRadius = 10, FillColor = Theme.Surface, BackColor = Theme.Bg,
            BorderColor = Theme.Border, BorderSize = 1
        };
        Controls.Add(card);

        // ---- CABECERA ----
        _titulo = Theme.Label("EduGestionAR", 20f, Theme.Text, FontStyle.Bold, Theme.Surface);
        _titulo.AutoSize = false; _titulo.Size = new Size(328, 32); _titulo.TextAlign = ContentAlignment.MiddleCenter;
        _titulo.Location = new Point(16, 10);
        card.Controls.Add(_titulo);

        _subtitulo = Theme.Label(L10n.T("Sistema de Gestión Escolar"), 11f, Theme.Muted, FontStyle.Regular, Theme.Surface);
        _subtitulo.AutoSize = false; _subtitulo.Size = new Size(328, 20); _subtitulo.TextAlign = ContentAlignment.MiddleCenter;
        _subtitulo.Location = new Point(16, 44);
        card.Controls.Add(_subtitulo);

        // Logo: la imagen se asigna en OnLoad según el tema
        _logo = new PictureBox
        {
            Size = new Size(190, 53),
            Location = new Point((card.Width - 190) / 2, 76),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent
        };
        card.Controls.Add(_logo);

        // ---- CAMPOS ----
        var lblU = Theme.Label(L10n.T("Usuario"), 9f, Theme.Muted, FontStyle.Bold, Theme.Surface);
        lblU.Location = new Point(32, 150);
        card.Controls.Add(lblU);

        _usuario = new TextBox { Font = Theme.F(10f) };
        _usuario.BorderStyle = BorderStyle.FixedSingle;
        _usuario.BackColor = Theme.InputBg;
        _usuario.ForeColor = Theme.Text;
        _usuario.Location = new Point(32, 172); _usuario.Width = 296; _usuario.Height = 30;
        card.Controls.Add(_usuario);

        var lblP = Theme.Label(L10n.T("Contraseña"), 9f, Theme.Muted, FontStyle.Bold, Theme.Surface);
        lblP.Location = new Point(32, 214);
        card.Controls.Add(lblP);

        _clave = new TextBox { Font = Theme.F(10f), UseSystemPasswordChar = true };
        _clave.BorderStyle = BorderStyle.FixedSingle;
        _clave.BackColor = Theme.InputBg;
        _clave.ForeColor = Theme.Text;
        _clave.Location = new Point(32, 236); _clave.Width = 296; _clave.Height = 30;
        card.Controls.Add(_clave);

        // Starts empty and only IntentarLogin writes to it. A message stays visible until the next
        // failed attempt replaces it.
        _error = Theme.Label("", 8.5f, Theme.Red, FontStyle.Bold, Theme.Surface);
        _error.Location = new Point(32, 272);
        _error.AutoSize = false; _error.Size = new Size(296, 20);
        card.Controls.Add(_error);

        // ---- BOTONES (redondeados, pill) ----
        var btnCancel = UiFactory.ActionButton(L10n.T("Salir"), "", Theme.Surface, Theme.Text, Theme.Border, 100);
        btnCancel.Location = new Point(32, 300);
        // Setting DialogResult on a form shown modally closes it and returns Cancel to the caller.
        btnCancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        card.Controls.Add(btnCancel);

        var btnIngresar = UiFactory.ActionButton(L10n.T("Ingresar"), "\uEA77", Theme.Primary, Color.White, Color.Empty, 140);
        btnIngresar.Location = new Point(188, 300);
        btnIngresar.Click += (_, _) => IntentarLogin();
        card.Controls.Add(btnIngresar);

        _creditos = Theme.Label(L10n.T("Desarrollado por:"), 8f, Theme.Muted, FontStyle.Regular, Theme.Bg);
        _creditos.Location = new Point(24, 406);
        Controls.Add(_creditos);

        _creditosNombres = Theme.Label("Pérez Juan, Gómez Lucía y Ruiz Tomás", 8f, Theme.Muted, FontStyle.Regular, Theme.Bg);
        _creditosNombres.Location = new Point(128, 406);
        Controls.Add(_creditosNombres);

        var digitalmente = new PictureBox
        {
            Size = new Size(140, 64),
            Location = new Point((ClientSize.Width - 140) / 2, 420),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Image = CargarRecurso("digitalmente.png")
        };
        Controls.Add(digitalmente);

        // These map Enter and Esc to clicks on the Ingresar and Salir buttons.
        AcceptButton = btnIngresar;
        CancelButton = btnCancel;
        _clave.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) IntentarLogin(); };
        // Focus is requested on Shown, once the window is visible, so the caret starts in the user
        // field.
        Shown += (_, _) => _usuario.Focus();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        string pref = Settings.LoadTheme();
        // A stored preference of exactly "dark" or "light" wins. Any other value, including an
        // empty one, falls back to the system setting.
        bool dark = pref == "dark" ? true : pref == "light" ? false : Theme.SystemUsesDarkTheme();
        Theme.ApplyTheme(dark, this);

        // Reaplicar imágenes según el tema para el login
        // Logo desde resources
        _logo.Image = CargarLogo(dark);
        // Recalcular posición de créditos con la fuente real
        int totalCredits = _creditos.Width + 6 + _creditosNombres.Width;
        // Label widths are read after theming because the label fonts may have changed. For
        // example, widths of 100 and 180 give a total of 286, so the labels start at (420 - 286) /
        // 2 = 67. Math.Max keeps the start at 8 or more when the labels are wider than the form.
        int startCredits = Math.Max(8, (ClientSize.Width - totalCredits) / 2);
        int yCredits = Theme.Px(406);
        _creditos.Location = new Point(startCredits, yCredits);
        _creditosNombres.Location = new Point(startCredits + _creditos.Width + 6, yCredits);
    }

    private void IntentarLogin()
    {
        // Only the user name is trimmed. The password is passed exactly as typed, so leading or
        // trailing spaces count.
        string user = _usuario.Text.Trim();
        string pass = _clave.Text;
        if (user.Length == 0 || pass.Length == 0)
        {
            _error.Text = L10n.T("Ingrese usuario y contraseña.");
            return;
        }

        var usuario = Database.ValidarLogin(user, pass);
        // A null result is treated as wrong credentials. The form stays open so the user can
        // retry.
        if (usuario == null)
        {
            _error.Text = L10n.T("Usuario o contraseña incorrectos.");
            return;
        }

        // Order matters: the user and session are set before DialogResult, because assigning
        // DialogResult ends the modal dialog.
        UsuarioAutenticado = usuario;
        Sesion.Iniciar(usuario);
        DialogResult = DialogResult.OK;
    }

    /// <summary>Logo del login: variante oscura en tema oscuro.</summary>
    private static Image? CargarLogo(bool dark)
    {
        return CargarRecurso(dark ? "logo-dark.png" : "logo.png");
    }

    /// <summary>
    /// Returns null when the resource stream is missing or when decoding throws.
    /// </summary>
    private static Image? CargarRecurso(string nombre)
    {
        try
        {
            using var stream = AppResources.Open("Resources." + nombre);
            if (stream == null) return null;
            using var img = new Bitmap(stream);
            // A Bitmap built from a stream needs that stream kept open. The image is therefore
            // copied into a standalone Bitmap before the using statements dispose the stream and
            // the first bitmap.
            return new Bitmap(img); // clon desacoplado del stream
        }
        catch { return null; }
    }
}
