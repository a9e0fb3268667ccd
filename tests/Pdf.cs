using System.Diagnostics;

namespace App1.Tests;

internal static class Pdf
{
    /// <summary>Asserts that the PDF says each of the texts and has no ** markers left.</summary>
    public static void Dice(string ruta, params string[] textos)
    {
        var texto = Texto(ruta);
        foreach (var t in textos) Assert.Contains(t, texto);
        Assert.DoesNotContain("**", texto);
    }

    /// <summary>The PDF's text as pdftotext (poppler-utils) reads it, lines joined by spaces.</summary>
    static string Texto(string ruta)
    {
        var p = Process.Start(new ProcessStartInfo("pdftotext", $"\"{ruta}\" -") { RedirectStandardOutput = true, UseShellExecute = false })!;
        var texto = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return string.Join(" ", texto.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
    }
}
