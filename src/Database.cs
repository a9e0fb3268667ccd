/*
 * Wraps the app's SQLite access in static methods that run parameterized SQL and map rows into
 * model objects, counts or averages. Most public methods open their own short-lived connection
 * through ConnectionString. Initialize must run first: it copies a bundled starter database when
 * none exists, creates or migrates the schema, seeds an admin and the study plans, and realigns
 * enrollments and legajos. Enrollment in alumno_materias is derived from each student's career, so
 * adding a materia or changing a student's career resyncs it. SaveNotasAlumno and UpsertNota
 * refresh the stored average and then call RecalcularRegularidad, which rederives the per-subject
 * and overall condition from grades and attendance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace App1;

/// <summary>
/// Static gateway with no state beyond the fixed database path. Once Initialize has built the file,
/// its methods can be called in any order, and none of them keeps a connection open after
/// returning.
/// </summary>
internal static class Database
{
    /// <summary>
    /// Per-user location under the local application data folder. Initialize creates the containing
    /// folder, and InstalarBaseInicial checks this exact path to decide whether a first-run copy is
    /// needed.
    /// </summary>
    public static string DbPath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EduGestor", "edugestor.db");

    // SQLite enforces foreign keys per connection, so every connection turns them on: the deletes
    // rely on the schema's ON DELETE CASCADE for the rows that they don't delete themselves.
    public static string ConnectionString => $"Data Source={DbPath};Foreign Keys=True";

    /// <summary>
    /// Schema creation comes before both seeds because they count rows in usuarios and carreras.
    /// The enrollment sync comes after the plan seed, so subjects imported into a fresh database
    /// are enrolled for existing students in the same run.
    /// </summary>
    public static void Initialize()
    {
        // Has to run before the connection below opens. Opening in the default mode creates an
        // empty file at DbPath, and after that the File.Exists check would skip the bundled copy
        // for good.
        InstalarBaseInicial();
        // Covers the case where no bundled database was copied. SQLite creates the database file
        // on open but not its missing parent folders.
        Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        // Idempotent: tables and indexes use IF NOT EXISTS, and each migration first inspects the
        // current table before changing it. Running this against an up-to-date file alters no
        // data.
        CreateSchema(conn);
        // Seeds only when usuarios is empty, so deleting every account brings the default admin
        // back the next time Initialize runs.
        SeedAdmin(conn);
        SeedPlanesDeEstudio(conn);
        // Runs on every start. After this step, no enrollment row pairs a student with a subject
        // from another career.
        SincronizarInscripciones(conn);
        // Runs last, so it also covers students that arrived with the bundled database.
        ActualizarLegajos(conn);
    }

    /// <summary>Copia la base inicial empaquetada la primera vez, con el plan de estudio ya
    /// cargado. Solo actua si todavia no hay base, asi que un usuario que actualiza la app
    /// conserva sus datos. Se copia a un archivo temporal y se renombra al final.</summary>
    private static void InstalarBaseInicial()
    {
        // An existing file counts as installed even if it is empty, so user data is never
        // overwritten here.
        if (File.Exists(DbPath)) return;
        // The copy goes to a file beside the final one, and only a completed copy is renamed to
        // DbPath. An interrupted copy therefore leaves no partial database that the check above
        // would later accept.
        var tempPath = DbPath + ".tmp";
        try
        {
            // The resource stream is owned here and disposed at the end of the try block. It is
            // read once, front to back.
            using var origen = AppResources.Open("Resources.edugestor-inicial.db");
            // With no bundled database, nothing is copied and Initialize goes on to build an empty
            // schema.
            if (origen == null) return;
            var dir = Path.GetDirectoryName(DbPath);
            if (dir != null) Directory.CreateDirectory(dir);
            using (var destino = File.Create(tempPath))
                origen.CopyTo(destino);
            // Without an overwrite flag, the move throws IOException if DbPath appeared after the
            // check at the top. The handler below treats that as the install having been completed
            // elsewhere.
            File.Move(tempPath, DbPath);
        }
        catch (IOException)
        {
            // Swallows the error only when a database now exists at DbPath. Any IO failure that
            // left no database propagates to Initialize.
            if (!File.Exists(DbPath)) throw;
        }
        finally
        {
            // Best-effort removal of a leftover temp file after success, an early return or a
            // failure. Exceptions here are discarded so they never replace the original one.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>Hace que el legajo de cada alumno coincida con su DNI.
    /// Idempotente: una vez igualados, no cambia nada.</summary>
    private static void ActualizarLegajos(SqliteConnection conn)
    {
        // A single set-based UPDATE. The legajo <> dni filter skips rows that already match.
        // Example: a row with legajo 'A-17' and dni '30111222' ends up with both set to
        // '30111222'.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE alumnos SET legajo = dni WHERE legajo <> dni;";
        cmd.ExecuteNonQuery();
    }

    private static void SeedPlanesDeEstudio(SqliteConnection conn)
    {
        // La base inicial ya viene con todo cargado; el caso es cuando la app se transporta a
        // una base sin inicializar (o una cargada a mano a sqlite3 sin pasar por aqui).
        using (var cmd = conn.CreateCommand())
        {
            // Any career at all counts as seeded, even one entered by hand, so the import runs
            // only against a database with no careers.
            cmd.CommandText = "SELECT COUNT(*) FROM carreras;";
            if (Convert.ToInt32(cmd.ExecuteScalar()) > 0) return;
        }
        // Receives neither this connection nor any data from this method. Only the empty-carreras
        // check above decides whether it runs.
        PlanesDeEstudio.Importar(null);
    }

    private static void SeedAdmin(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM usuarios;";
        // The account is created only when usuarios has no rows at all. A single existing profesor
        // is enough to skip it.
        if (Convert.ToInt32(cmd.ExecuteScalar()) > 0) return;
        using var ins = conn.CreateCommand();
        // Uses the fixed login 'admin' with role 'admin', which satisfies the CHECK on rol.
        ins.CommandText = "INSERT INTO usuarios (usuario, clave, nombre, rol) VALUES ('admin', $c, 'Administrador', 'admin');";
        // The password is stored as whatever Auth.Hash returns, the same form ValidarLogin later
        // passes to Auth.Verify.
        ins.Parameters.AddWithValue("$c", Auth.Hash("admin123"));
        ins.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds the schema in four batches with migration steps between them. CREATE IF NOT EXISTS
    /// leaves an existing old-format table untouched, so each table is upgraded right after its
    /// batch and before later batches depend on its new shape.
    /// </summary>
    private static void CreateSchema(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // materias carries clases_totales (0 means use the count of recorded classes) and anio.
        // The pair (id_carrera, nombre) is unique, so the same subject name can exist in different
        // careers.
        cmd.CommandText = """
        PRAGMA foreign_keys = ON;
        CREATE TABLE IF NOT EXISTS carreras (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            nombre TEXT NOT NULL UNIQUE);
        CREATE TABLE IF NOT EXISTS materias (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            id_carrera INTEGER NOT NULL REFERENCES carreras(id),
            nombre TEXT NOT NULL,
            anio TEXT NOT NULL DEFAULT '1° Año',
            clases_totales INTEGER NOT NULL DEFAULT 0,
            UNIQUE(id_carrera, nombre));
        """;
        cmd.ExecuteNonQuery();

        MigrateMaterias(conn);

        // regularidad holds one row per student (UNIQUE id_alumno), which RecalcularRegularidad
        // updates in place. notas is unique per student, subject and tipo, which is the conflict
        // target of the grade upserts. Its id_materia has no ON DELETE CASCADE, so subject deletes
        // must clear notas themselves first.
        cmd.CommandText = """
        CREATE TABLE IF NOT EXISTS alumnos (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            legajo TEXT NOT NULL UNIQUE,
            dni TEXT NOT NULL UNIQUE,
            apellido TEXT NOT NULL,
            nombre TEXT NOT NULL,
            id_carrera INTEGER NOT NULL REFERENCES carreras(id),
            anio TEXT NOT NULL,
            estado TEXT NOT NULL CHECK (estado IN ('Regular','Condicional','Irregular')),
            promedio REAL NOT NULL DEFAULT 0,
            fecha_alta TEXT NOT NULL DEFAULT (date('now')));
        CREATE TABLE IF NOT EXISTS regularidad (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            id_alumno INTEGER NOT NULL UNIQUE REFERENCES alumnos(id) ON DELETE CASCADE,
            condicion TEXT NOT NULL CHECK (condicion IN ('Promocionado','Regular','Libre')),
            clases_presentes INTEGER NOT NULL,
            clases_totales INTEGER NOT NULL DEFAULT 0,
            nota_tp REAL NOT NULL,
            habilitado INTEGER NOT NULL DEFAULT 1,
            ciclo_lectivo TEXT NOT NULL DEFAULT '2026');
        CREATE TABLE IF NOT EXISTS notas (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            id_alumno INTEGER NOT NULL REFERENCES alumnos(id) ON DELETE CASCADE,
            id_materia INTEGER NOT NULL REFERENCES materias(id),
            tipo TEXT NOT NULL DEFAULT 'Nota',
            nota REAL NOT NULL,
            estado TEXT NOT NULL CHECK (estado IN ('Aprobado','Desaprobado')),
            UNIQUE(id_alumno, id_materia, tipo));
        """;
        cmd.ExecuteNonQuery();

        // MigrateNotas runs first because the estado rebuild copies the tipo column, which older
        // tables only gain through it.
        MigrateNotas(conn);
        MigrateNotasEstado(conn);

        // examenes stores the subject as free text with no foreign key, so renaming or deleting a
        // materia leaves exams as they were. asistencia is unique per student, subject and class
        // number, which is the conflict target of SaveAsistencia.
        cmd.CommandText = """
        CREATE TABLE IF NOT EXISTS examenes (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            fecha TEXT NOT NULL,
            materia TEXT NOT NULL,
            tipo TEXT NOT NULL DEFAULT 'Parcial',
            descripcion TEXT NOT NULL DEFAULT '');
        CREATE TABLE IF NOT EXISTS asistencia (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            id_alumno INTEGER NOT NULL REFERENCES alumnos(id) ON DELETE CASCADE,
            id_materia INTEGER NOT NULL REFERENCES materias(id) ON DELETE CASCADE,
            clase INTEGER NOT NULL,
            fecha TEXT NOT NULL,
            presente INTEGER NOT NULL,
            UNIQUE(id_alumno, id_materia, clase));
        """;
        cmd.ExecuteNonQuery();

        // Has to come before the last batch. That batch's ix_asistencia_materia index on
        // id_materia would fail against an older asistencia table that lacks the column.
        MigrateAsistencia(conn);

        // The composite key of alumno_materias is the conflict target for all enrollment inserts.
        // correlativas rejects duplicate pairs and a subject listed as its own prerequisite, and
        // usuarios limits rol to 'admin' or 'profesor'.
        cmd.CommandText = """
        CREATE TABLE IF NOT EXISTS alumno_materias (
            id_alumno INTEGER NOT NULL REFERENCES alumnos(id) ON DELETE CASCADE,
            id_materia INTEGER NOT NULL REFERENCES materias(id) ON DELETE CASCADE,
            PRIMARY KEY (id_alumno, id_materia));
        CREATE TABLE IF NOT EXISTS prorrogas (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            id_alumno INTEGER NOT NULL REFERENCES alumnos(id) ON DELETE CASCADE,
            fecha TEXT NOT NULL DEFAULT (date('now')),
            motivo TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS correlativas (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            id_materia INTEGER NOT NULL REFERENCES materias(id) ON DELETE CASCADE,
            id_correlativa INTEGER NOT NULL REFERENCES materias(id) ON DELETE CASCADE,
            UNIQUE(id_materia, id_correlativa),
            CHECK (id_materia <> id_correlativa));
        CREATE TABLE IF NOT EXISTS usuarios (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            usuario TEXT NOT NULL UNIQUE,
            clave TEXT NOT NULL,
            nombre TEXT NOT NULL,
            rol TEXT NOT NULL CHECK (rol IN ('admin','profesor')));
        CREATE TABLE IF NOT EXISTS profesor_materias (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            id_profesor INTEGER NOT NULL REFERENCES usuarios(id) ON DELETE CASCADE,
            id_materia INTEGER NOT NULL REFERENCES materias(id) ON DELETE CASCADE,
            UNIQUE(id_profesor, id_materia));
        CREATE INDEX IF NOT EXISTS ix_alumnos_estado ON alumnos(estado);
        CREATE INDEX IF NOT EXISTS ix_alumnos_carrera ON alumnos(id_carrera);
        CREATE INDEX IF NOT EXISTS ix_regularidad_condicion ON regularidad(condicion);
        CREATE INDEX IF NOT EXISTS ix_notas_estado ON notas(estado);
        CREATE INDEX IF NOT EXISTS ix_examenes_fecha ON examenes(fecha);
        CREATE INDEX IF NOT EXISTS ix_asistencia_alumno ON asistencia(id_alumno);
        CREATE INDEX IF NOT EXISTS ix_asistencia_materia ON asistencia(id_materia);
        CREATE INDEX IF NOT EXISTS ix_alumno_materias_alumno ON alumno_materias(id_alumno);
        CREATE INDEX IF NOT EXISTS ix_alumno_materias_materia ON alumno_materias(id_materia);
        """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The pass mark is inclusive: 4 gives Aprobado and 3.99 gives Desaprobado. The SQL CASE
    /// expressions in MigrateNotasEstado and RecalcularTodas use the same threshold.
    /// </summary>
    public static string EstadoNota(double nota) => nota >= 4 ? "Aprobado" : "Desaprobado";

    private static void MigrateMaterias(SqliteConnection conn)
    {
        // Collects the column names first, so both checks below run against the table as it was
        // before either ALTER.
        var columnas = new System.Collections.Generic.List<string>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(materias);";
            using var r = cmd.ExecuteReader();
            while (r.Read()) columnas.Add(r.GetString(1));
        }
        if (!columnas.Contains("clases_totales"))
        {
            using var cmd = conn.CreateCommand();
            // SQLite only allows ADD COLUMN with NOT NULL when a non-null default is also given,
            // hence DEFAULT 0.
            cmd.CommandText = "ALTER TABLE materias ADD COLUMN clases_totales INTEGER NOT NULL DEFAULT 0;";
            cmd.ExecuteNonQuery();
        }
        if (!columnas.Contains("anio"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "ALTER TABLE materias ADD COLUMN anio TEXT NOT NULL DEFAULT '1° Año';";
            cmd.ExecuteNonQuery();
            // The ALTER above gave every existing subject the same default year, so the year
            // assignment is redone through PlanesDeEstudio. It runs only in this one-time branch.
            PlanesDeEstudio.ReasignarAnios();
        }
    }

    private static void MigrateNotas(SqliteConnection conn)
    {
        bool hasTipo = false;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(notas);";
            using var r = cmd.ExecuteReader();
            // Scans table_info for a column named tipo and stops at the first match.
            while (r.Read()) if (r.GetString(1) == "tipo") { hasTipo = true; break; }
        }
        if (hasTipo) return;
        // Bases anteriores a la columna tipo: las notas existentes pasan a ser 'Nota'.
        using var rebuild = conn.CreateCommand();
        // Rebuilds the table rather than using ALTER because the uniqueness rule becomes
        // (id_alumno, id_materia, tipo), and SQLite cannot add a table constraint to an existing
        // table. Ids are copied so row identities survive the swap.
        rebuild.CommandText = """
        CREATE TABLE notas_new (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            id_alumno INTEGER NOT NULL REFERENCES alumnos(id) ON DELETE CASCADE,
            id_materia INTEGER NOT NULL REFERENCES materias(id),
            tipo TEXT NOT NULL DEFAULT 'Nota',
            nota REAL NOT NULL,
            estado TEXT NOT NULL CHECK (estado IN ('Aprobado','Desaprobado')),
            UNIQUE(id_alumno, id_materia, tipo));
        INSERT INTO notas_new (id, id_alumno, id_materia, tipo, nota, estado)
            SELECT id, id_alumno, id_materia, 'Nota', nota, estado FROM notas;
        DROP TABLE notas;
        ALTER TABLE notas_new RENAME TO notas;
        """;
        rebuild.ExecuteNonQuery();
    }

    /// <summary>Bases anteriores no restringian el estado de la nota: si la tabla no tiene
    /// la restriccion se reconstruye con ella y el estado se recalcula a partir de la nota.</summary>
    private static void MigrateNotasEstado(SqliteConnection conn)
    {
        string sql = null;
        using (var cmd = conn.CreateCommand())
        {
            // Reads the stored CREATE statement, which is where SQLite keeps the text of the CHECK
            // clause.
            cmd.CommandText = "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = 'notas';";
            using var r = cmd.ExecuteReader();
            // A missing row or NULL sql leaves sql null, which sends control to the rebuild
            // branch.
            if (r.Read() && !r.IsDBNull(0)) sql = r.GetString(0);
        }
        // Treats any occurrence of 'Aprobado' in the table definition as evidence that the CHECK
        // is already present.
        if (sql != null && sql.Contains("Aprobado"))
        {
            // Ya tiene la restriccion: solo recalcula los estados invalidos.
            using var upd = conn.CreateCommand();
            // Applies the same threshold as EstadoNota, but only to rows whose estado is outside
            // the two allowed values.
            upd.CommandText = """
                UPDATE notas SET estado = CASE WHEN nota >= 4 THEN 'Aprobado' ELSE 'Desaprobado' END
                WHERE estado NOT IN ('Aprobado','Desaprobado');
                """;
            upd.ExecuteNonQuery();
            return;
        }
        using var rebuild = conn.CreateCommand();
        // Unlike the branch above, every estado is recomputed from nota during the copy. Example:
        // a 6.5 becomes Aprobado and a 2 becomes Desaprobado, whatever was stored before. tipo is
        // copied as is, which relies on MigrateNotas having run.
        rebuild.CommandText = """
            CREATE TABLE notas_new (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                id_alumno INTEGER NOT NULL REFERENCES alumnos(id) ON DELETE CASCADE,
                id_materia INTEGER NOT NULL REFERENCES materias(id),
                tipo TEXT NOT NULL DEFAULT 'Nota',
                nota REAL NOT NULL,
                estado TEXT NOT NULL CHECK (estado IN ('Aprobado','Desaprobado')),
                UNIQUE(id_alumno, id_materia, tipo));
            INSERT INTO notas_new (id, id_alumno, id_materia, tipo, nota, estado)
                SELECT id, id_alumno, id_materia, tipo, nota,
                       CASE WHEN nota >= 4 THEN 'Aprobado' ELSE 'Desaprobado' END FROM notas;
            DROP TABLE notas;
            ALTER TABLE notas_new RENAME TO notas;
            """;
        rebuild.ExecuteNonQuery();
    }

    private static void MigrateAsistencia(SqliteConnection conn)
    {
        bool hasMateria = false;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(asistencia);";
            using var r = cmd.ExecuteReader();
            // Detects the old layout by the absence of an id_materia column.
            while (r.Read()) if (r.GetString(1) == "id_materia") { hasMateria = true; break; }
        }
        if (hasMateria) return;
        // Bases anteriores a la asistencia por materia: las clases existentes se asignan a la
        // primera materia de la carrera del alumno y la tabla se reconstruye.
        using var rebuild = conn.CreateCommand();
        // The subquery orders the student's career materias by id and takes the first one. When
        // that career has no materias the subquery yields NULL, and COALESCE puts 0 into
        // id_materia.
        rebuild.CommandText = """
            CREATE TABLE asistencia_new (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                id_alumno INTEGER NOT NULL REFERENCES alumnos(id) ON DELETE CASCADE,
                id_materia INTEGER NOT NULL REFERENCES materias(id) ON DELETE CASCADE,
                clase INTEGER NOT NULL,
                fecha TEXT NOT NULL,
                presente INTEGER NOT NULL,
                UNIQUE(id_alumno, id_materia, clase));
            INSERT INTO asistencia_new (id, id_alumno, id_materia, clase, fecha, presente)
                SELECT a.id, a.id_alumno, COALESCE(
                    (SELECT m.id FROM materias m JOIN alumnos al ON al.id_carrera = m.id_carrera
                     WHERE al.id = a.id_alumno ORDER BY m.id LIMIT 1), 0), a.clase, a.fecha, a.presente
                FROM asistencia a;
            DROP TABLE asistencia;
            ALTER TABLE asistencia_new RENAME TO asistencia;
            """;
        rebuild.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs inside the caller's transaction and returns the new id from last_insert_rowid in the
    /// same command, so the id belongs to this insert even before commit.
    /// </summary>
    private static long InsertAlumno(SqliteConnection conn, SqliteTransaction tx, string legajo, string dni, string apellido, string nombre, int idCarrera, string anio, string estado, double promedio)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO alumnos (legajo, dni, apellido, nombre, id_carrera, anio, estado, promedio)
            VALUES ($l, $d, $a, $n, $c, $y, $e, $p);
            SELECT last_insert_rowid();
            """;
        // A null legajo falls back to the DNI. This keeps the NOT NULL UNIQUE legajo filled and
        // matches what ActualizarLegajos enforces at startup.
        cmd.Parameters.AddWithValue("$l", legajo ?? dni);
        cmd.Parameters.AddWithValue("$d", dni);
        cmd.Parameters.AddWithValue("$a", apellido);
        cmd.Parameters.AddWithValue("$n", nombre);
        cmd.Parameters.AddWithValue("$c", idCarrera);
        cmd.Parameters.AddWithValue("$y", anio);
        cmd.Parameters.AddWithValue("$e", estado);
        cmd.Parameters.AddWithValue("$p", promedio);
        // The integer from last_insert_rowid comes back boxed as a long, hence the direct cast.
        return (long)cmd.ExecuteScalar();
    }

    /// <summary>
    /// Also bound to the caller's transaction. habilitado is stored as 1 or 0 because SQLite has no
    /// boolean type.
    /// </summary>
    private static void InsertRegularidad(SqliteConnection conn, SqliteTransaction tx, long idAlumno, string condicion, int presentes, int totales, double nota, bool habilitado)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO regularidad (id_alumno, condicion, clases_presentes, clases_totales, nota_tp, habilitado) VALUES ($a, $c, $p, $t, $n, $h);";
        cmd.Parameters.AddWithValue("$a", idAlumno);
        cmd.Parameters.AddWithValue("$c", condicion);
        cmd.Parameters.AddWithValue("$p", presentes);
        cmd.Parameters.AddWithValue("$t", totales);
        cmd.Parameters.AddWithValue("$n", nota);
        cmd.Parameters.AddWithValue("$h", habilitado ? 1 : 0);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Alumnos y materias inscriptas salen de la carrera: un alumno toma todas las
    /// materias de su carrera. Corrige ademas si una materia se paso de carrera.</summary>
    public static void SincronizarInscripciones(SqliteConnection conn)
    {
        // The first statement removes enrollments whose subject no longer belongs to the student's
        // current career. The second adds every missing student–subject pair within the same
        // career and skips pairs already present. Example: a student moving from career 1 to
        // career 2 loses the career 1 enrollments and gains all of career 2's. Grades and
        // attendance rows are not touched.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            DELETE FROM alumno_materias WHERE NOT EXISTS (
                SELECT 1 FROM alumnos a JOIN materias m ON m.id_carrera = a.id_carrera
                WHERE a.id = alumno_materias.id_alumno AND m.id = alumno_materias.id_materia);
            INSERT INTO alumno_materias (id_alumno, id_materia)
                SELECT a.id, m.id FROM alumnos a JOIN materias m ON m.id_carrera = a.id_carrera
                ON CONFLICT(id_alumno, id_materia) DO NOTHING;
            """;
        cmd.ExecuteNonQuery();
    }

    private static void InscribirAlumno(SqliteConnection conn, SqliteTransaction tx, long idAlumno)
    {
        // Enrolls one new student in every subject of the career stored on that student's row. It
        // runs inside the caller's transaction so it can see the uncommitted insert.
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO alumno_materias (id_alumno, id_materia)
                SELECT $a, m.id FROM materias m
                WHERE m.id_carrera = (SELECT id_carrera FROM alumnos WHERE id = $a)
                ON CONFLICT(id_alumno, id_materia) DO NOTHING;
            """;
        cmd.Parameters.AddWithValue("$a", idAlumno);
        cmd.ExecuteNonQuery();
    }

    private static void InscribirMateria(SqliteConnection conn, SqliteTransaction tx, int idMateria)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // Mirror of InscribirAlumno for a new subject: every student of the subject's career gets
        // the pair, and existing pairs are skipped.
        cmd.CommandText = """
            INSERT INTO alumno_materias (id_alumno, id_materia)
                SELECT a.id, $m FROM alumnos a
                WHERE a.id_carrera = (SELECT id_carrera FROM materias WHERE id = $m)
                ON CONFLICT(id_alumno, id_materia) DO NOTHING;
            """;
        cmd.Parameters.AddWithValue("$m", idMateria);
        cmd.ExecuteNonQuery();
    }

    public static List<string> GetCarreras()
    {
        var list = new List<string>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Ordered by id, which is creation order.
        cmd.CommandText = "SELECT nombre FROM carreras ORDER BY id;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    public static List<string> GetAnios()
    {
        // The sorted set removes duplicates across both tables before the custom ordering below.
        var set = new SortedSet<string>();
        using (var conn = new SqliteConnection(ConnectionString))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Combines the years used by students and by subjects, leaving out empty strings.
            cmd.CommandText = "SELECT DISTINCT anio FROM alumnos WHERE anio <> '' UNION SELECT DISTINCT anio FROM materias WHERE anio <> '';";
            using var r = cmd.ExecuteReader();
            while (r.Read()) set.Add(r.GetString(0));
        }
        // Fallback list for when neither table has any year yet, such as on an empty database.
        if (set.Count == 0) return new List<string> { "1° Año", "2° Año", "3° Año", "4° Año" };
        // Sorts by the numeric part first, then by case-insensitive text for ties. Example: '10°
        // Año', '2° Año' and 'Ingreso' come out as '2° Año', '10° Año', 'Ingreso'.
        return set
            .OrderBy(AnioNumero)
            .ThenBy(a => a, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Los años suelen venir como "4° Año"; ordenar así los manda al final.
    /// El número en el texto le da el orden que uno espera.</summary>
    private static int AnioNumero(string anio)
    {
        // Takes the first run of digits, so '3° Año' gives 3. A value with no digits, or a number
        // too large for int, gives int.MaxValue and sorts after all numbered years.
        var m = System.Text.RegularExpressions.Regex.Match(anio, @"\d+");
        return m.Success && int.TryParse(m.Value, out var n) ? n : int.MaxValue;
    }

    public static List<(int id, string nombre)> GetCarrerasConId()
    {
        var list = new List<(int, string)>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, nombre FROM carreras ORDER BY id;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt32(0), r.GetString(1)));
        return list;
    }

    public static int AddCarrera(string nombre)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO carreras (nombre) VALUES ($n); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", nombre);
        // Returns the new id. A duplicate name breaks the UNIQUE constraint on carreras.nombre,
        // and the insert throws.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public static void UpdateCarrera(int id, string nombre)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Students and subjects reference the career by id, so renaming keeps them attached.
        // Filters that match by career name, such as GetAlumnos, use the new name from then on.
        cmd.CommandText = "UPDATE carreras SET nombre = $n WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$n", nombre);
        cmd.ExecuteNonQuery();
    }

    public static bool DeleteCarrera(int id)
    {
        // Refuses and returns false while any student belongs to the career. This check runs on
        // its own connection before the transaction starts.
        if (CountAlumnosByCarrera(id) > 0) return false;
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // Order matters. notas.id_materia has no cascade, so grades on the career's subjects are
        // deleted before the subjects themselves. Deleting materias then cascades to asistencia,
        // alumno_materias and profesor_materias, and the career row goes last, once nothing
        // references it.
        cmd.CommandText = """
            DELETE FROM correlativas WHERE id_materia IN (SELECT id FROM materias WHERE id_carrera = $c)
                OR id_correlativa IN (SELECT id FROM materias WHERE id_carrera = $c);
            DELETE FROM notas WHERE id_materia IN (SELECT id FROM materias WHERE id_carrera = $c);
            DELETE FROM materias WHERE id_carrera = $c;
            DELETE FROM carreras WHERE id = $c;
            """;
        cmd.Parameters.AddWithValue("$c", id);
        cmd.ExecuteNonQuery();
        // All the deletes commit together. If one throws, disposing the uncommitted transaction
        // rolls them all back.
        tx.Commit();
        return true;
    }

    /// <summary>
    /// ScalarInt binds only strings, so the id travels as text. Comparing it with the INTEGER
    /// column applies numeric affinity, so '5' matches id 5.
    /// </summary>
    public static int CountAlumnosByCarrera(int idCarrera) =>
        ScalarInt("SELECT COUNT(*) FROM alumnos WHERE id_carrera = $c;", "$c", idCarrera.ToString());

    public static int CountMaterias(int idCarrera) =>
        ScalarInt("SELECT COUNT(*) FROM materias WHERE id_carrera = $c;", "$c", idCarrera.ToString());

    public static int CountMateriasTotal() => ScalarInt("SELECT COUNT(*) FROM materias;", null, null);

    public static List<Materia> GetMaterias(int idCarrera)
    {
        var list = new List<Materia>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // CAST reads the leading digits of anio, so '2° Año' sorts as 2. A year with no leading
        // digit sorts as 0, ahead of the numbered ones. The text and then the name break ties.
        cmd.CommandText = "SELECT id, id_carrera, nombre, clases_totales, anio FROM materias WHERE id_carrera = $c ORDER BY CAST(anio AS INTEGER), anio, nombre;";
        cmd.Parameters.AddWithValue("$c", idCarrera);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new Materia { Id = r.GetInt32(0), CarreraId = r.GetInt32(1), Nombre = r.GetString(2), ClasesTotales = r.GetInt32(3), Anio = r.GetString(4) });
        return list;
    }

    /// <summary>
    /// A nonexistent subject returns no row, and ScalarInt turns that null into 0.
    /// </summary>
    public static int GetClasesTotalesMateria(int idMateria) =>
        ScalarInt("SELECT COALESCE(clases_totales, 0) FROM materias WHERE id = $m;", "$m", idMateria.ToString());

    public static void SetClasesTotalesMateria(int idMateria, int total)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE materias SET clases_totales = $t WHERE id = $m;";
        // Negative totals are clamped to 0. CondicionMateria and the materia queries read 0 as
        // "use the number of recorded classes".
        cmd.Parameters.AddWithValue("$t", Math.Max(0, total));
        cmd.Parameters.AddWithValue("$m", idMateria);
        cmd.ExecuteNonQuery();
    }

    public static void SetMateriaAnio(int idMateria, string anio)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Only the year changes. Enrollments stay, but year-matched queries such as
        // GetAlumnosPorMaterias follow the new value.
        cmd.CommandText = "UPDATE materias SET anio = $a WHERE id = $m;";
        cmd.Parameters.AddWithValue("$a", anio);
        cmd.Parameters.AddWithValue("$m", idMateria);
        cmd.ExecuteNonQuery();
    }

    public static int AddMateria(int idCarrera, string nombre, string anio = "1° Año")
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO materias (id_carrera, nombre, anio) VALUES ($c, $n, $a); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$c", idCarrera);
        cmd.Parameters.AddWithValue("$n", nombre);
        cmd.Parameters.AddWithValue("$a", anio);
        var id = Convert.ToInt32(cmd.ExecuteScalar());
        // Enrolls all students of the career right after the insert, on the same connection. A
        // duplicate (career, name) pair has already thrown at the insert above, before this step.
        InscribirMateria(conn, null, id);
        return id;
    }

    /// <summary>Renombrar corrige nombres mal cargados; la materia queda igual en las notas.</summary>
    public static void UpdateMateria(int id, string nombre)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The id stays the same, so notas, asistencia and correlativas keep pointing at the
        // subject.
        cmd.CommandText = "UPDATE materias SET nombre = $n WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$n", nombre);
        cmd.ExecuteNonQuery();
    }

    public static void DeleteMateria(int id)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // notas must be cleared first because its subject foreign key has no cascade. correlativas
        // rows are removed in both directions. asistencia, alumno_materias and profesor_materias
        // go through ON DELETE CASCADE when the subject row is deleted.
        cmd.CommandText = """
            DELETE FROM notas WHERE id_materia = $m;
            DELETE FROM correlativas WHERE id_materia = $m OR id_correlativa = $m;
            DELETE FROM materias WHERE id = $m;
            """;
        cmd.Parameters.AddWithValue("$m", id);
        cmd.ExecuteNonQuery();
    }

    public static List<Materia> GetCorrelativas(int idMateria)
    {
        var list = new List<Materia>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Follows correlativas from the subject to its prerequisites. Only id, career and name are
        // filled, so ClasesTotales and Anio keep their defaults in the returned objects.
        cmd.CommandText = """
            SELECT m.id, m.id_carrera, m.nombre FROM correlativas c
            JOIN materias m ON m.id = c.id_correlativa
            WHERE c.id_materia = $m ORDER BY CAST(m.anio AS INTEGER), m.anio, m.nombre;
            """;
        cmd.Parameters.AddWithValue("$m", idMateria);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new Materia { Id = r.GetInt32(0), CarreraId = r.GetInt32(1), Nombre = r.GetString(2) });
        return list;
    }

    public static int CountCorrelativas(int idMateria) =>
        ScalarInt("SELECT COUNT(*) FROM correlativas WHERE id_materia = $m;", "$m", idMateria.ToString());

    /// <summary>Las correlativas de una materia en las que el alumno quedó en condición Libre.</summary>
    public static List<Materia> GetCorrelativasLibres(int idAlumno, int idMateria)
    {
        var correlativas = GetCorrelativas(idMateria);
        // With no prerequisites, returns the same empty list without computing any per-subject
        // condition.
        if (correlativas.Count == 0) return correlativas;
        // GetRegularidadPorMateria only covers subjects the student is enrolled in, so a
        // prerequisite outside the student's career never counts as Libre. Grouping before
        // ToDictionary keeps the first entry if a subject id repeats, since ToDictionary throws on
        // duplicate keys.
        var condiciones = GetRegularidadPorMateria(idAlumno)
            .GroupBy(r => r.MateriaId)
            .ToDictionary(g => g.Key, g => g.First().Condicion);
        return correlativas.Where(c =>
            condiciones.TryGetValue(c.Id, out var cond) && cond == "Libre").ToList();
    }

    public static void SetCorrelativas(int idMateria, IEnumerable<int> correlativaIds)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var tx = conn.BeginTransaction();
        // Replaces the whole set: old rows are deleted first, then the new list is inserted, all
        // in one transaction.
        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM correlativas WHERE id_materia = $m;";
            del.Parameters.AddWithValue("$m", idMateria);
            del.ExecuteNonQuery();
        }
        using (var ins = conn.CreateCommand())
        {
            ins.Transaction = tx;
            ins.CommandText = "INSERT INTO correlativas (id_materia, id_correlativa) VALUES ($m, $c);";
            // Duplicates and the subject itself are dropped, which keeps the inserts clear of the
            // UNIQUE pair and the self-reference CHECK. Example: subject 7 given ids 3, 5, 3, 7
            // inserts only 3 and 5.
            foreach (var id in correlativaIds.Distinct().Where(id => id != idMateria))
            {
                ins.Parameters.Clear();
                ins.Parameters.AddWithValue("$m", idMateria);
                ins.Parameters.AddWithValue("$c", id);
                ins.ExecuteNonQuery();
            }
        }
        tx.Commit();
    }

    public static List<Alumno> GetAlumnos(string search = "", string carrera = "", string estado = "", int limit = 0, int offset = 0, string anio = "", string order = "")
    {
        var list = new List<Alumno>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // An empty string disables its filter, so arguments can be passed through unchanged.
        // search is a substring match on surname, first name, DNI or legajo. The ORDER BY is one
        // of two fixed fragments, so order itself never enters the SQL; any value other than
        // 'carrera' sorts by surname and name.
        cmd.CommandText = """
            SELECT a.id, a.legajo, a.dni, a.apellido, a.nombre, c.nombre, a.anio, a.estado, a.promedio
            FROM alumnos a JOIN carreras c ON c.id = a.id_carrera
            WHERE ($s = '' OR a.apellido LIKE '%' || $s || '%' OR a.nombre LIKE '%' || $s || '%'
                   OR a.dni LIKE '%' || $s || '%' OR a.legajo LIKE '%' || $s || '%')
              AND ($c = '' OR c.nombre = $c)
              AND ($e = '' OR a.estado = $e)
              AND ($y = '' OR a.anio = $y)
            """ + " ORDER BY " + (order == "carrera" ? "c.nombre, CAST(a.anio AS INTEGER), a.apellido, a.nombre" : "a.apellido, a.nombre") + (limit > 0 ? " LIMIT $l OFFSET $o;" : ";");
        cmd.Parameters.AddWithValue("$s", search);
        cmd.Parameters.AddWithValue("$c", carrera);
        cmd.Parameters.AddWithValue("$e", estado);
        cmd.Parameters.AddWithValue("$y", anio);
        // Paging applies only when limit is positive. Otherwise offset is ignored and every match
        // is returned.
        if (limit > 0) { cmd.Parameters.AddWithValue("$l", limit); cmd.Parameters.AddWithValue("$o", offset); }
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Alumno { Id = r.GetInt32(0), Legajo = r.GetString(1), Dni = r.GetString(2), Apellido = r.GetString(3), Nombre = r.GetString(4), Carrera = r.GetString(5), Anio = r.GetString(6), Estado = r.GetString(7), Promedio = r.GetDouble(8) });
        return list;
    }

    /// <summary>Alumnos que cursan alguna de las materias en el mismo año de la carrera
    /// en que está cada alumno.</summary>
    public static List<Alumno> GetAlumnosPorMaterias(IEnumerable<int> materiaIds, string search = "")
    {
        var list = new List<Alumno>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // InList inlines the ids as digits, and an empty list becomes IN (NULL), which matches no
        // row. Requiring m.anio = a.anio keeps only subjects of the year the student is currently
        // in.
        cmd.CommandText = """
            SELECT a.id, a.legajo, a.dni, a.apellido, a.nombre, c.nombre, a.anio, a.estado, a.promedio
            FROM alumno_materias en JOIN materias m ON m.id = en.id_materia
            JOIN alumnos a ON a.id = en.id_alumno JOIN carreras c ON c.id = a.id_carrera
            WHERE en.id_materia IN (
            """ + InList(materiaIds) + """
            )
              AND m.anio = a.anio
              AND ($s = '' OR a.apellido LIKE '%' || $s || '%' OR a.nombre LIKE '%' || $s || '%'
                   OR a.dni LIKE '%' || $s || '%' OR a.legajo LIKE '%' || $s || '%')
            ORDER BY a.apellido, a.nombre;
            """;
        cmd.Parameters.AddWithValue("$s", search);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Alumno { Id = r.GetInt32(0), Legajo = r.GetString(1), Dni = r.GetString(2), Apellido = r.GetString(3), Nombre = r.GetString(4), Carrera = r.GetString(5), Anio = r.GetString(6), Estado = r.GetString(7), Promedio = r.GetDouble(8) });
        return list;
    }

    public static int CountAlumnos(string search = "", string carrera = "", string estado = "", string anio = "")
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Uses the same WHERE as GetAlumnos, so the count lines up with the paged list for the
        // same filters.
        cmd.CommandText = """
            SELECT COUNT(*) FROM alumnos a JOIN carreras c ON c.id = a.id_carrera
            WHERE ($s = '' OR a.apellido LIKE '%' || $s || '%' OR a.nombre LIKE '%' || $s || '%'
                   OR a.dni LIKE '%' || $s || '%' OR a.legajo LIKE '%' || $s || '%')
              AND ($c = '' OR c.nombre = $c)
              AND ($e = '' OR a.estado = $e)
              AND ($y = '' OR a.anio = $y);
            """;
        cmd.Parameters.AddWithValue("$s", search);
        cmd.Parameters.AddWithValue("$c", carrera);
        cmd.Parameters.AddWithValue("$e", estado);
        cmd.Parameters.AddWithValue("$y", anio);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public static Alumno GetAlumno(int id)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT a.id, a.legajo, a.dni, a.apellido, a.nombre, c.nombre, a.anio, a.estado, a.promedio
            FROM alumnos a JOIN carreras c ON c.id = a.id_carrera WHERE a.id = $id;
            """;
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        // Returns null when no student has that id.
        if (!r.Read()) return null;
        return new Alumno { Id = r.GetInt32(0), Legajo = r.GetString(1), Dni = r.GetString(2), Apellido = r.GetString(3), Nombre = r.GetString(4), Carrera = r.GetString(5), Anio = r.GetString(6), Estado = r.GetString(7), Promedio = r.GetDouble(8) };
    }

    public static int AddAlumno(Alumno a)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // The career is looked up by name inside the transaction. An unknown name yields no row,
        // Convert turns it into 0, and the insert below then fails its foreign key, because
        // AUTOINCREMENT ids start at 1.
        cmd.CommandText = "SELECT id FROM carreras WHERE nombre = $n;";
        cmd.Parameters.AddWithValue("$n", a.Carrera);
        var carreraId = Convert.ToInt32(cmd.ExecuteScalar());
        // Passing null as legajo makes InsertAlumno use the DNI.
        var id = InsertAlumno(conn, tx, null, a.Dni, a.Apellido, a.Nombre, carreraId, a.Anio, a.Estado, a.Promedio);
        // Creates the student's single regularidad row with zeros, so RecalcularRegularidad has a
        // row to update.
        InsertRegularidad(conn, tx, id, "Regular", 0, 0, 0, true);
        InscribirAlumno(conn, tx, id);
        // Commits before recalculating because RecalcularRegularidad reads and writes through its
        // own connections, which would not see these uncommitted rows.
        tx.Commit();
        RecalcularRegularidad((int)id);
        return (int)id;
    }

    public static void UpdateAlumno(Alumno a)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // legajo is not part of this update. It stays as it was until ActualizarLegajos realigns
        // it with the new DNI on the next start.
        cmd.CommandText = """
            UPDATE alumnos SET dni = $d, apellido = $a, nombre = $n, id_carrera = $c, anio = $y, estado = $e, promedio = $p WHERE id = $id;
            """;
        cmd.Parameters.AddWithValue("$id", a.Id);
        cmd.Parameters.AddWithValue("$d", a.Dni);
        cmd.Parameters.AddWithValue("$a", a.Apellido);
        cmd.Parameters.AddWithValue("$n", a.Nombre);
        // The career name is resolved on a separate connection. An unknown name becomes 0 and
        // makes the update fail its foreign key.
        cmd.Parameters.AddWithValue("$c", CarreraId(a.Carrera));
        cmd.Parameters.AddWithValue("$y", a.Anio);
        cmd.Parameters.AddWithValue("$e", a.Estado);
        cmd.Parameters.AddWithValue("$p", a.Promedio);
        cmd.ExecuteNonQuery();
        // Si el alumno cambio de carrera, sus materias inscriptas pasan a ser las de la nueva.
        SincronizarInscripciones(conn);
    }

    public static void DeleteAlumno(int id)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // Child rows are deleted explicitly inside one transaction. alumno_materias has no
        // statement here; it is removed by its ON DELETE CASCADE when the student row goes.
        cmd.CommandText = """
            DELETE FROM prorrogas WHERE id_alumno = $id;
            DELETE FROM notas WHERE id_alumno = $id;
            DELETE FROM asistencia WHERE id_alumno = $id;
            DELETE FROM regularidad WHERE id_alumno = $id;
            DELETE FROM alumnos WHERE id = $id;
            """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        tx.Commit();
    }

    private static int CarreraId(string nombre)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id FROM carreras WHERE nombre = $n;";
        cmd.Parameters.AddWithValue("$n", nombre);
        // Returns 0 when no career has that name.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public static List<Regularidad> GetRegularidad(string search = "", string condicion = "", int limit = 0, int offset = 0)
    {
        var list = new List<Regularidad>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The average is computed live from notas, ignoring zeros, rather than read from the
        // stored nota_tp. The condition and class counts come from the stored row written by
        // RecalcularRegularidad.
        cmd.CommandText = """
            SELECT r.id, a.id, a.legajo, a.apellido, a.nombre, a.dni, r.condicion, r.clases_presentes, r.clases_totales,
                   COALESCE((SELECT AVG(CASE WHEN nota <> 0 THEN nota END) FROM notas n WHERE n.id_alumno = a.id), 0), r.habilitado
            FROM regularidad r JOIN alumnos a ON a.id = r.id_alumno
            WHERE ($s = '' OR a.apellido LIKE '%' || $s || '%' OR a.nombre LIKE '%' || $s || '%'
                   OR a.dni LIKE '%' || $s || '%' OR a.legajo LIKE '%' || $s || '%')
              AND ($c = '' OR r.condicion = $c)
            ORDER BY a.apellido, a.nombre
            """ + (limit > 0 ? " LIMIT $l OFFSET $o;" : ";");
        cmd.Parameters.AddWithValue("$s", search);
        cmd.Parameters.AddWithValue("$c", condicion);
        if (limit > 0) { cmd.Parameters.AddWithValue("$l", limit); cmd.Parameters.AddWithValue("$o", offset); }
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var presentes = r.GetInt32(7);
            var totales = r.GetInt32(8);
            // Presentismo is a rounded percentage, and 0 when no classes are counted. Math.Round
            // rounds halves to even: 17 of 20 gives 85, 2 of 3 gives 67, and 1 of 8 (12.5) gives
            // 12.
            list.Add(new Regularidad { Id = r.GetInt32(0), AlumnoId = r.GetInt32(1), Legajo = r.GetString(2), Apellido = r.GetString(3), Nombre = r.GetString(4), Dni = r.GetString(5), Condicion = r.GetString(6), ClasesPresentes = presentes, ClasesTotales = totales, PromedioNotas = r.GetDouble(9), Habilitado = r.GetBoolean(10), Presentismo = totales > 0 ? (int)Math.Round(presentes / (double)totales * 100) : 0 });
        }
        return list;
    }

    public static int CountRegularidad(string search = "", string condicion = "")
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Same filters and join as GetRegularidad, so paging totals agree.
        cmd.CommandText = """
            SELECT COUNT(*) FROM regularidad r JOIN alumnos a ON a.id = r.id_alumno
            WHERE ($s = '' OR a.apellido LIKE '%' || $s || '%' OR a.nombre LIKE '%' || $s || '%'
                   OR a.dni LIKE '%' || $s || '%' OR a.legajo LIKE '%' || $s || '%')
              AND ($c = '' OR r.condicion = $c);
            """;
        cmd.Parameters.AddWithValue("$s", search);
        cmd.Parameters.AddWithValue("$c", condicion);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Recalcula la condicion (Regular / Promocionado / Libre) del alumno
    /// a partir de las notas y la asistencia por materia cargadas.</summary>
    public static void RecalcularRegularidad(int idAlumno)
    {
        // Each call below opens its own connection: one for the grades, one for the enrolled
        // subjects, one per subject inside CondicionMateria, and one for the final update.
        var notas = GetNotasAlumno(idAlumno);
        // The overall average skips zero grades, but the per-subject conditions below still see
        // them, so a 0 makes its subject Libre. Example: grades 8, 0 and 6 average 7.
        var todas = notas.Where(n => n.Nota != 0).ToList();
        var prom = todas.Count > 0 ? todas.Average(n => n.Nota) : 0;
        // Grades for subjects the student is no longer enrolled in still count in the average, but
        // they never reach the loop.
        var porMateria = notas.GroupBy(n => n.MateriaId).ToDictionary(g => g.Key, g => g.ToList());
        bool libre = false, todasProm = true, tuvoNota = false;
        int presentes = 0, totales = 0;
        foreach (var materia in GetMateriasAlumno(idAlumno))
        {
            porMateria.TryGetValue(materia.Id, out var nts);
            // A subject without grades gets an empty list, which CondicionMateria reports as
            // Regular.
            nts ??= new List<NotaRegistro>();
            var (condMat, p, t) = CondicionMateria(idAlumno, materia.Id, nts);
            presentes += p;
            totales += t;
            if (nts.Count > 0) tuvoNota = true;
            if (condMat == "Libre") libre = true;
            if (condMat != "Promocionado") todasProm = false;
        }
        // Libre in any subject wins. Promocionado needs every enrolled subject promoted and at
        // least one grade. Example: subjects with lowest grades 8 and 5 give Regular; 8 and 3 give
        // Libre. A student with no enrolled subjects stays Regular because tuvoNota stays false.
        var condicion = libre ? "Libre"
            : (todasProm && tuvoNota) ? "Promocionado"
            : "Regular";
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Attendance is summed over the enrolled subjects. nota_tp stores the overall average
        // rounded to 2 decimals, and habilitado is 0 only for Libre. A student without a
        // regularidad row is simply not updated.
        cmd.CommandText = "UPDATE regularidad SET condicion = $c, clases_presentes = $p, clases_totales = $t, nota_tp = $n, habilitado = $h WHERE id_alumno = $a;";
        cmd.Parameters.AddWithValue("$c", condicion);
        cmd.Parameters.AddWithValue("$p", presentes);
        cmd.Parameters.AddWithValue("$t", totales);
        cmd.Parameters.AddWithValue("$n", Math.Round(prom, 2));
        cmd.Parameters.AddWithValue("$h", condicion == "Libre" ? 0 : 1);
        cmd.Parameters.AddWithValue("$a", idAlumno);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Condicion de una materia en particular: Promocionado (≥7 en todas las notas),
    /// Libre (alguna nota menor a 4), o Regular (ni promociona ni cae libre).</summary>
    public static (string Condicion, int Presentes, int Totales) CondicionMateria(int idAlumno, int idMateria, List<NotaRegistro> notas)
    {
        int presentes = 0, totales = 0;
        using (var conn = new SqliteConnection(ConnectionString))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // An aggregate without GROUP BY always returns one row, so presentes and the count are
            // 0 when nothing is recorded. The subquery supplies the subject's configured total.
            cmd.CommandText = "SELECT COALESCE(SUM(presente), 0), COUNT(*), COALESCE((SELECT clases_totales FROM materias WHERE id = $m), 0) FROM asistencia WHERE id_alumno = $a AND id_materia = $m;";
            cmd.Parameters.AddWithValue("$a", idAlumno);
            cmd.Parameters.AddWithValue("$m", idMateria);
            using var rd = cmd.ExecuteReader();
            if (rd.Read())
            {
                presentes = rd.GetInt32(0);
                int dictadas = rd.GetInt32(1);
                int cargadas = rd.GetInt32(2);
                // A configured total wins over recorded classes. Example: 12 recorded classes with
                // clases_totales 0 gives 12; with clases_totales 30 it gives 30, however many are
                // recorded.
                totales = cargadas > 0 ? cargadas : dictadas;
            }
        }
        string cond;
        // The condition depends only on the lowest grade; attendance is returned but not used
        // here. Examples: 7 and 9 give Promocionado, 5 and 9 give Regular, 3 and 9 give Libre.
        if (notas.Count == 0) cond = "Regular";
        else if (notas.Min(n => n.Nota) < 4) cond = "Libre";
        else if (notas.Min(n => n.Nota) >= 7) cond = "Promocionado";
        else cond = "Regular";
        return (cond, presentes, totales);
    }

    public static List<RegularidadMateria> GetRegularidadPorMateria(int idAlumno)
    {
        // Grades are fetched once and grouped in memory. Attendance still costs one query per
        // subject through CondicionMateria.
        var notasPorMateria = GetNotasAlumno(idAlumno).GroupBy(n => n.MateriaId).ToDictionary(g => g.Key, g => g.ToList());
        var list = new List<RegularidadMateria>();
        foreach (var materia in GetMateriasAlumno(idAlumno))
        {
            notasPorMateria.TryGetValue(materia.Id, out var notas);
            notas ??= new List<NotaRegistro>();
            var (cond, presentes, totales) = CondicionMateria(idAlumno, materia.Id, notas);
            // This per-subject average includes zero grades, unlike the overall average in
            // RecalcularRegularidad.
            double prom = notas.Count > 0 ? notas.Average(n => n.Nota) : 0;
            list.Add(new RegularidadMateria
            {
                MateriaId = materia.Id,
                Materia = materia.Nombre,
                Condicion = cond,
                ClasesPresentes = presentes,
                ClasesTotales = totales,
                Presentismo = totales > 0 ? (int)Math.Round(presentes / (double)totales * 100) : 0,
                Promedio = Math.Round(prom, 2)
            });
        }
        return list;
    }

    /// <summary>Una fila con la condición de cada par alumno–materia, calculada en SQL en una
    /// sola consulta.</summary>
    public static List<RegularidadMateria> GetRegularidadMaterias(string search = "", string condicion = "", int limit = 0, int offset = 0)
    {
        var list = new List<RegularidadMateria>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The CASE repeats the CondicionMateria rule in SQL over the grouped grades. The LEFT JOIN
        // keeps subjects with no grades, which have COUNT(n.id) = 0 and show as Regular.
        // Attendance comes from correlated subqueries instead of a join, so SUM(presente) is not
        // multiplied by the number of grade rows. NULLIF turns a configured total of 0 into NULL
        // so the recorded count is used. The condition filter sits outside because it tests an
        // aggregate alias.
        cmd.CommandText = """
            SELECT * FROM (
              SELECT a.id AS alumno_id, a.legajo, a.apellido, a.nombre, a.dni,
                     m.id AS materia_id, m.nombre AS materia,
                     CASE WHEN COUNT(n.id) = 0 THEN 'Regular'
                          WHEN MIN(n.nota) < 4 THEN 'Libre'
                          WHEN MIN(n.nota) >= 7 THEN 'Promocionado'
                          ELSE 'Regular' END AS condicion,
                     COALESCE((SELECT SUM(presente) FROM asistencia att WHERE att.id_alumno = en.id_alumno AND att.id_materia = en.id_materia), 0) AS presentes,
                     COALESCE(NULLIF((SELECT clases_totales FROM materias WHERE id = m.id), 0),
                              (SELECT COUNT(*) FROM asistencia att WHERE att.id_alumno = en.id_alumno AND att.id_materia = en.id_materia)) AS totales,
                     COALESCE(AVG(n.nota), 0) AS promedio, m.anio AS anio
              FROM alumno_materias en
              JOIN alumnos a ON a.id = en.id_alumno
              JOIN materias m ON m.id = en.id_materia
              LEFT JOIN notas n ON n.id_alumno = en.id_alumno AND n.id_materia = en.id_materia
              WHERE ($s = '' OR a.apellido LIKE '%' || $s || '%' OR a.nombre LIKE '%' || $s || '%'
                     OR a.dni LIKE '%' || $s || '%' OR a.legajo LIKE '%' || $s || '%')
              GROUP BY en.id_alumno, en.id_materia)
            WHERE ($c = '' OR condicion = $c)
            ORDER BY apellido, nombre, CAST(anio AS INTEGER), anio, materia
            """ + (limit > 0 ? " LIMIT $l OFFSET $o;" : ";");
        cmd.Parameters.AddWithValue("$s", search);
        cmd.Parameters.AddWithValue("$c", condicion);
        if (limit > 0) { cmd.Parameters.AddWithValue("$l", limit); cmd.Parameters.AddWithValue("$o", offset); }
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Columns 8 and 9 are presentes and totales. Presentismo is derived the same way as in
            // GetRegularidad.
            int presentes = r.GetInt32(8), totales = r.GetInt32(9);
            list.Add(new RegularidadMateria
            {
                AlumnoId = r.GetInt32(0), Legajo = r.GetString(1), Apellido = r.GetString(2),
                Nombre = r.GetString(3), Dni = r.GetString(4), MateriaId = r.GetInt32(5),
                Materia = r.GetString(6), Condicion = r.GetString(7), ClasesPresentes = presentes,
                ClasesTotales = totales,
                Presentismo = totales > 0 ? (int)Math.Round(presentes / (double)totales * 100) : 0,
                Promedio = r.GetDouble(10)
            });
        }
        return list;
    }

    /// <summary>
    /// Has no limit or offset, so it counts every pair that matches the filters.
    /// </summary>
    public static int CountRegularidadMaterias(string search = "", string condicion = "")
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // This mirrors the grouping and CASE of GetRegularidadMaterias without the attendance
        // columns, so paging totals match the listed rows.
        cmd.CommandText = """
            SELECT COUNT(*) FROM (
              SELECT a.id, m.id,
                     CASE WHEN COUNT(n.id) = 0 THEN 'Regular'
                          WHEN MIN(n.nota) < 4 THEN 'Libre'
                          WHEN MIN(n.nota) >= 7 THEN 'Promocionado'
                          ELSE 'Regular' END AS condicion
              FROM alumno_materias en
              JOIN alumnos a ON a.id = en.id_alumno
              JOIN materias m ON m.id = en.id_materia
              LEFT JOIN notas n ON n.id_alumno = en.id_alumno AND n.id_materia = en.id_materia
              WHERE ($s = '' OR a.apellido LIKE '%' || $s || '%' OR a.nombre LIKE '%' || $s || '%'
                     OR a.dni LIKE '%' || $s || '%' OR a.legajo LIKE '%' || $s || '%')
              GROUP BY en.id_alumno, en.id_materia)
            WHERE ($c = '' OR condicion = $c);
            """;
        cmd.Parameters.AddWithValue("$s", search);
        cmd.Parameters.AddWithValue("$c", condicion);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public static void RecalcularTodas()
    {
        // Re-deriva el estado de cada nota según su valor, y recalcula todos los
        // alumnos. La regla es la misma que usa el alta y la edición de notas.
        var alumnos = new List<int>();
        using (var conn = new SqliteConnection(ConnectionString))
        {
            conn.Open();
            using (var fix = conn.CreateCommand())
            {
                fix.CommandText = """
                    UPDATE notas SET estado = CASE WHEN nota >= 4 THEN 'Aprobado' ELSE 'Desaprobado' END;
                    """;
                fix.ExecuteNonQuery();
            }
            // Student ids are gathered and this connection is closed before the loop, since each
            // RecalcularRegularidad call opens its own connections to read and write.
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT id FROM alumnos;";
            using var r = cmd.ExecuteReader();
            while (r.Read()) alumnos.Add(r.GetInt32(0));
        }
        foreach (var id in alumnos) RecalcularRegularidad(id);
    }

    public static Regularidad GetRegularidadAlumno(int idAlumno)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Same columns as GetRegularidad for one student. Returns null when the student has no
        // regularidad row.
        cmd.CommandText = """
            SELECT r.id, a.id, a.legajo, a.apellido, a.nombre, a.dni, r.condicion, r.clases_presentes, r.clases_totales,
                   COALESCE((SELECT AVG(CASE WHEN nota <> 0 THEN nota END) FROM notas n WHERE n.id_alumno = a.id), 0), r.habilitado
            FROM regularidad r JOIN alumnos a ON a.id = r.id_alumno WHERE r.id_alumno = $a;
            """;
        cmd.Parameters.AddWithValue("$a", idAlumno);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        var presentes = r.GetInt32(7);
        var totales = r.GetInt32(8);
        return new Regularidad { Id = r.GetInt32(0), AlumnoId = r.GetInt32(1), Legajo = r.GetString(2), Apellido = r.GetString(3), Nombre = r.GetString(4), Dni = r.GetString(5), Condicion = r.GetString(6), ClasesPresentes = presentes, ClasesTotales = totales, PromedioNotas = r.GetDouble(9), Habilitado = r.GetBoolean(10), Presentismo = totales > 0 ? (int)Math.Round(presentes / (double)totales * 100) : 0 };
    }

    public static List<NotaRegistro> GetNotas(string search = "", string carrera = "", IEnumerable<int> materiaIds = null)
    {
        var list = new List<NotaRegistro>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // NotaMateriaInClause adds nothing for a null list and IN (NULL) for an empty one, so an
        // empty list returns no grades.
        cmd.CommandText = """
            SELECT n.id, a.legajo, a.apellido, a.nombre, a.dni, m.nombre, c.nombre, n.nota, n.estado, a.id, n.tipo, m.id
            FROM notas n JOIN alumnos a ON a.id = n.id_alumno JOIN materias m ON m.id = n.id_materia JOIN carreras c ON c.id = a.id_carrera
            WHERE ($s = '' OR a.apellido LIKE '%' || $s || '%' OR a.nombre LIKE '%' || $s || '%'
                   OR a.dni LIKE '%' || $s || '%' OR a.legajo LIKE '%' || $s || '%')
              AND ($c = '' OR c.nombre = $c)
            """ + NotaMateriaInClause(materiaIds)
            + " ORDER BY a.apellido, a.nombre, CAST(m.anio AS INTEGER), m.anio, m.nombre, n.tipo;";
        cmd.Parameters.AddWithValue("$s", search);
        cmd.Parameters.AddWithValue("$c", carrera);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new NotaRegistro { Id = r.GetInt32(0), Legajo = r.GetString(1), Apellido = r.GetString(2), Nombre = r.GetString(3), Dni = r.GetString(4), Materia = r.GetString(5), Carrera = r.GetString(6), Nota = r.GetDouble(7), Estado = r.GetString(8), AlumnoId = r.GetInt32(9), Tipo = r.GetString(10), MateriaId = r.GetInt32(11) });
        return list;
    }

    public static List<ResumenNotasAlumno> GetResumenNotas(string search = "", string carrera = "", IEnumerable<int> materiaIds = null)
    {
        var list = new List<ResumenNotasAlumno>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The subject filter goes into the LEFT JOIN condition, so students without grades in
        // those subjects still appear, with zeros. The EXISTS then keeps only students enrolled in
        // one of those subjects for their current year. Aprobadas and Desaprobadas count grade
        // rows, not subjects: a subject with a Parcial of 8 and a Final of 3 adds 1 to Materias
        // and 1 to each counter.
        cmd.CommandText = """
            SELECT a.id, a.legajo, a.apellido, a.nombre, a.dni, c.nombre,
                   COUNT(DISTINCT n.id_materia), COALESCE(SUM(CASE WHEN n.estado = 'Aprobado' THEN 1 ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN n.estado = 'Desaprobado' THEN 1 ELSE 0 END), 0),
                   COALESCE(AVG(CASE WHEN n.nota <> 0 THEN n.nota END), 0)
            FROM alumnos a JOIN carreras c ON c.id = a.id_carrera LEFT JOIN notas n ON n.id_alumno = a.id
            """ + (materiaIds == null ? "" : " AND n.id_materia IN (" + InList(materiaIds) + ")")
            + " WHERE ($s = '' OR a.apellido LIKE '%' || $s || '%' OR a.nombre LIKE '%' || $s || '%'"
            + " OR a.dni LIKE '%' || $s || '%' OR a.legajo LIKE '%' || $s || '%')"
            + " AND ($c = '' OR c.nombre = $c)"
            + (materiaIds == null ? "" : " AND EXISTS (SELECT 1 FROM alumno_materias en JOIN materias m ON m.id = en.id_materia"
                + " WHERE en.id_alumno = a.id AND en.id_materia IN (" + InList(materiaIds) + ") AND m.anio = a.anio)")
            + " GROUP BY a.id ORDER BY a.apellido, a.nombre;";
        cmd.Parameters.AddWithValue("$s", search);
        cmd.Parameters.AddWithValue("$c", carrera);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            list.Add(new ResumenNotasAlumno {
            AlumnoId = rd.GetInt32(0), Legajo = rd.GetString(1), Apellido = rd.GetString(2),
            Nombre = rd.GetString(3), Dni = rd.GetString(4), Carrera = rd.GetString(5),
            Materias = rd.GetInt32(6), Aprobadas = rd.GetInt32(7), Desaprobadas = rd.GetInt32(8),
            Promedio = rd.GetDouble(9)
        });
        }
        return list;
    }

    public static List<NotaRegistro> GetNotasAlumno(int idAlumno)
    {
        var list = new List<NotaRegistro>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Returns every grade of the student, including zeros and grades for subjects the student
        // is no longer enrolled in.
        cmd.CommandText = """
            SELECT n.id, m.id, m.nombre, n.tipo, n.nota, n.estado FROM notas n JOIN materias m ON m.id = n.id_materia
            WHERE n.id_alumno = $a ORDER BY CAST(m.anio AS INTEGER), m.anio, m.nombre, n.tipo;
            """;
        cmd.Parameters.AddWithValue("$a", idAlumno);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new NotaRegistro { Id = r.GetInt32(0), AlumnoId = idAlumno, MateriaId = r.GetInt32(1), Materia = r.GetString(2), Tipo = r.GetString(3), Nota = r.GetDouble(4), Estado = r.GetString(5) });
        return list;
    }

    public static List<Materia> GetMateriasAlumno(int idAlumno, IEnumerable<int> materiaIds = null)
    {
        var list = new List<Materia>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Lists the student's enrollments, optionally narrowed to the given ids. Only id, career
        // and name are filled.
        cmd.CommandText = "SELECT m.id, m.id_carrera, m.nombre FROM alumno_materias en JOIN materias m ON m.id = en.id_materia WHERE en.id_alumno = $a"
            + MateriaInClause(materiaIds) + " ORDER BY CAST(m.anio AS INTEGER), m.anio, m.nombre;";
        cmd.Parameters.AddWithValue("$a", idAlumno);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new Materia { Id = r.GetInt32(0), CarreraId = r.GetInt32(1), Nombre = r.GetString(2) });
        return list;
    }

    public static double PromedioAlumno(int idAlumno)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Same rule as the stored promedio: zero grades are left out, and a student with no grades
        // gets 0.
        cmd.CommandText = "SELECT COALESCE(AVG(CASE WHEN nota <> 0 THEN nota END), 0) FROM notas WHERE id_alumno = $a;";
        cmd.Parameters.AddWithValue("$a", idAlumno);
        return Convert.ToDouble(cmd.ExecuteScalar());
    }

    public static void SaveNotasAlumno(int idAlumno, IEnumerable<(int materiaId, string tipo, double? nota)> notas, IEnumerable<int> materiaIds = null)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var tx = conn.BeginTransaction();
        var filas = new List<(int materiaId, string tipo, double nota)>();
        var borrar = new HashSet<(int, string)>();
        foreach (var (materiaId, tipoOrig, nota) in notas)
        {
            // tipo is trimmed and blank ones are ignored. A value means save that grade, and null
            // means delete it.
            var tipo = tipoOrig.Trim();
            if (tipo.Length == 0) continue;
            if (nota.HasValue) filas.Add((materiaId, tipo, nota.Value));
            else borrar.Add((materiaId, tipo));
        }
        // When materiaIds is given, only grades of those subjects are read as existing. An edit
        // limited to some subjects therefore cannot delete grades of the others.
        var where = materiaIds == null ? "" : " AND id_materia IN (" + InList(materiaIds) + ")";
        var existentes = new HashSet<(int materiaId, string tipo)>();
        using (var sel = conn.CreateCommand())
        {
            sel.Transaction = tx;
            sel.CommandText = "SELECT id_materia, tipo FROM notas WHERE id_alumno = $a" + where + ";";
            sel.Parameters.AddWithValue("$a", idAlumno);
            using var r = sel.ExecuteReader();
            while (r.Read()) existentes.Add((r.GetInt32(0), r.GetString(1)));
        }
        var keep = new HashSet<(int, string)>(filas.Select(n => (n.materiaId, n.tipo)));
        // Any grade in scope that is missing from the submitted values is deleted, along with the
        // explicit deletions. Example: with Parcial and Final stored for subject 4 and only
        // Parcial 8 submitted, Final is deleted and Parcial is upserted.
        var toDelete = new HashSet<(int materiaId, string tipo)>(existentes.Where(k => !keep.Contains(k)));
        toDelete.UnionWith(borrar);
        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM notas WHERE id_alumno = $a AND id_materia = $m AND tipo = $t;";
            del.Parameters.AddWithValue("$a", idAlumno);
            // Deletes run before the upserts, so a key that is both deleted and submitted ends up
            // saved with the new value.
            foreach (var (materiaId, tipo) in toDelete)
            {
                del.Parameters.Clear();
                del.Parameters.AddWithValue("$a", idAlumno);
                del.Parameters.AddWithValue("$m", materiaId);
                del.Parameters.AddWithValue("$t", tipo);
                del.ExecuteNonQuery();
            }
        }
        using (var ins = conn.CreateCommand())
        {
            ins.Transaction = tx;
            // Upsert on the (student, subject, tipo) key, with estado derived by EstadoNota. A key
            // repeated in the input keeps its last value.
            ins.CommandText = "INSERT INTO notas (id_alumno, id_materia, tipo, nota, estado) VALUES ($a, $m, $t, $n, $e) ON CONFLICT(id_alumno, id_materia, tipo) DO UPDATE SET nota = $n, estado = $e;";
            foreach (var (materiaId, tipo, nota) in filas)
            {
                ins.Parameters.Clear();
                ins.Parameters.AddWithValue("$a", idAlumno);
                ins.Parameters.AddWithValue("$m", materiaId);
                ins.Parameters.AddWithValue("$t", tipo);
                ins.Parameters.AddWithValue("$n", nota);
                ins.Parameters.AddWithValue("$e", EstadoNota(nota));
                ins.ExecuteNonQuery();
            }
        }
        // Recomputes the stored average inside the same transaction so it reflects the uncommitted
        // changes.
        RecalcPromedio(conn, tx, idAlumno);
        tx.Commit();
        // Runs after commit because RecalcularRegularidad reads grades through its own
        // connections.
        RecalcularRegularidad(idAlumno);
    }

    public static void UpsertNota(int idAlumno, int idMateria, string tipo, double nota)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var tx = conn.BeginTransaction();
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // Same upsert and estado rule as SaveNotasAlumno, for a single grade. tipo is used as
            // given, without trimming.
            cmd.CommandText = "INSERT INTO notas (id_alumno, id_materia, tipo, nota, estado) VALUES ($a, $m, $t, $n, $e) ON CONFLICT(id_alumno, id_materia, tipo) DO UPDATE SET nota = $n, estado = $e;";
            cmd.Parameters.AddWithValue("$a", idAlumno);
            cmd.Parameters.AddWithValue("$m", idMateria);
            cmd.Parameters.AddWithValue("$t", tipo);
            cmd.Parameters.AddWithValue("$n", nota);
            cmd.Parameters.AddWithValue("$e", EstadoNota(nota));
            cmd.ExecuteNonQuery();
        }
        RecalcPromedio(conn, tx, idAlumno);
        tx.Commit();
        RecalcularRegularidad(idAlumno);
    }

    public static List<PromedioMateria> GetPromediosPorMateria(string carrera = "", IEnumerable<int> materiaIds = null)
    {
        var list = new List<PromedioMateria>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The enrolled-student count is a subquery, so it is not multiplied by the grade rows of
        // the LEFT JOIN. Subjects with no grades still appear, with 0 grades and average 0. This
        // average includes zero grades.
        cmd.CommandText = """
            SELECT m.id, m.nombre, c.nombre, (SELECT COUNT(*) FROM alumno_materias en WHERE en.id_materia = m.id), COUNT(n.id), COALESCE(AVG(n.nota), 0)
            FROM materias m JOIN carreras c ON c.id = m.id_carrera LEFT JOIN notas n ON n.id_materia = m.id
            WHERE ($c = '' OR c.nombre = $c)
            """ + MateriaInClause(materiaIds)
            + " GROUP BY m.id ORDER BY CAST(m.anio AS INTEGER), m.anio, m.nombre;";
        cmd.Parameters.AddWithValue("$c", carrera);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new PromedioMateria { MateriaId = r.GetInt32(0), MateriaNombre = r.GetString(1), Carrera = r.GetString(2), CantidadAlumnos = r.GetInt32(3), CantidadNotas = r.GetInt32(4), Promedio = r.GetDouble(5) });
        return list;
    }

    private static void RecalcPromedio(SqliteConnection conn, SqliteTransaction tx, int idAlumno)
    {
        // Solo cuentan las notas distintas de 0.
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // Uses the caller's transaction so the average sees grade changes not yet committed.
        cmd.CommandText = "UPDATE alumnos SET promedio = COALESCE((SELECT AVG(CASE WHEN nota <> 0 THEN nota END) FROM notas WHERE id_alumno = $a), 0) WHERE id = $a;";
        cmd.Parameters.AddWithValue("$a", idAlumno);
        cmd.ExecuteNonQuery();
    }

    public static List<AsistenciaRegistro> GetAsistencia(string search = "", int idMateria = 0)
    {
        var list = new List<AsistenciaRegistro>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // With a subject, totals follow the configured clases_totales or fall back to the recorded
        // count, and only enrolled students are listed. Without one, every student matching the
        // search appears with records of all subjects summed. The subject condition sits in the
        // LEFT JOIN so students with no records still show zeros. UltimaFecha is the date of the
        // highest class number, not the latest date.
        cmd.CommandText = "SELECT a.id, a.legajo, a.apellido, a.nombre, a.dni, c.nombre, COALESCE(SUM(att.presente), 0),"
            + (idMateria > 0 ? " COALESCE(NULLIF((SELECT clases_totales FROM materias WHERE id = $m), 0), COUNT(att.id))," : " COALESCE(COUNT(att.id), 0),")
            + " (SELECT fecha FROM asistencia x WHERE x.id_alumno = a.id" + AsistenciaMateriaInClause(idMateria, "x")
            + " ORDER BY x.clase DESC LIMIT 1)"
            + " FROM alumnos a JOIN carreras c ON c.id = a.id_carrera"
            + " LEFT JOIN asistencia att ON att.id_alumno = a.id" + AsistenciaMateriaInClause(idMateria, "att")
            + " WHERE ($s = '' OR a.apellido LIKE '%' || $s || '%' OR a.nombre LIKE '%' || $s || '%'"
            + " OR a.dni LIKE '%' || $s || '%' OR a.legajo LIKE '%' || $s || '%')"
            + (idMateria > 0 ? " AND EXISTS (SELECT 1 FROM alumno_materias en WHERE en.id_alumno = a.id AND en.id_materia = $m)" : "")
            + " GROUP BY a.id ORDER BY a.apellido, a.nombre;";
        cmd.Parameters.AddWithValue("$s", search);
        if (idMateria > 0) cmd.Parameters.AddWithValue("$m", idMateria);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            int presentes = r.GetInt32(6), total = r.GetInt32(7);
            list.Add(new AsistenciaRegistro
            {
                AlumnoId = r.GetInt32(0), Legajo = r.GetString(1), Apellido = r.GetString(2),
                Nombre = r.GetString(3), Dni = r.GetString(4), Carrera = r.GetString(5),
                ClasesPresentes = presentes, ClasesTotales = total,
                UltimaFecha = r.IsDBNull(8) ? "" : r.GetString(8)
            });
        }
        return list;
    }

    public static List<AsistenciaClase> GetAsistenciaDetalle(int idAlumno, int idMateria)
    {
        var list = new List<AsistenciaClase>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // idMateria 0 adds no filter, so classes of all subjects come back interleaved by class
        // number.
        cmd.CommandText = "SELECT clase, fecha, presente FROM asistencia WHERE id_alumno = $a"
            + AsistenciaMateriaInClause(idMateria, "asistencia") + " ORDER BY clase;";
        cmd.Parameters.AddWithValue("$a", idAlumno);
        if (idMateria > 0) cmd.Parameters.AddWithValue("$m", idMateria);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new AsistenciaClase { Clase = r.GetInt32(0), Fecha = r.GetString(1), Presente = r.GetInt32(2) != 0 });
        return list;
    }

    public static List<(int clase, string fecha)> GetClases(int idMateria = 0)
    {
        var list = new List<(int, string)>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // WHERE 1=1 lets the optional filter start with AND. Returns one row per class number,
        // with the latest date recorded for it. With idMateria 0, equal class numbers from
        // different subjects merge into one row.
        cmd.CommandText = "SELECT clase, MAX(fecha) FROM asistencia WHERE 1=1"
            + AsistenciaMateriaInClause(idMateria, "asistencia") + " GROUP BY clase ORDER BY clase;";
        if (idMateria > 0) cmd.Parameters.AddWithValue("$m", idMateria);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt32(0), r.GetString(1)));
        return list;
    }

    public static Dictionary<int, bool> GetAsistenciaPorClase(int clase, int idMateria)
    {
        var dict = new Dictionary<int, bool>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Keyed by student. Without a subject filter, a student with the same class number in
        // several subjects keeps whichever row was read last.
        cmd.CommandText = "SELECT id_alumno, presente FROM asistencia WHERE clase = $c"
            + AsistenciaMateriaInClause(idMateria, "asistencia") + ";";
        cmd.Parameters.AddWithValue("$c", clase);
        if (idMateria > 0) cmd.Parameters.AddWithValue("$m", idMateria);
        using var r = cmd.ExecuteReader();
        while (r.Read()) dict[r.GetInt32(0)] = r.GetInt32(1) != 0;
        return dict;
    }

    public static void SaveAsistencia(int clase, string fecha, int idMateria, IEnumerable<(int idAlumno, bool presente)> registros)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // Upsert on (student, subject, class), so saving a class again updates its date and
        // presence. Students not listed are left as they are, and regularidad is not recalculated
        // here.
        cmd.CommandText = "INSERT INTO asistencia (id_alumno, id_materia, clase, fecha, presente) VALUES ($a, $m, $c, $f, $p) ON CONFLICT(id_alumno, id_materia, clase) DO UPDATE SET fecha = $f, presente = $p;";
        foreach (var (idAlumno, presente) in registros)
        {
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("$a", idAlumno);
            cmd.Parameters.AddWithValue("$m", idMateria);
            cmd.Parameters.AddWithValue("$c", clase);
            cmd.Parameters.AddWithValue("$f", fecha);
            cmd.Parameters.AddWithValue("$p", presente ? 1 : 0);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Counts distinct class numbers, not records, so 20 students over 3 classes gives 3.
    /// </summary>
    public static int CountClasesDictadas(int idMateria = 0) =>
        ScalarInt("SELECT COUNT(DISTINCT clase) FROM asistencia WHERE 1=1" + AsistenciaMateriaInClause(idMateria, "asistencia") + ";",
            idMateria > 0 ? "$m" : null, idMateria > 0 ? idMateria.ToString() : null);

    public static int CountEstado(string estado) =>
        ScalarInt("SELECT COUNT(*) FROM alumnos WHERE estado = $e;", "$e", estado);

    public static int CountCondicion(string condicion) =>
        ScalarInt("SELECT COUNT(*) FROM regularidad WHERE condicion = $c;", "$c", condicion);

    /// <summary>
    /// Students with promedio 0, meaning no non-zero grades, are left out. No rows makes AVG return
    /// NULL, which ScalarDouble turns into 0.
    /// </summary>
    public static double PromedioGeneral() =>
        ScalarDouble("SELECT AVG(promedio) FROM alumnos WHERE promedio <> 0;");

    /// <summary>
    /// Averages all non-zero grade rows, optionally limited to the given subjects. An empty list
    /// gives IN (NULL) and so 0.
    /// </summary>
    public static double PromedioNotas(IEnumerable<int> materiaIds = null) =>
        ScalarDouble("SELECT AVG(nota) FROM notas WHERE nota <> 0" +
            (materiaIds == null ? "" : " AND id_materia IN (" + InList(materiaIds) + ")") + ";");

    public static int CountNotasEstado(string estado, IEnumerable<int> materiaIds = null) =>
        ScalarInt("SELECT COUNT(*) FROM notas WHERE estado = $e" +
            (materiaIds == null ? "" : " AND id_materia IN (" + InList(materiaIds) + ")") + ";", "$e", estado);

    /// <summary>
    /// The threshold is formatted with the invariant culture, so 7.5 is sent as '7.5' rather than
    /// '7,5'. The REAL column's affinity converts the text before comparing.
    /// </summary>
    public static int CountNotasMinimo(double nota, IEnumerable<int> materiaIds = null) =>
        ScalarInt("SELECT COUNT(*) FROM notas WHERE nota >= $n" +
            (materiaIds == null ? "" : " AND id_materia IN (" + InList(materiaIds) + ")") + ";", "$n",
            nota.ToString(CultureInfo.InvariantCulture));

    /// <summary>Promedio de presentismo (por alumno, el promedio de su porcentaje de
    /// presentes en las clases cargadas a ese nivel).</summary>
    public static double AsistenciaPromedio(int idMateria = 0)
    {
        var filtroMateria = AsistenciaMateriaInClause(idMateria, "asistencia");
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Each student's percentage is computed over that student's recorded rows, not
        // clases_totales, and the percentages are then averaged. Example: 9 of 10 and 1 of 2 give
        // 90 and 50, so 70. No records returns 0.
        cmd.CommandText = "SELECT AVG(presentes * 100.0 / totales) FROM (SELECT SUM(presente) AS presentes, COUNT(*) AS totales FROM asistencia WHERE 1=1" + filtroMateria + "  GROUP BY id_alumno);";
        if (idMateria > 0) cmd.Parameters.AddWithValue("$m", idMateria);
        var v = cmd.ExecuteScalar();
        return v == DBNull.Value ? 0 : Convert.ToDouble(v);
    }

    public static int CountAsistenciaAlta(int idMateria = 0)
    {
        var filtroMateria = AsistenciaMateriaInClause(idMateria, "asistencia");
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Counts students with at least 85% of their recorded classes present. 17 of 20 is exactly
        // 85 and counts.
        cmd.CommandText = "SELECT COUNT(*) FROM (SELECT SUM(presente) AS presentes, COUNT(*) AS totales FROM asistencia WHERE 1=1" + filtroMateria + "  GROUP BY id_alumno  HAVING presentes * 100.0 / totales >= 85);";
        if (idMateria > 0) cmd.Parameters.AddWithValue("$m", idMateria);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public static int CountAsistenciaRiesgo(int idMateria = 0)
    {
        var filtroMateria = AsistenciaMateriaInClause(idMateria, "asistencia");
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Counts students below 60% of their recorded classes. 11 of 20 is 55 and counts; 12 of 20
        // is 60 and does not.
        cmd.CommandText = "SELECT COUNT(*) FROM (SELECT SUM(presente) AS presentes, COUNT(*) AS totales FROM asistencia WHERE 1=1" + filtroMateria + "  GROUP BY id_alumno  HAVING presentes * 100.0 / totales < 60);";
        if (idMateria > 0) cmd.Parameters.AddWithValue("$m", idMateria);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public static Usuario ValidarLogin(string usuario, string clave)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Looks the user up by exact name and checks the password against the stored hash with
        // Auth.Verify. An unknown name and a wrong password both return null. The hash is not
        // copied into the returned object.
        cmd.CommandText = "SELECT id, usuario, clave, nombre, rol FROM usuarios WHERE usuario = $u;";
        cmd.Parameters.AddWithValue("$u", usuario);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        var guardada = r.GetString(2);
        if (!Auth.Verify(clave, guardada)) return null;
        return new Usuario { Id = r.GetInt32(0), UsuarioNombre = r.GetString(1), Nombre = r.GetString(3), Rol = r.GetString(4) };
    }

    public static List<Usuario> GetUsuarios()
    {
        var list = new List<Usuario>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The clave column is not selected, so listed users carry no password data.
        cmd.CommandText = "SELECT id, usuario, nombre, rol FROM usuarios ORDER BY nombre;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new Usuario { Id = r.GetInt32(0), UsuarioNombre = r.GetString(1), Nombre = r.GetString(2), Rol = r.GetString(3) });
        return list;
    }

    public static int CountUsuarios() => ScalarInt("SELECT COUNT(*) FROM usuarios;", null, null);
    public static int CountAdmins() => ScalarInt("SELECT COUNT(*) FROM usuarios WHERE rol = 'admin';", null, null);

    public static int AddUsuario(string usuario, string clave, string nombre, string rol)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // A duplicate usuario breaks its UNIQUE constraint, and a rol other than 'admin' or
        // 'profesor' fails the CHECK; both throw. The password is stored hashed.
        cmd.CommandText = "INSERT INTO usuarios (usuario, clave, nombre, rol) VALUES ($u, $c, $n, $r); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$u", usuario);
        cmd.Parameters.AddWithValue("$c", Auth.Hash(clave));
        cmd.Parameters.AddWithValue("$n", nombre);
        cmd.Parameters.AddWithValue("$r", rol);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public static void UpdateUsuario(int id, string usuario, string clave, string nombre, string rol)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // An empty or null clave keeps the stored hash, so editing a user without typing a
        // password leaves the password unchanged.
        bool conClave = !string.IsNullOrEmpty(clave);
        cmd.CommandText = conClave
            ? "UPDATE usuarios SET usuario = $u, clave = $c, nombre = $n, rol = $r WHERE id = $id;"
            : "UPDATE usuarios SET usuario = $u, nombre = $n, rol = $r WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$u", usuario);
        if (conClave) cmd.Parameters.AddWithValue("$c", Auth.Hash(clave));
        cmd.Parameters.AddWithValue("$n", nombre);
        cmd.Parameters.AddWithValue("$r", rol);
        cmd.ExecuteNonQuery();
    }

    public static void DeleteUsuario(int id)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The user's subject assignments are removed through the cascade on profesor_materias.
        cmd.CommandText = "DELETE FROM usuarios WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public static List<Materia> GetMateriasProfesor(int idUsuario)
    {
        var list = new List<Materia>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Only id, career and name are filled. Results are ordered by year, then name, across
        // careers.
        cmd.CommandText = "SELECT m.id, m.id_carrera, m.nombre FROM profesor_materias pm JOIN materias m ON m.id = pm.id_materia WHERE pm.id_profesor = $p ORDER BY CAST(m.anio AS INTEGER), m.anio, m.nombre;";
        cmd.Parameters.AddWithValue("$p", idUsuario);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new Materia { Id = r.GetInt32(0), CarreraId = r.GetInt32(1), Nombre = r.GetString(2) });
        return list;
    }

    public static List<int> GetMateriasProfesorIds(int idUsuario) => GetMateriasProfesor(idUsuario).Select(m => m.Id).ToList();

    public static void SetMateriasProfesor(int idUsuario, IEnumerable<int> materiaIds)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var tx = conn.BeginTransaction();
        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM profesor_materias WHERE id_profesor = $p;";
            del.Parameters.AddWithValue("$p", idUsuario);
            del.ExecuteNonQuery();
        }
        using (var ins = conn.CreateCommand())
        {
            ins.Transaction = tx;
            ins.CommandText = "INSERT INTO profesor_materias (id_profesor, id_materia) VALUES ($p, $m);";
            // Same replace-all pattern as SetCorrelativas. Distinct keeps the inserts within the
            // UNIQUE pair.
            foreach (var id in materiaIds.Distinct())
            {
                ins.Parameters.Clear();
                ins.Parameters.AddWithValue("$p", idUsuario);
                ins.Parameters.AddWithValue("$m", id);
                ins.ExecuteNonQuery();
            }
        }
        tx.Commit();
    }

    public static List<(int id, string nombre, string carrera)> GetMateriasConCarrera()
    {
        var list = new List<(int, string, string)>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Sorted by career first, unlike the per-professor overload, which sorts by year and name
        // only.
        cmd.CommandText = "SELECT m.id, m.nombre, c.nombre FROM materias m JOIN carreras c ON c.id = m.id_carrera ORDER BY c.nombre, CAST(m.anio AS INTEGER), m.anio, m.nombre;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt32(0), r.GetString(1), r.GetString(2)));
        return list;
    }

    public static List<(int id, string nombre, string carrera)> GetMateriasConCarrera(int idProfesor)
    {
        var list = new List<(int, string, string)>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT m.id, m.nombre, c.nombre FROM profesor_materias pm JOIN materias m ON m.id = pm.id_materia JOIN carreras c ON c.id = m.id_carrera WHERE pm.id_profesor = $p ORDER BY CAST(m.anio AS INTEGER), m.anio, m.nombre;";
        cmd.Parameters.AddWithValue("$p", idProfesor);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt32(0), r.GetString(1), r.GetString(2)));
        return list;
    }

    public static List<(int id, int carreraId, string nombre, string carrera)> GetMateriasConCarreraDetalle()
    {
        var list = new List<(int, int, string, string)>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT m.id, m.id_carrera, m.nombre, c.nombre FROM materias m JOIN carreras c ON c.id = m.id_carrera ORDER BY c.nombre, CAST(m.anio AS INTEGER), m.anio, m.nombre;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt32(0), r.GetInt32(1), r.GetString(2), r.GetString(3)));
        return list;
    }

    public static void AddExamen(Examen e)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO examenes (fecha, materia, tipo, descripcion) VALUES ($f, $m, $t, $d);";
        // Dates are stored as yyyy-MM-dd text, so the string comparison in GetExamenes matches
        // chronological order.
        cmd.Parameters.AddWithValue("$f", e.Fecha.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$m", e.Materia);
        cmd.Parameters.AddWithValue("$t", e.Tipo);
        cmd.Parameters.AddWithValue("$d", e.Descripcion);
        cmd.ExecuteNonQuery();
    }

    public static void UpdateExamen(Examen e)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE examenes SET fecha = $f, materia = $m, tipo = $t, descripcion = $d WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", e.Id);
        cmd.Parameters.AddWithValue("$f", e.Fecha.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$m", e.Materia);
        cmd.Parameters.AddWithValue("$t", e.Tipo);
        cmd.Parameters.AddWithValue("$d", e.Descripcion);
        cmd.ExecuteNonQuery();
    }

    public static void DeleteExamen(int id)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM examenes WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public static List<Examen> GetExamenes(DateTime desde, DateTime hasta)
    {
        var list = new List<Examen>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Both bounds are inclusive whole days.
        cmd.CommandText = "SELECT id, fecha, materia, tipo, descripcion FROM examenes WHERE fecha >= $d AND fecha <= $h ORDER BY fecha, materia;";
        cmd.Parameters.AddWithValue("$d", desde.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$h", hasta.ToString("yyyy-MM-dd"));
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new Examen { Id = r.GetInt32(0), Fecha = DateTime.TryParse(r.GetString(1), out var dt) ? dt : DateTime.MinValue, Materia = r.GetString(2), Tipo = r.GetString(3), Descripcion = r.GetString(4) });
        return list;
    }

    /// <summary>
    /// Uses the same day as both bounds, with the time of day dropped.
    /// </summary>
    public static List<Examen> GetExamenesDelDia(DateTime dia) => GetExamenes(dia.Date, dia.Date);

    /// <summary>
    /// Assumes the query aliases materias as m.
    /// </summary>
    private static string MateriaInClause(IEnumerable<int> materiaIds) =>
        materiaIds == null ? "" : " AND m.id IN (" + InList(materiaIds) + ")";

    private static string NotaMateriaInClause(IEnumerable<int> materiaIds) =>
        materiaIds == null ? "" : " AND n.id_materia IN (" + InList(materiaIds) + ")";

    /// <summary>
    /// Adds a reference to $m, so every caller passing a positive idMateria also binds $m. The
    /// alias lets the same filter go into a WHERE or a JOIN condition.
    /// </summary>
    private static string AsistenciaMateriaInClause(int idMateria, string alias) =>
        idMateria > 0 ? " AND " + alias + ".id_materia = $m" : "";

    /// <summary>
    /// Ids are joined as plain integers, e.g. 3 and 5 give '3,5'. An empty list gives 'NULL', so IN
    /// (NULL) is still valid SQL and matches nothing.
    /// </summary>
    private static string InList(IEnumerable<int> ids) => ids == null ? "" :
        ids.Any() ? string.Join(",", ids) : "NULL";

    /// <summary>
    /// Binds at most one parameter, always as a string. A query that returns no row gives null,
    /// which Convert.ToInt32 turns into 0.
    /// </summary>
    private static int ScalarInt(string sql, string param = null, string value = null)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        if (param != null) cmd.Parameters.AddWithValue(param, value);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    private static double ScalarDouble(string sql)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        var v = cmd.ExecuteScalar();
        // AVG over no rows returns NULL, which arrives as DBNull and is returned as 0.
        return v == DBNull.Value ? 0 : Convert.ToDouble(v);
    }
}
