/*
 * Reads a Markdown study plan, from a file path or the embedded resource, into careers holding
 * ordered subjects with a year and prerequisite order numbers, then writes them to SQLite.
 * Importar finds or creates each career and subject by name inside one transaction. It then
 * replaces each subject's correlativas rows, mapping plan order numbers to database ids.
 * ReasignarAnios rereads the embedded plan and only updates the year of subjects already stored.
 * Parsing is line driven: "## " starts a career, "### " sets the current year, and table rows
 * beginning with "|" add subjects.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace App1;

// Replica las tablas del plan de estudios (recurso embebido
// Carreras/planes_de_estudio.md): carreras, materias y correlativas.
internal static class PlanesDeEstudio
{
    private const string Recurso = "Carreras.planes_de_estudio.md";

    // Devuelve un resumen de lo importado. Si ruta es null, lee el recurso embebido.
    public static string Importar(string? ruta = null)
    {
        // Reading and parsing happen before the connection opens, so a missing file or resource
        // throws before any database work starts.
        var carreras = Parsear(LeerLineas(ruta));

        // These are not counts of new rows. materiasImp counts every plan subject, existing or
        // created, and correlImp counts insert attempts, including pairs that INSERT OR IGNORE
        // skips.
        int carrerasImp = 0, materiasImp = 0, correlImp = 0;
        using var conn = new SqliteConnection(Database.ConnectionString);
        conn.Open();
        // If any command throws, the transaction is disposed without Commit and
        // Microsoft.Data.Sqlite rolls it back, so a failed import leaves no partial careers or
        // subjects.
        using var tx = conn.BeginTransaction();

        foreach (var cp in carreras)
        {
            int idCarrera = UpsertCarrera(conn, tx, cp.Nombre);
            carrerasImp++;

            // Primero aseguramos que existan todas las materias de la carrera.
            var idPorOrden = new Dictionary<int, int>();
            // Every subject is upserted before any prerequisite is written, so a prerequisite
            // pointing at a later row in the table already has an id.
            foreach (var m in cp.Materias)
            {
                int idMateria = UpsertMateria(conn, tx, idCarrera, m.Nombre, m.Anio);
                // If two rows of one career share an Orden, the later row's id overwrites the
                // earlier one here.
                idPorOrden[m.Orden] = idMateria;
                materiasImp++;
            }

            // Reemplaza las correlativas de la carrera por lo que dice el plan.
            foreach (var m in cp.Materias)
            {
                int idMateria = idPorOrden[m.Orden];

                // Deleting first makes the plan authoritative for each listed subject:
                // prerequisites dropped from the plan disappear on reimport, and a subject listing
                // none ends with none.
                using var del = conn.CreateCommand();
                del.Transaction = tx;
                del.CommandText = "DELETE FROM correlativas WHERE id_materia = $m;";
                del.Parameters.AddWithValue("$m", idMateria);
                del.ExecuteNonQuery();

                foreach (var ordenCorrel in m.Correlativas)
                {
                    // Order numbers that are not rows of this same career are skipped silently,
                    // and so is a subject listing itself.
                    if (!idPorOrden.TryGetValue(ordenCorrel, out int idCorrel)) continue;
                    if (idCorrel == idMateria) continue;

                    using var ins = conn.CreateCommand();
                    ins.Transaction = tx;
                    ins.CommandText =
                        "INSERT OR IGNORE INTO correlativas (id_materia, id_correlativa) VALUES ($m, $c);";
                    ins.Parameters.AddWithValue("$m", idMateria);
                    ins.Parameters.AddWithValue("$c", idCorrel);
                    ins.ExecuteNonQuery();
                    correlImp++;
                }
            }
        }

        // Nothing is visible to other connections until this single commit after all careers.
        tx.Commit();
        return $"Importadas {carrerasImp} carrera(s), {materiasImp} materia(s) y {correlImp} correlativa(s).";
    }

    // Recorre la planilla por año y asigna/corrige el campo anio
    // de cada materia en la base de datos.
    public static void ReasignarAnios()
    {
        using var conn = new SqliteConnection(Database.ConnectionString);
        conn.Open();

        // Always the embedded resource, unlike Importar, which accepts a file path.
        var carreras = Parsear(LeerLineas(null));

        foreach (var cp in carreras)
        {
            // Busca la fila de la carrera existente
            int? idCarrera = null;
            using (var sel = conn.CreateCommand())
            {
                sel.CommandText = "SELECT id FROM carreras WHERE nombre = $n;";
                sel.Parameters.AddWithValue("$n", cp.Nombre);
                object? res = sel.ExecuteScalar();
                if (res != null && res != DBNull.Value)
                    idCarrera = Convert.ToInt32(res);
            }

            if (idCarrera == null)
                continue; // La carrera aún no fue creada / importada

            // No transaction here, so each UPDATE stands on its own and an exception midway leaves
            // earlier years already changed.
            foreach (var m in cp.Materias)
            {
                using var upd = conn.CreateCommand();
                // Matches on career id and exact subject name. Subjects missing from the database
                // are neither created nor touched.
                upd.CommandText = "UPDATE materias SET anio = $a WHERE id_carrera = $c AND nombre = $n;";
                upd.Parameters.AddWithValue("$a", m.Anio);
                upd.Parameters.AddWithValue("$c", idCarrera.Value);
                upd.Parameters.AddWithValue("$n", m.Nombre);
                upd.ExecuteNonQuery();
            }
        }
    }

    // --- Persistencia ---

    // Devuelve el Id de la carrera; si no existe la crea.
    private static int UpsertCarrera(SqliteConnection conn, SqliteTransaction tx, string nombre)
    {
        using (var sel = conn.CreateCommand())
        {
            sel.Transaction = tx;
            // Exact name match: a career whose name differs only in spacing or case gets a new
            // row.
            sel.CommandText = "SELECT id FROM carreras WHERE nombre = $n;";
            sel.Parameters.AddWithValue("$n", nombre);
            object? res = sel.ExecuteScalar();
            if (res != null && res != DBNull.Value)
                return Convert.ToInt32(res);
        }

        using var ins = conn.CreateCommand();
        ins.Transaction = tx;
        // ExecuteScalar returns the first column of the first row produced. The INSERT yields no
        // rows, so the value is the new id from last_insert_rowid.
        ins.CommandText = "INSERT INTO carreras (nombre) VALUES ($n); SELECT last_insert_rowid();";
        ins.Parameters.AddWithValue("$n", nombre);
        return Convert.ToInt32(ins.ExecuteScalar());
    }

    // Devuelve el Id de la materia; si no existe la crea.
    private static int UpsertMateria(SqliteConnection conn, SqliteTransaction tx,
        int idCarrera, string nombre, string anio)
    {
        // An existing subject keeps its stored anio. Only new rows get the plan's year;
        // ReasignarAnios is the way to update existing ones.
        using (var sel = conn.CreateCommand())
        {
            sel.Transaction = tx;
            sel.CommandText = "SELECT id FROM materias WHERE id_carrera = $c AND nombre = $n;";
            sel.Parameters.AddWithValue("$c", idCarrera);
            sel.Parameters.AddWithValue("$n", nombre);
            object? res = sel.ExecuteScalar();
            if (res != null && res != DBNull.Value)
                return Convert.ToInt32(res);
        }

        using var ins = conn.CreateCommand();
        ins.Transaction = tx;
        ins.CommandText =
            "INSERT INTO materias (id_carrera, nombre, anio) VALUES ($c, $n, $a); SELECT last_insert_rowid();";
        ins.Parameters.AddWithValue("$c", idCarrera);
        ins.Parameters.AddWithValue("$n", nombre);
        ins.Parameters.AddWithValue("$a", anio);
        return Convert.ToInt32(ins.ExecuteScalar());
    }

    // --- Lectura ---

    private static string[] LeerLineas(string? ruta)
    {
        if (ruta != null)
        {
            if (!File.Exists(ruta))
                throw new FileNotFoundException("No se encontró el plan de estudios.", ruta);
            return File.ReadAllLines(ruta);
        }

        using var stream = AppResources.Open(Recurso)
            ?? throw new InvalidOperationException("No se encontró el plan de estudios embebido en la aplicación.");
        using var reader = new StreamReader(stream);
        // "\r\n" is listed before "\n" so Windows line endings split once instead of leaving empty
        // pieces. Any stray "\r" is removed later by Trim.
        return reader.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
    }

    // --- Parseo ---

    private static List<CarreraPlan> Parsear(string[] lineas)
    {
        var carreras = new List<CarreraPlan>();
        CarreraPlan? actual = null;
        // Default year for subjects that appear before any "### " heading of their career.
        string anioActual = "1° Año";

        foreach (var linea in lineas)
        {
            string s = linea.Trim();

            if (s.StartsWith("## "))
            {
                // Numeracion de carreras: elimina "## N." o "## N" del encabezado
                actual = new CarreraPlan(
                    Regex.Replace(s.Substring(3).Trim(), @"^\d+\.\s*", "")
                );
                carreras.Add(actual);
                anioActual = "1° Año";
            }
            else if (s.StartsWith("### "))
            {
                anioActual = ParsearAnio(s);
            }
            else if (actual != null && s.StartsWith("|"))
            {
                // Example: "| 4 | Álgebra | 1 y 2 |" becomes ["4", "Álgebra", "1 y 2"]. The header
                // and separator rows fail the integer test on the first cell and are dropped.
                string[] celdas = s.Trim('|').Split('|').Select(c => c.Trim()).ToArray();

                // Fila válida: comienza con un número (Orden) y tiene mínimo 3 columnas
                if (celdas.Length >= 3 && int.TryParse(celdas[0], out int orden))
                {
                    string nombre = celdas[1];
                    // Prerequisites always come from the last cell, so extra middle columns do not
                    // affect parsing.
                    var correl = ParsearCorrelativas(celdas[^1]);
                    actual.Materias.Add(new MateriaPlan(orden, nombre, correl, anioActual));
                }
            }
        }

        return carreras;
    }

    // Convierte el encabezado "### $N^{\circ}$ Año" a "N° Año".
    private static string ParsearAnio(string linea)
    {
        // Example: "### $2^{\circ}$ Año" gives "2° Año". Any other "### " heading resets the year
        // to "1° Año" instead of keeping the previous one.
        Match m = Regex.Match(linea, @"\$(\d+)\^\{\\circ\}\$");
        if (!m.Success) return "1° Año";
        return m.Groups[1].Value + "° Año";
    }

    private static List<int> ParsearCorrelativas(string spec)
    {
        var res = new List<int>();
        // A blank cell or a lone "-" means no prerequisites.
        if (string.IsNullOrWhiteSpace(spec) || spec.Trim() == "-") return res;

        // Une "y" con "," para manejar sin complicarnos las enumeraciones con coma.
        string norm = Regex.Replace(spec, @"\s+[yY]\s+", ",");

        foreach (var parte in norm.Split(','))
        {
            string p = parte.Trim();
            if (p.Length == 0) continue;

            // Rango explícito "N a M" (y sus reversas).
            Match rango = Regex.Match(p, @"^(\d+)\s*a\s*(\d+)$", RegexOptions.IgnoreCase);
            if (rango.Success)
            {
                int a = int.Parse(rango.Groups[1].Value);
                int b = int.Parse(rango.Groups[2].Value);
                // Bounds are ordered first, so "7 a 5" yields the same 5, 6, 7.
                for (int k = Math.Min(a, b); k <= Math.Max(a, b); k++)
                    res.Add(k);
                continue;
            }

            // Otherwise only the first integer in the part is kept: "3 (aprobada)" gives 3, and a
            // part with no digits adds nothing.
            Match uno = Regex.Match(p, @"\d+");
            if (uno.Success)
                res.Add(int.Parse(uno.Value));
        }

        // Duplicates are removed here, so Importar never tries the same pair twice for one
        // subject.
        return res.Distinct().OrderBy(x => x).ToList();
    }

    // Estructura de trabajo (no se persiste; solo sirve al importador).
    private sealed class CarreraPlan
    {
        public string Nombre { get; }
        public List<MateriaPlan> Materias { get; } = new();
        public CarreraPlan(string nombre) { Nombre = nombre; }
    }

    private sealed class MateriaPlan
    {
        public int Orden { get; }
        public string Nombre { get; }
        public List<int> Correlativas { get; }
        public string Anio { get; }

        public MateriaPlan(int orden, string nombre, List<int> correlativas, string anio)
        {
            Orden = orden;
            Nombre = nombre;
            Correlativas = correlativas;
            Anio = anio;
        }
    }
}
