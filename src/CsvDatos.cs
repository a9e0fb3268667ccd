using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace App1;

// ---------------------------------------------------------------------------
// Importación / exportación de datos en CSV (para usar desde planillas)
//
// Formato del CSV:
//   - Separador: ";" (detectado automáticamente; se acepta también ",")
//   - Codificación: UTF-8 (con o sin BOM)
//   - Primera fila con los nombres de las columnas
//   - Decimales con coma o punto
//
// La importación es por conjunto de datos (ver lista `Conjuntos`), de modo
// que registros maestros (carreras, materias) y movimientos (notas,
// asistencia) se cargan por separado, sin duplicar nada: cada conjunto
// define las claves naturales que se usan para actualizar o insertar
// (UPSERT: si el registro ya existe, se reemplazan sus valores).
// ---------------------------------------------------------------------------

internal static class CsvDatos
{
    // UTF-8 con BOM para conservar acentos y ñ (Excel/LibreOffice lo interpretan bien).
    private static readonly UTF8Encoding Utf8ConBom = new(encoderShouldEmitUTF8Identifier: true);

    /// <summary>
    /// Conjuntos que se pueden importar/exportar, en el orden recomendado para
    /// respetar claves foráneas (cada uno depende de los anteriores).
    /// </summary>
    public static IReadOnlyList<ConjuntoDatos> Conjuntos { get; } =
    new ConjuntoDatos[]
    {
        new("carreras", "Carreras", "carreras", ["nombre"], [
            new ColumnaCsv("id",     TipoDatoCsv.Entero, false),
            new ColumnaCsv("nombre", TipoDatoCsv.Texto,  true),
        ]),
        new("materias", "Materias", "materias", ["id_carrera", "nombre"], [
            new ColumnaCsv("id",  TipoDatoCsv.Entero, false),
            new ColumnaCsv("id_carrera", TipoDatoCsv.Entero, true),
            new ColumnaCsv("nombre",   TipoDatoCsv.Texto,  true),
            new ColumnaCsv("anio",          TipoDatoCsv.Texto,  false),
            new ColumnaCsv("clases_totales", TipoDatoCsv.Entero, false),
        ]),
        new("correlativas", "Correlativas", "correlativas", ["id_materia", "id_correlativa"], [
            new ColumnaCsv("id",  TipoDatoCsv.Entero, false),
            new ColumnaCsv("id_materia",      TipoDatoCsv.Entero, true),
            new ColumnaCsv("id_correlativa",  TipoDatoCsv.Entero, true),
        ]),
        new("alumnos", "Alumnos", "alumnos", ["legajo"], [
            new ColumnaCsv("id",         TipoDatoCsv.Entero, false),
            new ColumnaCsv("legajo",       TipoDatoCsv.Texto,  true),
            new ColumnaCsv("dni",          TipoDatoCsv.Texto,  true),
            new ColumnaCsv("apellido",     TipoDatoCsv.Texto,  true),
            new ColumnaCsv("nombre",       TipoDatoCsv.Texto,  true),
            new ColumnaCsv("id_carrera",     TipoDatoCsv.Entero, true),
            new ColumnaCsv("anio",         TipoDatoCsv.Texto,  true),
            new ColumnaCsv("estado",       TipoDatoCsv.Texto,  true),
            new ColumnaCsv("promedio",     TipoDatoCsv.Real,   false),
            new ColumnaCsv("fecha_alta",    TipoDatoCsv.Texto,  false),
        ]),
        new("alumno_materias", "Inscripciones", "alumno_materias", ["id_alumno", "id_materia"], [
            new ColumnaCsv("id_alumno", TipoDatoCsv.Entero, true),
            new ColumnaCsv("id_materia",  TipoDatoCsv.Entero, true),
        ]),
        new("regularidad", "Regularidad", "regularidad", ["id_alumno"], [
            new ColumnaCsv("id",             TipoDatoCsv.Entero, false),
            new ColumnaCsv("id_alumno",               TipoDatoCsv.Entero, true),
            new ColumnaCsv("condicion",               TipoDatoCsv.Texto,  true),
            new ColumnaCsv("clases_presentes",        TipoDatoCsv.Entero, true),
            new ColumnaCsv("clases_totales",          TipoDatoCsv.Entero, false),
            new ColumnaCsv("nota_tp",                 TipoDatoCsv.Real,   true),
            new ColumnaCsv("habilitado",              TipoDatoCsv.Entero, false),
            new ColumnaCsv("ciclo_lectivo",           TipoDatoCsv.Texto,  false),
        ]),
        new("notas", "Notas", "notas", ["id_alumno", "id_materia", "tipo"], [
            new ColumnaCsv("id",           TipoDatoCsv.Entero, false),
            new ColumnaCsv("id_alumno",          TipoDatoCsv.Entero, true),
            new ColumnaCsv("id_materia", TipoDatoCsv.Entero, true),
            new ColumnaCsv("tipo",                   TipoDatoCsv.Texto,  false),
            new ColumnaCsv("nota",                   TipoDatoCsv.Real,   true),
            new ColumnaCsv("estado",                 TipoDatoCsv.Texto,  true),
        ]),
        new("examenes", "Exámenes", "examenes", null, [
            new ColumnaCsv("id",           TipoDatoCsv.Entero, false),
            new ColumnaCsv("fecha",                  TipoDatoCsv.Texto,  true),
            new ColumnaCsv("materia",        TipoDatoCsv.Texto,  true),
            new ColumnaCsv("tipo",                   TipoDatoCsv.Texto,  false),
            new ColumnaCsv("descripcion",    TipoDatoCsv.Texto,  false),
        ]),
        new("asistencia", "Asistencia", "asistencia", ["id_alumno", "id_materia", "clase"], [
            new ColumnaCsv("id",    TipoDatoCsv.Entero, false),
            new ColumnaCsv("id_alumno",   TipoDatoCsv.Entero, true),
            new ColumnaCsv("id_materia", TipoDatoCsv.Entero, true),
            new ColumnaCsv("clase",          TipoDatoCsv.Entero, true),
            new ColumnaCsv("fecha",          TipoDatoCsv.Texto,  true),
            new ColumnaCsv("presente",       TipoDatoCsv.Entero, true),
        ]),
        new("prorrogas", "Prórrogas", "prorrogas", null, [
            new ColumnaCsv("id",        TipoDatoCsv.Entero, false),
            new ColumnaCsv("id_alumno",       TipoDatoCsv.Entero, true),
            new ColumnaCsv("fecha",       TipoDatoCsv.Texto,  false),
            new ColumnaCsv("motivo",      TipoDatoCsv.Texto,  true),
        ]),
        new("usuarios", "Usuarios", "usuarios", ["usuario"], [
            new ColumnaCsv("id",  TipoDatoCsv.Entero, false),
            new ColumnaCsv("usuario",     TipoDatoCsv.Texto,  true),
            new ColumnaCsv("clave",       TipoDatoCsv.Texto,  true),
            new ColumnaCsv("nombre", TipoDatoCsv.Texto,  true),
            new ColumnaCsv("rol",         TipoDatoCsv.Texto,  true),
        ]),
        new("profesor_materias", "Materias por docente", "profesor_materias",
            ["id_profesor", "id_materia"], [
            new ColumnaCsv("id", TipoDatoCsv.Entero, false),
            new ColumnaCsv("id_profesor", TipoDatoCsv.Entero, true),
            new ColumnaCsv("id_materia", TipoDatoCsv.Entero, true),
        ]),
    };

