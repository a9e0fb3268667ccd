namespace App1.Tests;

public class ArchivoTests
{
    [Fact]
    public void UnConjuntoExportadoSeVuelveAImportarComoActualizaciones()
    {
        Datos.Nueva();
        Datos.AlumnoNuevo("30111222", "Gomez", "Tecnicatura Superior en Desarrollo de Software");
        var alumnos = CsvDatos.Buscar("alumnos")!;
        var ruta = Path.Combine(Datos.Carpeta, alumnos.Archivo);
        // Exporting the set writes one row, for the one student just added.
        Assert.Equal(1, CsvDatos.Exportar(alumnos, ruta));

        var archivo = CsvDatos.LeerArchivo(ruta);
        var r = CsvDatos.ImportarVarios(new[] { new ImportacionCsv(alumnos, archivo, CsvDatos.MapeoAutomatico(alumnos, archivo)) });
        // The exported row read back matches the student already stored, so it counts as an update
        // and adds nobody.
        Assert.Equal(new ResultadoCsv(1, 0, 1), r);

        // A header written by hand with commas, holding a new legajo; the separator is found from
        // the file, not assumed.
        File.WriteAllText(ruta, "legajo,dni,apellido,nombre,id_carrera,anio,estado\n28999888,28999888,Perez,Bruno,2,2° Año,Regular\n");
        archivo = CsvDatos.LeerArchivo(ruta);
        Assert.Equal(',', archivo.Separador);
        r = CsvDatos.ImportarVarios(new[] { new ImportacionCsv(alumnos, archivo, CsvDatos.MapeoAutomatico(alumnos, archivo)) });
        // The new legajo is added rather than updated, which brings the count to 2.
        Assert.Equal(new ResultadoCsv(1, 1, 0), r);
        Assert.Equal(2, Database.CountAlumnos());

        // Only three of the set's columns are present, so the mapping leaves four unmatched.
        File.WriteAllText(ruta, "legajo;dni;apellido\n1;1;X\n");
        archivo = CsvDatos.LeerArchivo(ruta);
        var mapeo = CsvDatos.MapeoAutomatico(alumnos, archivo);
        Assert.Equal(new[] { "nombre", "id_carrera", "anio", "estado" }, CsvDatos.ColumnasFaltantes(alumnos, mapeo));
        // The whole import is refused, and the unchanged count shows that not even the one
        // readable row was written.
        Assert.Throws<InvalidDataException>(() => CsvDatos.ImportarVarios(new[] { new ImportacionCsv(alumnos, archivo, mapeo) }));
        Assert.Equal(2, Database.CountAlumnos());
    }

    [Fact]
    public void UnRespaldoCompletoSeRestauraEnUnaBaseNueva()
    {
        Datos.Nueva();
        var id = Datos.AlumnoNuevo("30111222", "Gomez", "Tecnicatura Superior en Desarrollo de Software");
        Database.SaveNotasAlumno(id, new[] { (Datos.MateriaId("Matemática"), "Parcial 1", (double?)8) });
        Database.SaveAsistencia(1, "2026-03-10", Datos.MateriaId("Matemática"), new[] { (id, true) });
        Database.AddUsuario("ldiaz", "clave1", "Laura Díaz", "profesor");
        var respaldo = Path.Combine(Datos.Carpeta, "respaldo");
        var exportado = CsvDatos.ExportarTodo(respaldo);
        Assert.Contains("LEEME.txt", Directory.GetFiles(exportado.Carpeta).Select(Path.GetFileName));

        Datos.Nueva();
        // The parent folder resolves to the folder the export actually wrote, which is compared
        // with exportado.Carpeta rather than assumed to be respaldo.
        var carpeta = CsvDatos.ResolverCarpetaImportacion(respaldo)!;
        Assert.Equal(exportado.Carpeta, carpeta);
        var trabajos = CsvDatos.Conjuntos.Select(c =>
        {
            var archivo = CsvDatos.LeerArchivo(Path.Combine(carpeta, c.Archivo));
            return new ImportacionCsv(c, archivo, CsvDatos.MapeoAutomatico(c, archivo));
        }).ToList();
        CsvDatos.ImportarVarios(trabajos);

        var gomez = Database.GetAlumnos("Gomez").Single();
        Assert.Equal(8, Database.GetNotasAlumno(gomez.Id).Single().Nota);
        Assert.Equal(1, Database.GetAsistencia("Gomez").Single().ClasesPresentes);
        Assert.NotNull(Database.ValidarLogin("ldiaz", "clave1"));
        // A folder holding no export gives null instead of a path.
        Assert.Null(CsvDatos.ResolverCarpetaImportacion(Path.Combine(Datos.Carpeta, "vacia")));
    }

