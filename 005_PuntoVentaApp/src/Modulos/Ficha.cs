/*
 * Builds a modal data-entry dialog whose fields are stacked in one panel in the order the caller
 * adds them. The constructor creates the window, the title, an error box and the accept button.
 * Texto, Lista and Fecha each append a label followed by its control. Mostrar then appends the
 * error box and the button after the fields, wires clicks and keys to a shared save routine, and
 * blocks until the dialog closes. Fields added after Mostrar has been called would appear below
 * the button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PuntoVenta.App.Modulos;

/// <summary>Diálogo modal de captura: una columna de campos, validación y una acción.</summary>
internal sealed class Ficha
{
    public Window Ventana { get; }
    public StackPanel Panel { get; } = new() { Margin = new Thickness(24, 18, 24, 18) };
    public Button Aceptar { get; }
    private readonly Border _error;
    private readonly TextBlock _errorTexto;

    public Ficha(Window owner, string titulo, double ancho = 520d, string boton = "Guardar (F12)")
    {
        Ventana = Ui.Ventana(owner, titulo, ancho);
        Panel.Children.Add(Ui.Titulo(titulo));
        // The error box is filled through the out parameter but is only placed in the panel by
        // Mostrar, so it ends up below every field.
        _error = Ui.CajaMensaje(out _errorTexto);
        Aceptar = new Button { Content = boton, Style = (Style)Application.Current.FindResource("Primario"),
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
    }

    public TextBox Texto(string etiqueta, string? valor = null, double? ancho = null)
    {
        Panel.Children.Add(Ui.Etiqueta(etiqueta));
        var caja = new TextBox { Text = valor ?? "", FontSize = 15 };
        // A width is applied only when one is given; the box is then left-aligned.
        if (ancho is double a) { caja.Width = a; caja.HorizontalAlignment = HorizontalAlignment.Left; }
        Panel.Children.Add(caja);
        return caja;
    }

    /// <summary>ComboBox con búsqueda por texto (IsTextSearchEnabled); opcionalmente editable.</summary>
    public ComboBox Lista<T>(string etiqueta, IEnumerable<T> items, string mostrar, object? seleccion = null, bool editable = false)
    {
        Panel.Children.Add(Ui.Etiqueta(etiqueta));
        var combo = new ComboBox
        {
            ItemsSource = items.ToList(),
            DisplayMemberPath = mostrar,
            FontSize = 15,
            IsEditable = editable,
            IsTextSearchEnabled = true,
            SelectedItem = seleccion,
        };
        Panel.Children.Add(combo);
        return combo;
    }

    /// <summary>DatePicker con la fecha ya elegida.</summary>
    public DatePicker Fecha(string etiqueta, DateTime? valor)
    {
        Panel.Children.Add(Ui.Etiqueta(etiqueta));
        var picker = new DatePicker { SelectedDate = valor, Width = 160, HorizontalAlignment = HorizontalAlignment.Left };
        Panel.Children.Add(picker);
        return picker;
    }

    public void Error(string mensaje) => Ui.MostrarError(_error, _errorTexto, mensaje);

    /// <summary>Modal: la acción valida y guarda devolviendo true (cierra el diálogo) o false (queda a la espera); la
    /// validación la lanza la acción como <see cref="InvalidOperationException"/>.</summary>
    public bool Mostrar(Func<Task<bool>> accion, UIElement? foco = null)
    {
        Panel.Children.Add(_error);
        Panel.Children.Add(Aceptar);
        Ventana.Content = new ScrollViewer { Content = Panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 780 };
        Aceptar.Click += async (_, _) => await Guardar();
        Ventana.PreviewKeyDown += async (_, e) =>
        {
            // Setting DialogResult closes the dialog, and Mostrar returns false.
            if (e.Key == Key.Escape) { e.Handled = true; Ventana.DialogResult = false; }
            else if (e.Key == Key.F12) { e.Handled = true; if (Aceptar.IsEnabled) await Guardar(); }
        };
        if (foco is not null) Ui.EnfocarAlCargar(Ventana, (Control)foco);
        // ShowDialog returns a nullable bool, so only an explicit true counts as saved.
        return Ventana.ShowDialog() == true;

        async Task Guardar()
        {
            _error.Visibility = Visibility.Collapsed;
            // The button stays disabled while the action is awaited, and F12 checks the same flag,
            // so a save cannot start twice.
            Aceptar.IsEnabled = false;
            try
            {
                if (await accion()) Ventana.DialogResult = true;
            }
            catch (InvalidOperationException e)
            {
                // Only this exception type is shown in the dialog, which stays open for
                // correction.
                Error(e.Message);
            }
            finally
            {
                Aceptar.IsEnabled = true;
            }
        }
    }
}
