using System.Reflection;

namespace App1.Tests;

/// <summary>Drives the program's own forms as a user would: finds controls, clicks, and answers
/// the modal dialogs that a click opens.</summary>
internal static class Ui
{
    public static IEnumerable<Control> Todos(Control raiz) =>
        raiz.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Todos(c)));

    public static T Buscar<T>(Control raiz, Func<T, bool>? filtro = null) where T : Control =>
        Todos(raiz).OfType<T>().First(c => filtro == null || filtro(c));

    public static RoundedButton Boton(Control raiz, string texto) => Buscar<RoundedButton>(raiz, b => b.Text == texto);

    public static void Clic(Control c, string evento = "OnClick") =>
        typeof(Control).GetMethod(evento, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(c, new object[] { EventArgs.Empty });

    /// <summary>Types the text into the next PromptDialog and accepts it.</summary>
    public static void Escribir(string texto) =>
        Responder<PromptDialog>(d => { Buscar<TextBox>(d).Text = texto; Clic(Boton(d, "Aceptar")); });

    /// <summary>
    /// Runs the action on the next visible form of type T, from inside the modal loop that the
    /// caller is about to start.
    /// </summary>
    public static void Responder<T>(Action<T> accion, Func<T, bool>? cual = null) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (cual == null || cual(f)));
            if (form == null) return;
            timer.Stop();
            timer.Dispose();
            accion(form);
        };
        timer.Start();
    }

    /// <summary>Types the path into the next save dialog (Mono's own file dialog) and saves.</summary>
    public static void GuardarComo(string ruta) => Responder<Form>(f =>
    {
        Buscar<ComboBox>(f, c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = ruta;
        Buscar<Button>(f, b => b.Text == "Save").PerformClick();
    }, f => f.GetType().Name == "DialogForm");

    /// <summary>Answers the next message box with the given result and returns its text.</summary>
    public static Func<string> ResponderMensaje(DialogResult respuesta = DialogResult.OK)
    {
        string texto = "";
        Responder<Form>(f =>
        {
            texto = (string)f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(f);
            f.DialogResult = respuesta;
        }, f => f.GetType().Name == "MessageBoxForm");
        return () => texto;
    }
}

internal static class Menu
{
    /// <summary>Clicks Archivo › … in the main window's top bar, by the menu texts.</summary>
    public static void Archivo(Form1 form, params string[] ruta) => Elegir(form, "BuildArchivoMenu", ruta);

    /// <summary>Clicks Ayuda › … in the main window's top bar.</summary>
    public static void Ayuda(Form1 form, string texto) => Elegir(form, "BuildAyudaMenu", new[] { texto });

    static void Elegir(Form1 form, string menu, string[] ruta)
    {
        var barra = Ui.Buscar<TopBar>(form);
        var items = (ToolStripItem[])typeof(TopBar).GetMethod(menu, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(barra, null);
        var item = items.OfType<ToolStripMenuItem>().First(i => i.Text == ruta[0]);
        foreach (var texto in ruta.Skip(1)) item = item.DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == texto);
        item.PerformClick();
    }
}
