/*
 * Hosts four views stacked in one body panel, with a row of chips that switches between them.
 * Mostrar stores the chosen index in _actual, leaves only that view visible, restyles the four
 * chips and refreshes the visible view. RefreshData refreshes only the view at _actual, so a
 * hidden view is reloaded when it is shown again. The constructor ends with Mostrar(0), so the
 * listing is visible and loaded as soon as the control exists.
 */
using System.ComponentModel;

namespace App1;

/// <summary>
/// Sección Alumnos: un único destino del menú interno que agrupa todo lo relacionado
/// a personas y seguimiento académico —Listado, Notas, Regularidad y Asistencia— en
/// chips hermanos. Solo se muestra el subcontrol activo y se refresca de inmediato
/// al cambiar de chip.
/// </summary>
[DesignerCategory("UserControl")]
public class AlumnosSectionView : UserControl
{
    private readonly RoundedButton _chipAlumnos;
    private readonly RoundedButton _chipNotas;
    private readonly RoundedButton _chipRegularidad;
    private readonly RoundedButton _chipAsistencia;
    /// <summary>
    /// The order here must match the chip indices 0 to 3 and the cases in RefreshData.
    /// </summary>
    private readonly Control[] _vistas;
    /// <summary>
    /// Index of the visible view. An index outside 0 to 3 passed to Mostrar hides every view,
    /// leaves every chip inactive and makes RefreshData do nothing.
    /// </summary>
    private int _actual;

    /// <summary>
    /// The subviews are exposed so owners can reach them directly, not only through the chips.
    /// </summary>
    public AlumnosView Alumnos { get; }
    public NotasView Notas { get; }
    public RegularidadView Regularidad { get; }
    public AsistenciaView Asistencia { get; }

    public AlumnosSectionView()
    {
        BackColor = Theme.Bg;
        Padding = new Padding(0);
        DoubleBuffered = true;
        Alumnos = new AlumnosView { Dock = DockStyle.Fill, Margin = new Padding(0), Padding = new Padding(0) };
        Notas = new NotasView { Dock = DockStyle.Fill, Margin = new Padding(0), Padding = new Padding(0) };
        Regularidad = new RegularidadView { Dock = DockStyle.Fill, Margin = new Padding(0), Padding = new Padding(0) };
        Asistencia = new AsistenciaView { Dock = DockStyle.Fill, Margin = new Padding(0), Padding = new Padding(0) };
        _vistas = [Alumnos, Notas, Regularidad, Asistencia];

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Theme.Bg,
            Margin = new Padding(0), Padding = new Padding(0),
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // 46 px fits the 30 px chips below the chip row's 6 px top padding.
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(grid);

        // ----- Fila de chips (4 destinos hermanos) -----
        var chipRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            BackColor = Theme.Bg, Margin = new Padding(0), Padding = new Padding(0, 6, 0, 0),
        };
        _chipAlumnos = UiFactory.Chip(L10n.T("Listado"), true);
        _chipAlumnos.Click += (_, _) => Mostrar(0);
        _chipNotas = UiFactory.Chip(L10n.T("Notas"), false);
        _chipNotas.Click += (_, _) => Mostrar(1);
        _chipRegularidad = UiFactory.Chip(L10n.T("Regularidad"), false);
        _chipRegularidad.Click += (_, _) => Mostrar(2);
        _chipAsistencia = UiFactory.Chip(L10n.T("Asistencia"), false);
        _chipAsistencia.Click += (_, _) => Mostrar(3);
        chipRow.Controls.Add(_chipAlumnos);
        chipRow.Controls.Add(_chipNotas);
        chipRow.Controls.Add(_chipRegularidad);
        chipRow.Controls.Add(_chipAsistencia);
        grid.Controls.Add(chipRow, 0, 0);

        // ----- Cuerpo: subcontroles apilados; solo uno visible a la vez -----
        var body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Margin = new Padding(0) };
        // All views are docked Fill in the same panel, so visibility alone decides which one is
        // seen.
        foreach (var v in _vistas)
        {
            v.Visible = false;
            body.Controls.Add(v);
        }
        grid.Controls.Add(body, 0, 1);

        // This must stay last, because Mostrar touches the chips and views created above.
        Mostrar(0);
    }

    /// <summary>Re-lee y re-pinta la grilla de la sección actualmente visible.</summary>
    public void RefreshData()
    {
        switch (_actual)
        {
            case 0: Alumnos.RefreshData(); break;
            case 1: Notas.RefreshData(); break;
            case 2: Regularidad.RefreshData(); break;
            case 3: Asistencia.RefreshData(); break;
        }
    }

    /// <summary>
    /// Each call refreshes the view, even when index is already the current one.
    /// </summary>
    public void Mostrar(int index)
    {
        _actual = index;
        for (int i = 0; i < _vistas.Length; i++) _vistas[i].Visible = i == index;
        SetChip(_chipAlumnos, index == 0);
        SetChip(_chipNotas, index == 1);
        SetChip(_chipRegularidad, index == 2);
        SetChip(_chipAsistencia, index == 3);
        // Refresco inmediato al cambiar de chip: el subcontrol visible nunca se queda
        // con datos viejos.
        RefreshData();
    }

    /// <summary>
    /// Uses the same colors UiFactory.Chip picks at creation, so a restyled chip matches a newly
    /// built one; it also bolds the active chip's font, which Chip does not do. Invalidate forces
    /// the repaint.
    /// </summary>
    internal static void SetChip(RoundedButton chip, bool active)
    {
        chip.FillColor = active ? Theme.Primary : Theme.ButtonFill;
        chip.HoverColor = active ? Theme.PrimaryDark : Theme.ButtonHover;
        chip.ForeColor = active ? Color.White : Theme.Text;
        chip.GlyphColor = active ? Color.White : Theme.Muted;
        chip.BorderColor = active ? Color.Empty : Theme.ButtonBorder;
        chip.BorderSize = active ? 0 : 1;
        chip.Font = Theme.F(9f, active ? FontStyle.Bold : FontStyle.Regular);
        chip.Invalidate();
    }
}
