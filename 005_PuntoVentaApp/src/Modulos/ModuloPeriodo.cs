using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PuntoVenta.Core.Reportes;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Plantilla de un módulo de informes por periodo: el rango de fechas, el cambio de
/// vista (Alt+1..9 o los botones) y la barra de acciones con exportación llegan de serie.
/// Un módulo solo declara sus vistas.
/// </summary>
public abstract class ModuloPeriodo : UserControl, IModulo
{
    private readonly DatePicker _desde = new() { Width = 130 };
    private readonly DatePicker _hasta = new() { Width = 130 };
    private readonly StackPanel _fechas = new() { Orientation = Orientation.Horizontal };
    protected readonly ContentControl Contenido = new()
    {
        Margin = new Thickness(14, 4, 14, 14)
    };

    protected readonly TextBlock Subtitulo = new()
    {
        FontSize = 16,
        FontWeight = FontWeights.SemiBold,
        Foreground = Ui.Recurso("TintaSecundaria"),
        VerticalAlignment = VerticalAlignment.Center
    };

    protected readonly StackPanel FiltroExtra = new() { Orientation = Orientation.Horizontal };

    private readonly List<Func<Task>> _vistas = [];
    private Func<Task> _vistaActual = () => Task.CompletedTask;

    protected TablaReporte? Tabla_;

    public abstract string Titulo { get; }

    protected void OcultarFechas() => _fechas.Visibility = Visibility.Collapsed;
    protected void MostrarFechas() => _fechas.Visibility = Visibility.Visible;

    /// <summary>
    /// Conserva el foco del teclado entre una regeneración y la otra.
    /// Un módulo vuelve a montar su filtro como objetos nuevos; si el control
    /// que tenía el foco sigue en el filtro, lo recupera.
    /// </summary>
    private async Task RecargarAsync()
    {
        var foco = FiltroExtra.Children.OfType<UIElement>()
            .FirstOrDefault(e => e.IsKeyboardFocusWithin);
        // Cleared before the view runs so each reload rebuilds the filter from empty instead of
        // appending duplicates.
        FiltroExtra.Children.Clear();
        await _vistaActual();
        // Children.Contains compares instances, so focus only comes back when the view re-adds the
        // same control object it had before.
        if (foco != null && FiltroExtra.Children.Contains(foco))
        {
            foco.Focus();
            if (foco is TextBox caja) caja.CaretIndex = caja.Text.Length;
        }
    }

    protected Window? Dueño => Window.GetWindow(this);

    /// <summary>
    /// A cleared picker falls back to the machine's DateTime.Today.
    /// </summary>
    protected DateOnly Desde => DateOnly.FromDateTime(_desde.SelectedDate ?? DateTime.Today);
    protected DateOnly Hasta => DateOnly.FromDateTime(_hasta.SelectedDate ?? DateTime.Today);
    protected string Periodo => $"Del {Desde:dd/MM/yyyy} al {Hasta:dd/MM/yyyy}";

