/*
 * Each test starts from a fresh database via Datos.Nueva. The first reads the seeded data straight
 * through Database. The others drive LoginForm, the Form1 start view and the exam calendar through
 * the Ui helpers. Those helpers click controls by reflection and answer modal dialogs from a
 * timer. Every Ui.Responder or Ui.ResponderMensaje call is placed before the click that opens its
 * dialog, because that click does not return until the dialog closes.
 */
namespace App1.Tests;

public class InicioTests
{
    [Fact]
    public void UnaBaseNuevaTraeElAdministradorYElPlanDeEstudio()
    {
        Datos.Nueva();

        var admin = Database.ValidarLogin("admin", "admin123");
        Assert.NotNull(admin);
        Assert.True(admin!.EsAdmin);
        // A wrong password gives null rather than throwing.
        Assert.Null(Database.ValidarLogin("admin", "otra"));
        Assert.Equal(new[] { "Tecnicatura Superior en Desarrollo de Software", "Profesorado de Educación Primaria" }, Database.GetCarreras());
        Assert.Equal(12, Database.CountMateriasTotal());
        var correlativas = Database.GetCorrelativas(Datos.MateriaId("Base de Datos")).Select(m => m.Nombre);
        // The names are sorted before comparing, so the test does not depend on the order
        // GetCorrelativas returns.
        Assert.Equal(new[] { "Matemática", "Programación I" }, correlativas.OrderBy(n => n));
        Assert.Equal("2° Año", Database.GetMaterias(1).First(m => m.Nombre == "Programación II").Anio);
    }

    [Fact]
    public void ElIngresoPideAmbosCamposRechazaUnaClaveErradaYAbreConLaCorrecta()
    {
        Datos.Nueva();
        using var login = new LoginForm();
        var campos = Ui.Todos(login).OfType<TextBox>().ToList();
        var ingresar = Ui.Boton(login, "Ingresar");
        bool Muestra(string texto) => Ui.Todos(login).OfType<Label>().Any(l => l.Text == texto);

        campos[0].Text = "admin";
        Ui.Clic(ingresar);
        // With only the user filled in, the form reports the empty field instead of checking
        // credentials.
        Assert.True(Muestra("Ingrese usuario y contraseña."));
        campos[1].Text = "admin12";
        Ui.Clic(ingresar);
        Assert.True(Muestra("Usuario o contraseña incorrectos."));
        Assert.Null(login.UsuarioAutenticado);

        campos[1].Text = "admin123";
        Ui.Clic(ingresar);
        Assert.Equal(DialogResult.OK, login.DialogResult);
        // Assert.Same requires that Sesion holds the very Usuario instance the form authenticated,
        // not an equal copy.
        Assert.Same(login.UsuarioAutenticado, Sesion.Usuario);
        Assert.True(Sesion.Usuario!.EsAdmin);
    }

    [Fact]
    public void ElInicioSaludaYUnaTarjetaLlevaASuSeccion()
    {
        Datos.Nueva();
        using var form = new Form1(Database.ValidarLogin("admin", "admin123")!);
        form.Show();
        var inicio = Ui.Buscar<DashboardView>(form);
        Assert.True(inicio.Visible);
        Assert.Contains(Ui.Todos(inicio).OfType<Label>(), l => l.Text == "¡Hola, Administrador!");

        // The "Carreras" card is a Label, clicked through its protected OnClick, and it switches
        // the visible view from the dashboard to MateriasView.
        Ui.Clic(Ui.Buscar<Label>(inicio, l => l.Text == "Carreras"));
        Assert.False(inicio.Visible);
        Assert.True(Ui.Buscar<MateriasView>(form).Visible);
    }

    [Fact]
    public void ElCalendarioAgregaEditaYEliminaUnExamenDelDia()
    {
        Datos.Nueva();
        using var form = new Form1(Database.ValidarLogin("admin", "admin123")!);
        var calendario = Ui.Buscar<CalendarioExamenes>(form);
        // No date or type is set, so the exam lands on today with "Parcial" as the dialog's
        // default type. The TextBox filter skips any text box hosted inside a ComboBox.
        Ui.Responder<ExamenDialog>(d =>
        {
            Ui.Buscar<ComboBox>(d, c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = "Matemática (Tecnicatura Superior en Desarrollo de Software)";
            Ui.Buscar<TextBox>(d, t => t.Parent is not ComboBox).Text = "Unidad 1";
            Ui.Clic(Ui.Boton(d, "Guardar"));
        });
        Ui.Clic(Ui.Boton(calendario, "Agregar examen"));
        var examen = Database.GetExamenesDelDia(DateTime.Today).Single();
        Assert.Equal(("Parcial", "Unidad 1"), (examen.Tipo, examen.Descripcion));

        // The day cell type is matched by name and its Seleccionado property is read by
        // reflection, which picks the currently selected day.
        var dia = Ui.Todos(calendario).First(c => c.GetType().Name == "DiaCalendario" && (bool)c.GetType().GetProperty("Seleccionado")!.GetValue(c)!);
        // Results are copied out of the dialog callback and asserted only after the modal loop
        // ends. The value -1 shows that the row count was never reached.
        string filaEditada = "", mensaje = "";
        int filasAlFinal = -1;
        Ui.Responder<ExamenesDiaDialog>(d =>
        {
            var grid = Ui.Buscar<DataGridView>(d);
            try
            {
                grid.Rows[0].Selected = true;
                // This nested answer for the edit dialog is registered before "Editar examen" is
                // clicked. The combo holding "Final" is the type selector.
                Ui.Responder<ExamenDialog>(e => { Ui.Buscar<ComboBox>(e, c => c.Items.Contains("Final")).SelectedItem = "Final"; Ui.Clic(Ui.Boton(e, "Guardar")); });
                Ui.Clic(Ui.Boton(d, "Editar examen"));
                filaEditada = grid.Rows[0].Cells["tipo"].Value + " " + grid.Rows[0].Cells["descripcion"].Value;
                grid.Rows[0].Selected = true;
                // The returned function is read only after the delete click, once the message box
                // has been answered Yes.
                var texto = Ui.ResponderMensaje(DialogResult.Yes);
                Ui.Clic(Ui.Boton(d, "Eliminar examen"));
                mensaje = texto();
                filasAlFinal = grid.Rows.Count;
            }
            finally { Ui.Clic(Ui.Boton(d, "Cerrar")); }
        });
        // A double-click on the day cell opens ExamenesDiaDialog, whose queued answer above runs
        // inside that modal loop.
        Ui.Clic(dia, "OnDoubleClick");

        Assert.Equal("Final Unidad 1", filaEditada);
        Assert.Equal("¿Eliminar el examen de Matemática (Tecnicatura Superior en Desarrollo de Software) (Final)?", mensaje);
        Assert.Equal(0, filasAlFinal);
        Assert.Empty(Database.GetExamenesDelDia(DateTime.Today));
        // The old day cell is disposed once the dialog closes, so the calendar has rebuilt its
        // cells.
        Assert.True(dia.IsDisposed);
    }
}
