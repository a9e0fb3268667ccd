namespace App1.Tests;

public class AyudaTests
{
    [Fact]
    public void ElManualDeCadaIdiomaSeEscribeParaAbrirloDesdeAyuda()
    {
        Datos.Nueva();
        using var form = new Form1(Database.ValidarLogin("admin", "admin123")!);
        foreach (var (item, archivo, titulo) in new[]
        {
            ("Manual de usuario (Español)", "manual_es.html", "<h1>EduGestionAR - Manual de usuario</h1>"),
            ("Manual de usuario (Inglés)", "manual_en.html", "<h1>EduGestionAR - User manual</h1>"),
        })
        {
            var ruta = Path.Combine(Path.GetTempPath(), "EduGestionAR", archivo);
            // Deleted first, so the check reads the file this click writes and not one left by an
            // earlier run.
            if (File.Exists(ruta)) File.Delete(ruta);
            // Mono hands a document to no desktop handler, so the failure message shows here.
            Ui.ResponderMensaje();
            Menu.Ayuda(form, item);
            Assert.Contains(titulo, File.ReadAllText(ruta));
        }
    }
}
