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
