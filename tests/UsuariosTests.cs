/*
 * DocentesView is driven through adding, assigning subjects, editing and deleting a teacher, with
 * UsuarioDialog answered by Completar before each click. A second test checks the refusals when
 * deleting users.
 */
namespace App1.Tests;

public class UsuariosTests
{
    [Fact]
    public void DocentesViewAgregaUnDocenteLeAsignaMateriasLoEditaYLoElimina()
    {
        Datos.Nueva();
        Sesion.Iniciar(Database.ValidarLogin("admin", "admin123")!);
        using var vista = new DocentesView();
        // Fields are filled in form order: name, user, then password.
        void Completar(string nombre, string clave) => Ui.Responder<UsuarioDialog>(d =>
        {
            var campos = Ui.Todos(d).OfType<TextBox>().ToList();
            campos[0].Text = nombre;
            campos[1].Text = "ldiaz";
            campos[2].Text = clave;
            Ui.Clic(Ui.Boton(d, "Guardar"));
        });
        Completar("Laura Díaz", "clave1");
        Ui.Clic(Ui.Boton(vista, "Agregar docente"));
        var docente = Database.ValidarLogin("ldiaz", "clave1");
        Assert.NotNull(docente);
        Assert.Equal("Laura Díaz", docente!.Nombre);
        Assert.False(docente.EsAdmin);

        var grid = Ui.Buscar<DataGridView>(vista);
        void Elegir() => grid.Rows.Cast<DataGridViewRow>().First(r => ((Usuario)r.Tag).Id == docente.Id).Selected = true;
        Elegir();
        Ui.Responder<MateriasProfesorDialog>(d =>
        {
            Ui.Buscar<DataGridView>(d).Rows[0].Cells["check"].Value = true;
            Ui.Clic(Ui.Boton(d, "Guardar"));
        });
        Ui.Clic(Ui.Boton(vista, "Asignar materias"));
        Assert.Single(Database.GetMateriasConCarrera(docente.Id));

        Elegir();
        // An empty password on edit keeps the old one, which is why the login with clave1 still
        // succeeds.
        Completar("Laura Díaz Paz", "");
        Ui.Clic(Ui.Boton(vista, "Editar docente"));
        Assert.Equal("Laura Díaz Paz", Database.ValidarLogin("ldiaz", "clave1")?.Nombre);

        Elegir();
        Ui.ResponderMensaje(DialogResult.Yes);
        Ui.Clic(Ui.Boton(vista, "Eliminar docente"));
        Assert.Null(Database.ValidarLogin("ldiaz", "clave1"));
        // Only the admin row remains.
        Assert.Equal(1, grid.Rows.Count);
    }

    [Fact]
    public void NoSeEliminaElUsuarioConectadoNiElUltimoAdministrador()
    {
        Datos.Nueva();
        var admin = Database.ValidarLogin("admin", "admin123")!;
        Database.AddUsuario("ldiaz", "clave1", "Laura Díaz", "profesor");
        using var vista = new DocentesView();
        vista.RefreshData();
        var grid = Ui.Buscar<DataGridView>(vista);
        string Eliminar()
        {
            grid.Rows.Cast<DataGridViewRow>().First(r => ((Usuario)r.Tag).Id == admin.Id).Selected = true;
            var mensaje = Ui.ResponderMensaje();
            Ui.Clic(Ui.Boton(vista, "Eliminar docente"));
            return mensaje();
        }

        Sesion.Iniciar(admin);
        // The logged-in user cannot be deleted. With the teacher logged in, the admin is refused
        // as the only administrator, and the admin count stays 1.
        Assert.Equal("No puede eliminar el usuario con el que está conectado.", Eliminar());
        Sesion.Iniciar(Database.ValidarLogin("ldiaz", "clave1")!);
        Assert.Equal("Debe existir al menos un administrador.", Eliminar());
        Assert.Equal(1, Database.CountAdmins());
    }
}
