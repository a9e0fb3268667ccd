namespace App1;

/// <summary>
/// Screen that a dashboard card opens when clicked.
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
