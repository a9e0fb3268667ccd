namespace App1.Tests;

public class UsuariosTests
{
    [Fact]
    public void DocentesViewAgregaUnDocenteQuePuedeIngresarConSuClave()
    {
        Datos.Nueva();
        using var vista = new DocentesView();
        Ui.Responder<UsuarioDialog>(d =>
        {
            var campos = Ui.Todos(d).OfType<TextBox>().ToList();
            campos[0].Text = "Laura Díaz";
            campos[1].Text = "ldiaz";
            campos[2].Text = "clave1";
            Ui.Clic(Ui.Boton(d, "Guardar"));
        });
        Ui.Clic(Ui.Boton(vista, "Agregar docente"));

        var docente = Database.ValidarLogin("ldiaz", "clave1");
        Assert.NotNull(docente);
        Assert.Equal("Laura Díaz", docente!.Nombre);
        Assert.False(docente.EsAdmin);
        Assert.Equal(2, Ui.Buscar<DataGridView>(vista).Rows.Count);
    }
}
