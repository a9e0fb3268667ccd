using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
    /// <summary>The values of the newer WinForms enum that ApplicationConfiguration passes.</summary>
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    /// <summary>The values of the newer WinForms enum that Theme.ApplyColorMode passes.</summary>
    internal enum SystemColorMode { Classic, System, Dark }
}

namespace App1
{
    /// <summary>
    /// Members that the files call and that exist only on newer .NET, written for net48 as C# 14
    /// extension members so that no caller changes. Each does what net48 can.
    /// </summary>
    internal static class Compat
    {
        private const int EM_SETCUEBANNER = 0x1501;
        private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();
        private static bool EsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        extension(Math)
        {
            public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
            public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        }

        extension(TextBox box)
        {
            /// <summary>
            /// On Windows the text becomes the box's cue banner. Mono's TextBox has no cue banner,
            /// so there the text is only kept.
            /// </summary>
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(box, out var texto) ? texto : "";
                set
                {
                    Placeholders.Remove(box);
                    Placeholders.Add(box, value);
                    if (!EsWindows) return;
                    if (box.IsHandleCreated) SendMessage(box.Handle, EM_SETCUEBANNER, IntPtr.Zero, value);
                    else box.HandleCreated += (_, _) => SendMessage(box.Handle, EM_SETCUEBANNER, IntPtr.Zero, box.PlaceholderText);
                }
            }
        }

        extension(FolderBrowserDialog dialog)
        {
            /// <summary>net48's folder dialog always shows Description in its body and has no title
            /// of its own to set, so this does nothing.</summary>
            public bool UseDescriptionForTitle
            {
                get => false;
                set { }
            }
        }

        extension(Application)
        {
            /// <summary>On Windows any DPI-aware mode makes the process DPI aware; Mono has no such
            /// setting, so there it does nothing.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) =>
                EsWindows && mode != HighDpiMode.DpiUnaware && SetProcessDPIAware();

            /// <summary>net48's stock controls have no dark color mode, nor Mono's: this does
            /// nothing, and Theme colours the controls itself.</summary>
            public static void SetColorMode(SystemColorMode mode) { }
        }
    }
}
