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
    /// <summary>
    /// One table that can be exported and imported as a CSV file. ClaveNatural names the columns
    /// that identify an existing row when the file brings no id; null means rows are only added.
    /// </summary>
    internal sealed record ConjuntoDatos(string Clave, string Titulo, string Tabla, string[]? ClaveNatural, ColumnaCsv[] Columnas)
    {
        public string Archivo => Clave + ".csv";
        public bool TieneId => Columnas.Any(c => c.Nombre == "id");
        /// <summary>Exports in id order, so a file reads in the order the rows were created.</summary>
        public string Orden => TieneId ? " ORDER BY id" : "";
    }
    internal sealed record ColumnaCsv(string Nombre, TipoDatoCsv Tipo, bool Obligatoria);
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

#region Clases auxiliares

    /// <summary>
    /// Salted PBKDF2 (SHA-256) password hashes, stored as "iterations.salt.hash" in Base64.
    /// </summary>
    internal static class Auth
    {
        private const int Iteraciones = 10000;

        public static string Hash(string clave)
        {
            var sal = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(sal);
            return Iteraciones + "." + Convert.ToBase64String(sal) + "." + Convert.ToBase64String(Derivar(clave, sal, Iteraciones, 32));
        }

        /// <summary>
        /// A stored value that is not in Hash's format gives false, never an exception.
        /// </summary>
        public static bool Verify(string clave, string guardada)
        {
            var partes = guardada.Split('.');
            if (partes.Length != 3) return false;
            try
            {
                var esperado = Convert.FromBase64String(partes[2]);
                var calculado = Derivar(clave, Convert.FromBase64String(partes[1]), int.Parse(partes[0]), esperado.Length);
                // Every byte is compared, so the time taken does not tell how much matched.
                int diferencia = 0;
                for (int i = 0; i < esperado.Length; i++) diferencia |= esperado[i] ^ calculado[i];
                return esperado.Length > 0 && diferencia == 0;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException)
            {
                return false;
            }
        }

        private static byte[] Derivar(string clave, byte[] sal, int iteraciones, int largo)
        {
            using var pbkdf2 = new Rfc2898DeriveBytes(clave, sal, iteraciones, HashAlgorithmName.SHA256);
            return pbkdf2.GetBytes(largo);
        }
    }

    /// <summary>The user signed in at the login, until Cerrar Sesión.</summary>
    internal static class Sesion
    {
        public static Usuario? Usuario { get; private set; }
        public static void Iniciar(Usuario usuario) => Usuario = usuario;
        public static void Cerrar() => Usuario = null;
    }

    /// <summary>
    /// Resources embedded in the program, by their path under src/ with dots for folders, such as
    /// "Carreras.planes_de_estudio.md". Null when the program has no such resource.
    /// </summary>
    internal static class AppResources
    {
        public static Stream? Open(string nombre) =>
            typeof(AppResources).Assembly.GetManifestResourceStream("App1." + nombre);
    }

    /// <summary>The program's own icon for every window, or null where it can't be read.</summary>
    internal static class AppIcon
    {
        private static readonly Lazy<Icon?> Icono = new(() =>
        {
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { return null; }
        });

        public static Icon? Value => Icono.Value;
    }

    /// <summary>
    /// Certificados en PDF de una página A4: encabezado, título, los datos como "CLAVE: valor", los
    /// párrafos con los tramos entre ** en negrita, el lugar y la fecha, y la línea de firma.
    /// </summary>
    internal static class CertificadoPdf
    {
        private const string Fuente = "Arial";
        private const double Margen = 60;
        private static readonly string[] Meses = { "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio", "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre" };

        static CertificadoPdf()
        {
            // Where the system has no fonts PDFsharp can find (Linux), the package's own fonts
            // are used; Windows fonts still come first where they exist.
            PdfSharp.Fonts.GlobalFontSettings.FallbackFontResolver ??= new PdfSharp.Snippets.Font.FailsafeFontResolver();
        }

        public static void Guardar(string ruta, string titulo, IEnumerable<(string k, string v)> datos, IEnumerable<string> parrafos, string lugar)
        {
            using var documento = new PdfDocument();
            documento.Info.Title = titulo;
            var pagina = documento.AddPage();
            pagina.Size = PdfSharp.PageSize.A4;
            using (var g = XGraphics.FromPdfPage(pagina))
            {
                var normal = new XFont(Fuente, 11, XFontStyleEx.Regular);
                var negrita = new XFont(Fuente, 11, XFontStyleEx.Bold);
                double ancho = pagina.Width.Point - 2 * Margen;
                double y = Margen;

                g.DrawString(L10n.T("Sistema Gestión Estudiantes"), new XFont(Fuente, 14, XFontStyleEx.Bold), XBrushes.DarkBlue, Margen, y);
                y += 18;
                g.DrawString(L10n.T("Dirección de Sistemas"), normal, XBrushes.Gray, Margen, y);
                y += 12;
                g.DrawLine(new XPen(XColors.DarkBlue, 1.5), Margen, y, Margen + ancho, y);
                y += 50;

                var fuenteTitulo = new XFont(Fuente, 16, XFontStyleEx.Bold);
                g.DrawString(titulo, fuenteTitulo, XBrushes.Black, Margen + (ancho - g.MeasureString(titulo, fuenteTitulo).Width) / 2, y);
                y += 40;

                foreach (var (clave, valor) in datos)
                {
                    var etiqueta = clave + ": ";
                    g.DrawString(etiqueta, negrita, XBrushes.Black, Margen, y);
                    g.DrawString(valor, normal, XBrushes.Black, Margen + g.MeasureString(etiqueta, negrita).Width, y);
                    y += 18;
                }
                y += 22;

                foreach (var parrafo in parrafos)
                    y = Parrafo(g, parrafo, normal, negrita, ancho, y) + 12;

                var hoy = DateTime.Now;
                var mes = L10n.T(Meses[hoy.Month - 1]);
                g.DrawString(L10n.IsEn ? $"{lugar}, {mes} {hoy.Day}, {hoy.Year}" : $"{lugar}, {hoy.Day} de {mes} de {hoy.Year}", normal, XBrushes.Black, Margen, y + 20);

                double firma = pagina.Height.Point - Margen - 80;
                g.DrawLine(XPens.Black, Margen + ancho - 200, firma, Margen + ancho, firma);
                var pie = L10n.T("Dirección de Sistemas");
                g.DrawString(pie, normal, XBrushes.Black, Margen + ancho - 100 - g.MeasureString(pie, normal).Width / 2, firma + 16);
            }
            documento.Save(ruta);
        }

        /// <summary>
        /// Draws the paragraph word-wrapped to the width; text between ** is bold and the markers
        /// are not printed. A word may mix runs ("**2026**,"), and stays whole on its line.
        /// Returns the y below the last line.
        /// </summary>
        private static double Parrafo(XGraphics g, string texto, XFont normal, XFont negrita, double ancho, double y)
        {
            const double Interlineado = 16;
            var palabras = new List<List<(string texto, bool bold)>> { new() };
            var tramos = texto.Split(new[] { "**" }, StringSplitOptions.None);
            for (int t = 0; t < tramos.Length; t++)
            {
                var partes = tramos[t].Split(' ');
                for (int i = 0; i < partes.Length; i++)
                {
                    // Every space starts a new word; text on either side of a ** joins the same word.
                    if (i > 0) palabras.Add(new());
                    if (partes[i].Length > 0) palabras[^1].Add((partes[i], t % 2 == 1));
                }
            }
            double Medir(List<(string texto, bool bold)> palabra) => palabra.Sum(r => g.MeasureString(r.texto, r.bold ? negrita : normal).Width);
            double espacio = g.MeasureString(" ", normal).Width;
            double x = 0;
            foreach (var palabra in palabras.Where(p => p.Count > 0))
            {
                double w = Medir(palabra);
                if (x > 0 && x + espacio + w > ancho) { x = 0; y += Interlineado; }
                else if (x > 0) x += espacio;
                foreach (var (parte, bold) in palabra)
                {
                    var fuente = bold ? negrita : normal;
                    g.DrawString(parte, fuente, XBrushes.Black, Margen + x, y);
                    x += g.MeasureString(parte, fuente).Width;
                }
            }
            return y + Interlineado;
        }
    }

    /// <summary>Manual de usuario: el documento embebido del idioma elegido, abierto con el programa del sistema.</summary>
    internal static class Ayuda
    {
        public static void AbrirManual(bool ingles)
        {
            var nombre = ingles ? "manual_en.html" : "manual_es.html";
            try
            {
                var ruta = Path.Combine(Path.GetTempPath(), "EduGestionAR", nombre);
                Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
                using (var origen = AppResources.Open("Ayuda." + nombre) ?? throw new FileNotFoundException(nombre))
                using (var destino = File.Create(ruta))
                    origen.CopyTo(destino);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = ruta, UseShellExecute = true });
            }
            catch (Exception)
            {
                MessageBox.Show(L10n.T("No se pudo abrir el manual."), "EduGestionAR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
    #endregion

}
