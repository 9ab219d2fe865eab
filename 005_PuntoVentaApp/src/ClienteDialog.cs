/*
 * Shows a modal window for choosing the sale's customer by document number, and drives it entirely
 * from the keyboard. Enter first looks the number up in the local database. If it isn't found and
 * the type is DNI or RUC, Enter then queries the remote lookup service; once the number has been
 * looked up, the next Enter saves the customer. The handlers share the `resultado`, `buscado` and
 * `ocupado` locals, and `resultado` is set before `DialogResult` closes the window. Esc returns
 * null, while F8 returns a result whose customer is null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App;

/// <summary>
/// Cliente de la venta. El RUC/DNI se escribe directo: si está registrado, se carga su
/// ficha; si no, se consulta en RENIEC/SUNAT y el cliente queda guardado para la próxima.
/// Esc vuelve al flujo (la venta puede ser de consumidor final).
/// </summary>
internal static class ClienteDialog
{
    /// <summary>
    /// Each code is the value stored as the document type and passed to validation and saving. Only
    /// "1" and "6" allow a remote lookup, and "6" also makes the address required before saving.
    /// </summary>
    private static readonly (string Codigo, string Nombre)[] Tipos = new[]
    {
        ("1", "DNI"),
        ("6", "RUC"),
        ("4", "Carné de extranjería"),
        ("7", "Pasaporte"),
    };

    /// <param name="actual">Cliente ya fijado en la venta, si lo hay, para mostrarlo.</param>
    public static ResultadoCliente? Mostrar(Window? owner, ClienteVenta? actual = null)
    {
        var v = Ui.Ventana(owner, "Cliente", 520);

        var panel = new StackPanel { Margin = new Thickness(26, 22, 26, 22) };
        panel.Children.Add(Ui.Titulo("Cliente"));

        panel.Children.Add(Ui.Etiqueta("Número de documento"));
        var numero = new TextBox { FontSize = 22, Text = actual?.NumDoc ?? "" };
        panel.Children.Add(numero);

        panel.Children.Add(Ui.Etiqueta("Tipo de documento"));
        // Items are `Tuple<string, string>`, so the combo shows `Item2` and `SelectedValue` is the
        // code string in `Item1`; the `(string)` casts below depend on this.
        var tipo = new ComboBox { FontSize = 15, DisplayMemberPath = "Item2", SelectedValuePath = "Item1" };
        foreach (var t in Tipos) tipo.Items.Add(Tuple.Create(t.Codigo, t.Nombre));
        tipo.SelectedValue = actual?.TipoDoc ?? "1";
        panel.Children.Add(tipo);

        panel.Children.Add(Ui.Etiqueta("Nombre o razón social"));
        var nombre = new TextBox { FontSize = 16, Text = actual?.Nombre ?? "", CharacterCasing = CharacterCasing.Upper };
        panel.Children.Add(nombre);

        panel.Children.Add(Ui.Etiqueta("Dirección (obligatoria en factura)"));
        var direccion = new TextBox { FontSize = 16, Text = actual?.Direccion ?? "", CharacterCasing = CharacterCasing.Upper };
        panel.Children.Add(direccion);

        panel.Children.Add(Ui.Etiqueta("Celular (para enviar el comprobante por WhatsApp)"));
        var telefono = new TextBox { FontSize = 16, Text = actual?.Telefono ?? "" };
        panel.Children.Add(telefono);

        var estado = new TextBlock
        {
            Foreground = Ui.Recurso("Acento"),
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        panel.Children.Add(estado);

        var error = Ui.CajaMensaje(out var errorTexto);
        panel.Children.Add(error);
        panel.Children.Add(Ui.Pista("Enter buscar / siguiente campo / aceptar · F8 consumidor final (sin cliente) · Esc volver"));
        v.Content = panel;

        // Stays null unless F8 or a successful save sets it. It is only returned when `ShowDialog`
        // returns true.
        ResultadoCliente? resultado = null;
        // Holds the last number that was looked up. It starts at the current customer's number, so
        // reopening the dialog with a customer already set does not force a new search when Enter
        // is pressed outside the number and type fields.
        string? buscado = actual?.NumDoc;
        // Set while a search or save triggered by Enter is still running.
        var ocupado = false;

        // Runs on every change, including text set in code. A null suggestion leaves the user's
        // chosen type unchanged.
        numero.TextChanged += (_, _) =>
        {
            // Deducción automática del tipo mientras se escribe.
            var sugerido = ValidadorDocumento.DeducirTipo(numero.Text);
            if (sugerido != null) tipo.SelectedValue = sugerido;
        };

        // Busca el documento: primero local; si no está, en Reniec/Sunat.
        async Task BuscarAsync()
        {
            error.Visibility = Visibility.Collapsed;
            var tipoDoc = (string)tipo.SelectedValue;
            // An invalid number stops here, before `buscado` is updated, so the next Enter
            // searches again instead of saving.
            var docError = ValidadorDocumento.Validar(tipoDoc, numero.Text);
            if (docError != null)
            {
                Ui.MostrarError(error, errorTexto, docError);
                return;
            }
            // Each search opens its own context, which is disposed when this method returns.
            await using var db = Sesion.NuevoContexto();
            var servicio = new ServicioClientes(db);
            var registrado = await servicio.BuscarPorDocumentoAsync(tipoDoc, numero.Text);
            buscado = numero.Text.Trim();

            if (registrado != null)
            {
                nombre.Text = registrado.Nombre;
                direccion.Text = registrado.Direccion ?? "";
                telefono.Text = registrado.Telefono ?? "";
                estado.Text = "Cliente registrado. Enter para usarlo.";
                nombre.Focus();
                nombre.SelectAll();
                return;
            }

            // Clears data from any previous lookup so that it is not saved under the new number.
            // The phone field is kept.
            nombre.Text = "";
            direccion.Text = "";
            // Other document types skip the remote query and go straight to manual entry of the
            // name.
            var puedeConsultar = tipoDoc is "1" or "6";
            if (puedeConsultar)
            {
                estado.Text = "Consultando en " + (tipoDoc == "1" ? "RENIEC" : "SUNAT") + "…";
                var consulta = new ServicioConsultaDocumento(Comprobantes.Http, Sesion.Configuracion);
                var res = await consulta.ConsultarAsync(numero.Text);
                if (res.Datos != null)
                {
                    nombre.Text = res.Datos.Nombre;
                    direccion.Text = res.Datos.Direccion ?? "";
                    estado.Text = "Datos encontrados. Revise y presione Enter para guardar." +
                                  (res.Datos.Advertencia == null ? "" : " " + res.Datos.Advertencia);
                    nombre.Focus();
                    nombre.SelectAll();
                    return;
                }
                // When the query returns no data, `res.Error` is shown together with a prompt to
                // type the name by hand.
                estado.Text = res.Error + " Escriba el nombre y presione Enter.";
            }
            else
            {
                estado.Text = "Cliente nuevo: escriba el nombre y presione Enter.";
            }
            // Focus leaves the number field, so the next Enter, with `buscado` now equal to the
            // text, takes the save path.
            nombre.Focus();
        }

        // Guarda/actualiza el cliente y cierra con el resultado.
        async Task GuardarAsync()
        {
            error.Visibility = Visibility.Collapsed;
            await using var db = Sesion.NuevoContexto();
            var servicio = new ServicioClientes(db);
            var (cliente, err) = await servicio.GuardarAsync(
                (string)tipo.SelectedValue, numero.Text, nombre.Text, direccion.Text, Sesion.Usuario!.Id,
                telefono.Text);
            if (err != null)
            {
                Ui.MostrarError(error, errorTexto, err);
                return;
            }
            resultado = new ResultadoCliente(cliente);
            // Setting `DialogResult` closes the window, so `resultado` has to be assigned first.
            v.DialogResult = true;
        }

        v.PreviewKeyDown += async (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape:
                    // `Handled` is set before any await, because the key event's routing is over
                    // once the handler yields.
                    e.Handled = true;
                    v.DialogResult = false;
                    break;
                case Key.F8:
                    e.Handled = true;
                    resultado = new ResultadoCliente(null);
                    v.DialogResult = true;
                    break;
                case Key.Enter:
                    e.Handled = true;
                    // Extra Enter presses while a search or save is running are swallowed, which
                    // prevents duplicate lookups and duplicate saves.
                    if (ocupado) break;
                    ocupado = true;
                    try
                    {
                        // Checks run in order: search, then the RUC address check, then save.
                        // Example: typing a RUC and pressing Enter searches and fills the name;
                        // Enter on the name with an empty address moves focus to the address; a
                        // further Enter saves. Editing the number and then tabbing away still
                        // triggers a search, because `buscado` no longer matches.
                        if (numero.IsKeyboardFocusWithin || tipo.IsKeyboardFocusWithin ||
                            buscado != numero.Text.Trim())
                        {
                            await BuscarAsync();
                        }
                        else if (nombre.IsKeyboardFocusWithin &&
                                 string.IsNullOrWhiteSpace(direccion.Text) &&
                                 (string)tipo.SelectedValue == "6")
                        {
                            direccion.Focus(); // la dirección es obligatoria en RUC
                        }
                        else
                        {
                            await GuardarAsync();
                        }
                    }
                    finally
                    {
                        // Runs even if the search or save throws, so Enter keeps working
                        // afterwards.
                        ocupado = false;
                    }
                    break;
            }
        };

        Ui.EnfocarAlCargar(v, numero);
        // Esc and closing the window both yield null. The caller tells cancel apart from a sale to
        // the final consumer by checking for a non-null result with a null `Cliente`.
        return v.ShowDialog() == true ? resultado : null;
    }
}

/// <summary>Resultado del selector de cliente. Cliente null = consumidor final.</summary>
internal sealed record ResultadoCliente(ClienteVenta? Cliente);
