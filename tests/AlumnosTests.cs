namespace App1.Tests;

public class AlumnosTests
{
    private static void Alta(AlumnosView vista, string dni, string apellido, int carrera)
    {
        Ui.Responder<AlumnoDialog>(d =>
        {
            var campos = Ui.Todos(d).OfType<TextBox>().ToList();
            campos[0].Text = dni;
            campos[1].Text = apellido;
            campos[2].Text = "Test";
            Ui.Todos(d).OfType<ComboBox>().First().SelectedIndex = carrera;
            Ui.Clic(Ui.Boton(d, "Guardar"));
        });
        Ui.Clic(Ui.Boton(vista, "Agregar alumno"));
    }

    [Fact]
    public void AlumnosViewAgregaFiltraYEliminaAlumnos()
    {
        Datos.Nueva();
        using var vista = new AlumnosView();
        Alta(vista, "30111222", "Gomez", 0);
        Alta(vista, "28999888", "Perez", 1);
        var grid = Ui.Buscar<DataGridView>(vista);
        Assert.Equal(2, grid.Rows.Count);
        Assert.Contains(Ui.Todos(vista).OfType<Label>(), l => l.Text == "100% del total");

        Ui.Buscar<TextBox>(vista).Text = "perez";
        Assert.Equal("Perez", ((Alumno)grid.Rows.Cast<DataGridViewRow>().Single().Tag).Apellido);
        Ui.Buscar<TextBox>(vista).Text = "";
        var combos = Ui.Todos(vista).OfType<ComboBox>().ToList();
        combos[0].SelectedItem = "Profesorado de Educación Primaria";
        Assert.Single(grid.Rows.Cast<DataGridViewRow>());
        combos[0].SelectedIndex = 0;
        combos[1].SelectedIndex = 2;  // Condicional
        Assert.Empty(grid.Rows.Cast<DataGridViewRow>());
        combos[1].SelectedIndex = 0;

        var gomez = Database.GetAlumnos("Gomez").Single();
        var eliminar = typeof(AlumnosView).GetMethod("Eliminar", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        var pregunta = Ui.ResponderMensaje(DialogResult.Yes);
        eliminar.Invoke(vista, new object[] { gomez });
        Assert.Contains("Gomez, Test", pregunta());
        Assert.Single(grid.Rows.Cast<DataGridViewRow>());
        Assert.Equal(1, Database.CountAlumnos());

        for (int i = 10; i < 35; i++) Datos.AlumnoNuevo("400000" + i, "Apellido" + i, "Profesorado de Educación Primaria");
        vista.RefreshData();
        var pagina2 = Ui.Boton(vista, "2");
        Ui.Clic(pagina2);
        Assert.Equal("Perez", ((Alumno)grid.Rows.Cast<DataGridViewRow>().Single().Tag).Apellido);
        Assert.True(pagina2.IsDisposed);
    }

    [Fact]
    public void UnDniRepetidoNoSeGuardaYLoDice()
    {
        Datos.Nueva();
        using var vista = new AlumnosView();
        Alta(vista, "30111222", "Gomez", 0);
        var mensaje = Ui.ResponderMensaje();
        Alta(vista, "30111222", "Otro", 0);
        Assert.StartsWith("No se pudo guardar: ", mensaje());
        Assert.Equal(1, Database.CountAlumnos());
    }

    [Fact]
    public void LaConstanciaDeAlumnoRegularNombraAlAlumnoSuDniYSuCarrera()
    {
        Datos.Nueva();
        var id = Datos.AlumnoNuevo("30111222", "Gomez", "Profesorado de Educación Primaria", "2° Año");
        var alumno = Database.GetAlumno(id);
        var ruta = Path.Combine(Datos.Carpeta, "constancia.pdf");

        CertificadoPdf.Guardar(ruta, L10n.T("Constancia de Alumno Regular"), AlumnosView.DatosCertificado(alumno), AlumnosView.ParrafosCertificado(alumno), "Córdoba");

        Pdf.Dice(ruta, "Constancia de Alumno Regular", "Gomez, Test", "DNI 30111222", "Profesorado de Educación Primaria");
    }
}
