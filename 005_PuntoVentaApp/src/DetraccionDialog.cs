/*
 * Lets the user pick a catalogue code and percentage for a detraction, or remove it, from a modal
 * window. It returns null on cancel. The combo is pre-selected from the current code, or from the
 * first catalogue entry when that code is empty or unknown. Changing the selection overwrites the
 * percentage box with that code's catalogue rate. Enter checks the choice and percentage. The
 * remove button returns a result whose first flag is true and whose code is empty.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PuntoVenta.Core.Tributos;

namespace PuntoVenta.App;

/// <summary>Elección de detracción SPOT en la venta gravada.</summary>
internal static class DetraccionDialog
{
    public static DetraccionElegida? Pedir(Window? owner, string codigoActual, decimal porcentajeActual)
    {
        var v = Ui.Ventana(owner, "Detracción (SPOT)", 480);

        var panel = new StackPanel { Margin = new Thickness(26, 22, 26, 22) };
        panel.Children.Add(Ui.Titulo("Detracción (SPOT)"));
        panel.Children.Add(new TextBlock
        {
            Text = "Elija el bien o servicio y el porcentaje. La detracción se calcula " +
                   "sobre el total y se deposita en su cuenta del Banco de la Nación.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });

        panel.Children.Add(Ui.Etiqueta("Bien o servicio (catálogo 54)"));
        // Each item is a Tuple of code and label. Item2 is displayed and Item1 becomes
        // SelectedValue, so SelectedValue is always the code string.
        var combo = new ComboBox { FontSize = 14, DisplayMemberPath = "Item2", SelectedValuePath = "Item1" };
        foreach (var tipo in Detraccion.Tipos)
        {
            combo.Items.Add(Tuple.Create(tipo.Codigo, $"{tipo.Codigo} · {tipo.Nombre} ({tipo.Porcentaje:0.##} %)"));
        }
        // A code that is not in the catalogue leaves no item selected (SelectedIndex −1), and the
        // next check falls back to the first entry.
        combo.SelectedValue = string.IsNullOrEmpty(codigoActual) ? Detraccion.Tipos[0].Codigo : codigoActual;
        if (combo.SelectedIndex < 0)
        {
            combo.SelectedIndex = 0;
        }
        panel.Children.Add(combo);

        panel.Children.Add(Ui.Etiqueta("Porcentaje (%)"));
        // The box starts at the current percentage when it is above zero. Otherwise it uses the
        // selected code's catalogue rate, or 12 if none is found. Values are written invariantly
        // with "0.##", so 12 shows as "12" and 1.5 as "1.5".
        var pct = new TextBox
        {
            FontSize = 20,
            Padding = new Thickness(10, 6, 10, 6),
            HorizontalContentAlignment = HorizontalAlignment.Right,
            Text = (porcentajeActual > 0
                ? porcentajeActual
                : Detraccion.Buscar(combo.SelectedValue as string)?.Porcentaje ?? 12)
                .ToString("0.##", CultureInfo.InvariantCulture)
        };
        panel.Children.Add(pct);

        // Al cambiar el bien, sugiere su porcentaje reglamentario (editable).
        combo.SelectionChanged += (_, _) =>
        {
            var tipo = Detraccion.Buscar(combo.SelectedValue as string);
            if (tipo != null)
            {
                pct.Text = tipo.Porcentaje.ToString("0.##", CultureInfo.InvariantCulture);
            }
        };

        var error = Ui.CajaMensaje(out var errorTexto);
        panel.Children.Add(error);

        var quitar = new Button
        {
            Content = "Quitar detracción",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 12, 0, 0)
        };
        panel.Children.Add(quitar);
        panel.Children.Add(Ui.Pista("Enter aplicar · Esc cancelar"));
        v.Content = panel;

        DetraccionElegida? resultado = null;

        // Removal skips all validation. It returns a non-null result, so the caller can tell
        // removal apart from Esc, which returns null.
        quitar.Click += (_, _) =>
        {
            resultado = new DetraccionElegida(true, "", 0);
            v.DialogResult = true;
        };

        v.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                v.DialogResult = false;
                return;
            }
            if (e.Key != System.Windows.Input.Key.Enter)
            {
                return;
            }
            e.Handled = true;
            if (combo.SelectedValue is not string codigo)
            {
                Ui.MostrarError(error, errorTexto, "Elija el bien o servicio.");
                return;
            }
            // The range is greater than 0 and at most 100. Zero is rejected, so a detraction can
            // only be cleared through the remove button.
            if (!Numeros.TryLeer(pct.Text, out decimal porcentaje) || porcentaje <= 0 || porcentaje > 100)
            {
                Ui.MostrarError(error, errorTexto, "El porcentaje debe estar entre 0 y 100.");
                return;
            }
            // The percentage is rounded to two decimals before it is returned. For example, 4.567
            // becomes 4.57.
            resultado = new DetraccionElegida(false, codigo, decimal.Round(porcentaje, 2));
            v.DialogResult = true;
        };

        Ui.EnfocarAlCargar(v, pct);
        return v.ShowDialog() != true ? null : resultado;
    }
}
