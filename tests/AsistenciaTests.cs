namespace App1.Tests;

public class AsistenciaTests
{
    [Fact]
    public void UnaClaseGuardadaSeVuelveAAbrirConSusPresentesYLaSiguienteEsNueva()
    {
        Datos.Nueva();
        var gomez = Datos.AlumnoNuevo("30111222", "Gomez", "Tecnicatura Superior en Desarrollo de Software");
        Datos.AlumnoNuevo("30111333", "Lopez", "Tecnicatura Superior en Desarrollo de Software");
        var matematica = Datos.MateriaId("Matemática");

        using (var dlg = new AsistenciaDialog())
        {
            Ui.Buscar<ComboBox>(dlg).SelectedItem = "Matemática (Tecnicatura Superior en Desarrollo de Software)";
            var grid = Ui.Buscar<DataGridView>(dlg);
            Assert.Equal(2, grid.Rows.Count);
            Assert.Contains(Ui.Todos(dlg).OfType<Label>(), l => l.Text == "Clase 1 nueva. 2 alumno(s) de Matemática.");
            // Rows carry the student id in Tag. Every row starts as present, so only Gomez is
            // marked absent.
            grid.Rows.Cast<DataGridViewRow>().Single(r => (int)r.Tag == gomez).Cells["presente"].Value = false;
            Ui.Buscar<DateTimePicker>(dlg).Value = new DateTime(2026, 3, 10);
            dlg.Guardar();
            Assert.Equal(DialogResult.OK, dlg.DialogResult);
        }

        Assert.Equal(new[] { (1, "2026-03-10") }, Database.GetClases(matematica));
        using (var dlg = new AsistenciaDialog())
        {
            Ui.Buscar<ComboBox>(dlg).SelectedItem = "Matemática (Tecnicatura Superior en Desarrollo de Software)";
            var clase = Ui.Buscar<NumericUpDown>(dlg);
            // With class 1 saved, the dialog proposes class 2 as new, and all its students start
            // as present.
            Assert.Equal(2, clase.Value);
            Assert.Contains(Ui.Todos(dlg).OfType<Label>(), l => l.Text == "Presentes: 2 / 2 (100%)");
            // Going back to class 1 reloads its saved presences, 1 of 2, and its saved date.
            clase.Value = 1;
            Assert.Contains(Ui.Todos(dlg).OfType<Label>(), l => l.Text == "Editando la clase 1. 2 alumno(s) de Matemática.");
            Assert.Contains(Ui.Todos(dlg).OfType<Label>(), l => l.Text == "Presentes: 1 / 2 (50%)");
            Assert.Equal(new DateTime(2026, 3, 10), Ui.Buscar<DateTimePicker>(dlg).Value.Date);
        }
        var gomezEnLista = Database.GetAsistencia("Gomez", matematica).Single();
        // Gomez missed the only class held: present 0 of 1.
        Assert.Equal((0, 1), (gomezEnLista.ClasesPresentes, gomezEnLista.ClasesTotales));
    }
}
