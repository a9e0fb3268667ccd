/*
 * Applies process-wide WinForms defaults (visual styles, GDI text rendering, per-monitor v2 DPI)
 * before any form is created.
 */
using System.Windows.Forms;

namespace App1;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
