using Microsoft.Data.Sqlite;

namespace App1;

// Un examen o parcial cargado en la agenda.
public sealed class Examen
{
    /// <summary>
    /// Entity for one agenda entry; Fecha keeps the full DateTime, and Tipo starts as "Parcial"
    /// when not set.
    /// </summary>
    public int Id { get; set; }
    public DateTime Fecha { get; set; }
    public string Materia { get; set; } = "";
    public string Tipo { get; set; } = "Parcial";
    public string Descripcion { get; set; } = "";
}

public sealed class Alumno
{
    public int Id { get; set; }
    public string Legajo { get; set; } = "";
    public string Dni { get; set; } = "";
    public string Apellido { get; set; } = "";
    public string Nombre { get; set; } = "";
    /// <summary>
    /// The career's name, not its id: AddAlumno and UpdateAlumno look the id up by this name.
    /// </summary>
    public string Carrera { get; set; } = "";
    public string Anio { get; set; } = "";
    public string Estado { get; set; } = "Regular";
    public double Promedio { get; set; }
}

public sealed class Usuario
{
    public int Id { get; set; }
    /// <summary>
    /// The login name (column usuario); Nombre is the person's full name.
    /// </summary>
    public string UsuarioNombre { get; set; } = "";
    public string Nombre { get; set; } = "";
    /// <summary>
    /// "admin" or "profesor", as the CHECK on usuarios.rol allows.
    /// </summary>
    public string Rol { get; set; } = "profesor";
    public bool EsAdmin => Rol == "admin";
    public string RolLabel => L10n.T(EsAdmin ? "Administrador" : "Profesor");
}
