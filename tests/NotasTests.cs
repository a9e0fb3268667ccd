/*
 * These tests cover grade entry in NotasAlumnoDialog, its range check, the per-student summary
 * NotasView shows, and the restriction that limits a teacher to their own subjects and careers.
 * Cargar queues the dialog answer before the click that opens it. It returns a function that reads
 * the message box text later, after the dialog has run.
 */
namespace App1.Tests;

public class NotasTests
{
    /// <summary>Types the grades into NotasAlumnoDialog's rows by subject and presses Guardar.</summary>
    private static Func<string> Cargar(Dictionary<string, string> notas)
    {
        // The returned lambda reads this variable when it is called, so it sees the function
        // assigned inside the dialog callback instead of this empty one.
        Func<string> mensaje = () => "";
        Ui.Responder<NotasAlumnoDialog>(d =>
        {
            var grid = Ui.Buscar<DataGridView>(d);
            foreach (DataGridViewRow fila in grid.Rows)
                if (fila.Tag is int && notas.TryGetValue(fila.Cells["materia"].Value.ToString(), out var nota)) fila.Cells["p1"].Value = nota;
            // The message box answer is queued before Guardar, which shows either the success text
            // or the validation error.
            mensaje = Ui.ResponderMensaje();
            Ui.Clic(Ui.Boton(d, "Guardar"));
            // Closing here ends the modal loop whether Guardar accepted the grades or not.
            d.Close();
        });
        return () => mensaje();
    }

    [Fact]
    public void NotasCargadasEnElDialogoSeVenEnNotasView()
    {
        Datos.Nueva();
        Datos.AlumnoNuevo("30111222", "Gomez", "Tecnicatura Superior en Desarrollo de Software");
        Datos.AlumnoNuevo("28999888", "Perez", "Profesorado de Educación Primaria");
        using var vista = new NotasView();
        var grid = Ui.Buscar<DataGridView>(vista);

        // Filtering by surname leaves Gomez as row 0.
        Ui.Buscar<TextBox>(vista).Text = "Gomez";
        grid.Rows[0].Selected = true;
        var mensaje = Cargar(new() { ["Matemática"] = "8", ["Programación I"] = "3" });
        Ui.Clic(Ui.Boton(vista, "Cargar Notas"));

        Assert.Equal("Notas guardadas.", mensaje());
        var fila = (ResumenNotasAlumno)grid.Rows[0].Tag;
        // Grades 8 and 3 give two subjects, one passed, one failed, and an average of (8 + 3) / 2
        // = 5.5, shown as "5.50".
        Assert.Equal((2, 1, 1, 5.5), (fila.Materias, fila.Aprobadas, fila.Desaprobadas, fila.Promedio));
        Assert.Contains(Ui.Todos(vista).OfType<Label>(), l => l.Text == "5.50");
        Ui.Buscar<TextBox>(vista).Text = "";
        // With the text filter cleared, the career filter alone selects the other student.
        Ui.Todos(vista).OfType<ComboBox>().First().SelectedItem = "Profesorado de Educación Primaria";
        Assert.Equal("Perez", ((ResumenNotasAlumno)grid.Rows.Cast<DataGridViewRow>().Single().Tag).Apellido);
    }

    [Fact]
    public void UnaNotaFueraDeUnoADiezNoSeGuarda()
    {
        Datos.Nueva();
        var id = Datos.AlumnoNuevo("30111222", "Gomez", "Tecnicatura Superior en Desarrollo de Software");
        var mensaje = Cargar(new() { ["Matemática"] = "11" });
        // Open is called directly with a null owner, and Cargar's queued answer fills in the
        // out-of-range grade.
        NotasAlumnoDialog.Open(null!, id);
        Assert.StartsWith("Nota inválida en \"Matemática\"", mensaje());
        // An 11 is rejected and nothing is saved for the student.
        Assert.Empty(Database.GetNotasAlumno(id));
    }

    [Fact]
    public void UnProfesorVeSoloSusMateriasYElCalendarioDeSusCarreras()
    {
        Datos.Nueva();
        var gomez = Datos.AlumnoNuevo("30111222", "Gomez", "Tecnicatura Superior en Desarrollo de Software");
        Datos.AlumnoNuevo("28999888", "Perez", "Profesorado de Educación Primaria");
        Database.SaveNotasAlumno(gomez, new[] { (Datos.MateriaId("Matemática"), "Parcial 1", (double?)9), (Datos.MateriaId("Programación I"), "Parcial 1", (double?)2) });
        var profe = Database.AddUsuario("ldiaz", "clave1", "Laura Díaz", "profesor");
        // The teacher is given Matemática, graded 9, but not Programación I, graded 2. Only the 9
        // counts, so Aprobadas is 1 and Promedio 9.0. Perez has no grades, so only Gomez's row
        // appears.
        Database.SetMateriasProfesor(profe, new[] { Datos.MateriaId("Matemática"), Datos.MateriaId("Arquitectura de Computadoras") });
        Database.AddExamen(new Examen { Fecha = DateTime.Today, Materia = "Pedagogía (Profesorado de Educación Primaria)" });
        Database.AddExamen(new Examen { Fecha = DateTime.Today, Materia = "Matemática (Tecnicatura Superior en Desarrollo de Software)" });

        using var form = new Form1(Database.ValidarLogin("ldiaz", "clave1")!);

        // The teacher's side navigation holds two entries.
        Assert.Equal(2, Ui.Buscar<SideNav>(form).Controls.Count);
        var vista = Ui.Buscar<NotasView>(form);
        var grid = Ui.Buscar<DataGridView>(vista);
        var fila = (ResumenNotasAlumno)grid.Rows.Cast<DataGridViewRow>().Single().Tag;
        Assert.Equal(("Gomez", 1, 9.0), (fila.Apellido, fila.Aprobadas, fila.Promedio));
        // The career filter lists only the career of the teacher's subjects.
        Assert.Equal(new[] { "Todas las Carreras", "Tecnicatura Superior en Desarrollo de Software" }, Ui.Todos(vista).OfType<ComboBox>().First().Items.Cast<string>());
        Assert.Contains(Ui.Todos(vista).OfType<Label>(), l => l.Text == "9.00");
        var calendario = Ui.Buscar<CalendarioExamenes>(form);
        // The private CargarExamenes is called by reflection. The Pedagogía exam in the other
        // career is left out.
        var examenes = (Dictionary<DateTime, List<Examen>>)typeof(CalendarioExamenes).GetMethod("CargarExamenes", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(calendario, null);
        Assert.Equal(new[] { "Matemática (Tecnicatura Superior en Desarrollo de Software)" }, examenes.Values.SelectMany(e => e).Select(e => e.Materia));

        // With no subjects assigned a teacher sees no grades at all.
        vista.SetRestriccionMaterias(new List<Materia>());
        Assert.Empty(grid.Rows.Cast<DataGridViewRow>());
    }
}
