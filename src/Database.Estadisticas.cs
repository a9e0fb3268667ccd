using Microsoft.Data.Sqlite;

namespace App1;

public sealed class Materia
{
    public int Id { get; set; }
    public int CarreraId { get; set; }
    public string Nombre { get; set; } = "";
    /// <summary>
    /// Holds the year label as the plan importer writes it, such as "2° Año", not a number.
    /// </summary>
    public string Anio { get; set; } = "";
    public int ClasesTotales { get; set; }
}

public sealed class PromedioMateria
{
    public int MateriaId { get; set; }
    public string MateriaNombre { get; set; } = "";
    public string Carrera { get; set; } = "";
    public int CantidadAlumnos { get; set; }
    public int CantidadNotas { get; set; }
    /// <summary>
    /// Average over CantidadNotas grades, which can be more than CantidadAlumnos.
    /// </summary>
    public double Promedio { get; set; }
}
