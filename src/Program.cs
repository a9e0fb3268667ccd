using Microsoft.Data.Sqlite;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace App1
{
#region Clases auxiliares de datos

    /// <summary>
    /// Row counts from one CSV pass: rows read, rows inserted as new, rows that updated an existing
    /// record. Being a record, two results with the same three counts compare equal.
    /// </summary>
    internal sealed record ResultadoCsv(int Leidos, int Nuevos, int Actualizados)
    {
        public static ResultadoCsv Vacio { get; } = new ResultadoCsv(0, 0, 0);

        /// <summary>
        /// Adds field by field and returns a new instance, leaving both operands unchanged; e.g.
        /// (10,4,6) plus (5,5,0) gives (15,9,6). Vacio is the neutral starting value for
        /// accumulating.
        /// </summary>
        public ResultadoCsv Sumar(ResultadoCsv otro) => new ResultadoCsv(Leidos + otro.Leidos, Nuevos + otro.Nuevos, Actualizados + otro.Actualizados);
    }
    internal sealed record ExportacionCarpeta(string Carpeta, List<string> Archivos);
    internal sealed class CsvArchivo
    {
        public string Ruta { get; set; } = "";  // Ruta física del archivo .csv
        public char Separador { get; set; } = ';'; // Separador de columnas
        public bool ConEncabezado { get; set; } = true; // Indica si la primera fila es encabezado
        public List<string> Encabezados { get; } = new();  // Nombres de columnas del encabezado
        public List<string[]> Filas { get; } = new();  // Filas de datos, cada una con sus valores en orden de columna
        public int CantidadColumnas { get; set; }  // Cantidad de columnas
    }
    internal sealed class ImportacionCsv
    {
        public ImportacionCsv(ConjuntoDatos conjunto, CsvArchivo archivo, Dictionary<string, int> mapeo)
        {
            Conjunto = conjunto;
            Archivo = archivo;
            Mapeo = mapeo;
        }

        public ConjuntoDatos Conjunto { get; }  // Conjunto de datos de destino
        public CsvArchivo Archivo { get; set; }  // Archivo CSV de origen
        /// <summary>
        /// Each key is a destination field name and each value a zero-based column index into the
        /// rows of Filas.
        /// </summary>
        public Dictionary<string, int> Mapeo { get; set; }  // Mapeo columna BD -> índice de columna del CSV
    }
    #endregion

}
