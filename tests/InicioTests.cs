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
        Assert.Null(Database.ValidarLogin("admin", "otra"));
        Assert.Equal(new[] { "Tecnicatura Superior en Desarrollo de Software", "Profesorado de Educación Primaria" }, Database.GetCarreras());
        Assert.Equal(12, Database.CountMateriasTotal());
        var correlativas = Database.GetCorrelativas(Datos.MateriaId("Base de Datos")).Select(m => m.Nombre);
        Assert.Equal(new[] { "Matemática", "Programación I" }, correlativas.OrderBy(n => n));
        Assert.Equal("2° Año", Database.GetMaterias(1).First(m => m.Nombre == "Programación II").Anio);
    }
}
