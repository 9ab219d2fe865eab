/*
 * Two WPF dialogs for customer records. One builds a form to create or edit a customer and returns
 * the saved data, and the other shows a customer's account statement and records cash payments
 * against the debt. The edit form starts from the passed Cliente, suggests the document type as
 * the number is typed, and can fill the name and address from a document lookup. On F12, or on
 * Enter in the credit-limit box, it builds a new Cliente and hands it to ServicioClientes to save.
 * Every database step opens its own short-lived context from Sesion, and the statement dialog
 * reloads customer and movements after each payment attempt.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Data.Servicios;
using static PuntoVenta.App.Modulos.Piezas;

namespace PuntoVenta.App.Modulos;

/// <summary>Ficha del cliente: documento con el tipo deducido del número, consulta a RENIEC / SUNAT,
/// nombre y dirección en mayúsculas y editables, contacto, tipo de cliente y límite de crédito.</summary>
internal static class ClienteFichaDialog
{
    /// <summary>Abre la ficha del cliente; es nuevo cuando <paramref name="datos"/> tiene Id 0.</summary>
    public static Cliente? Mostrar(Window owner, Cliente datos)
    {
        // Id 0 marks a new customer; this flag picks the titles, decides whether the current debt
        // is shown, and chooses which field gets focus first.
        bool nuevo = datos.Id == 0;
        Window v = Ui.Ventana(owner, nuevo ? "Nuevo cliente" : "Modificar cliente", 560);
        StackPanel panel = new() { Margin = new Thickness(26, 20, 26, 20) };
        panel.Children.Add(Ui.Titulo(nuevo ? "Nuevo cliente" : "Modificar cliente"));

        // Items are tuples, so Item1 (the type code) is the selected value and Item2 the visible
        // label; setting SelectedValue to datos.TipoDoc picks the entry whose code matches.
        ComboBox tipo = new() { DisplayMemberPath = "Item2", SelectedValuePath = "Item1", FontSize = 15 };
        foreach ((string id, string nombreTipo) in new[] { ("1", "DNI"), ("6", "RUC"), ("4", "Carné de extranjería"), ("7", "Pasaporte"), ("0", "Sin documento (solo fiado interno)") })
            tipo.Items.Add(Tuple.Create(id, nombreTipo));
        tipo.SelectedValue = datos.TipoDoc;

        // Numbers starting with "SD-" are shown as an empty box instead of the stored text.
        TextBox numero = new() { FontSize = 18, Text = datos.NumDoc.StartsWith("SD-", StringComparison.Ordinal) ? "" : datos.NumDoc };
        Button consultar = new() { Content = "Consultar RENIEC / SUNAT", Margin = new Thickness(8, 0, 0, 0) };
        TextBlock estado = new() { Foreground = Ui.Recurso("Acento"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        TextBox nombre = new() { FontSize = 16, Text = datos.NombreRazonSocial, CharacterCasing = CharacterCasing.Upper };
        TextBox direccion = new() { FontSize = 15, Text = datos.Direccion ?? "", CharacterCasing = CharacterCasing.Upper };
        TextBox telefono = new() { FontSize = 15, Text = datos.Telefono ?? "" };
        TextBox email = new() { FontSize = 15, Text = datos.Email ?? "" };
        // Invariant culture gives a dot separator, e.g. 150 shows as "150.00", which
        // Numeros.TryLeer reads back on save.
        TextBox limite = new() { FontSize = 18, Text = datos.LimiteCredito.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            HorizontalContentAlignment = HorizontalAlignment.Right };
        // Either permission unlocks the limit; without both, the box is disabled and the save
        // keeps datos.LimiteCredito instead of the typed value.
        bool puedeLimite = Sesion.Puede("anular_venta") || Sesion.Puede("config_sistema");
        limite.IsEnabled = puedeLimite;

        panel.Children.Add(Ui.Etiqueta("Tipo de documento"));
        panel.Children.Add(tipo);
        panel.Children.Add(Ui.Etiqueta("Número de documento"));
        DockPanel linea = new();
        DockPanel.SetDock(consultar, Dock.Right);
        linea.Children.Add(consultar);
        linea.Children.Add(numero);
        panel.Children.Add(linea);
        panel.Children.Add(Ui.Etiqueta("Nombre o razón social *"));
        panel.Children.Add(nombre);
        panel.Children.Add(Ui.Etiqueta("Dirección"));
        panel.Children.Add(direccion);
        panel.Children.Add(Ui.Etiqueta("Celular (WhatsApp)"));
        panel.Children.Add(telefono);
        panel.Children.Add(Ui.Etiqueta("Correo"));
        panel.Children.Add(email);
        List<TipoCliente> tipos;
        using (PuntoVenta.Data.PuntoVentaDbContext db = Sesion.NuevoContexto())
        {
            // Inactive types are skipped except the one this customer already has, so an existing
            // assignment can still be shown as selected.
            tipos = [.. db.TiposCliente.Where(t => t.Activo || t.Id == datos.TipoClienteId).OrderBy(t => t.Nombre)];
        }
        // Placeholder with Id 0 means no type; on save any selection with Id 0 becomes a null
        // TipoClienteId.
        TipoCliente inicial = new() { Id = 0, Nombre = "(sin tipo)" };
        tipos.Insert(0, inicial);
        ComboBox tipoCliente = new() { ItemsSource = tipos, DisplayMemberPath = "Nombre", FontSize = 15,
            SelectedItem = tipos.FirstOrDefault(t => t.Id == datos.TipoClienteId) ?? inicial };
        // The selector appears only when at least one real type exists besides the placeholder.
        if (tipos.Count > 1)
        {
            panel.Children.Add(Ui.Etiqueta("Tipo de cliente"));
            panel.Children.Add(tipoCliente);
        }
        panel.Children.Add(Ui.Etiqueta(puedeLimite
            ? "Límite de crédito para fiado (S/) — 0 = no se le fía" : "Límite de crédito (solo supervisor)"));
        panel.Children.Add(limite);
        if (!nuevo)
            panel.Children.Add(new TextBlock { Text = "Debe actualmente: " + ConfiguracionRegional.FormatearMonto(datos.SaldoActual),
                Margin = new Thickness(0, 8, 0, 0), FontWeight = FontWeights.SemiBold });
        panel.Children.Add(estado);
        Border error = Ui.CajaMensaje(out TextBlock errorTexto);
        panel.Children.Add(error);
        panel.Children.Add(Ui.Pista("Enter siguiente campo · F12 guardar · Esc cancelar"));
        v.Content = panel;

        // The limit box is left out because Enter there saves the form instead of moving on.
        foreach (UIElement o in new UIElement[] { tipo, numero, nombre, direccion, telefono, email })
            Ui.EnterAvanza(o);
        numero.TextChanged += (_, _) =>
        {
            // Only a non-null suggestion changes the selection, so a number the validator can't
            // classify leaves the user's chosen type alone.
            string? sugerido = ValidadorDocumento.DeducirTipo(numero.Text);
            if (sugerido is not null) tipo.SelectedValue = sugerido;
        };
        consultar.Click += async (_, _) =>
        {
            estado.Text = "Consultando…";
            // The result carries either Datos or an Error message; on error the form fields are
            // not touched.
            PuntoVenta.Data.Servicios.ResultadoConsulta r = await new ServicioConsultaDocumento(Comprobantes.Http, Sesion.Configuracion).ConsultarAsync(numero.Text);
            if (r.Datos is null) { estado.Text = r.Error; return; }
            nombre.Text = r.Datos.Nombre;
            if (!string.IsNullOrWhiteSpace(r.Datos.Direccion)) direccion.Text = r.Datos.Direccion;   // sigue editable luego
            estado.Text = "Datos encontrados." + (r.Datos.Advertencia is null ? "" : " " + r.Datos.Advertencia);
        };
        Cliente? guardado = null;
        // Validates, saves through the service, and closes the dialog only when the service
        // reports no failure.
        async Task guardarAsync()
        {
            error.Visibility = Visibility.Collapsed;
            // The limit is parsed before anything else, even when its box is disabled, so
            // unreadable text stops the save before any database access.
            if (!Numeros.TryLeer(limite.Text, out decimal lim))
            { Ui.MostrarError(error, errorTexto, "El límite de crédito debe ser un número."); return; }
            Cliente ficha = new()
            {
                Id = datos.Id, TipoDoc = (string)tipo.SelectedValue!, NumDoc = numero.Text,
                NombreRazonSocial = nombre.Text, Direccion = direccion.Text, Telefono = telefono.Text, Email = email.Text,
                LimiteCredito = puedeLimite ? lim : datos.LimiteCredito,
                TipoClienteId = (tipoCliente.SelectedItem as TipoCliente) is { Id: > 0 } tc ? tc.Id : null,
            };
            // The box was blanked for such numbers at load, so the stored number replaces whatever
            // the box holds for an existing type "0" customer.
            if (ficha.TipoDoc == "0" && !nuevo) ficha.NumDoc = datos.NumDoc;   // no volvemos a generar el serial
            await using PuntoVenta.Data.PuntoVentaDbContext db = Sesion.NuevoContexto();
            // A non-null string is an error message; it is shown in the form and the dialog stays
            // open for correction.
            string? fallo = await new ServicioClientes(db).GuardarFichaAsync(ficha, Sesion.Usuario.Id);
            if (fallo is not null) { Ui.MostrarError(error, errorTexto, fallo); return; }
            // guardado is set only after a successful save; setting DialogResult closes the window
            // so ShowDialog returns true.
            guardado = ficha;
            v.DialogResult = true;
        }
        v.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; v.DialogResult = false; return; }
            // F12 saves from any field; Enter saves only while focus is in the limit box.
            if (e.Key == Key.F12 || (e.Key == Key.Enter && limite.IsKeyboardFocusWithin))
            { e.Handled = true; await guardarAsync(); }
        };
        // New customers start at the document number, where type deduction and lookup begin;
        // existing ones start at the name.
        Ui.EnfocarAlCargar(v, nuevo ? numero : nombre);
        // Esc or closing the window returns null, and so does any exit without a successful save.
        return v.ShowDialog() == true ? guardado : null;
    }
}

/// <summary>Detalle de un cliente: su ficha y todo lo que debe, con el abono a cuenta.</summary>
internal static class EstadoCuentaDialog
{
    /// <summary>
    /// Nothing is loaded until the window raises Loaded.
    /// </summary>
    public static async Task MostrarAsync(Window owner, long clienteId)
    {
        Window v = Piezas.Ventana(owner, "Estado de cuenta", 900, 680);
        DockPanel panel = new() { Margin = new Thickness(16) };
        TextBlock titulo = Ui.Titulo("");
        TextBlock saldo = new() { FontSize = 26, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) };
        StackPanel arriba = new();
        arriba.Children.Add(titulo);
        arriba.Children.Add(saldo);
        DockPanel.SetDock(arriba, Dock.Top);
        panel.Children.Add(arriba);

        DataGrid grid = Piezas.Tabla(34, 13.5);
        Piezas.Columna(grid, "Fecha", "Fecha", 140, "dd/MM/yyyy HH:mm");
        Piezas.Columna(grid, "Movimiento", "Tipo", 150, null);
        Piezas.Columna(grid, "Comprobante", "Detalle", 0, null);
        // The three-section format renders zero as empty, so a row with a charge of 25.00 shows a
        // blank Abono cell; the Saldo column below uses one section and shows zero as 0.00.
        Piezas.Columna(grid, "Cargo", "Cargo", 110, "#,##0.00;-#,##0.00;''", derecha: true);
        Piezas.Columna(grid, "Abono", "Abono", 110, "#,##0.00;-#,##0.00;''", derecha: true);
        Piezas.Columna(grid, "Saldo", "Saldo", 120, "#,##0.00", derecha: true, negrita: true);

        Cliente? cliente = null;
        // Reads the customer and their movements through a new context; it runs at load and again
        // after each payment attempt so header and grid match the database.
        async Task CargarAsync()
        {
            await using PuntoVenta.Data.PuntoVentaDbContext db = Sesion.NuevoContexto();
            ServicioClientes servicio = new(db);
            cliente = await servicio.ObtenerAsync(clienteId);
            titulo.Text = $"{cliente.NombreRazonSocial} · {ValidadorDocumento.NombreTipo(cliente.TipoDoc)} {cliente.NumDoc}";
            saldo.Text = "Debe: " + ConfiguracionRegional.FormatearMonto(cliente.SaldoActual) + "   ·   Límite: " + ConfiguracionRegional.FormatearMonto(cliente.LimiteCredito);
            // A positive balance is drawn with the Alerta colour; zero or negative uses Acento.
            saldo.Foreground = cliente.SaldoActual > decimal.Zero ? Ui.Recurso("Alerta") : Ui.Recurso("Acento");
            List<MovimientoCuenta> movimientos = await servicio.EstadoCuentaAsync(clienteId);
            grid.ItemsSource = movimientos;
            // Scrolls to the last item of the returned list so the end of the statement is
            // visible.
            if (movimientos.Count > 0) grid.ScrollIntoView(movimientos[^1]);
        }
        async Task AbonarAsync()
        {
            // cliente stays null until the first load finishes, so F12 pressed earlier shows the
            // no-debt message.
            if (cliente is null || cliente.SaldoActual <= decimal.Zero)
            { MessageBox.Show(v, "El cliente no tiene deuda.", v.Title); return; }
            // The default and maximum are the current debt and the minimum is 0.01 with two
            // decimals, e.g. a debt of 80.50 allows 0.01 to 80.50; null means the user cancelled.
            decimal? monto = EntradaNumeroDialog.Pedir(v, "Abono", cliente.NombreRazonSocial + "\nDebe " +
                ConfiguracionRegional.FormatearMonto(cliente.SaldoActual) + ". Monto del abono en efectivo:",
                cliente.SaldoActual, decimales: 2, minimo: 0.01m, maximo: cliente.SaldoActual);
            if (monto is null) return;
            try
            {
                await using PuntoVenta.Data.PuntoVentaDbContext db = Sesion.NuevoContexto();
                // The service returns the new balance, which feeds both the receipt and the
                // confirmation message.
                decimal saldoNuevo = await new ServicioClientes(db)
                    .AbonarAsync(clienteId, monto.Value, "efectivo", Sesion.CajaSesionId, Sesion.Usuario.Id);
                // The drawer opens only after the payment is recorded; if AbonarAsync throws
                // InvalidOperationException, control goes straight to the catch.
                Comprobantes.AbrirCajon();
                // Amounts are padded to 12-character fields with two decimals so they line up on a
                // fixed-width printout.
                string recibo = $"ABONO A CUENTA\n{Sesion.Configuracion.RazonSocial}\n{ConfiguracionRegional.AhoraLima():dd/MM/yyyy HH:mm}\n" +
                    $"Cliente: {cliente.NombreRazonSocial}\nAbono:     {monto.Value,12:0.00}\nSaldo:     {saldoNuevo,12:0.00}\n" +
                    $"Atendió: {Sesion.Usuario.Nombre}\n";
                if (Sesion.Configuracion.ImprimirAlCobrar) Comprobantes.ImprimirTexto(recibo);
                MessageBox.Show(v, "Abono registrado. Nuevo saldo: " + ConfiguracionRegional.FormatearMonto(saldoNuevo), v.Title,
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (InvalidOperationException ex) { MessageBox.Show(v, ex.Message, v.Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
            // Runs after both a recorded payment and a caught InvalidOperationException, but not
            // after a cancelled amount.
            await CargarAsync();
        }
        // The toolbar button and the F12 key both call AbonarAsync.
        WrapPanel acciones = Piezas.BarraAcciones(Accion("\uE8C7", "Abonar", async (_, _) => await AbonarAsync(), "F12", true));
        acciones.Children.Add(new TextBlock { Text = "   Esc cerrar", Foreground = Ui.Recurso("TintaSuave"), VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(acciones, Dock.Bottom);
        panel.Children.Add(acciones);
        // The grid is added last so the DockPanel fills the space between the header and the
        // action bar with it.
        panel.Children.Add(grid);

        v.Content = panel;
        v.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; v.Close(); return; }
            if (e.Key == Key.F12) { e.Handled = true; await AbonarAsync(); }
        };
        v.Loaded += async (_, _) => await CargarAsync();
        // ShowDialog blocks until the window closes, so the returned task completes only after the
        // dialog is dismissed.
        v.ShowDialog();
        await Task.CompletedTask;
    }
}
