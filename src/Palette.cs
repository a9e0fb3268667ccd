using System.Drawing;

namespace App1;

/// 
/// Holds the colors for one visual appearance. There are two shared instances, one light and
/// one dark. Each holds neutrals, a blue primary family, and four status colors (green, amber,
/// red, gray), each with a foreground and a tinted background.
/// 
internal sealed class Palette
{
    /// <summary>
    /// Fields are public and mutable, so any code can change a colour of a shared instance, and
    /// every user of Light or Dark then sees the change. Both schemes must set every field, because
    /// an unset field stays Color.Empty, not a usable colour.
    /// </summary>
    public Color Bg, Surface, Primary, PrimaryDark, PrimaryLight;
    /// <summary>
    /// InputBg matches Bg in both schemes, so input fields blend into the window background rather
    /// than the Surface colour.
    /// </summary>
    public Color Text, Muted, Border, InputBg;
    public Color ButtonFill, ButtonHover, ButtonBorder, HeaderBg, Selection;
    /// <summary>
    /// Each status colour pairs with its Bg field: text in Green is meant to sit on GreenBg, and so
    /// on. In Light the foreground is dark on a pale tint; in Dark the roles flip to a bright
    /// foreground on a deep tint, so the pair must change together to keep contrast.
    /// </summary>
    public Color Green, GreenBg, Amber, AmberBg, Red, RedBg, GrayBg, GrayText;

    /// The light appearance.
    public static readonly Palette Light = new()
    {
        Bg = ColorTranslator.FromHtml("#F1F5F9"),
        Surface = ColorTranslator.FromHtml("#FFFFFF"),
        Primary = ColorTranslator.FromHtml("#2563EB"),       // blue-600
        PrimaryDark = ColorTranslator.FromHtml("#1D4ED8"),   // blue-700
        PrimaryLight = ColorTranslator.FromHtml("#DBEAFE"),  // blue-100
        Text = ColorTranslator.FromHtml("#1F2937"),          // gray-800
        Muted = ColorTranslator.FromHtml("#4B5563"),         // gray-600
        Border = ColorTranslator.FromHtml("#E5E7EB"),        // gray-200
        InputBg = ColorTranslator.FromHtml("#F1F5F9"),       // slate-100
        ButtonFill = ColorTranslator.FromHtml("#F1F5F9"),    // slate-100
        ButtonHover = ColorTranslator.FromHtml("#E2E8F0"),   // slate-200
        ButtonBorder = ColorTranslator.FromHtml("#64748B"),  // slate-500
        HeaderBg = ColorTranslator.FromHtml("#FFFFFF"),      // white
        Selection = ColorTranslator.FromHtml("#DBEAFE"),     // blue-100
        Green = ColorTranslator.FromHtml("#166534"),
        GreenBg = ColorTranslator.FromHtml("#DCFCE7"),
        Amber = ColorTranslator.FromHtml("#B45309"),
        AmberBg = ColorTranslator.FromHtml("#FEF3C7"),
        Red = ColorTranslator.FromHtml("#B91C1C"),
        RedBg = ColorTranslator.FromHtml("#FEE2E2"),
        GrayBg = ColorTranslator.FromHtml("#F1F5F9"),
        GrayText = ColorTranslator.FromHtml("#6B7280"),
    };

    /// The dark appearance.
    public static readonly Palette Dark = new()
    {
        Bg = ColorTranslator.FromHtml("#0F172A"),            // slate-900
        Surface = ColorTranslator.FromHtml("#1E293B"),       // slate-800
        Primary = ColorTranslator.FromHtml("#3B82F6"),       // blue-500
        PrimaryDark = ColorTranslator.FromHtml("#2563EB"),   // blue-600
        PrimaryLight = ColorTranslator.FromHtml("#1E3A8A"),  // blue-900
        Text = ColorTranslator.FromHtml("#E2E8F0"),          // slate-200
        Muted = ColorTranslator.FromHtml("#94A3B8"),         // slate-400
        Border = ColorTranslator.FromHtml("#334155"),        // slate-700
        InputBg = ColorTranslator.FromHtml("#0F172A"),       // slate-900
        ButtonFill = ColorTranslator.FromHtml("#334155"),    // slate-700
        ButtonHover = ColorTranslator.FromHtml("#475569"),   // slate-600
        ButtonBorder = ColorTranslator.FromHtml("#64748B"),  // slate-500
        HeaderBg = ColorTranslator.FromHtml("#1E293B"),      // slate-800
        Selection = ColorTranslator.FromHtml("#1D4ED8"),     // blue-700
        Green = ColorTranslator.FromHtml("#4ADE80"),
        GreenBg = ColorTranslator.FromHtml("#14532D"),
        Amber = ColorTranslator.FromHtml("#FBBF24"),
        AmberBg = ColorTranslator.FromHtml("#451A03"),
        Red = ColorTranslator.FromHtml("#F87171"),
        RedBg = ColorTranslator.FromHtml("#7F1D1D"),
        GrayBg = ColorTranslator.FromHtml("#334155"),
        GrayText = ColorTranslator.FromHtml("#94A3B8"),
    };
}
