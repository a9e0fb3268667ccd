/*
 * Starts the WinForms program: it shows unhandled exceptions in a message box, loads the language,
 * font scale and color mode, prepares the database, and then alternates between the login dialog
 * and the main window until one of them ends the loop.
 */
using System;
using System.Windows.Forms;

namespace App1
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            ApplicationConfiguration.Initialize();

            // UI-thread exceptions come through ThreadException and those from other threads
            // through UnhandledException, so both reach ShowError.
            Application.ThreadException += (s, e) => ShowError(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                ShowError(e.ExceptionObject as Exception);

            try
            {
                L10n.Init();
                // The theme is set before any form is created.
                Theme.FontScale = Settings.LoadFontScale();
                Theme.ApplyColorMode(Theme.ResolveDark());
                Database.Initialize();
                Database.RecalcularTodas();

                // Mientras el login reporte que hubo una autenticacion,
                // abrimos (o reabrimos si se cierra sesion) la ventana principal.
                while (true)
                {
                    using var login = new LoginForm();
                    // Any result other than OK from the login ends the program.
                    if (login.ShowDialog() != DialogResult.OK)
                        break;
                    if (login.UsuarioAutenticado == null)
                        continue;

                    using var principal = new Form1(login.UsuarioAutenticado);
                    // Only OK from the main window ends the program; any other result shows the
                    // login again.
                    if (principal.ShowDialog() == DialogResult.OK)
                        break;
                    // Cualquier otro resultado vuelve a mostrar el login
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private static void ShowError(Exception? ex)
        {
            // A null exception shows the generic message instead.
            MessageBox.Show(
                L10n.T("Ocurrió un error:\n") + (ex?.Message ?? L10n.T("Error desconocido")),
                "EduGestionAR",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
}