    [Fact]
    public void IdiomaTemaYTamanoSeAplicanYQuedanGuardados()
    {
        Datos.Nueva();
        // The settings file holds only a theme word, and it is written before the form reads it.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(Database.DbPath)!, "settings.txt"), "dark\n");
        using var form = new Form1(Database.ValidarLogin("admin", "admin123")!);
        var barra = Ui.Buscar<TopBar>(form);
        float letra = barra.Font.Size;
        Ui.Clic(Ui.Boton(form, "Materias"));
        // From here on the menus and buttons are found by their English texts.
        Menu.Archivo(form, "Idioma", "English");
        // The theme word of the older settings file is still read beside the saved language.
        Assert.Equal("dark", Settings.LoadTheme());
        Assert.Equal(Theme.Primary, Ui.Boton(form, "Subjects").FillColor);
        Assert.Contains(Ui.Todos(form).OfType<RoundedButton>(), b => b.Text == "Subjects");
        Menu.Archivo(form, "Theme", "Dark");
        Assert.Equal(Palette.Dark.Bg, Ui.Buscar<MateriasView>(form).BackColor);
        Menu.Archivo(form, "Interface size", "Large (115%)");
        // 1.15 is applied to the font that was measured before the change, compared to three
        // decimals.
        Assert.Equal(letra * 1.15f, barra.Font.Size, 3);
        Assert.Equal(("en", "dark", 1.15f), (Settings.LoadLang(), Settings.LoadTheme(), Settings.LoadFontScale()));
        Menu.Archivo(form, "Theme", "Light");
        Menu.Archivo(form, "Language", "Español");
        Assert.Contains(Ui.Todos(form).OfType<RoundedButton>(), b => b.Text == "Materias");
        // Theme.FontScale is static and outlives the form, so it goes back to 1 here.
        Theme.FontScale = 1f;
    }

    [Fact]
    public void EscalarFuentesEscalaLaRaizYUnaSolaVezLoQueSeHereda()
    {
        var nieto = new Label();
        var hijo = new Panel { Font = new Font("Segoe UI", 8f), Controls = { nieto } };
        using var raiz = new Panel { Font = new Font("Segoe UI", 10f), Controls = { hijo, new Label() } };
        UiFit.ScaleFonts(raiz, 1.5f);
        // hijo's own 8 pt becomes 12. nieto inherits from hijo, so it ends at 12, not 18. The
        // second label inherits raiz's 15.
        Assert.Equal(new[] { 15f, 12f, 12f, 15f }, new[] { raiz, hijo, nieto, raiz.Controls[1] }.Select(c => c.Font.Size));
    }

    [Fact]
    public void CerrarSesionVuelveAlIngresoYSalirTermina()
    {
        Datos.Nueva();
        using var form = new Form1(Database.ValidarLogin("admin", "admin123")!);
        Menu.Archivo(form, "Cerrar Sesión");
        // Retry returns to the login form and clears the session, while OK below ends the program.
        Assert.Equal(DialogResult.Retry, form.DialogResult);
        Assert.Null(Sesion.Usuario);
        using var otro = new Form1(Database.ValidarLogin("admin", "admin123")!);
        Menu.Archivo(otro, "Salir");
        Assert.Equal(DialogResult.OK, otro.DialogResult);
    }
}