    public const string NombreCarpeta = "EduGestionAR - Datos";

    /// <summary>
    /// Carpeta propuesta para exportar o buscar los datos cuando no hay una
    /// elegida (Documentos del usuario > "EduGestionAR - Datos").
    /// </summary>
    public static string CarpetaPredeterminada => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), NombreCarpeta);

    /// <summary>
    /// Carpeta a crear o buscar dentro de una carpeta base elegida por el usuario.
    /// Si la carpeta base ya se llama igual que la carpeta estándar, se usa como
    /// está para evitar duplicados (Documentos/EduGestionAR - Datos).
    /// </summary>
    public static string ResolverCarpetaDatos(string? carpetaBase)
    {
        if (string.IsNullOrWhiteSpace(carpetaBase))
            return CarpetaPredeterminada;

        // Trailing separators are removed first, otherwise Path.GetFileName would return an empty
        // name and the folder would be nested twice.
        var ruta = carpetaBase.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(Path.GetFileName(ruta), NombreCarpeta, StringComparison.OrdinalIgnoreCase)
            ? ruta
            : Path.Combine(ruta, NombreCarpeta);
    }

    /// <summary>
    /// Carpeta que efectivamente contiene CSV reconocibles: permite elegir tanto
    /// "EduGestionAR - Datos" como su carpeta padre. Null si no había datos.
    /// </summary>
    public static string? ResolverCarpetaImportacion(string? carpeta)
    {
        if (string.IsNullOrWhiteSpace(carpeta))
            return null;
        if (ContieneDatos(carpeta))
            return carpeta;

        // Lets the user pick the parent folder; only one level of nesting is searched.
        var anidada = Path.Combine(carpeta, NombreCarpeta);
        return ContieneDatos(anidada) ? anidada : null;
    }

    /// <summary>
    /// A single recognised CSV is enough for the folder to count as holding data.
    /// </summary>
    private static bool ContieneDatos(string carpeta) =>
        Directory.Exists(carpeta)
        && Conjuntos.Any(c => File.Exists(Path.Combine(carpeta, c.Archivo)));

    public static ConjuntoDatos? Buscar(string clave) =>
        Conjuntos.FirstOrDefault(
            c => string.Equals(c.Clave, clave, StringComparison.OrdinalIgnoreCase));

    // ------------------------------------------------------------------
    // Exportación
    // ------------------------------------------------------------------

    /// <summary>Vuelca el conjunto a un CSV UTF-8 con BOM y separador ';'.</summary>
    public static int Exportar(ConjuntoDatos conjunto, string ruta)
    {
        using var conn = Abrir();
        using var cmd = conn.CreateCommand();
        // Column and table names come only from the fixed Conjuntos list, never from user input;
        // conjunto.Orden is appended as is, so it must either be empty or begin with its own
        // leading space.
        cmd.CommandText =
            $"SELECT {string.Join(", ", conjunto.Columnas.Select(c => c.Nombre))} FROM {conjunto.Tabla}{conjunto.Orden};";
        using var reader = cmd.ExecuteReader();

        var sb = new StringBuilder();
        sb.AppendLine(string.Join(";", conjunto.Columnas.Select(c => c.Nombre)));
        var filas = 0;
        while (reader.Read())
        {
            for (var i = 0; i < conjunto.Columnas.Length; i++)
            {
                if (i > 0)
                    sb.Append(';');
                sb.Append(Escapar(ValorTexto(reader, i)));
            }
            sb.AppendLine();
            filas++;
        }
        // The whole file is built in memory and written in one call, so a failure during the read
        // leaves no partial file.
        File.WriteAllText(ruta, sb.ToString(), Utf8ConBom);
        return filas;
    }

    /// <remarks>
    /// Exporta todas las tablas importables a una carpeta, en el orden de
    /// <see cref="Conjuntos"/>, junto con un LEEME.txt.
    /// </remarks>
    public static ExportacionCarpeta ExportarTodo(string? carpetaBase)
    {
        var carpeta = ResolverCarpetaDatos(carpetaBase);
        Directory.CreateDirectory(carpeta);
        var escritos = new List<string>();
        foreach (var conjunto in Conjuntos)
        {
            Exportar(conjunto, Path.Combine(carpeta, conjunto.Archivo));
            escritos.Add(conjunto.Archivo);
        }

        File.WriteAllText(Path.Combine(carpeta, "LEEME.txt"), TextoLeeme(), Utf8ConBom);
        return new ExportacionCarpeta(carpeta, escritos);
    }

    /// <remarks>
    /// El texto mantiene el orden de <see cref="Conjuntos"/>, que es el orden
    /// recomendado para volver a importar.
    /// </remarks>
    private static string TextoLeeme()
    {
        var sb = new StringBuilder();
        sb.AppendLine("EduGestionAR - Respaldo completo de datos");
        sb.AppendLine("Generado: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
        sb.AppendLine();
        sb.AppendLine("Cada archivo CSV contiene una tabla completa, separada por punto y coma (;).");
        sb.AppendLine("Para restaurar, use Archivo > Importar datos > Todo desde una carpeta...");
        sb.AppendLine("(la aplicación abre esta misma carpeta por omisión).");
        sb.AppendLine();
        sb.AppendLine("Orden recomendado de importación:");
        var n = 1;
        foreach (var c in Conjuntos)
            sb.AppendLine($"  {n++,2}. {c.Archivo,-24} {c.Titulo}");
        sb.AppendLine();
        sb.AppendLine("Notas:");
        sb.AppendLine("  - Los registros con el mismo identificador se actualizan; los nuevos se agregan.");
        sb.AppendLine("  - usuarios.csv incluye las contraseñas cifradas: trátelo como información sensible.");
        sb.AppendLine("  - La app recalcula promedios, estados de notas, regularidad e inscripciones al iniciar.");
        return sb.ToString();
    }

    /// <remarks>
    /// Los decimales se escriben con "R" para conservar el valor exacto y el
    /// resto de los valores con la cultura invariante.
    /// </remarks>
    private static string ValorTexto(SqliteDataReader reader, int i)
    {
        if (reader.IsDBNull(i))
            return "";
        // SQLite entrega los decimales como `double`; el formato "R" asegura que
        // se exportan con todos los dígitos necesarios para recuperarlos sin
        // perder nada al re-importar. Los booleanos llegan como 0/1.
        return reader.GetValue(i) switch
        {
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            long l => l.ToString(CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            var v => v?.ToString() ?? "",
        };
    }

    private static string Escapar(string valor)
    {
        // Empty values are written unquoted, which the importer reads back as empty and therefore
        // as not sent.
        if (valor.Length == 0)
            return valor;
        // Se escapan los valores que contienen el separador, comillas, saltos
        // de línea, o que empiezan o terminan con espacios.
        if (valor.Contains(';') || valor.Contains('"') || valor.Contains('\n') || valor.Contains('\r')
            || valor[0] == ' ' || valor[^1] == ' ')
        {
            // Inner quotes are doubled, as the parser expects inside a quoted field.
            return "\"" + valor.Replace("\"", "\"\"") + "\"";
        }
        return valor;
    }

    // ------------------------------------------------------------------
    // Lectura
    // ------------------------------------------------------------------

    /// <summary>
    /// Lee un CSV y devuelve las columnas y filas detectadas (sin tocar la base).
    /// Se elige automáticamente ';' o ',' y se interpreta como encabezado; el
    /// mapeo de columnas se hace en la pantalla de configuración.
    /// </summary>
    public static CsvArchivo LeerArchivo(string ruta)
    {
        if (!File.Exists(ruta))
            throw new FileNotFoundException(L10n.T("No se encontró el archivo."), ruta);
        // File.ReadAllText with UTF-8 drops a leading BOM, and the header trim below covers any
        // BOM that survives.
        var texto = File.ReadAllText(ruta, Encoding.UTF8);
        return LeerArchivo(ruta, DetectarSeparador(texto), true);
    }

    /// <summary>Variante con separador y encabezado forzados por el usuario (re-lectura en configuración).</summary>
    public static CsvArchivo LeerArchivo(string ruta, char separador, bool conEncabezado)
    {
        var texto = File.ReadAllText(ruta, Encoding.UTF8);
        var tabla = ParsearCsv(texto, separador);
        var archivo = new CsvArchivo
        {
            Ruta = ruta,
            Separador = separador,
            ConEncabezado = conEncabezado,
            // Si una fila tiene menos columnas que el resto (fila corrupta), manda la más larga.
            CantidadColumnas = tabla.Count == 0 ? 0 : tabla.Max(f => f.Length),
        };

        if (conEncabezado && tabla.Count > 0)
        {
            for (var i = 0; i < archivo.CantidadColumnas; i++)
            {
                // The header row may be shorter than the data; missing names get "Columna n" so
                // every column can still be mapped.
                var nombre = i < tabla[0].Length ? tabla[0][i] : "";
                nombre = nombre.Trim().TrimStart('\uFEFF'); // BOM residual
                archivo.Encabezados.Add(nombre.Length == 0 ? $"Columna {i + 1}" : nombre);
            }
            archivo.Filas.AddRange(tabla.Skip(1));
        }
        else
        {
            for (var i = 0; i < archivo.CantidadColumnas; i++)
                archivo.Encabezados.Add($"Columna {i + 1}");
            archivo.Filas.AddRange(tabla);
        }
        return archivo;
    }

    /// <summary>
    /// Asocia cada columna del archivo con la primera columna del conjunto que
    /// coincida por nombre (ignorando mayúsculas y espacios alrededor).
    /// </summary>
    public static Dictionary<string, int> MapeoAutomatico(ConjuntoDatos conjunto, CsvArchivo archivo)
    {
        var mapeo = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < archivo.Encabezados.Count; i++)
        {
            var normal = Normalizar(archivo.Encabezados[i]);
            foreach (var col in conjunto.Columnas)
            {
                // Each column of the set is taken by the first matching file header only; a
                // duplicate header later in the file stays unmapped.
                if (mapeo.ContainsKey(col.Nombre))
                    continue;
                if (Normalizar(col.Nombre) == normal)
                {
                    mapeo[col.Nombre] = i;
                    break;
                }
            }
        }
        return mapeo;
    }

    /// <summary>Columnas obligatorias del conjunto que el mapeo dejó sin columna del archivo.</summary>
    public static List<string> ColumnasFaltantes(ConjuntoDatos conjunto, IDictionary<string, int> mapeo) =>
        conjunto.Columnas
            .Where(c => c.Obligatoria && (!mapeo.TryGetValue(c.Nombre, out var i) || i < 0))
            .Select(c => c.Nombre)
            .ToList();

    // ------------------------------------------------------------------
    // Importación (UPSERT por conjunto)
    // ------------------------------------------------------------------

    /// <summary>
    /// Importa varios archivos ya configurados dentro de una misma transacción.
    /// Si algo falla, se deshace todo y la base queda intacta.
    /// </summary>
    public static ResultadoCsv ImportarVarios(IReadOnlyList<ImportacionCsv> importaciones)
    {
        var total = ResultadoCsv.Vacio;
        using var conn = Abrir();
        using var tx = conn.BeginTransaction();

        // Files are processed in the order given, so callers should follow the order of Conjuntos
        // or rows referencing earlier tables fail their foreign keys.
        foreach (var imp in importaciones)
            total = total.Sumar(ImportarArchivo(conn, tx, imp.Conjunto, imp.Archivo, imp.Mapeo));

        // Commit is reached only if every file imported without an exception; any throw disposes
        // the transaction uncommitted, so the database is rolled back to its state before the
        // import.
        tx.Commit();
        return total;
    }

    private static ResultadoCsv ImportarArchivo(SqliteConnection conn, SqliteTransaction tx,
        ConjuntoDatos conjunto, CsvArchivo archivo, IDictionary<string, int> mapeo)
    {
        // Columnas efectivas: las del conjunto que tienen columna asociada dentro del archivo.
        var presentes = new List<ColumnaCsv>();
        var indices = new List<int>();
        foreach (var col in conjunto.Columnas)
        {
            // An index outside the file's column count is treated as unmapped rather than failing
            // later when reading rows.
            if (mapeo.TryGetValue(col.Nombre, out var idx) && idx >= 0 && idx < archivo.CantidadColumnas)
            {
                presentes.Add(col);
                indices.Add(idx);
            }
            else if (col.Obligatoria)
            {
                throw new InvalidDataException(L10n.F("Falta la columna obligatoria \"{0}\".", col.Nombre));
            }
        }
        if (presentes.Count == 0)
            throw new InvalidDataException(L10n.F("El archivo no tiene columnas de la tabla \"{0}\".", conjunto.Tabla));

        // Claves de conflicto: "id" si el archivo la trae (tablas con PK explícita) o, si no,
        // conjunto.ClaveNatural. "id" nunca se actualiza en el UPSERT.
        var conflicto = conjunto.TieneId && presentes.Any(c => c.Nombre == "id")
            ? "id"
            : conjunto.ClaveNatural is not null ? string.Join(", ", conjunto.ClaveNatural) : null;
        // Every key column of the conflict target must be mapped, or the ON CONFLICT clause would
        // name a column the INSERT never supplies.
        if (conflicto is not null)
        {
            foreach (var clave in ClavesDe(conflicto))
            {
                if (presentes.All(c => c.Nombre != clave))
                    throw new InvalidDataException(L10n.F("Falta la columna obligatoria \"{0}\".", clave));
            }
        }

        // Un comando por combinación de columnas con valor (las vacías no se envían).
        var comandos = new Dictionary<string, SqliteCommand>(StringComparer.Ordinal);

        var importados = 0;
        var actualizados = 0;
        var omitidos = 0;

        try
        {
            for (var f = 0; f < archivo.Filas.Count; f++)
            {
                var fila = archivo.Filas[f];
                // Fully blank rows, such as trailing lines left by spreadsheets, are skipped
                // before any validation so they never raise "missing required column".
                if (fila.All(string.IsNullOrWhiteSpace))
                    continue;

                // Número de línea en el archivo: considera encabezado y filas saltadas.
                var linea = f + (archivo.ConEncabezado ? 2 : 1);

                var columnasFila = new List<ColumnaCsv>();
                var valores = new List<object?>();
                for (var c = 0; c < presentes.Count; c++)
                {
                    var col = presentes[c];
                    var idx = indices[c];
                    // Rows shorter than the widest row are padded with empty text here, which then
                    // either fails as a missing required value or is left out.
                    var texto = idx < fila.Length ? fila[idx].Trim() : "";

                    if (texto.Length == 0)
                    {
                        if (col.Obligatoria)
                            throw new InvalidDataException(
                                L10n.F("Fila {0}: falta el valor de la columna obligatoria \"{1}\".", linea, col.Nombre));
                        continue;
                    }

                    columnasFila.Add(col);
                    valores.Add(Convertir(texto, col.Tipo, linea, col.Nombre));
                }

                // A row whose only non-empty cells would have gone to unmapped columns, with no
                // required ones, sends nothing and is ignored.
                if (columnasFila.Count == 0)
                    continue; // fila con sólo columnas opcionales vacías: se ignora

                // The signature is the ordered list of non-empty column names; rows that leave
                // different optional cells empty get different INSERT statements, so an empty cell
                // never overwrites a stored value with NULL.
                var firma = string.Join(",", columnasFila.Select(c => c.Nombre));
                if (!comandos.TryGetValue(firma, out var cmdAct))
                {
                    // The command is built once per signature and reused for later rows, so the
                    // parameter names created here must match the "$" + column name used when
                    // filling values.
                    cmdAct = CrearComando(conn, tx, conjunto, columnasFila, conflicto);
                    comandos.Add(firma, cmdAct);
                }

                // Existe runs before the insert because once the UPSERT has executed the row
                // always exists, so the count of updated rows could no longer be told apart from
                // new ones.
                var existeAntes = conflicto is not null && Existe(conn, tx, conjunto, conflicto, presentes, indices, fila);

                for (var c = 0; c < columnasFila.Count; c++)
                    cmdAct.Parameters["$" + columnasFila[c].Nombre].Value = valores[c];

                try
                {
                    cmdAct.ExecuteNonQuery();
                }
                catch (SqliteException ex)
                {
                    // SQLite errors such as foreign key or constraint violations are rethrown with
                    // the file line so the user can locate the bad row; the exception also unwinds
                    // ImportarVarios without committing.
                    throw new InvalidDataException(L10n.F("Fila {0}: {1}", linea, ex.Message), ex);
                }

                // Every executed row counts as imported; the rows that did not exist before go
                // into the "omitidos" field of ResultadoCsv, so that field holds new rows, not
                // skipped ones.
                importados++;
                if (existeAntes)
                    actualizados++;
                else
                    omitidos++;
            }
        }
        finally
        {
            foreach (var cmd in comandos.Values)
                cmd.Dispose();
        }

        return new ResultadoCsv(importados, omitidos, actualizados);
    }

    private static SqliteCommand CrearComando(SqliteConnection conn, SqliteTransaction tx,
        ConjuntoDatos conjunto, List<ColumnaCsv> columnas, string? conflicto)
    {
        var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            $"INSERT INTO {conjunto.Tabla} ({string.Join(", ", columnas.Select(c => c.Nombre))}) " +
            $"VALUES ({string.Join(", ", columnas.Select(c => "$" + c.Nombre))})" +
            $"{AccionConflicto(conflicto, columnas)};";
        foreach (var col in columnas)
            cmd.Parameters.Add(new SqliteParameter("$" + col.Nombre, DBNull.Value));
        return cmd;
    }

    private static string AccionConflicto(string? conflicto, List<ColumnaCsv> presentes)
    {
        if (conflicto is null)
            return "";

        var target = conflicto;
        var claves = ClavesDe(conflicto);
        // Key columns and "id" are left out of the SET list, so an existing row keeps its identity
        // and only its other columns change.
        var actualizables = presentes.Select(c => c.Nombre)
            .Where(n => n != "id" && !claves.Contains(n))
            .Select(n => $"{n} = excluded.{n}")
            .ToList();

        // When every sent column is part of the key (alumno_materias with only id_alumno and
        // id_materia), there is nothing to update, so conflicts are ignored instead.
        return actualizables.Count == 0
            ? $" ON CONFLICT({target}) DO NOTHING"
            : $" ON CONFLICT({target}) DO UPDATE SET {string.Join(", ", actualizables)}";
    }

    /// <summary>
    /// Indica si ya existe un registro con las mismas claves del CSV.
    /// Se consulta antes de insertar para contar insertados vs. actualizados.
    /// </summary>
    private static bool Existe(SqliteConnection conn, SqliteTransaction tx, ConjuntoDatos conjunto,
        string conflicto, List<ColumnaCsv> presentes, List<int> indices, string[] fila)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        var condiciones = new List<string>();
        var p = 0;
        foreach (var clave in ClavesDe(conflicto))
        {
            var i = presentes.FindIndex(c => c.Nombre == clave);
            // A missing or empty key cell means the row cannot be matched, so it is reported as
            // new.
            if (i < 0)
                return false;
            var idx = indices[i];
            var texto = idx < fila.Length ? fila[idx].Trim() : "";
            if (texto.Length == 0)
                return false;
            condiciones.Add($"{clave} = $k{p}");
            // Line 0 is passed because the same text was already converted in the main loop with
            // the real line number, so any conversion error would have surfaced there first.
            cmd.Parameters.AddWithValue($"$k{p}", Convertir(texto, presentes[i].Tipo, 0, clave));
            p++;
        }
        if (condiciones.Count == 0)
            return false;
        cmd.CommandText = $"SELECT 1 FROM {conjunto.Tabla} WHERE {string.Join(" AND ", condiciones)} LIMIT 1;";
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>Descompone la cadena de conflicto: "a, b" -> ["a", "b"].</summary>
    private static string[] ClavesDe(string conflicto) =>
        conflicto.Split(',').Select(c => c.Trim()).ToArray();

    /// <summary>Convierte el texto del CSV en el tipo esperado por SQLite (o DBNull si viene vacío).</summary>
    private static object Convertir(string texto, TipoDatoCsv tipo, int linea, string columna)
    {
        if (texto.Length == 0)
            return DBNull.Value;

        switch (tipo)
        {
            case TipoDatoCsv.Entero:
                // Integer parsing uses the invariant culture, so "1.000" is rejected rather than
                // read as a thousand.
                if (long.TryParse(texto, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l))
                    return l;
                // Acepta también "true/false", "sí/no", "x".
                return EsVerdadero(texto) ? 1L
                    : EsFalso(texto) ? 0L
                    : throw new InvalidDataException(
                        L10n.F("Fila {0}: el valor \"{1}\" de la columna \"{2}\" no es un número entero.", linea, texto, columna));

            case TipoDatoCsv.Real:
                // Spaces are removed so thousands written as "1 234" still parse.
                var normalizado = texto.Replace(" ", "");
                // A comma counts as a decimal point only when there is no dot; "7,5" becomes 7.5,
                // while "1.234,5" keeps its comma and fails to parse.
                if (!normalizado.Contains('.') && normalizado.Contains(','))
                    normalizado = normalizado.Replace(',', '.');
                if (double.TryParse(normalizado, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    return d;
                throw new InvalidDataException(
                    L10n.F("Fila {0}: el valor \"{1}\" de la columna \"{2}\" no es un número.", linea, texto, columna));

            default:
                return texto;
        }
    }

    private static bool EsVerdadero(string texto) =>
        texto.Equals("true", StringComparison.OrdinalIgnoreCase)
        || texto.Equals("si", StringComparison.OrdinalIgnoreCase)
        || texto.Equals("sí", StringComparison.OrdinalIgnoreCase)
        || texto.Equals("x", StringComparison.OrdinalIgnoreCase);

    private static bool EsFalso(string texto) =>
        texto.Equals("false", StringComparison.OrdinalIgnoreCase)
        || texto.Equals("no", StringComparison.OrdinalIgnoreCase);

    // ------------------------------------------------------------------
    // Conexión
    // ------------------------------------------------------------------

    private static SqliteConnection Abrir()
    {
        var c = new SqliteConnection(Database.ConnectionString);
        c.Open();
        using var cmd = c.CreateCommand();
        // Foreign key enforcement in SQLite is per connection and off by default, so every
        // connection opened here turns it on before use.
        cmd.CommandText = "PRAGMA foreign_keys = ON;";
        cmd.ExecuteNonQuery();
        return c;
    }

    // ------------------------------------------------------------------
    // CSV <-> tabla
    // ------------------------------------------------------------------

    private static string Normalizar(string texto) =>
        texto.Trim().TrimStart('\uFEFF').ToLowerInvariant();

    /// <summary>
    /// Parser RFC 4180: soporta campos entre comillas (con comillas dobladas),
    /// saltos de línea dentro del campo y separador configurable.
    /// </summary>
    private static List<string[]> ParsearCsv(string texto, char separador)
    {
        var filas = new List<string[]>();
        var campos = new List<string>();
        var sb = new StringBuilder();
        var enComillas = false;

        for (var i = 0; i < texto.Length; i++)
        {
            var ch = texto[i];
            if (enComillas)
            {
                // Inside quotes a doubled quote is a literal quote; a single one closes the field,
                // and text after it is still appended to the same field.
                if (ch == '"')
                {
                    if (i + 1 < texto.Length && texto[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        enComillas = false;
                    }
                }
                else
                {
                    sb.Append(ch);
                }
                continue;
            }

            // A quote opens quoting anywhere in a field, not only at its start.
            if (ch == '"')
            {
                enComillas = true;
            }
            else if (ch == separador)
            {
                campos.Add(sb.ToString());
                sb.Clear();
            }
            else if (ch == '\n')
            {
                campos.Add(sb.ToString());
                sb.Clear();
                filas.Add(campos.ToArray());
                campos.Clear();
            }
            else if (ch != '\r')
            {
                sb.Append(ch);
            }
        }

        // Adds the last row when the text lacks a final newline; a file ending in a newline
        // produces no extra empty row.
        if (sb.Length > 0 || campos.Count > 0)
        {
            campos.Add(sb.ToString());
            filas.Add(campos.ToArray());
        }
        return filas;
    }

    /// <summary>
    /// Prueba qué separador aparece más veces en la primera fila del texto.
    /// Respeta las comillas para no confundirse con un ';' o ',' dentro de un campo.
    /// </summary>
    private static char DetectarSeparador(string texto)
    {
        var enComillas = false;
        var contPuntoYComa = 0;
        var contComa = 0;
        for (var i = 0; i < texto.Length; i++)
        {
            var ch = texto[i];
            if (ch == '"')
            {
                // Each quote toggles the state, so a doubled quote inside a field toggles twice
                // and stays inside.
                enComillas = !enComillas;
                continue;
            }
            if (enComillas)
                continue;
            // Only the first line is counted; a header with quoted line breaks counts up to the
            // break after its closing quote.
            if (ch == '\n')
                break;
            if (ch == ';')
                contPuntoYComa++;
            else if (ch == ',')
                contComa++;
        }
        // Ties, including a single-column header with neither separator, default to ';'.
        return contComa > contPuntoYComa ? ',' : ';';
    }
}
