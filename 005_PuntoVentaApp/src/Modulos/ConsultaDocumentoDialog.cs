/*
 * Builds and shows a modal lookup window for a DNI or RUC: Enter runs ServicioConsultaDocumento
 * and writes either the returned data or its error into a text block, and Esc closes the window.
 * The local ConsultarAsync closure records the number it queried in shared state. The copy button
 * reads that number and puts it on the clipboard together with the shown result.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>Consulta RUC/DNI aparte de compras y ventas: útil al alta de un cliente en caja.</summary>
internal static class ConsultaDocumentoDialog
{
    public static void Mostrar(Window owner)
    {
        var v = Ui.Ventana(owner, "Consulta RUC / DNI", 560);
        StackPanel panel = new() { Margin = new Thickness(24, 20, 24, 20) };
        panel.Children.Add(Ui.Titulo("Consulta RUC / DNI"));
        panel.Children.Add(Ui.Etiqueta("DNI (8 dígitos) o RUC (11 dígitos)"));
        TextBox numero = new() { FontSize = 20, FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("FuenteCodigo"), MaxLength = 11 };
        panel.Children.Add(numero);
        TextBlock resultado = new() { FontSize = 15, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0), MinHeight = 90 };
        panel.Children.Add(resultado);
        Button copiar = new() { Content = "Copiar datos", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0), IsEnabled = false };
        panel.Children.Add(copiar);
        panel.Children.Add(Ui.Pista("Enter consultar · Esc cerrar"));
        v.Content = panel;

        // Holds the trimmed number captured when the query started, so copying pairs the result
        // with the number actually looked up even if the box is edited afterwards.
        string consultado = "";

        async Task ConsultarAsync()
        {
            resultado.Text = "Consultando…";
            resultado.Foreground = Ui.Recurso("TintaSuave");
            copiar.IsEnabled = false;
            consultado = numero.Text.Trim();
            ResultadoConsulta r = await new ServicioConsultaDocumento(Comprobantes.Http, Sesion.Configuracion).ConsultarAsync(numero.Text);
            DatosDocumento? d = r.Datos;
            if (d is not null)
            {
                resultado.Foreground = Ui.Recurso("Tinta");
                // Only non-blank lines are joined. State and condition appear only when TipoDoc is
                // "6", and the ubigeo only when present. For example, a result with just name and
                // address yields two lines.
                resultado.Text = string.Join("\n", new[]
                {
                    d.Nombre,
                    d.Direccion,
                    d.TipoDoc == "6" ? $"Estado: {d.Estado ?? "—"} · Condición: {d.Condicion ?? "—"}" : null,
                    d.Ubigeo is null ? null : $"Ubigeo: {d.Ubigeo}",
                    d.Advertencia,
                }.Where(x => !string.IsNullOrWhiteSpace(x)));
                // Copy is enabled only after a lookup returns data, and every new query disables
                // it again before awaiting.
                copiar.IsEnabled = true;
            }
            else
            {
                resultado.Foreground = Ui.Recurso("Peligro");
                resultado.Text = r.Error;
            }
        }

        copiar.Click += (_, _) =>
        {
            // Opening the clipboard can throw COMException; the failure is swallowed so the dialog
            // stays usable.
            try { Clipboard.SetText(consultado + "\n" + resultado.Text); }
            catch (COMException) { }
        };
        // Handled at window level in PreviewKeyDown, so Enter and Esc are caught before the text
        // box processes them.
        v.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; v.Close(); }
            else if (e.Key == Key.Enter) { e.Handled = true; await ConsultarAsync(); }
        };
        Ui.EnfocarAlCargar(v, numero);
        v.ShowDialog();
    }
}
