namespace App1;

/// <summary>Idiomas soportados por la interfaz (selector de idioma al iniciar).</summary>
public enum AppLang
{
    Es,
    En
}
