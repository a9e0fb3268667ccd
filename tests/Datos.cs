using Microsoft.Data.Sqlite;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App1.Tests;

/// <summary>
/// Every test runs on a database of its own in a temporary folder: HOME and XDG_DATA_HOME point
/// there before the program's classes read them, so no real database or settings file is touched.
/// </summary>
internal static class Datos
{
    public static readonly string Carpeta = Path.Combine(Path.GetTempPath(), "edugestionar-tests-" + Guid.NewGuid().ToString("N"));

    static Datos()
    {
        Directory.CreateDirectory(Carpeta);
        Environment.SetEnvironmentVariable("HOME", Carpeta);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Carpeta, "data"));
    }

    /// <summary>A fresh database and settings file, as on the program's first start.</summary>
    public static void Nueva()
    {
        // A main window left by an earlier test rebuilds itself on a language change, so the
        // language goes back before its database does.
        L10n.Set(AppLang.Es);
        Theme.ApplyTheme(false, new Control());
        Theme.FontScale = 1f;
        SqliteConnection.ClearAllPools();
        var dir = Path.GetDirectoryName(Database.DbPath)!;
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Database.Initialize();
        Database.RecalcularTodas();
    }

    public static int AlumnoNuevo(string dni, string apellido, string carrera, string anio = "1° Año") =>
        Database.AddAlumno(new Alumno { Dni = dni, Apellido = apellido, Nombre = "Test", Carrera = carrera, Anio = anio });

    public static int MateriaId(string nombre) =>
        Database.GetMateriasConCarrera().First(m => m.nombre == nombre).id;
}
