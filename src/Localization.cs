/*
 * Translates the Spanish interface strings to English at run time and tracks which language is
 * active. Init reads the stored choice through Settings.LoadLang. Set changes the language, writes
 * it back through Settings.SaveLang and raises Changed so listeners can re-read their text. T
 * looks a Spanish literal up in the En table, but only while English is active. F translates a
 * template with T and then formats it, and Culture gives the culture object that matches the
 * language. Current, Changed and the En table are static, so the whole program shares them.
 */
using System.Collections.Generic;
using System.Globalization;

namespace App1
{
    // Internacionalizacion simple: las cadenas de la interfaz estan escritas en
    // español (asi siguen estando en el codigo) y se traducen a ingles en tiempo
    // de ejecucion mediante un diccionario español -> inglés. Los datos (nombres de materias,
    // carreras, alumnos) no se traducen: viven en la base de datos.

    internal static class L10n
    {
        /// <summary>
        /// Starts as Es, so any T or F call made before Init returns the Spanish text unchanged.
        /// The private setter means only Init and Set can change it. Init changes it without
        /// raising Changed; Set raises Changed after changing it.
        /// </summary>
        public static AppLang Current { get; private set; } = AppLang.Es;
        /// <summary>
        /// Shortcut used by T and Culture. Any value other than En counts as Spanish here, so a
        /// value added to AppLang later would also fall back to the Spanish text and the es-AR
        /// culture.
        /// </summary>
        public static bool IsEn => Current == AppLang.En;

        /// <summary>
        /// Raised only by Set, after Current holds the new language and the choice has been written
        /// to the settings file. Init never raises it. It is static, so a subscriber stays
        /// referenced until it unsubscribes. It is null while there are no subscribers.
        /// </summary>
        public static event System.Action? Changed;

        /// <summary>
        /// Call once at startup, before building any text that goes through T, so the first screen
        /// already uses the saved language. Init only reads the setting: it neither writes the file
        /// nor raises Changed.
        /// </summary>
        public static void Init()
        {
            // LoadLang only ever returns "es" or "en", and returns "es" when the file is missing,
            // unreadable or holds an unknown value. So only an exact "en" selects English, and
            // every other case leaves Spanish.
            Current = Settings.LoadLang() == "en" ? AppLang.En : AppLang.Es;
        }

        /// <summary>
        /// Runtime language switch: it updates the shared state, persists the choice and notifies
        /// listeners, in that order.
        /// </summary>
        public static void Set(AppLang lang)
        {
            // Picking the language that is already active returns here. The settings file is not
            // rewritten and Changed is not raised, so listeners do not redraw for nothing.
            if (Current == lang)
                return;

            // Assigned before saving and before raising Changed, so a handler that calls T or
            // reads Culture already sees the new language. If the event were raised first, screens
            // would redraw in the old language.
            Current = lang;
            // Writes the same "en"/"es" tokens that LoadLang accepts. SaveSetting swallows any
            // file error, so a failed write does not stop the switch. The language still changes
            // for this session, but the next Init will read the old value.
            Settings.SaveLang(lang == AppLang.En ? "en" : "es");
            // Handlers run one after another on the caller's thread before Set returns. If a
            // handler throws, the exception leaves Set after Current and the file have already
            // changed, and the remaining handlers are skipped.
            Changed?.Invoke();
        }

        // Traduce una cadena en español; devuelve la misma si no hay traducción.
        public static string T(string es)
        {
            // The lookup uses the dictionary's default comparer, which is ordinal and
            // case-sensitive. The key must match exactly, including accents, punctuation, trailing
            // spaces and embedded newlines. Example in English mode: "Guardar" gives "Save", but
            // "guardar" or "Guardar " finds nothing and comes back as is. In Spanish mode the
            // table is not consulted at all. The table is built with indexer assignments, so a key
            // written twice keeps its last value instead of failing when the type initializes.
            return IsEn && En.TryGetValue(es, out var value) ? value : es;
        }

