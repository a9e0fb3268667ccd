/*
 * Plain property holders for attendance and regularity results, with no behavior of their own.
 * Regularidad carries one student's counts and grades, RegularidadMateria adds the subject and a
 * single text field for pending correlativas, and AsistenciaClase records one class.
 * AsistenciaRegistro holds a student's attendance totals. Every string defaults to empty, so unset
 * text reads as "" rather than null.
 */
using Microsoft.Data.Sqlite;

namespace App1;

/// <summary>
/// Presence counts, TP grade, grade average, Habilitado, Presentismo and Condicion are all stored
/// values. No property computes one from the others, so whoever fills the object must keep them
/// consistent.
/// </summary>
public sealed class Regularidad
{
    public int Id { get; set; }
    public int AlumnoId { get; set; }
    public string Apellido { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Dni { get; set; } = "";
    public string Legajo { get; set; } = "";
    public int ClasesPresentes { get; set; }
    public int ClasesTotales { get; set; }
    public double NotaTp { get; set; }
    public double PromedioNotas { get; set; }
    public bool Habilitado { get; set; }
    public int Presentismo { get; set; }
    public string Condicion { get; set; } = "";
}

public sealed class RegularidadMateria
{
    public int AlumnoId { get; set; }
    public string Legajo { get; set; } = "";
    public string Apellido { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Dni { get; set; } = "";
    public int MateriaId { get; set; }
    public string Materia { get; set; } = "";
    public int ClasesPresentes { get; set; }
    public int ClasesTotales { get; set; }
    public int Presentismo { get; set; }
    public double Promedio { get; set; }
    public string Condicion { get; set; } = "";
    /// <summary>
    /// Pending correlativas arrive as one preformatted string rather than a list, so callers show
    /// it as it is.
    /// </summary>
    public string CorrelativasPendientes { get; set; } = "";
}

public sealed class AsistenciaClase
{
    public int Clase { get; set; }
    /// <summary>
    /// Fecha is a string, not a DateTime, so its format is whatever the filling code writes.
    /// </summary>
    public string Fecha { get; set; } = "";
    public bool Presente { get; set; }
}

/// <summary>
/// One student's attendance totals; UltimaFecha is the date of the latest class, empty when none.
/// </summary>
public sealed class AsistenciaRegistro
{
    public int AlumnoId { get; set; }
    public string Legajo { get; set; } = "";
    public string Apellido { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Dni { get; set; } = "";
    public string Carrera { get; set; } = "";
    public int ClasesPresentes { get; set; }
    public int ClasesTotales { get; set; }
    public string UltimaFecha { get; set; } = "";
}
