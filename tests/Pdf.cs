using System.Diagnostics;

namespace App1.Tests;

internal static class Pdf
{
    /// <summary>The PDF's text as pdftotext (poppler-utils) reads it, lines joined by spaces.</summary>
    public static string Texto(string ruta)
    {
        var p = Process.Start(new ProcessStartInfo("pdftotext", $"\"{ruta}\" -") { RedirectStandardOutput = true, UseShellExecute = false })!;
        var texto = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return string.Join(" ", texto.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
    }
}
