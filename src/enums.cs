namespace App1;

/// <summary>
/// Destination screen chosen for imported data.
/// </summary>
public enum DashboardDestination
{
    Notas,
    Materias,
    Asistencia
}

/// <summary>
/// Column value type used when reading CSV data.
/// </summary>
internal enum TipoDatoCsv
{
    Texto, Entero, Real
}
