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

/// <summary>
/// One stored grade. GetNotasAlumno fills only the grade and subject fields; GetNotas also fills
/// the student's and career's.
/// </summary>
public sealed class NotaRegistro
{
    public int Id { get; set; }
    public int AlumnoId { get; set; }
    public string Legajo { get; set; } = "";
    public string Apellido { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Dni { get; set; } = "";
    public int MateriaId { get; set; }
    public string Materia { get; set; } = "";
    public string Carrera { get; set; } = "";
    public string Tipo { get; set; } = "Nota";
    public double Nota { get; set; }
    public string Estado { get; set; } = "";
}

/// <summary>
/// One student's grade totals: Materias counts distinct subjects with grades, Aprobadas and
/// Desaprobadas count grades.
/// </summary>
public sealed class ResumenNotasAlumno
{
    public int AlumnoId { get; set; }
    public string Legajo { get; set; } = "";
    public string Apellido { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Dni { get; set; } = "";
    public string Carrera { get; set; } = "";
    public int Materias { get; set; }
    public int Aprobadas { get; set; }
    public int Desaprobadas { get; set; }
    public double Promedio { get; set; }
}
