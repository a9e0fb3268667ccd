/*
 * Stores user preferences as key=value lines in a single per-user text file and reads them back.
 * Each Load method scans the lines for its own key and falls back to a default when the file is
 * missing, unreadable or holds no valid value. Each Save method goes through SaveSetting, which
 * rewrites the file with only that key replaced. Every file error is swallowed, so a failed read
 * or write never reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace App1
{
    // Preferencias del usuario persistidas en %LOCALAPPDATA%\EduGestor\settings.txt
    // (pares clave=valor).
    internal static class Settings
    {
        /// <summary>
        /// Rebuilt on every access from the per-user local application data folder.
        /// </summary>
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EduGestor", "settings.txt");

        // Devuelve "light", "dark", "system" o null si no hay preferencia guardada.
        public static string? LoadTheme()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (var raw in File.ReadAllLines(FilePath))
                    {
                        // Stripping a leading byte order mark, spaces and tabs lets a line still
                        // match when an editor added a BOM or indentation.
                        var lineText = raw.TrimStart('\uFEFF', ' ', '\t');
                        // The key is matched case-insensitively, but the value below must match
                        // exactly. For example, "theme=Dark" is skipped, and the loop goes on
                        // looking for a later valid theme= line.
                        if (lineText.StartsWith("theme=", StringComparison.OrdinalIgnoreCase))
                        {
                            var value = lineText.Substring("theme=".Length).Trim();
                            if (value == "dark" || value == "light" || value == "system")
                                return value;
                        }
                    }

                    // Compatibilidad: formato anterior, el archivo era la palabra sola.
                    // Only reached when no valid theme= line exists. The bare word "dark" is still
                    // understood on a line of its own, also after SaveSetting added other keys.
                    var legacy = File.ReadAllLines(FilePath).Select(l => l.Trim().TrimStart('\uFEFF').Trim())
                        .FirstOrDefault(l => l == "dark" || l == "light" || l == "system");
                    // A matched bare word counts as the saved theme just like a key=value line.
                    if (legacy != null)
                        return legacy;
                }
            }
            catch
            {
            }

            // Null means no usable preference.
            return null;
        }

        public static void SaveTheme(string value)
        {
            SaveSetting("theme", value);
        }

        // Idioma de la interfaz: "es" o "en".
        public static string LoadLang()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (var raw in File.ReadAllLines(FilePath))
                    {
                        var lineText = raw.TrimStart('\uFEFF', ' ', '\t');
                        if (lineText.StartsWith("lang=", StringComparison.OrdinalIgnoreCase))
                        {
                            var value = lineText.Substring("lang=".Length).Trim();
                            if (value == "es" || value == "en")
                                return value;
                        }
                    }
                }
            }
            catch
            {
            }

            // Spanish is the default whenever no valid lang= line is found or the file cannot be
            // read.
            return "es";
        }

        public static void SaveLang(string value)
        {
            SaveSetting("lang", value);
        }

        // Factor del tamaño de la interfaz: 0.9 (chico), 1.0 (normal),
        // 1.15 (grande), 1.3 (muy grande).
        public static float LoadFontScale()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (var raw in File.ReadAllLines(FilePath))
                    {
                        var lineText = raw.TrimStart('\uFEFF', ' ', '\t');
                        if (lineText.StartsWith("fontScale=", StringComparison.OrdinalIgnoreCase) &&
                            float.TryParse(lineText.Substring("fontScale=".Length).Trim(),
                                NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                        {
                            // Example: "fontScale=2" gives 1.5 and "fontScale=0.5" gives 0.8. The
                            // invariant culture makes "1.15" parse the same way on any machine. A
                            // line that does not parse is skipped.
                            return Math.Clamp(value, 0.8f, 1.5f);
                        }
                    }
                }
            }
            catch
            {
            }

            return 1f;
        }

        public static void SaveFontScale(float value)
        {
            // Written with the invariant culture so the decimal point is always a dot, which is
            // what LoadFontScale parses.
            SaveSetting("fontScale", value.ToString(CultureInfo.InvariantCulture));
        }

        // Actualiza una sola clave sin pisar las demas del archivo.
        private static void SaveSetting(string key, string value)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);

                var lines = new List<string>();
                if (File.Exists(FilePath))
                    lines.AddRange(File.ReadAllLines(FilePath));

                // Removes every line for this key, matched the same way the loaders match it, so
                // duplicates collapse into the single line appended next. A legacy bare-word theme
                // line has no key prefix, so it stays.
                lines.RemoveAll(l => l.TrimStart('\uFEFF', ' ', '\t').StartsWith(key + "=", StringComparison.OrdinalIgnoreCase));
                lines.Add(key + "=" + value);

                // Any exception is swallowed, so a failed write silently loses the preference.
                File.WriteAllLines(FilePath, lines);
            }
            catch
            {
            }
        }
    }
}