    protected void Construir(string banda, params (string Icono, string Texto, Func<Task> Vista)[] vistas)
    {
        var cuerpo = new DockPanel();

        var franja = Piezas.Banda(banda, "#155C7A", out var titulo);
        DockPanel.SetDock(franja, Dock.Top);
        cuerpo.Children.Add(franja);

        var acciones = new List<UIElement>();
        for (var i = 0; i < vistas.Length; i++)
        {
            var (icono, texto, vista) = vistas[i];
            _vistas.Add(vista);
            acciones.Add(Piezas.Accion(icono, texto,
                async (_, _) => await MostrarAsync(vista), tecla: i < 9 ? $"ALT+{i + 1}" : null,
                primario: i == 0));
        }

        acciones.Add(Piezas.Accion("\uE74E", "Excel", async (_, _) =>
        {
            // Does nothing until a view has set Tabla_.
            if (Tabla_ != null) await Exportador.GuardarAsync(Dueño!, Tabla_, excel: true);
        }));
        acciones.Add(Piezas.Accion("\uE8A5", "PDF", async (_, _) =>
        {
            if (Tabla_ != null) await Exportador.GuardarAsync(Dueño!, Tabla_, excel: false);
        }));
        var barra = Piezas.BarraAcciones(acciones.ToArray());
        DockPanel.SetDock(barra, Dock.Top);
        cuerpo.Children.Add(barra);

        var hoy = Core.Peru.ConfiguracionRegional.AhoraLima().Date;
        // If today in Lima is the 17th, the range runs from the 1st to the 17th of the same month.
        _desde.SelectedDate = new DateTime(hoy.Year, hoy.Month, 1);
        _hasta.SelectedDate = hoy;

        var fechas = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 2, 14, 6) };
        fechas.Children.Add(Subtitulo);
        fechas.Children.Add(new Border { Width = 24 });
        fechas.Children.Add(_fechas);
        _fechas.Children.Add(new TextBlock { Text = "Desde ", VerticalAlignment = VerticalAlignment.Center });
        _fechas.Children.Add(_desde);
        _fechas.Children.Add(new TextBlock { Text = "  hasta ", VerticalAlignment = VerticalAlignment.Center });
        _fechas.Children.Add(_hasta);
        fechas.Children.Add(new Border { Width = 12 });
        fechas.Children.Add(FiltroExtra);
        DockPanel.SetDock(fechas, Dock.Top);
        cuerpo.Children.Add(fechas);

        // Added last so LastChildFill gives Contenido the remaining space.
        cuerpo.Children.Add(Contenido);
        Content = cuerpo;

        // Requires at least one view; an empty list throws here. Construir appends to _vistas, so
        // it is meant to run once.
        _vistaActual = vistas[0].Vista;
        // Handlers attach after the initial dates are set, so those assignments trigger no reload;
        // while not loaded, changes are ignored and AlMostrarAsync does the first load.
        _desde.SelectedDateChanged += async (_, _) => { if (IsLoaded) await Vista(); };
        _hasta.SelectedDateChanged += async (_, _) => { if (IsLoaded) await Vista(); };
    }

    protected Func<Task> Vista => RecargarAsync;
    protected bool EsVista(Func<Task> vista) => _vistaActual == vista;

    public virtual Task AlMostrarAsync()
    {
        if (!Sesion.Puede("reportes_ver")) return SinPermiso();
        return Vista();
    }

    private Task SinPermiso()
    {
        Contenido.Content = new TextBlock
        {
            Text = "Su usuario no tiene permiso para esta sección.",
            FontSize = 18,
            Margin = new Thickness(10)
        };
        return Task.CompletedTask;
    }

    public virtual async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
    {
        // Alt+digit, as the buttons and the sidebar send it. HasFlag also accepts Alt combined with Shift or Ctrl.
        if (!mod.HasFlag(ModifierKeys.Alt)) return false;

        // D1..D9 and NumPad1..9 map to positions 0..8; views past
        // the ninth have no shortcut. Alt+3 opens the third view.
        var pos = tecla switch
        {
            >= Key.D1 and <= Key.D9 => tecla - Key.D1,
            >= Key.NumPad1 and <= Key.NumPad9 => tecla - Key.NumPad1,
            _ => -1
        };
        // Returning false leaves the key unhandled when no view exists at that position.
        if (pos < 0 || pos >= _vistas.Count) return false;
        await MostrarAsync(_vistas[pos]);
        return true;
    }

    protected async Task MostrarAsync(Func<Task> vista)
    {
        // When denied, _vistaActual is left unchanged.
        if (!Sesion.Puede("reportes_ver")) { await SinPermiso(); return; }
        _vistaActual = vista;
        await RecargarAsync();
    }

    /// <summary>
    /// El cuerpo crece y el pie se queda anclado abajo. Por eso está aquí y
    /// no reescrito en cada vista.
    /// </summary>
    protected static DockPanel ConPie(UIElement cuerpo, params UIElement[] pie)
    {
        var panel = new DockPanel();
        if (pie.Length > 0)
        {
            var barra = Piezas.BarraAcciones(pie);
            // The footer goes in before cuerpo because the last child fills the rest of the panel.
            DockPanel.SetDock(barra, Dock.Bottom);
            panel.Children.Add(barra);
        }
        panel.Children.Add(cuerpo);
        return panel;
    }
}
