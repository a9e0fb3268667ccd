/*
 * The test saves grades and one attendance record for a student, then checks the condition and
 * attendance RegularidadView shows per subject. It then emits a certificate through the save
 * dialog and checks the PDF's text with Pdf.Dice.
 */
namespace App1.Tests;

public class RegularidadTests
{
    [Fact]
    public void RegularidadMuestraLaCondicionPorMateriaYEmiteElCertificado()
    {
        Datos.Nueva();
        var id = Datos.AlumnoNuevo("30111222", "Gomez", "Tecnicatura Superior en Desarrollo de Software");
        int programacion = Datos.MateriaId("Programación I"), matematica = Datos.MateriaId("Matemática");
        Database.SaveNotasAlumno(id, new[]
        {
            (programacion, "Parcial 1", (double?)7), (programacion, "Parcial 2", (double?)9),
            (matematica, "Parcial 1", (double?)8), (matematica, "Parcial 2", (double?)3),
            (Datos.MateriaId("Arquitectura de Computadoras"), "Parcial 1", (double?)5),
        });
        Database.SaveAsistencia(1, "2026-03-10", matematica, new[] { (id, true) });
        using var vista = new RegularidadView();
        vista.RefreshData();
        var grid = Ui.Buscar<DataGridView>(vista);
        DataGridViewRow Fila(string materia) => grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["materia"].Value == materia);
        // Grades 7 and 9 give Promocionado; 8 and 3 give Libre; a single 5 gives Regular.
        Assert.Equal(new[] { "Promocionado", "Libre", "Regular" },
            new[] { "Programación I", "Matemática", "Arquitectura de Computadoras" }.Select(m => (string)Fila(m).Cells["condicion"].Value));
        // One class attended, whatever the number of grades in the subject.
        Assert.Equal(("1 / 1\nclases", 100), ((string)Fila("Matemática").Cells["asistencia"].Value, (int)Fila("Matemática").Cells["presentismo"].Value));

        Fila("Matemática").Selected = true;
        var ruta = Path.Combine(Datos.Carpeta, "regularidad.pdf");
        // The save dialog answer and the message box answer are queued in the order the click
        // shows them: first the path, then the confirmation.
        Ui.GuardarComo(ruta);
        var mensaje = Ui.ResponderMensaje();
        Ui.Clic(Ui.Boton(vista, "Emitir certificado"));

        Assert.Equal("Certificado generado en\n" + ruta, mensaje());
        Pdf.Dice(ruta, "Constancia de Regularidad", "Gomez, Test", "30111222", "Matemática", "reviste la condición de Libre");
    }
}
