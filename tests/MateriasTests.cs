/*
 * The first test drives MateriasView end to end. It creates a career, adds subjects, edits year
 * and class count in the grid, sets a correlative, then deletes a subject and renames and deletes
 * the career. Every prompt, dialog and confirmation is queued before its button click. The second
 * test deletes a teacher and a subject through Database. It then counts the remaining rows over a
 * separate raw SqliteConnection, showing that dependent rows are removed while that other
 * connection stays open.
 */
using Microsoft.Data.Sqlite;

namespace App1.Tests;

public class MateriasTests
{
    [Fact]
    public void MateriasAgregaRenombraYEliminaUnaCarreraConMateriasAnioClasesYCorrelativas()
    {
        Datos.Nueva();
        using var form = new Form1(Database.ValidarLogin("admin", "admin123")!);
        form.Show();
        Ui.Clic(Ui.Boton(form, "Materias"));
        var vista = Ui.Buscar<MateriasView>(form);
        // Escribir queues the PromptDialog answer, and the next click opens the prompt and reads
        // that text as the new career name.
        Ui.Escribir("Profesorado de Historia");
        Ui.Clic(Ui.Boton(vista, "Agregar carrera"));
        // The career combo is found by whether it lists the new career, and it is reused later
        // after the rename.
        var carreras = Ui.Buscar<ComboBox>(vista, c => c.Items.Contains("Profesorado de Historia"));
        carreras.SelectedItem = "Profesorado de Historia";
        foreach (var nombre in new[] { "Historia Antigua", "Historia Medieval" })
        {
            Ui.Escribir(nombre);
            Ui.Clic(Ui.Boton(vista, "Agregar materia"));
        }

        var grid = Ui.Buscar<DataGridView>(vista);
        DataGridViewRow Fila(string nombre) => grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["nombre"].Value == nombre);
        var medieval = Fila("Historia Medieval");
        // Each cell is edited through BeginEdit, EditingControl and EndEdit, so the value commits
        // the way a typed edit would. BeginEdit returning false means the column is read-only.
        grid.CurrentCell = medieval.Cells["clases"];
        Assert.True(grid.BeginEdit(true));
        grid.EditingControl.Text = "32";
        grid.EndEdit();
        grid.CurrentCell = medieval.Cells["anio"];
        Assert.True(grid.BeginEdit(true));
        ((ComboBox)grid.EditingControl).SelectedItem = "2° Año";
        grid.EndEdit();
        grid.ClearSelection();
        medieval.Selected = true;
        Ui.Responder<CorrelativasDialog>(d =>
        {
            // Row 0 of the dialog must be Historia Antigua, the only other subject in the career,
            // as the assertion on the correlative below confirms.
            Ui.Buscar<DataGridView>(d).Rows[0].Cells["check"].Value = true;
            Ui.Clic(Ui.Boton(d, "Guardar"));
        });
        Ui.Clic(Ui.Boton(vista, "Editar correlativas"));

        int idCarrera = Database.GetCarrerasConId().Single(c => c.nombre == "Profesorado de Historia").id;
        var materia = Database.GetMaterias(idCarrera).Single(m => m.Nombre == "Historia Medieval");
        Assert.Equal(("2° Año", 32), (materia.Anio, materia.ClasesTotales));
        Assert.Equal("Historia Antigua", Database.GetCorrelativas(materia.Id).Single().Nombre);
        // The correlativas column shows a count, here "1", not names.
        Assert.Equal("1", (string)Fila("Historia Medieval").Cells["correlativas"].Value);

        grid.ClearSelection();
        Fila("Historia Antigua").Selected = true;
        Ui.ResponderMensaje(DialogResult.Yes);
        Ui.Clic(Ui.Boton(vista, "Eliminar materia"));
        // Deleting Historia Antigua also removes the correlative link that pointed to it.
        Assert.Equal("Historia Medieval", Database.GetMaterias(idCarrera).Single().Nombre);
        Assert.Empty(Database.GetCorrelativas(materia.Id));

        Ui.Escribir("Profesorado en Historia");
        Ui.Clic(Ui.Boton(vista, "Editar nombre de carrera"));
        Assert.Contains("Profesorado en Historia", Database.GetCarreras());
        carreras.SelectedItem = "Profesorado en Historia";
        Ui.ResponderMensaje(DialogResult.Yes);
        Ui.Clic(Ui.Boton(vista, "Eliminar carrera"));
        Assert.DoesNotContain(Database.GetCarrerasConId(), c => c.id == idCarrera);
        // Deleting the career takes its subjects with it, so none remain under the old id.
        Assert.Empty(Database.GetMaterias(idCarrera));
    }

    [Fact]
    public void BorrarUnDocenteOUnaMateriaBorraSusFilasAunqueOtraConexionEsteAbierta()
    {
        Datos.Nueva();
        // A reader in progress holds a pooled connection, so the deletes below open new ones.
        using var otra = new SqliteConnection(Database.ConnectionString);
        otra.Open();
        // Counts rows on the separate connection with a $id parameter. SQLite returns COUNT(*) as
        // a 64-bit integer, hence the long cast.
        long Filas(string sql, int id)
        {
            using var cmd = otra.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("$id", id);
            return (long)cmd.ExecuteScalar()!;
        }
        int docente = Database.AddUsuario("ldiaz", "clave1", "Laura Díaz", "profesor");
        int matematica = Datos.MateriaId("Matemática");
        Database.SetMateriasProfesor(docente, new[] { matematica, Datos.MateriaId("Programación I") });
        int alumno = Datos.AlumnoNuevo("30111222", "Gómez", "Tecnicatura Superior en Desarrollo de Software");
        Database.SaveAsistencia(1, "2026-03-10", matematica, new[] { (alumno, true) });

        Database.DeleteUsuario(docente);
        Assert.Equal(0, Filas("SELECT COUNT(*) FROM profesor_materias WHERE id_profesor = $id;", docente));
        // Deleting the teacher clears only their profesor_materias rows; the student's link to
        // Matemática is still there.
        Assert.Equal(1, Filas("SELECT COUNT(*) FROM alumno_materias WHERE id_materia = $id;", matematica));
        Database.DeleteMateria(matematica);
        // Deleting the subject removes both its student links and its attendance records.
        Assert.Equal(0, Filas("SELECT COUNT(*) FROM alumno_materias WHERE id_materia = $id;", matematica));
        Assert.Equal(0, Filas("SELECT COUNT(*) FROM asistencia WHERE id_materia = $id;", matematica));
    }
}