        // Equivalente localizado de String.Format.
        public static string F(string es, params object[] args)
        {
            // The Spanish template itself is the lookup key, so the caller must pass it exactly as
            // it appears in the table, placeholders included. Translation happens before
            // formatting, so the arguments go into the English text. Example: F("Fila {0}: {1}",
            // 3, "x") gives "Row 3: x" in English and "Fila 3: x" in Spanish. No format provider
            // is passed, so specifiers such as N0 follow the thread's current culture, not the
            // Culture property. A template with more placeholders than arguments throws
            // FormatException.
            return string.Format(T(es), args);
        }

        /// <summary>
        /// GetCultureInfo returns a cached, read-only instance, so repeated reads are cheap and
        /// callers cannot modify it. The two cultures format numbers differently. For example,
        /// 1234.5 with "N1" gives "1,234.5" under en-US and "1.234,5" under es-AR.
        /// </summary>
        public static CultureInfo Culture =>
            IsEn ? CultureInfo.GetCultureInfo("en-US") : CultureInfo.GetCultureInfo("es-AR");

        // Diccionario español -> inglés.
        private static readonly Dictionary<string, string> En = new()
        {
            // Navegacion y comunes
            ["Inicio"] = "Home",
            ["Alumnos"] = "Students",
            ["Notas"] = "Grades",
            ["Gestión de Notas"] = "Grade Management",
            ["Regularidad por Materia"] = "Regularity by Subject",
            ["Asistencia y Legajos"] = "Attendance and Records",
            ["Materias"] = "Subjects",
            ["Usuarios"] = "Users",
            ["Mis Materias y Notas"] = "My Subjects and Grades",
            ["Estado de Regularidad"] = "Regularity Status",
            ["Regularidad"] = "Regularity",

            ["Administrador"] = "Administrator",
            ["Profesor"] = "Teacher",

            ["Guardar"] = "Save",
            ["Cancelar"] = "Cancel",
            ["Editar"] = "Edit",
            ["Eliminar"] = "Delete",
            ["Cerrar"] = "Close",
            ["Error"] = "Error",
            ["Confirmar"] = "Confirm",
            ["Aceptar"] = "OK",

            ["Nuevo Alumno"] = "New Student",
            ["Nuevo Docente"] = "New Teacher",
            ["Importar CSV"] = "Import CSV",
            ["CSV"] = "CSV",
            ["Certificado"] = "Certificate",
            ["Agregar carrera"] = "Add career",
            ["Editar nombre de carrera"] = "Edit career name",
            ["Eliminar carrera"] = "Delete career",
            ["Ver materias"] = "View subjects",
            ["Agregar materia"] = "Add subject",
            ["Editar nombre de materia"] = "Edit subject name",
            ["Eliminar materia"] = "Delete subject",
            ["Editar correlativas"] = "Edit prerequisites",
            ["Agregar alumno"] = "Add student",
            ["Editar datos del alumno"] = "Edit student data",
            ["Emitir certificado"] = "Issue certificate",
            ["Cargar notas del alumno"] = "Load student grades",
            ["Cargar asistencia de la clase"] = "Load class attendance",
            ["Agregar docente"] = "Add teacher",
            ["Editar docente"] = "Edit teacher",
            ["Eliminar docente"] = "Delete teacher",
            ["Asignar materias"] = "Assign subjects",
            ["Agregar examen"] = "Add exam",
            ["Editar examen"] = "Edit exam",
            ["Eliminar examen"] = "Delete exam",
            ["Ver listado de libres"] = "View free list",

            // Mensajes comunes
            ["No se pudo guardar: "] = "Could not save: ",
            ["No se pudieron guardar: "] = "Could not save: ",
            ["No se pudo actualizar: "] = "Could not update: ",
            ["No se pudo eliminar: "] = "Could not delete: ",
            ["No se pudo importar: "] = "Could not import: ",
            ["No se puede eliminar"] = "Cannot delete",
            ["Datos incompletos"] = "Incomplete data",

            ["Seleccione un alumno del listado."] = "Select a student from the list.",
            ["Seleccione una nota del listado."] = "Select a grade from the list.",
            ["Seleccione una carrera."] = "Select a career.",
            ["Seleccione una materia."] = "Select a subject.",
            ["Seleccione un docente."] = "Select a teacher.",
            ["Seleccione un alumno."] = "Select a student.",
            ["Seleccione un examen."] = "Select an exam.",

            // Campos de formulario comunes
            ["DNI"] = "ID",
            ["Nombre"] = "Name",
            ["Usuario"] = "Username",
            ["Rol"] = "Role",
            ["Contraseña"] = "Password",

            // Login
            ["Iniciar Sesión - EduGestionAR (DEMO)"] = "Sign In - EduGestionAR (DEMO)",
            ["Sistema Gestion Escolar"] = "School Management System",
            ["Sistema de Gestión Escolar"] = "School Management System",
            ["Ingresar"] = "Sign In",
            ["Salir"] = "Exit",
            ["Desarrollado por:"] = "Developed by:",
            ["Ingrese usuario y contraseña."] = "Enter username and password.",
            ["Usuario o contraseña incorrectos."] = "Incorrect username or password.",

            // Shell principal
            ["EduGestionAR - Sistema Gestion Escolar (DEMO)"] = "EduGestionAR - School Management System (DEMO)",
            ["Archivo"] = "File",
            ["Mis Materias"] = "My Subjects",
            ["Cerrar Sesión"] = "Log Out",
            ["Configuración"] = "Settings",
            ["Tema"] = "Theme",
            ["Claro"] = "Light",
            ["Oscuro"] = "Dark",
            ["Sistema"] = "System",
            ["Tamaño de interfaz"] = "Interface size",
            ["Chico (90%)"] = "Small (90%)",
            ["Normal (100%)"] = "Normal (100%)",
            ["Grande (115%)"] = "Large (115%)",
            ["Muy grande (130%)"] = "Extra large (130%)",
            ["Idioma"] = "Language",
            ["Ayuda"] = "Help",
            ["Manual de usuario (Español)"] = "User manual (Spanish)",
            ["Manual de usuario (Inglés)"] = "User manual (English)",
            ["No se pudo abrir el manual."] = "Could not open the manual.",
            ["Español"] = "Español",
            ["English"] = "English",

            ["Exportar datos"] = "Export data",
            ["Importar datos"] = "Import data",
            ["Todo en una carpeta..."] = "Everything into a folder...",
            ["Todo desde una carpeta..."] = "Everything from a folder...",

            // Exportacion / importacion CSV a carpetas
            ["Exámenes"] = "Exams",
            ["Prórrogas"] = "Extensions",
            ["Inscripciones"] = "Enrollments",
            ["Materias por docente"] = "Subjects by teacher",
            ["Exportar {0}"] = "Export {0}",
            ["Importar {0}"] = "Import {0}",
            ["Se exportaron {0:N0} registros de {1} a\n{2}"] = "Exported {0:N0} records of {1} to\n{2}",
            ["Se importaron {0:N0} registros de {1} ({2:N0} nuevos, {3:N0} actualizados)."] =
                "Imported {0:N0} records of {1} ({2:N0} new, {3:N0} updated).",
            ["Se importaron {0:N0} registros ({1:N0} nuevos, {2:N0} actualizados)."] =
                "Imported {0:N0} records ({1:N0} new, {2:N0} updated).",
            ["Se exportaron {0} archivos CSV a\n{1}\n\n¿Desea abrir la carpeta?"] =
                "Exported {0} CSV files to\n{1}\n\nOpen the folder?",
            ["Verificar datos importados"] = "Verify imported data",
            ["Revise la vista previa y ajuste las columnas si es necesario. Esta acción no se puede deshacer."] =
                "Check the preview and adjust the columns if needed. This action cannot be undone.",
            ["Archivo:"] = "File:",
            ["Separador:"] = "Separator:",
            ["La primera fila contiene encabezados"] = "The first row contains headers",
            ["— Sin usar —"] = "— Unused —",
            ["Columnas"] = "Columns",
            ["Vista previa"] = "Preview",
            ["{0:N0} filas de datos en el archivo"] = "{0:N0} data rows in the file",
            ["Faltan columnas obligatorias: {0}"] = "Missing required columns: {0}",
            ["Este archivo no tiene filas de datos."] = "This file has no data rows.",
            ["Todo listo para importar."] = "Ready to import.",
            ["Importar"] = "Import",
            ["No se encontraron estos archivos: {0}"] = "These files were not found: {0}",
            ["No se encontraron archivos CSV de EduGestionAR en:\n{0}"] =
                "No EduGestionAR CSV files were found in:\n{0}",
            ["No se pudo exportar: "] = "Could not export: ",
            ["Datos exportados"] = "Data exported",
            ["Datos importados"] = "Data imported",
            ["Seleccione dónde crear la carpeta \"{0}\""] = "Select where to create the \"{0}\" folder",
            ["Seleccione la carpeta \"{0}\""] = "Select the \"{0}\" folder",

            // Mensajes de validacion CSV
            ["El archivo está vacío."] = "The file is empty.",
            ["Falta la columna obligatoria \"{0}\"."] = "Missing required column \"{0}\".",
            ["El archivo no tiene columnas de la tabla \"{0}\"."] = "The file has no columns from table \"{0}\".",
            ["Fila {0}: {1}"] = "Row {0}: {1}",
            ["Fila {0}: falta el valor de la columna obligatoria \"{1}\"."] =
                "Row {0}: missing value for required column \"{1}\".",
            ["Fila {0}: el valor \"{1}\" de la columna \"{2}\" no es un número entero."] =
                "Row {0}: value \"{1}\" in column \"{2}\" is not an integer.",
            ["Fila {0}: el valor \"{1}\" de la columna \"{2}\" no es un número."] =
                "Row {0}: value \"{1}\" in column \"{2}\" is not a number.",
            ["No se encontró el archivo."] = "File not found.",

            // Paginas
            ["Mostrando {0:N0} a {1:N0} de {2:N0} {3}"] = "Showing {0:N0} to {1:N0} of {2:N0} {3}",
            ["Anterior"] = "Previous",
            ["Siguiente"] = "Next",
            ["alumnos"] = "students",
            ["materias"] = "subjects",
            ["registros"] = "records",

            // Dashboard
            ["¡Hola, {0}!"] = "Hello, {0}!",
            ["Resumen general del sistema con la información más relevante del ciclo lectivo."] =
                "General system summary with the most relevant information of the school year.",
            ["Hora local · "] = "Local time · ",
            ["Desaprobadas: {0:N0} · Con promoción: {1:N0}"] = "Failed: {0:N0} · With promotion: {1:N0}",
            ["Regulares: {0:N0} · Libres: {1:N0}"] = "Regular: {0:N0} · Free: {1:N0}",
            ["Matrícula"] = "Enrollment",
            ["Alumnos cargados en el sistema"] = "Students loaded in the system",
            ["Carreras"] = "Careers",
            ["Planes"] = "Plans",
            ["Carreras disponibles"] = "Available careers",
            ["Total"] = "Total",
            ["Materias de todos los planes"] = "Subjects from all plans",
            ["Profesores"] = "Teachers",
            ["Usuarios registrados"] = "Registered users",
            ["Promedio de Notas"] = "Grade Average",
            ["Escala 1-10"] = "Scale 1-10",
            ["Promedio general de calificaciones"] = "Overall grade average",
            ["Promedio de todas las calificaciones"] = "Average of all grades",
            ["Notas Aprobadas"] = "Passed Grades",
            ["≥ 4"] = "≥ 4",
            ["Notas con calificación aprobada"] = "Grades with passing grade",
            ["Materias Promocionadas"] = "Promoted Subjects",
            ["Materias con condición Promocionado"] = "Subjects with Promoted status",
            ["Asistencia"] = "Attendance",
            ["Promedio"] = "Average",
            ["Presentismo medio de los alumnos"] = "Average attendance of students",
            ["Matrícula Total"] = "Total Enrollment",
            ["Ciclo lectivo"] = "School year",
            ["Alumnos activos ciclo lectivo"] = "Active students this school year",
            ["Alumnos Regulares"] = "Regular Students",
            ["del total"] = "of total",
            ["Condición regular confirmada"] = "Confirmed regular status",
            ["Promedio General"] = "Overall Average",
            ["Rendimiento académico global"] = "Overall academic performance",
            ["Condicional / Irregular"] = "Conditional / Irregular",
            ["Requieren atención"] = "Require attention",
            ["Falta documentación o notas"] = "Missing documentation or grades",
            ["% del total"] = "% of total",

            // Gestion de alumnos
            ["Buscar por DNI o apellido..."] = "Search by ID or last name...",
            ["Todas las Carreras"] = "All Careers",
            ["Todos los Estados"] = "All Statuses",
            ["Editar Legajo"] = "Edit Record",
            ["APELLIDO Y NOMBRE"] = "LAST NAME AND FIRST NAME",
            ["CARRERA"] = "CAREER",
            ["AÑO"] = "YEAR",
            ["ESTADO"] = "STATUS",
            ["PROMEDIO"] = "AVERAGE",
            ["PROMEDIO GENERAL"] = "OVERALL AVERAGE",
            ["ACCIONES"] = "ACTIONS",
            ["¿Eliminar el legajo de {0}, {1}?\nEsta acción también borra sus notas, asistencia y regularidad."] =
                "Delete the record of {0}, {1}?\nThis will also delete their grades, attendance and regularity.",
            ["Confirmar eliminación"] = "Confirm deletion",
            ["Se exportaron {0:N0} registros a\n{1}"] = "Exported {0:N0} records to\n{1}",

            // Certificado
            ["Seleccione un alumno para emitir el certificado."] = "Select a student to issue the certificate.",
            ["Constancia de Alumno Regular"] = "Certificate of Regular Student",
            ["ESCUELA"] = "SCHOOL",
            ["PLAN DE ESTUDIO"] = "STUDY PLAN",
            ["Se hace constar que el alumno **{0}**, con DNI **{1}**, es alumno regular de la carrera **{2}** en el ciclo lectivo **{3}** y está cursando materias de **{4}** de la misma."] =
                "This is to certify that the student **{0}**, ID **{1}**, is a regular student of the **{2}** program in the **{3}** school year and is currently taking **{4}** year subjects.",
            ["Se extiende el presente certificado para ser presentado ante quien corresponda."] =
                "This certificate is issued to be presented as required.",
            ["Certificado generado en\n{0}"] = "Certificate generated in\n{0}",

            // Legajo / alta / edicion de alumnos
            ["Apellido"] = "Last Name",
            ["Complete DNI, apellido y nombre."] = "Complete ID, last name and first name.",
            ["No hay carreras cargadas. Cree una desde la sección Materias."] =
                "No careers loaded. Create one from the Subjects section.",
            ["Sin carreras"] = "No careers",

            // Dashboard de asistencia
            ["Asistencia Promedio"] = "Average Attendance",
            ["Ciclo 2026"] = "2026 Cycle",
            ["Presencia media en todas las materias"] = "Average attendance across all subjects",
            ["Clases Dictadas"] = "Classes Taught",
            ["Por materia"] = "Per subject",
            ["Total de clases del cuatrimestre"] = "Total classes of the term",
            ["Asistencia Alta"] = "High Attendance",
            [">= 85%"] = ">= 85%",
            ["Alumnos con asistencia destacada"] = "Students with outstanding attendance",
            ["En Riesgo"] = "At Risk",
            ["< 60%"] = "< 60%",
            ["Alumnos con riesgo de pérdida de regularidad"] = "Students at risk of losing regularity",
            ["Buscar por alumno o DNI..."] = "Search by student or ID...",
            ["Todas las materias"] = "All subjects",
            ["Clases de la materia"] = "Subject classes",
            ["(0 = auto)"] = "(0 = auto)",
            ["Ver Legajo"] = "View Record",
            ["Cargar Asistencia"] = "Load Attendance",
            ["ALUMNO"] = "STUDENT",
            ["ASIST."] = "ATT.",
            ["PRESENTISMO"] = "ATTENDANCE",
            ["ÚLTIMA CLASE"] = "LAST CLASS",
            ["ACC."] = "ACT.",
            ["clases"] = "classes",
            ["Ver legajo completo"] = "View full record",
            ["Clase N°:"] = "Class No.:",
            ["Fecha:"] = "Date:",
            ["Todos presentes"] = "All present",
            ["Todos ausentes"] = "All absent",
            ["PRESENTE"] = "PRESENT",
            ["LEGAJO"] = "FILE",
            ["Editando la clase {0}. {1} alumno(s) de {2}."] = "Editing class {0}. {1} student(s) from {2}.",
            ["Clase {0} nueva. {1} alumno(s) de {2}."] = "New class {0}. {1} student(s) from {2}.",
            ["Presentes: {0} / {1} ({2}%)"] = "Present: {0} / {1} ({2}%)",
            ["No hay alumnos para registrar asistencia."] = "No students to record attendance.",

            // Dashboard de notas
            ["Aprobadas"] = "Passed",
            ["Nota ≥ 4"] = "Grade ≥ 4",
            ["Desaprobadas"] = "Failed",
            ["Nota < 4"] = "Grade < 4",
            ["Notas con calificación desaprobada"] = "Grades with failing grade",
            ["En Promoción"] = "In Promotion",
            ["Nota ≥ 7"] = "Grade ≥ 7",
            ["Notas con calificación de promoción"] = "Grades with promotion grade",
            ["Cargar Notas"] = "Load Grades",

            // Gestión de notas
            ["Listado"] = "Listing",
            ["Promedio por Materia"] = "Average by Subject",
            ["MATERIA"] = "SUBJECT",
            ["ALUMNOS"] = "STUDENTS",
            ["NOTAS"] = "GRADES",
            ["APROBADAS"] = "PASSED",
            ["DESAPROBADAS"] = "FAILED",
            ["Editar Notas"] = "Edit Grades",
            ["Alumno:"] = "Student:",
            ["Buscar alumno por nombre, DNI o legajo..."] = "Search student by name, ID or file...",
            ["Nota ≥ 4 = aprobado, nota < 4 = desaprobado. Deje vacío para quitar."] =
                "Grade ≥ 4 = passed, grade < 4 = failed. Leave blank to remove.",
            ["Cargue Parciales, Recuperatorios, Nota Final y Recuperatorio de Final (1 a 10). El promedio suma la Nota Final y reemplaza los desaprobados por su recuperatorio. Deje vacío para quitar."] =
                "Enter Midterms, Make-ups, Final Grade and Final Make-up (1 to 10). The average adds the Final Grade and replaces failed grades with their make-up. Leave blank to remove.",
            ["Agregar Nota"] = "Add Grade",
            ["Quitar Nota"] = "Remove Grade",
            ["PARC. 1"] = "MID. 1",
            ["PARC. 2"] = "MID. 2",
            ["PARC. 3"] = "MID. 3",
            ["PARC. 4"] = "MID. 4",
            ["RECUP. 1"] = "MAKE-UP 1",
            ["RECUP. 2"] = "MAKE-UP 2",
            ["FINAL"] = "FINAL",
            ["RECUP. FINAL"] = "FINAL MAKE-UP",
            ["Nota Final"] = "Final Grade",
            ["Recuperatorio de Final"] = "Final Make-up",
            ["TIPO"] = "TYPE",
            ["NOTA"] = "GRADE",
            ["Promedio general: -"] = "Overall average: -",
            ["Promedio general: {0}"] = "Overall average: {0}",
            ["Este alumno no cursa materias asignadas a usted."] =
                "This student is not enrolled in subjects assigned to you.",
            ["No hay materias cargadas para el alumno."] = "No subjects loaded for the student.",
            ["Seleccione la fila que desea quitar."] = "Select the row you want to remove.",
            ["Nota inválida en \"{0}\" ({1}): {2}\nUse un valor entre 1 y 10."] =
                "Invalid grade in \"{0}\" ({1}): {2}\nUse a value between 1 and 10.",
            ["Nota inválida"] = "Invalid grade",
            ["Notas guardadas."] = "Grades saved.",

            // Gestion de materias
            ["Buscar materia..."] = "Search subject...",
            ["Seleccione una carrera"] = "Select a career",
            ["Carrera:"] = "Career:",
            ["Nueva Carrera"] = "New Career",
            ["Editar Carrera"] = "Edit Career",
            ["Eliminar Carrera"] = "Delete Career",
            ["Todos los Años"] = "All Years",
            ["Año:"] = "Year:",
            ["Nueva Materia"] = "New Subject",
            ["Materias..."] = "Subjects...",
            ["Correlativas..."] = "Prerequisites...",
            ["CLASES"] = "CLASSES",
            ["CORRELATIVAS"] = "PREREQUISITES",
            ["Seleccione una carrera para ver sus materias."] = "Select a career to view its subjects.",
            ["{0} materia(s) de {1}"] = "{0} subject(s) of {1}",
            ["Nombre de la carrera:"] = "Career name:",
            ["No se puede eliminar \"{0}\": tiene {1} alumno(s) asociados."] =
                "Cannot delete \"{0}\": it has {1} associated student(s).",
            ["¿Eliminar la carrera \"{0}\" y sus materias?"] = "Delete career \"{0}\" and its subjects?",
            ["Nombre de la materia:"] = "Subject name:",
            ["Editar Materia"] = "Edit Subject",
            ["¿Eliminar esta materia?\nTambién se borrarán las notas y correlativas asociadas."] =
                "Delete this subject?\nAssociated grades and prerequisites will also be deleted.",
            ["Correlativas"] = "Prerequisites",
            ["Correlativa pendiente: {0}"] = "Pending prerequisite: {0}",
            ["Cumplidas"] = "Satisfied",
            ["Pendientes: {0}"] = "Pending: {0}",
            ["Se deja constancia de que la materia registra correlativas pendientes de rendir: **{0}**."] =
                "Note is hereby made that the subject has prerequisites pending to be taken: **{0}**.",

            // Regularidad por materia
            ["Materias - {0}"] = "Subjects - {0}",
            ["Nueva"] = "New",
            ["{0} materia(s)"] = "{0} subject(s)",
            ["MATERIAS PROMOCIONADAS"] = "PROMOTED SUBJECTS",
            ["por materia"] = "per subject",
            ["MATERIAS REGULARES"] = "REGULAR SUBJECTS",
            ["MATERIAS LIBRES"] = "FREE SUBJECTS",
            ["REGLAS DE REGULARIDAD"] = "REGULARITY RULES",
            ["Condición calculada"] = "Calculated status",
            ["• Se evalúa cada materia por separado"] = "• Each subject is evaluated separately",
            ["• Todas las notas ≥ 7: promocionado"] = "• All grades ≥ 7: promoted",
            ["• Notas entre 4 y 7: regular"] = "• Grades between 4 and 7: regular",
            ["• Alguna nota < 4: libre"] = "• Any grade < 4: free",
            ["• No hay condición general: se muestra por materia"] = "• No overall status: shown per subject",

            // Certificado de regularidad
            ["Listado Libres"] = "Free Listing",
            ["Emitir Certificado"] = "Issue Certificate",
            ["ALUMNO / LEGAJO"] = "STUDENT / FILE",
            ["CONDICIÓN"] = "STATUS",
            ["(Nueve)"] = "(Nine)",
            ["(Ocho)"] = "(Eight)",
            ["(Siete)"] = "(Seven)",
            ["(Regular)"] = "(Regular)",
            ["(Libre)"] = "(Free)",
            ["materia(s)"] = "subject(s)",
            ["Seleccione una materia del listado para emitir el certificado."] =
                "Select a subject from the list to issue the certificate.",
            ["Constancia de Regularidad"] = "Certificate of Regularity",
            ["Se hace constar que el alumno **{0}**, con DNI **{1}**, en la materia **{2}** de la carrera **{3}**, reviste la condición de **{4}**, con una asistencia de **{5}/{6} clases ({7}%)** y un promedio de **{8}**."] =
                "This is to certify that the student **{0}**, ID **{1}**, in the subject **{2}** of the **{3}** program, holds the status of **{4}**, with attendance of **{5}/{6} classes ({7}%)** and an average of **{8}**.",

            // Gestion de docentes
            ["Buscar docente por nombre o usuario..."] = "Search teacher by name or username...",
            ["NOMBRE"] = "NAME",
            ["USUARIO"] = "USERNAME",
            ["ROL"] = "ROLE",
            ["MATERIAS"] = "SUBJECTS",
            ["{0} docente(s)"] = "{0} teacher(s)",
            ["No puede eliminar el usuario con el que está conectado."] =
                "You cannot delete the user you are logged in as.",
            ["Debe existir al menos un administrador."] = "There must be at least one administrator.",
            ["¿Eliminar el usuario \"{0}\"?"] = "Delete user \"{0}\"?",
            ["El administrador gestiona todas las materias."] = "The administrator manages all subjects.",

            // Calendario de examenes
            ["Hoy"] = "Today",
            ["Agregar Examen"] = "Add Exam",
            ["LUN"] = "MON",
            ["MAR"] = "TUE",
            ["MIÉ"] = "WED",
            ["JUE"] = "THU",
            ["VIE"] = "FRI",
            ["SÁB"] = "SAT",
            ["DOM"] = "SUN",

            // Dialogos: carreras
            ["Gestión de Carreras"] = "Career Management",
            ["{0} carrera(s)"] = "{0} career(s)",

            // Dialogos: correlativas
            ["Correlativas - {0}"] = "Prerequisites - {0}",
            ["Seleccione las materias que deben estar aprobadas para cursar esta materia:"] =
                "Select the subjects that must be passed to take this subject:",
            ["Marcar todas"] = "Select all",
            ["Desmarcar todas"] = "Deselect all",
            ["{0} marcada(s)"] = "{0} selected",

            // Dialogos: examenes
            ["Agendar Examen"] = "Schedule Exam",
            ["Editar Examen"] = "Edit Exam",
            ["Materia:"] = "Subject:",
            ["Tipo:"] = "Type:",
            ["Descripción:"] = "Description:",
            ["Ingrese una materia."] = "Enter a subject.",
            ["Examen"] = "Exam",
            ["Exámenes del {0}"] = "Exams on {0}",
            ["Agregar"] = "Add",
            ["DESCRIPCIÓN"] = "DESCRIPTION",
            ["{0} examen(es) agendado(s)."] = "{0} exam(s) scheduled.",
            ["¿Eliminar el examen de {0} ({1})?"] = "Delete the exam of {0} ({1})?",
            ["Parcial"] = "Midterm",
            ["Recuperatorio"] = "Make-up",
            ["Final"] = "Final",
            ["Trabajo Práctico"] = "Assignment",

            // Dialogo: legajo de alumno
            ["Legajo - {0}, {1}"] = "Record - {0}, {1}",
            ["No se encontró el alumno."] = "Student not found.",
            ["Legajo"] = "Record",
            ["Legajo: {0}"] = "File: {0}",
            ["DNI: {0}"] = "ID: {0}",
            ["Carrera: {0}"] = "Career: {0}",
            ["Año: {0}"] = "Year: {0}",
            ["Estado: {0}"] = "Status: {0}",
            ["Promedio: {0}"] = "Average: {0}",
            ["Materias: {0}"] = "Subjects: {0}",
            ["Clase {0}"] = "Class {0}",
            ["Presente"] = "Present",
            ["Ausente"] = "Absent",
            ["CLASE"] = "CLASS",
            ["FECHA"] = "DATE",

            // Dialogo: docentes
            ["Marque las materias que este profesor puede gestionar:"] =
                "Check the subjects this teacher can manage:",
            ["{0} asignada(s)"] = "{0} assigned",
            ["Editar Docente"] = "Edit Teacher",
            ["Nombre y apellido"] = "Full name",
            ["Usuario de ingreso"] = "Login username",
            ["Dejar vacío para no cambiar"] = "Leave blank to keep unchanged",
            ["Complete nombre y usuario."] = "Complete name and username.",
            ["Ingrese una contraseña."] = "Enter a password.",

            // Control de usuarios
            ["Gestión de Usuarios"] = "User Management",

            // Estados y rendimiento
            ["Regular"] = "Regular",
            ["Condicional"] = "Conditional",
            ["Irregular"] = "Irregular",
            ["Aprobado"] = "Passed",
            ["Desaprobado"] = "Failed",
            ["Promocionado"] = "Promoted",
            ["Libre"] = "Free",

            // Meses del calendario
            ["Enero"] = "January",
            ["Febrero"] = "February",
            ["Marzo"] = "March",
            ["Abril"] = "April",
            ["Mayo"] = "May",
            ["Junio"] = "June",
            ["Julio"] = "July",
            ["Agosto"] = "August",
            ["Septiembre"] = "September",
            ["Octubre"] = "October",
            ["Noviembre"] = "November",
            ["Diciembre"] = "December",
            ["Sistema Gestión Estudiantes"] = "Student Management System",
            ["Dirección de Sistemas"] = "Systems Department",
            ["Ocurrió un error:\n"] = "An error occurred:\n",
            ["Error desconocido"] = "Unknown error",
        };
    }
}
