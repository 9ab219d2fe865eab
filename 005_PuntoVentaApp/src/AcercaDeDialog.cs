/*
 * Builds and shows a modal information window: a dark header with a square badge and a subtitle,
 * then a column of label and value rows for authorship, contact and version, ending in a close
 * button. Every element is created in code, and the call blocks until the window closes.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using PuntoVenta.App.Modulos;

namespace PuntoVenta.App;

/// <summary>
/// «Acerca de» del menú de Ayuda: autor, datos de soporte y versión.
/// </summary>
internal static class AcercaDeDialog
{
    public static void Mostrar(Window owner)
    {
        var v = Ui.Ventana(owner, "Acerca de TELVENIX", 460);
        var cuerpo = new StackPanel();

        var encabezado = new StackPanel { Background = Ui.Recurso("BarraOscura") };
        var marca = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(26, 24, 26, 6) };
        marca.Children.Add(new System.Windows.Controls.Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(10),
            Background = Ui.Recurso("Acento"),
            Child = new TextBlock { Text = "F", Foreground = System.Windows.Media.Brushes.White, FontSize = 21,
                FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        });
        marca.Children.Add(new TextBlock { Text = "TELVENIX", Foreground = System.Windows.Media.Brushes.White,
            FontSize = 22, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) });
        encabezado.Children.Add(marca);
        encabezado.Children.Add(new TextBlock { Text = "Punto de venta y facturación electrónica",
            Foreground = Piezas.Color("#A7C4D3"), Margin = new Thickness(26, 4, 26, 22) });
        cuerpo.Children.Add(encabezado);

        var datos = new StackPanel { Margin = new Thickness(26, 18, 26, 20) };
        // The version is read from the metadata of the assembly that contains this class, so it
        // follows the build.
        var version = typeof(AcercaDeDialog).Assembly.GetName().Version;
        // This local helper appends two children to datos, a label and then its value, so the rows
        // appear in the order of the calls below.
        void Fila(string etiqueta, string valor)
        {
            datos.Children.Add(Ui.Etiqueta(etiqueta));
            datos.Children.Add(new TextBlock { Text = valor, FontSize = 14 });
        }
        Fila("Autor del sistema", "TELVENIX");
        Fila("Web", "www.telvenix.example");

        Fila("Soporte y WhatsApp", "900 000 000");
        Fila("Correo", "contacto@telvenix.example");
        Fila("Versión", version?.ToString(3) ?? "1.0.0");

        // IsDefault makes Enter press this button and IsCancel makes Esc press it, so either key
        // reaches the Click handler that closes the window.
        var cerrar = new Button { Content = "Cerrar", Style = (System.Windows.Style)Application.Current.FindResource("Primario"),
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0), IsDefault = true, IsCancel = true };
        cerrar.Click += (_, _) => v.Close();
        datos.Children.Add(cerrar);
        cuerpo.Children.Add(datos);

        // Content must be set before ShowDialog, because ShowDialog does not return until the
        // window is closed.
        v.Content = cuerpo;
        v.ShowDialog();
    }
}
