/*
 * Builds a modal settings window that edits a copy of the session configuration across seven tabs
 * gated by permissions, and saves it only on request. Each tab builder lays out its controls with
 * the nested Formulario grid helper. It also registers one closure in _aplicar that validates that
 * tab's fields and writes them into the copy, returning an error message or null. GuardarAsync
 * runs those closures in tab order, stops at the first message, then stores the copy, reloads the
 * session configuration and closes. Test buttons (RUC lookup, certificate check, BETA send, test
 * ticket, DNI/RUC query) run the closures without stopping on errors, so they work with the values
 * currently on screen.
 */
using System.Diagnostics;
using System.Globalization;
using System.Printing;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Tributos;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;
using PuntoVenta.Sunat;

namespace PuntoVenta.App;

/// <summary>Configuración del sistema en pestañas: Empresa, Comprobantes, SUNAT, Impresión y WhatsApp.</summary>
public sealed class ConfiguracionWindow : Window
{
    /// <summary>
    /// Working copy made by CopiarConfiguracion. Every tab reads its initial values from it and
    /// every _aplicar closure writes into it, so Sesion.Configuracion stays unchanged until
    /// GuardarAsync stores and reloads; closing with Esc simply drops it.
    /// </summary>
    private readonly ConfiguracionSistema _cfg;
    /// <summary>
    /// Error banner in the footer. It is hidden at the start of each save and shown by
    /// Ui.MostrarError with the first validation message.
    /// </summary>
    private readonly Border _error;
    private readonly TextBlock _errorTexto;
    /// <summary>
    /// Holds one closure per tab, in the order the tabs are built: Empresa, Comprobantes, SUNAT,
    /// Impresión, WhatsApp, Consultas, Contabilidad. Each returns null when its tab is valid, or a
    /// message prefixed with the tab name; some closures write several fields into _cfg before they
    /// reach the check that fails.
    /// </summary>
    private readonly List<Func<string?>> _aplicar = new();

    /// <summary>
    /// Opens on a requested tab after the parameterless constructor has built everything. The index
    /// is applied only when it is below the tab count and that tab is enabled for the user;
    /// otherwise the default selection chosen by the other constructor stays.
    /// </summary>
    public ConfiguracionWindow(int pestaña) : this()
    {
        if (Content is DockPanel raiz)
        {
            // The TabControl is searched for again among the root DockPanel's children because the
            // other constructor keeps it only in a local variable.
            var pestañas = raiz.Children.OfType<TabControl>().FirstOrDefault();
            if (pestañas != null && pestaña < pestañas.Items.Count && ((TabItem)pestañas.Items[pestaña]).IsEnabled)
            {
                pestañas.SelectedIndex = pestaña;
            }
        }
    }

    public ConfiguracionWindow()
    {
        Title = "Configuración";
        Style = (Style)Application.Current.FindResource("Ventana");
        Width = 900;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // Edits go to a copy so that closing without saving leaves the live session settings
        // untouched.
        _cfg = CopiarConfiguracion(Sesion.Configuracion);

        var raiz = new DockPanel { Margin = new Thickness(18) };
        var titulo = Ui.Titulo("Configuración");
        DockPanel.SetDock(titulo, Dock.Top);
        raiz.Children.Add(titulo);

        // The footer is docked to the bottom before the TabControl is added last, so with the root
        // DockPanel's default last-child fill the tabs take all the remaining space.
        var pie = new StackPanel();
        DockPanel.SetDock(pie, Dock.Bottom);
        _error = Ui.CajaMensaje(out _errorTexto);
        pie.Children.Add(_error);
        // LastChildFill is off so the Save button docked right keeps its natural size at the right
        // edge while the shortcut hint sits on the left.
        var acciones = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
        acciones.Children.Add(new TextBlock
        {
            Text = "Ctrl+Tab cambiar pestaña · F12 guardar · Esc cerrar sin guardar",
            Foreground = Ui.Recurso("TintaSuave"), VerticalAlignment = VerticalAlignment.Center
        });
        var guardar = new Button { Content = "Guardar (F12)", Style = (Style)Application.Current.FindResource("Primario") };
        DockPanel.SetDock(guardar, Dock.Right);
        acciones.Children.Add(guardar);
        pie.Children.Add(acciones);
        raiz.Children.Add(pie);

        var pestañas = new TabControl { FontSize = 14 };
        // Empresa and Contabilidad depend on config_empresa and the other five tabs on
        // config_sistema. Tabs the user cannot use are still built, and their closures still run
        // on save with their unchanged values.
        var puedeEmpresa = Sesion.Puede("config_empresa");
        var puedeSistema = Sesion.Puede("config_sistema");
        pestañas.Items.Add(Pestaña("Empresa", PestañaEmpresa(), puedeEmpresa));
        pestañas.Items.Add(Pestaña("Comprobantes", PestañaComprobantes(), puedeSistema));
        pestañas.Items.Add(Pestaña("SUNAT", PestañaSunat(), puedeSistema));
        pestañas.Items.Add(Pestaña("Impresión", PestañaImpresion(), puedeSistema));
        pestañas.Items.Add(Pestaña("WhatsApp", PestañaWhatsApp(), puedeSistema));
        pestañas.Items.Add(Pestaña("Consultas DNI/RUC", PestañaConsultas(), puedeSistema));
        pestañas.Items.Add(Pestaña("Contabilidad", PestañaContabilidad(), puedeEmpresa));
        // A user without config_empresa starts on Comprobantes, the first tab gated by
        // config_sistema.
        pestañas.SelectedIndex = puedeEmpresa ? PestañaEmpresaIndice : PestañaComprobantesIndice;
        raiz.Children.Add(pestañas);

        Content = raiz;
        guardar.Click += async (_, _) => await GuardarAsync();
        // PreviewKeyDown tunnels from the window down, so Esc and F12 are caught here before a
        // focused text box or combo sees them; marking them handled keeps the key from reaching
        // that control.
        PreviewKeyDown += async (_, e) =>
        {
            // Esc closes without saving; the edited copy in _cfg is discarded with the window.
            if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; Close(); }
            else if (e.Key == System.Windows.Input.Key.F12) { e.Handled = true; await GuardarAsync(); }
        };
    }

    /// <summary>Índices de las pestañas, para abrir directo en la que se pide (p. ej. Contabilidad).</summary>
    public const int PestañaEmpresaIndice = 0, PestañaComprobantesIndice = 1, PestañaSunatIndice = 2,
        PestañaImpresionIndice = 3, PestañaWhatsAppIndice = 4, PestañaConsultasIndice = 5,
        PestañaContabilidadIndice = 6;

    /// <summary>Genera 30 productos por cada rubro, con stock, para probar y mostrar el sistema.</summary>
    private async Task CrearProductosPruebaAsync(Button boton)
    {
        // Creating products needs products_editar, a permission separate from the settings
        // permissions that open this tab.
        if (!Sesion.Puede("productos_editar"))
        {
            MessageBox.Show(this, "Su usuario no puede crear productos.", "Datos de prueba");
            return;
        }

        // The context lives until the method ends, so it serves both the counts shown in the
        // confirmation and the creation itself.
        await using var db = Sesion.NuevoContexto();
        var datos = new ServicioDatosPrueba(db);
        // Yes is the default button; any other answer, including closing the box, returns without
        // creating anything.
        if (MessageBox.Show(this,
                $"Se crearán {datos.TotalProductos} productos de prueba ({datos.TotalRubros} rubros × 30) con stock, para demostrar el sistema.\n\n" +
                "Después puede limpiarlos en Configuración → Datos de prueba. ¿Continuar?",
                "Crear productos de prueba", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
        {
            return;
        }

        // The button stays disabled while the products are created so a second click cannot start
        // another run; finally re-enables it even when creation throws.
        boton.IsEnabled = false;
        try
        {
            var resultado = await datos.CrearProductosAsync(Sesion.Usuario!.Id);
            MessageBox.Show(this, resultado, "Crear productos de prueba", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "No se pudieron crear los productos: " + ex.Message, "Crear productos de prueba",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            boton.IsEnabled = true;
        }
    }

    private UIElement PestañaEmpresa()
    {
        // Each field helper takes a logical column, 0 for left and 1 for right, and an optional
        // width of 2 for a full-row field; Formulario.Poner turns these into grid rows.
        var f = new Formulario();
        f.Titulo("Datos del emisor (aparecen en el ticket y en el XML de SUNAT)");
        var ruc = f.Texto("RUC *", _cfg.Ruc, 0);
        var consultarRuc = new Button
        {
            Content = "Consultar RUC en SUNAT", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0)
        };
        var crearDemo = new Button
        {
            Content = "Crear 30 productos de prueba", HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(8, 6, 0, 0)
        };
        var botonesRuc = new StackPanel { Orientation = Orientation.Horizontal };
        botonesRuc.Children.Add(consultarRuc);
        botonesRuc.Children.Add(crearDemo);
        f.Poner(botonesRuc, 1);
        // The returned task is discarded. Creation errors are caught and shown inside
        // CrearProductosPruebaAsync itself.
        crearDemo.Click += (_, _) => _ = CrearProductosPruebaAsync(crearDemo);
        var razon = f.Texto("Razón social *", _cfg.RazonSocial, 0, 2);
        var comercial = f.Texto("Nombre comercial", _cfg.NombreComercial, 0, 2);
        var direccion = f.Texto("Dirección fiscal *", _cfg.Direccion, 0, 2);
        var ubigeo = f.Texto("Ubigeo (6 dígitos) *", _cfg.Ubigeo, 0);
        var urbanizacion = f.Texto("Urbanización", _cfg.Urbanizacion, 1);
        var departamento = f.Texto("Departamento", _cfg.Departamento, 0);
        var provincia = f.Texto("Provincia", _cfg.Provincia, 1);
        var distrito = f.Texto("Distrito", _cfg.Distrito, 0);
        var establecimiento = f.Texto("Código de establecimiento SUNAT (0000 = domicilio fiscal)", _cfg.CodigoEstablecimiento, 1);
        var telefono = f.Texto("Teléfono", _cfg.Telefono, 0);
        var email = f.Texto("Correo", _cfg.Email, 1);
        f.Titulo("Detracción (SPOT) — facturación electrónica");
        var cuentaDetraccion = f.Texto("Cuenta de detracciones (Bco. de la Nación)", _cfg.CuentaDetraccion, 0);
        // Options come from Detraccion.MediosPago, each shown as "code · name" with the code as
        // the selected value.
        var medioDetraccion = f.Combo("Medio de pago de la detracción",
            new List<(string, string)>(PuntoVenta.Core.Tributos.Detraccion.MediosPago
                .Select(m => (m.Codigo, $"{m.Codigo} · {m.Nombre}"))),
            _cfg.MedioPagoDetraccion, 1);
        // The threshold is formatted with two decimals in invariant culture, so the box shows a
        // dot as decimal separator whatever the Windows locale is.
        var umbralDetraccion = f.Texto("Umbral de detracción (S/)",
            _cfg.UmbralDetraccion.ToString("0.00", CultureInfo.InvariantCulture), 0);
        var mensaje = f.Texto("Mensaje al pie del ticket", _cfg.MensajeTicket, 0, 2);
        var logo = f.Texto("Logo para el comprobante A4 (PNG o JPG)", _cfg.RutaLogo, 0, 2);
        // Read-only: the path changes only through the Elegir logo and Quitar logo buttons.
        logo.IsReadOnly = true;
        var elegirLogo = new Button { Content = "Elegir logo…", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        f.Poner(elegirLogo, 0);
        var quitarLogo = new Button { Content = "Quitar logo", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        f.Poner(quitarLogo, 1);
        elegirLogo.Click += (_, _) =>
        {
            var d = new OpenFileDialog { Filter = "Imagen (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg", Title = "Logo de la empresa" };
            if (d.ShowDialog(this) != true) { return; }
            // The image is copied at once into the data folder as "logo" plus its lower-cased
            // extension, so Logo.JPG becomes logo.jpg and overwrites an earlier copy. Only the
            // path reaches _cfg, and only when the Empresa closure runs.
            var destino = Path.Combine(Sesion.CarpetaDatos, "logo" + Path.GetExtension(d.FileName).ToLowerInvariant());
            File.Copy(d.FileName, destino, true);
            logo.Text = destino;
        };
        // Clears only the path; the copied image file stays in the data folder.
        quitarLogo.Click += (_, _) => logo.Text = "";
        consultarRuc.Click += async (_, _) =>
        {
            await using var db = Sesion.NuevoContexto();
            CopiarConfiguracion(_cfg);
            // Writes the on-screen values into _cfg first, so the lookup uses the provider, URL
            // and token currently typed on the Consultas tab even before they are saved.
            AplicarCambiosSinValidar();
            var servicio = new ServicioConsultaDocumento(Comprobantes.Http, _cfg);
            var resultado = await servicio.ConsultarAsync(ruc.Text);
            // A null Datos means the lookup failed, and Error then holds the text to show.
            if (resultado.Datos == null)
            {
                MessageBox.Show(this, resultado.Error!, "Consultar RUC", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The legal name is replaced on every successful lookup. Address and ubigeo are
            // replaced only when the answer has a usable value, so a blank address or a ubigeo
            // that is not six characters keeps what the user typed.
            razon.Text = resultado.Datos.Nombre;
            if (!string.IsNullOrWhiteSpace(resultado.Datos.Direccion)) { direccion.Text = resultado.Datos.Direccion; }
            if (!string.IsNullOrWhiteSpace(resultado.Datos.Ubigeo) && resultado.Datos.Ubigeo.Length == 6) { ubigeo.Text = resultado.Datos.Ubigeo; }
            if (resultado.Datos.Advertencia != null)
            {
                MessageBox.Show(this, resultado.Datos.Advertencia, "Consultar RUC", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        _aplicar.Add(() =>
        {
            // All four checks run before any field is written, so an invalid Empresa tab leaves
            // every Empresa value in _cfg as it was. For example, ubigeo "12345" fails for length,
            // "123456" passes, and the establishment code must be exactly four digits such as
            // "0000".
            if (!ValidadorDocumento.EsRucValido(ruc.Text.Trim())) { return "Empresa: el RUC no es válido."; }
            if (string.IsNullOrWhiteSpace(razon.Text)) { return "Empresa: falta la razón social."; }
            if (ubigeo.Text.Trim().Length != 6 || !ubigeo.Text.Trim().All(char.IsAsciiDigit)) { return "Empresa: el ubigeo debe tener 6 dígitos."; }
            if (establecimiento.Text.Trim().Length != 4 || !establecimiento.Text.Trim().All(char.IsAsciiDigit))
            {
                return "Empresa: el código de establecimiento debe tener 4 dígitos.";
            }
            _cfg.Ruc = ruc.Text.Trim();
            // The legal name and the department, province and district names are stored
            // upper-case; the other texts are only trimmed.
            _cfg.RazonSocial = razon.Text.Trim().ToUpperInvariant();
            _cfg.NombreComercial = comercial.Text.Trim();
            _cfg.Direccion = direccion.Text.Trim();
            _cfg.Ubigeo = ubigeo.Text.Trim();
            _cfg.Urbanizacion = urbanizacion.Text.Trim();
            _cfg.Departamento = departamento.Text.Trim().ToUpperInvariant();
            _cfg.Provincia = provincia.Text.Trim().ToUpperInvariant();
            _cfg.Distrito = distrito.Text.Trim().ToUpperInvariant();
            _cfg.CodigoEstablecimiento = establecimiento.Text.Trim();
            _cfg.Telefono = telefono.Text.Trim();
            _cfg.Email = email.Text.Trim();
            _cfg.MensajeTicket = mensaje.Text.Trim();
            _cfg.CuentaDetraccion = cuentaDetraccion.Text.Trim();
            // Falls back to "001" only if the combo has no selected value.
            _cfg.MedioPagoDetraccion = medioDetraccion.SelectedValue?.ToString() ?? "001";
            // An unreadable or negative threshold is skipped silently and the previous value kept,
            // without an error message. A valid one is rounded to two decimals, so 700.456 becomes
            // 700.46.
            if (Numeros.TryLeer(umbralDetraccion.Text, out var umbral) && umbral >= 0) { _cfg.UmbralDetraccion = Math.Round(umbral, 2); }
            _cfg.RutaLogo = logo.Text.Trim();
            return null;
        });

        f.Titulo("Soporte y manual de usuario");
        f.Nota("Autor: TELVENIX · Más información: telvenix.example · Celular y WhatsApp: +51 900 000 000");
        var manual = new Button
        {
            Content = "Descargar manual de usuario (PDF)", HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 0)
        };
        f.Poner(manual, 0);
        manual.Click += (_, _) => DescargarManual();
        return f.Contenido;
    }

    private void DescargarManual()
    {
        // The manual is looked for in a Datos folder next to the application binaries.
        var origen = Path.Combine(AppContext.BaseDirectory, "Datos", "manual-usuario.pdf");
        if (!File.Exists(origen))
        {
            MessageBox.Show(this, "No se encontró el manual en esta instalación. Solicítelo al proveedor: WhatsApp +51 900 000 000 · telvenix.example.",
                "Manual de usuario", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dialogo = new SaveFileDialog
        {
            FileName = "Manual de usuario TELVENIX.pdf",
            Filter = "PDF (*.pdf)|*.pdf",
            Title = "Guardar manual de usuario"
        };
        if (dialogo.ShowDialog(this) != true) { return; }

        try
        {
            // Overwrites any file at the chosen path, then opens the copy with its associated
            // program through the shell.
            File.Copy(origen, dialogo.FileName, true);
            Process.Start(new ProcessStartInfo(dialogo.FileName) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // Only file-system, permission and process-start errors become a message here; any
            // other exception propagates to the click handler.
            MessageBox.Show(this, "No se pudo guardar o abrir el manual: " + ex.Message, "Manual de usuario",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private UIElement PestañaComprobantes()
    {
        var f = new Formulario();
        f.Titulo("Series (4 caracteres). Cambiar una serie crea su propio correlativo desde 1.");
        var boleta = f.Texto("Serie de boleta (empieza con B)", _cfg.SerieBoleta, 0);
        var factura = f.Texto("Serie de factura (empieza con F)", _cfg.SerieFactura, 1);
        var notaVenta = f.Texto("Serie de nota de venta", _cfg.SerieNotaVenta, 0);
        var permitirNv = f.Check("Permitir nota de venta (documento interno, no va a SUNAT)", _cfg.PermitirNotaVenta, 1);
        var porDefecto = f.Combo("Comprobante por defecto en Ventas",
            new[] { ("NV", "Nota de venta"), ("03", "Boleta"), ("01", "Factura") },
            _cfg.ComprobantePorDefecto, 0);
        f.Nota("Es el comprobante que aparece seleccionado al abrir cada venta. En la pantalla de Ventas se puede cambiar con F5.");
        f.Titulo("Tributos");
        // The rate is stored as a fraction and shown as a percent, so 0.18 displays "18" and 0.185
        // displays "18.5".
        var igv = f.Texto("Tasa de IGV (%)", (_cfg.TasaIgv * 100).ToString("0.##", CultureInfo.InvariantCulture), 0);
        var icbper = f.Texto("ICBPER por bolsa (S/)", _cfg.IcbperPorBolsa.ToString("0.00", CultureInfo.InvariantCulture), 1);
        f.Nota("El precio de la bolsa plástica se edita en Productos (producto \"Bolsa plástica\", código BOLSA). SUNAT exige que la bolsa tenga un precio mayor a cero.");
        f.Titulo("Farmacia / botica");
        var farmacia = f.Check("Modo farmacia: lotes y vencimientos, datos DIGEMID y módulo Farmacia", _cfg.ModoFarmacia, 0);
        var dias = f.Texto("Avisar vencimientos con anticipación (días)", _cfg.DiasAlertaVencimiento.ToString(CultureInfo.InvariantCulture), 1);
        f.Nota("Con el modo farmacia, cada producto puede controlarse por lotes (F3 Productos). Las compras piden lote y vencimiento y la venta descuenta primero lo que vence antes.");
        f.Titulo("Restaurante");
        var restaurante = f.Check("Modo restaurante: mesas, comandas, cocina y precuenta", _cfg.ModoRestaurante, 0);
        f.Nota("Los platos son productos (sin control de stock si se preparan al momento). Los departamentos de productos son las secciones de la carta.");
        f.Titulo("Fidelización y bonos");
        var fidelizacion = f.Check("Mostrar el módulo Fidelización y bonos", _cfg.ModoFidelizacion, 0);
        var puntosActivo = f.Check("Programa de puntos para clientes registrados", _cfg.PuntosActivo, 1);
        var solesPorPunto = f.Texto("Soles pagados por cada punto",
            _cfg.SolesPorPunto.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), 0);
        var valorPunto = f.Texto("Valor de 1 punto al canjear (S/)",
            _cfg.ValorPuntoCanje.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), 1);
        var minimoCanje = f.Texto("Canje mínimo (puntos)",
            _cfg.PuntosMinimoCanje.ToString(System.Globalization.CultureInfo.InvariantCulture), 0);
        var valorVendedor = f.Texto("Bono por punto de vendedor (S/)",
            _cfg.ValorPuntoVendedor.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), 1);
        f.Nota("Los puntos se ganan por lo pagado (no por el fiado ni el monedero) y se canjean al monedero; el monedero se usa al cobrar con Ctrl+M. Las promociones se aplican al agregar productos en la venta.");
        f.Titulo("Otros giros de negocio");
        var hotel = f.Check("Hotel / hospedaje: rack, reservas, consumos y check-out", _cfg.ModoHotel, 0);
        var suscripciones = f.Check("Suscripciones: planes y cobros periódicos", _cfg.ModoSuscripciones, 1);
        var produccion = f.Check("Producción: recetas y órdenes de producción", _cfg.ModoProduccion, 0);
        var tramite = f.Check("Trámite documentario: expedientes y derivaciones", _cfg.ModoTramite, 1);
        var servicioTecnico = f.Check("Servicio técnico: recepción y reparación de equipos", _cfg.ModoServicioTecnico, 0);
        var areas = f.Texto("Áreas del trámite documentario (separadas por coma)", _cfg.AreasTramite, 0, 2);
        _aplicar.Add(() =>
        {
            // The restaurant, loyalty and points flags are written before the loyalty numbers are
            // checked, so they reach _cfg even when one of those checks fails.
            _cfg.ModoRestaurante = restaurante.IsChecked == true;
            _cfg.ModoFidelizacion = fidelizacion.IsChecked == true;
            _cfg.PuntosActivo = puntosActivo.IsChecked == true;
            // Loyalty numbers are parsed in invariant culture, so the decimal separator is a dot.
            // Soles per point must be above zero, while the point value, minimum redemption and
            // seller bonus may be zero.
            if (!decimal.TryParse(solesPorPunto.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var sPorPunto) || sPorPunto <= 0) { return "Fidelización: soles por punto debe ser mayor a cero."; }
            if (!decimal.TryParse(valorPunto.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var vPunto) || vPunto < 0) { return "Fidelización: valor del punto no válido."; }
            if (!int.TryParse(minimoCanje.Text.Trim(), out var canjeMin) || canjeMin < 0) { return "Fidelización: canje mínimo no válido."; }
            if (!decimal.TryParse(valorVendedor.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var vVendedor) || vVendedor < 0) { return "Fidelización: bono por punto no válido."; }
            _cfg.SolesPorPunto = Math.Round(sPorPunto, 2);
            _cfg.ValorPuntoCanje = Math.Round(vPunto, 2);
            _cfg.PuntosMinimoCanje = canjeMin;
            _cfg.ValorPuntoVendedor = Math.Round(vVendedor, 2);
            _cfg.ModoHotel = hotel.IsChecked == true;
            _cfg.ModoSuscripciones = suscripciones.IsChecked == true;
            _cfg.ModoProduccion = produccion.IsChecked == true;
            _cfg.ModoTramite = tramite.IsChecked == true;
            _cfg.ModoServicioTecnico = servicioTecnico.IsChecked == true;
            // At least one area is required only while the document-processing module is on.
            if (_cfg.ModoTramite && areas.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length == 0)
            {
                return "Comprobantes: indique al menos un área para el trámite documentario.";
            }
            // The area list is normalised whether or not the module is on: " Caja ,, Mesa de
            // partes " becomes "Caja, Mesa de partes".
            _cfg.AreasTramite = string.Join(", ", areas.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            // The expiry warning period must be between 1 and 730 days; farmacia mode and the days
            // are written only after this check passes.
            if (!int.TryParse(dias.Text.Trim(), out var diasAviso) || diasAviso is < 1 or > 730)
            {
                return "Comprobantes: los días de aviso de vencimiento deben estar entre 1 y 730.";
            }
            _cfg.ModoFarmacia = farmacia.IsChecked == true;
            _cfg.DiasAlertaVencimiento = diasAviso;
            // Series are upper-cased before checking, so "b001" is accepted and stored as "B001".
            var serieB = boleta.Text.Trim().ToUpperInvariant();
            var serieF = factura.Text.Trim().ToUpperInvariant();
            var serieNv = notaVenta.Text.Trim().ToUpperInvariant();
            // The length test comes first and short-circuits, so an empty series never reaches
            // serieB[0].
            if (serieB.Length != 4 || serieB[0] != 'B' || !serieB.All(char.IsAsciiLetterOrDigit)) { return "Comprobantes: la serie de boleta debe tener 4 caracteres y empezar con B."; }
            if (serieF.Length != 4 || serieF[0] != 'F' || !serieF.All(char.IsAsciiLetterOrDigit)) { return "Comprobantes: la serie de factura debe tener 4 caracteres y empezar con F."; }
            // Note-of-sale series accept 2 to 4 characters with no letter-or-digit check, as long
            // as they do not start with B or F, the initials used by boleta and factura series.
            if (serieNv.Length is < 2 or > 4 || serieNv[0] is 'B' or 'F')
            {
                return "Comprobantes: la serie de nota de venta debe tener de 2 a 4 caracteres y no empezar con B ni F.";
            }
            // The IGV percentage must lie strictly between 0 and 100, and ICBPER may be zero but
            // not negative.
            if (!Numeros.TryLeer(igv.Text, out var tasa) || tasa <= 0 || tasa >= 100) { return "Comprobantes: la tasa de IGV no es válida."; }
            if (!Numeros.TryLeer(icbper.Text, out var bolsa) || bolsa < 0) { return "Comprobantes: el ICBPER no es válido."; }
            _cfg.SerieBoleta = serieB;
            _cfg.SerieFactura = serieF;
            _cfg.SerieNotaVenta = serieNv;
            _cfg.PermitirNotaVenta = permitirNv.IsChecked == true;
            _cfg.ComprobantePorDefecto = porDefecto.SelectedValue?.ToString() ?? "NV";
            // The percent is stored as a fraction rounded to four decimals: 18 gives 0.18 and
            // 18.25 gives 0.1825.
            _cfg.TasaIgv = Math.Round(tasa / 100, 4);
            _cfg.IcbperPorBolsa = Math.Round(bolsa, 2);
            return null;
        });
        return f.Contenido;
    }

    /// <summary>
    /// Shows a small modal dialog owned by this window for BETA test credentials and returns them,
    /// or null when cancelled. The values go straight to the test send and are never written into
    /// _cfg.
    /// </summary>
    private (string usuario, string clave)? PedirCredencialesBeta()
    {
        var ventana = new Window { Title = "Prueba en SUNAT BETA", Owner = this, Width = 460, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        var cuerpo = new StackPanel { Margin = new Thickness(20) };
        cuerpo.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
            Text = "Se firmará una factura ficticia (serie F999) con el certificado de esta pestaña y se enviará SOLO al ambiente BETA de SUNAT. No se registra ninguna venta. Escriba el usuario y clave de prueba de BETA (no se guardan)."
        });
        cuerpo.Children.Add(new TextBlock { Text = "Usuario SOL de prueba" });
        // The user box starts with a default test user; the password box starts empty.
        var usuario = new TextBox { Text = "MODDATOS", FontSize = 15, Margin = new Thickness(0, 2, 0, 8) };
        cuerpo.Children.Add(usuario);
        cuerpo.Children.Add(new TextBlock { Text = "Clave SOL de prueba" });
        var clave = new PasswordBox { FontSize = 15, Margin = new Thickness(0, 2, 0, 12) };
        cuerpo.Children.Add(clave);
        var botones = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // IsDefault lets Enter submit the dialog. Cancelar's IsCancel closes it with a false
        // result on Esc or click.
        var aceptar = new Button { Content = "Enviar a BETA", IsDefault = true, Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 8, 0) };
        var cancelar = new Button { Content = "Cancelar", IsCancel = true, Padding = new Thickness(14, 4, 14, 4) };
        aceptar.Click += (_, _) => ventana.DialogResult = true;
        botones.Children.Add(aceptar);
        botones.Children.Add(cancelar);
        cuerpo.Children.Add(botones);
        ventana.Content = cuerpo;
        // Focus goes to the password box once the dialog is shown, since the user name is usually
        // already filled.
        ventana.Loaded += (_, _) => clave.Focus();
        // ShowDialog returns true only after Aceptar has set DialogResult. The user text is
        // returned untrimmed.
        return ventana.ShowDialog() == true ? (usuario.Text, clave.Password) : null;
    }

    private UIElement PestañaSunat()
    {
        var f = new Formulario();
        f.Titulo("Facturación electrónica (SEE - Del contribuyente)");
        var activa = f.Check("Activar envío a SUNAT", _cfg.FacturacionElectronicaActiva, 0);
        var ambiente = f.Combo("Ambiente", new[] { ("beta", "BETA (pruebas, no tiene validez)"), ("produccion", "PRODUCCIÓN") }, _cfg.AmbienteSunat, 1);
        var usuario = f.Texto("Usuario SOL secundario (8 caracteres)", _cfg.UsuarioSol, 0);
        // Secrets use PasswordBox and are read back through Password in the SUNAT closure.
        var clave = f.Clave("Clave SOL", _cfg.ClaveSol, 1);
        var certificado = f.Texto("Certificado digital (.pfx)", _cfg.RutaCertificado, 0, 2);
        // Read-only: the certificate path changes only through the Elegir archivo button.
        certificado.IsReadOnly = true;
        var elegirCert = new Button { Content = "Elegir archivo .pfx…", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        f.Poner(elegirCert, 0);
        var claveCert = f.Clave("Clave del certificado", _cfg.ClaveCertificado, 1);
        var url = f.Texto("URL de envío personalizada (vacío = oficial de SUNAT según ambiente; llenar si usa un OSE)", _cfg.UrlEnvioPersonalizada, 0, 2);
        var probarCert = new Button { Content = "Probar certificado y configuración", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
        f.Poner(probarCert, 0);
        var probarBeta = new Button
        {
            Content = "Enviar factura de prueba a SUNAT BETA…", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0)
        };
        f.Poner(probarBeta, 1);
        f.Nota("Beta: SUNAT publica un usuario y clave genéricos de prueba (RUC 20000000001, MODDATOS); escríbalos usted mismo aquí. Las claves se guardan cifradas y ligadas a esta computadora. Si copia la base a otra PC, deberá volver a escribirlas.");
        f.Titulo("Guía de remisión electrónica (API REST de SUNAT)");
        var serieGuia = f.Texto("Serie de guía remitente (empieza con T)", _cfg.SerieGuiaRemision, 0);
        var serieTransportista = f.Texto("Serie de guía transportista (empieza con V)", _cfg.SerieGuiaTransportista, 1);
        var registroMtc = f.Texto("N° de registro MTC (solo empresas de transporte)", _cfg.RegistroMtc, 0);
        var clientId = f.Texto("client_id (SOL → Credenciales de API SUNAT)", _cfg.GreClientId, 0, 2);
        var clientSecret = f.Clave("client_secret", _cfg.GreClientSecret, 0);
        var urlSeguridad = f.Texto("URL de seguridad (vacío = oficial)", _cfg.GreUrlSeguridad, 0);
        var urlApi = f.Texto("URL de la API (vacío = oficial)", _cfg.GreUrlApi, 1);
        f.Nota("Las guías usan el mismo usuario SOL, clave y certificado de arriba, más el client_id y client_secret que se generan una sola vez en SOL → Credenciales de API SUNAT (marque \"GRE Emisión de Comprobantes\", alcance Desktop). SUNAT no publica un ambiente beta abierto para guías: con las URL vacías se envían a producción; si le asignaron URL de prueba, escríbalas.");
        f.Titulo("Notas, retenciones y percepciones");
        var ndBoleta = f.Texto("Serie nota de débito de boletas (B…)", _cfg.SerieNotaDebitoBoleta, 0);
        var ndFactura = f.Texto("Serie nota de débito de facturas (F…)", _cfg.SerieNotaDebitoFactura, 1);
        var agenteRet = f.Check("Soy agente de retención del IGV", _cfg.AgenteRetencion, 0);
        var serieRet = f.Texto("Serie de retención (R…)", _cfg.SerieRetencion, 1);
        var agentePer = f.Check("Soy agente de percepción", _cfg.AgentePercepcion, 0);
        var seriePer = f.Texto("Serie de percepción (P…)", _cfg.SeriePercepcion, 1);
        var regimenPer = f.Combo("Régimen de percepción (catálogo 22)",
            RegimenPercepcion.Todos.Select(r => (r.Codigo, r.Nombre)).ToList(), _cfg.RegimenPercepcion, 0, 2);
        f.Nota("Retención 3% (catálogo 23) al pagar facturas de proveedores mayores a S/ 700. Las retenciones y percepciones van al servicio \"otros CPE\" de SUNAT con el mismo usuario SOL y certificado.");
        elegirCert.Click += (_, _) =>
        {
            var d = new OpenFileDialog { Filter = "Certificado digital (*.pfx;*.p12)|*.pfx;*.p12", Title = "Elegir certificado digital" };
            if (d.ShowDialog(this) != true) { return; }
            Directory.CreateDirectory(Sesion.CarpetaCertificados);
            // The certificate is copied at once into the certificates folder as "certificado" plus
            // the original extension, with its case kept. This replaces an earlier copy with the
            // same name even if the window is later closed without saving.
            var destino = Path.Combine(Sesion.CarpetaCertificados, "certificado" + Path.GetExtension(d.FileName));
            File.Copy(d.FileName, destino, true);
            certificado.Text = destino;
        };
        probarCert.Click += (_, _) =>
        {
            try
            {
                // Loads the certificate from the path and password on screen, not from _cfg, so an
                // unsaved choice can be checked; using disposes it once the summary is built.
                using var certificadoElegido = FirmadorXml.CargarCertificado(certificado.Text, claveCert.Password);
                var resumen = new List<string>
                {
                    "Certificado de: " + certificadoElegido.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false),
                    $"Vence: {certificadoElegido.NotAfter:dd/MM/yyyy}"
                };
                // Expiry is compared with local now: already past gives the expired warning, and
                // within the next 30 days gives the near-expiry warning.
                if (certificadoElegido.NotAfter < DateTime.Now) { resumen.Add("⚠ EL CERTIFICADO ESTÁ VENCIDO."); }
                else if (certificadoElegido.NotAfter < DateTime.Now.AddDays(30)) { resumen.Add("⚠ Vence en menos de 30 días."); }
                // Signing needs an RSA private key in the file, so a certificate loaded without
                // one is flagged.
                if (certificadoElegido.GetRSAPrivateKey() == null) { resumen.Add("⚠ No contiene clave privada."); }
                // The screen values are copied into _cfg so that ValidarFacturacion reports what
                // would still be missing with the settings as typed.
                AplicarCambiosSinValidar();
                var validacion = _cfg.ValidarFacturacion();
                resumen.Add(validacion.Count == 0 ? "Configuración completa para emitir." : "Falta: " + string.Join(" ", validacion));
                MessageBox.Show(this, string.Join("\n", resumen), "Certificado", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "No se pudo abrir el certificado: " + ex.Message + "\n¿La clave es correcta?",
                    "Certificado", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        probarBeta.Click += async (_, _) =>
        {
            // Cancelling the credentials dialog ends the test before anything is loaded or sent.
            var credenciales = PedirCredencialesBeta();
            if (credenciales == null) { return; }
            // The button is disabled during the network send so the test cannot be started twice;
            // finally re-enables it on success or failure.
            probarBeta.IsEnabled = false;
            try
            {
                using var certificadoElegido = FirmadorXml.CargarCertificado(certificado.Text, claveCert.Password);
                AplicarCambiosSinValidar();
                // The client combines the RUC just applied from the Empresa tab, the BETA
                // credentials from the dialog and the custom URL from this tab.
                var cliente = ServicioPruebaSunat.ClienteBeta(Comprobantes.Http, _cfg.Ruc, credenciales.Value.usuario, credenciales.Value.clave, _cfg.UrlEnvioPersonalizada);
                var resultado = await ServicioPruebaSunat.EnviarFacturaAsync(cliente, _cfg, certificadoElegido);
                var detalle = $"Archivo: {resultado.NombreArchivo}\nResultado: {resultado.Respuesta.Resultado}\nCódigo: {resultado.Respuesta.Codigo ?? "-"}\n{resultado.Respuesta.Mensaje}";
                // Observations are appended as one bullet line each.
                if (resultado.Respuesta.Observaciones.Count > 0) { detalle += "\nObservaciones:\n• " + string.Join("\n• ", resultado.Respuesta.Observaciones); }
                // The information icon appears only when the result is Aceptado; every other
                // result shows a warning icon.
                MessageBox.Show(this, detalle + "\n\n(Ambiente BETA: el comprobante no tiene validez tributaria y no se guardó en el sistema.)",
                    "Prueba SUNAT BETA", MessageBoxButton.OK,
                    resultado.Respuesta.Resultado == ResultadoEnvio.Aceptado ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "La prueba no se pudo completar: " + ex.Message, "Prueba SUNAT BETA",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                probarBeta.IsEnabled = true;
            }
        };
        _aplicar.Add(() =>
        {
            _cfg.FacturacionElectronicaActiva = activa.IsChecked == true;
            // Formulario.Combo falls back to the first option, so SelectedValue is set here and
            // the cast does not meet null.
            _cfg.AmbienteSunat = (string)ambiente.SelectedValue!;
            _cfg.UsuarioSol = usuario.Text.Trim().ToUpperInvariant();
            _cfg.ClaveSol = clave.Password;
            _cfg.RutaCertificado = certificado.Text.Trim();
            _cfg.ClaveCertificado = claveCert.Password;
            _cfg.UrlEnvioPersonalizada = url.Text.Trim();
            // Guide series use the same rule as AsignarSerie, four letters or digits after
            // upper-casing, but with their own messages: T for remitente and V for transportista.
            var serieGuiaTexto = serieGuia.Text.Trim().ToUpperInvariant();
            if (serieGuiaTexto.Length != 4 || serieGuiaTexto[0] != 'T' || !serieGuiaTexto.All(char.IsAsciiLetterOrDigit))
            {
                return "SUNAT: la serie de guía debe tener 4 caracteres y empezar con T.";
            }
            _cfg.SerieGuiaRemision = serieGuiaTexto;
            var serieTransportistaTexto = serieTransportista.Text.Trim().ToUpperInvariant();
            if (serieTransportistaTexto.Length != 4 || serieTransportistaTexto[0] != 'V' || !serieTransportistaTexto.All(char.IsAsciiLetterOrDigit))
            {
                return "SUNAT: la serie de guía transportista debe tener 4 caracteres y empezar con V.";
            }
            _cfg.SerieGuiaTransportista = serieTransportistaTexto;
            _cfg.RegistroMtc = registroMtc.Text.Trim().ToUpperInvariant();
            _cfg.GreClientId = clientId.Text.Trim();
            // The GRE secret is trimmed, while the SOL password and the certificate password above
            // are stored exactly as typed.
            _cfg.GreClientSecret = clientSecret.Password.Trim();
            _cfg.GreUrlSeguridad = urlSeguridad.Text.Trim();
            _cfg.GreUrlApi = urlApi.Text.Trim();
            // Each AsignarSerie writes its series only when valid. The first invalid one returns
            // its message and skips the lines after it, including the agent flags and the
            // perception regime.
            if (AsignarSerie(ndBoleta, 'B', "nota de débito de boletas", v => _cfg.SerieNotaDebitoBoleta = v) is { } errorNdB) { return errorNdB; }
            if (AsignarSerie(ndFactura, 'F', "nota de débito de facturas", v => _cfg.SerieNotaDebitoFactura = v) is { } errorNdF) { return errorNdF; }
            if (AsignarSerie(serieRet, 'R', "retención", v => _cfg.SerieRetencion = v) is { } errorRet) { return errorRet; }
            if (AsignarSerie(seriePer, 'P', "percepción", v => _cfg.SeriePercepcion = v) is { } errorPer) { return errorPer; }
            _cfg.AgenteRetencion = agenteRet.IsChecked == true;
            _cfg.AgentePercepcion = agentePer.IsChecked == true;
            // Falls back to regime "01" if the combo has no value.
            _cfg.RegimenPercepcion = ((string)regimenPer.SelectedValue!) ?? "01";
            // The completeness checks apply only when sending is switched on, so incomplete SUNAT
            // data can still be saved with sending off.
            if (_cfg.FacturacionElectronicaActiva)
            {
                var pendientes = _cfg.ValidarFacturacion();
                if (pendientes.Count > 0)
                {
                    return "SUNAT: no se puede activar todavía. " + string.Join(" ", pendientes);
                }
                // The comparison uses the saved session configuration, not _cfg, so the
                // confirmation appears only when moving from a stored non-production environment.
                // No is the default, and declining returns a message that stops the save.
                if (_cfg.EsProduccion && Sesion.Configuracion.AmbienteSunat != "produccion" &&
                    MessageBox.Show(this, "Va a pasar a PRODUCCIÓN: los comprobantes tendrán validez tributaria real. ¿Continuar?",
                        "SUNAT", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    return "SUNAT: cambio a producción cancelado.";
                }
            }
            return null;
        });
        return f.Contenido;
    }

    private UIElement PestañaImpresion()
    {
        var f = new Formulario();
        f.Titulo("Impresora de tickets");
        var modo = f.Combo("Modo de impresión", new[] { ("vista", "Sin impresora: vista previa y archivo PDF"), ("escpos", "Térmica ESC/POS directa (recomendado)"), ("windows", "Controlador de Windows (cualquier impresora)") }, _cfg.ModoImpresion, 0, 2);
        // The first printer option has an empty value, meaning no printer.
        var impresoras = new List<(string, string)> { ("", "(ninguna)") };
        try
        {
            // Lists local and connected print queues by full name. If enumeration fails, the error
            // is logged and only "(ninguna)" remains, so the combo falls back to that first
            // option.
            using var servidor = new LocalPrintServer();
            impresoras.AddRange(servidor.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                .Select(q => (q.FullName, q.FullName)));
        }
        catch (Exception ex)
        {
            Registro.Error("Listar impresoras", ex);
        }
        var impresora = f.Combo("Impresora", impresoras, _cfg.Impresora, 0, 2);
        // The stored value is the column count: 80 mm paper maps to 48 columns and 58 mm to 32. An
        // unknown saved value selects the first option, 48.
        var ancho = f.Combo("Ancho del papel", new[] { ("48", "80 mm (48 columnas)"), ("32", "58 mm (32 columnas)") }, _cfg.ColumnasTicket.ToString(), 0);
        var copias = f.Texto("Copias por venta", _cfg.CopiasTicket.ToString(), 1);
        var alCobrar = f.Check("Imprimir automáticamente al cobrar", _cfg.ImprimirAlCobrar, 0);
        var cajon = f.Check("Abrir cajón al cobrar en efectivo", _cfg.AbrirCajonAlCobrar, 1);
        var probar = new Button { Content = "Imprimir ticket de prueba", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
        f.Poner(probar, 0);
        f.Titulo("Formato de comprobante en PDF");
        var formatoPdf = f.Combo("PDF que se envía por WhatsApp",
            new[] { ("ticket", "Ticket (80 / 58 mm)"), ("a4", "Hoja A4 con logo y QR") }, _cfg.FormatoPdfEnvio, 0, 2);
        f.Nota("El A4 siempre se puede generar desde Ventas del día → Ver / reimprimir → F7 PDF A4. El logo se configura en la pestaña Empresa.");
        probar.Click += (_, _) =>
        {
            // The unsaved values are applied and put in Sesion.Configuracion for the length of the
            // test, so code that reads the session settings prints with them. finally restores the
            // previous object even when the preview returns early or printing throws.
            AplicarCambiosSinValidar();
            var anterior = Sesion.Configuracion;
            Sesion.Configuracion = _cfg;
            try
            {
                var calculadora = new CalculadoraTributaria(_cfg.Parametros);
                // One test line of 9.90 with quantity 1 and tax code "10" is run through a
                // calculator built from the on-screen parameters, so the totals follow the IGV
                // rate just typed.
                var linea = calculadora.CalcularLinea(9.90m, 1m, "10");
                // The ticket is a note of sale with series PRUE, number 1, the current Lima time,
                // the session user, a description with accented letters and Ñ, and a cash payment
                // of 9.90.
                var datos = new DatosTicket(Sesion.Empresa, "NV", "PRUE", 1, ConfiguracionRegional.AhoraLima(),
                    Sesion.Usuario!.Nombre, null, new[] { new LineaTicket(1m, "NIU", "PRODUCTO DE PRUEBA ÁÉÍÓÚ Ñ", 9.90m, 9.90m) },
                    calculadora.CalcularTotales(new[] { linea }), new[] { new PagoIngresado("efectivo", 9.90m) });
                // The parts are generated for the configured column width, and the with expression
                // gives them a fixed QR text.
                var partes = GeneradorTicket.Partes(datos, _cfg.ColumnasTicket) with
                {
                    TextoQr = "20000000001|03|B001|1|1.51|9.90|2026-01-01|||PRUEBA"
                };
                // In preview mode no printer is touched: the ticket's full text is shown in a
                // message box instead.
                if (_cfg.ModoImpresion == "vista")
                {
                    MessageBox.Show(this, partes.TextoCompleto, "Vista previa (sin impresora)");
                    return;
                }
                // Imprimir returns null on success or a message, which is shown with a warning
                // icon.
                var resultado = Comprobantes.Imprimir(partes, false);
                MessageBox.Show(this, resultado ?? "Ticket de prueba enviado.", "Impresión",
                    MessageBoxButton.OK, resultado == null ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            finally
            {
                Sesion.Configuracion = anterior;
            }
        };
        _aplicar.Add(() =>
        {
            // Copies are checked before anything else in this tab is written, and must be between
            // 1 and 5.
            if (!int.TryParse(copias.Text.Trim(), out var cantidad) || cantidad is < 1 or > 5)
            {
                return "Impresión: copias entre 1 y 5.";
            }
            _cfg.ModoImpresion = (string)modo.SelectedValue!;
            // The "(ninguna)" option yields an empty printer name.
            _cfg.Impresora = impresora.SelectedValue as string ?? "";
            _cfg.ColumnasTicket = int.Parse((string)ancho.SelectedValue!, CultureInfo.InvariantCulture);
            _cfg.CopiasTicket = cantidad;
            _cfg.ImprimirAlCobrar = alCobrar.IsChecked == true;
            _cfg.AbrirCajonAlCobrar = cajon.IsChecked == true;
            _cfg.FormatoPdfEnvio = (string)formatoPdf.SelectedValue! ?? "ticket";
            // A printer must be chosen unless the mode is the preview mode "vista".
            if (_cfg.ModoImpresion != "vista" && _cfg.Impresora.Length == 0)
            {
                return "Impresión: elija la impresora o use el modo sin impresora.";
            }
            return null;
        });
        return f.Contenido;
    }

    private UIElement PestañaWhatsApp()
    {
        var f = new Formulario();
        f.Titulo("Envío de comprobantes por WhatsApp");
        var proveedor = f.Combo("Forma de envío", PuntoVenta.Data.Servicios.ServicioWhatsApp.Proveedores.Select(p => (p.Clave, p.Nombre)).ToList(), _cfg.WhatsAppProveedor, 0, 2);
        var pais = f.Texto("Código de país", _cfg.WhatsAppCodigoPais, 0);
        var version = f.Texto("Versión Graph API (Meta)", _cfg.WhatsAppVersionMeta, 1);
        var token = f.Clave("Token / API key", _cfg.WhatsAppToken, 0, 2);
        var phoneId = f.Texto("Phone number ID (Meta)", _cfg.WhatsAppPhoneNumberId, 0);
        var instancia = f.Texto("Instancia (UltraMsg / Evolution)", _cfg.WhatsAppInstancia, 1);
        var urlBase = f.Texto("URL base (Evolution o personalizada)", _cfg.WhatsAppUrlBase, 0, 2);
        // The message template allows line breaks; the placeholders it may contain are listed in
        // the label.
        var mensaje = f.Texto("Mensaje. Variables: {cliente} {empresa} {documento} {numero} {total}", _cfg.WhatsAppMensaje, 0, 2);
        mensaje.TextWrapping = TextWrapping.Wrap;
        mensaje.AcceptsReturn = true;
        mensaje.Height = 70;
        f.Nota("Modo gratis: se abre WhatsApp con el mensaje y se muestra el PDF para adjuntarlo. Los modos API envían el PDF solos y requieren una cuenta con el proveedor.");
        _aplicar.Add(() =>
        {
            _cfg.WhatsAppProveedor = (string)proveedor.SelectedValue!;
            _cfg.WhatsAppCodigoPais = pais.Text.Trim();
            _cfg.WhatsAppVersionMeta = version.Text.Trim();
            _cfg.WhatsAppToken = token.Password.Trim();
            _cfg.WhatsAppPhoneNumberId = phoneId.Text.Trim();
            _cfg.WhatsAppInstancia = instancia.Text.Trim();
            _cfg.WhatsAppUrlBase = urlBase.Text.Trim();
            _cfg.WhatsAppMensaje = mensaje.Text.Trim();
            // Every provider other than walink needs a token, and meta also needs the phone number
            // ID.
            if (_cfg.WhatsAppProveedor != "walink" && _cfg.WhatsAppToken.Length == 0) { return "WhatsApp: el modo API necesita el token."; }
            if (_cfg.WhatsAppProveedor == "meta" && _cfg.WhatsAppPhoneNumberId.Length == 0) { return "WhatsApp: Meta necesita el Phone number ID."; }
            return null;
        });
        return f.Contenido;
    }

    private UIElement PestañaContabilidad()
    {
        var f = new Formulario();
        f.Titulo("Cuentas de los asientos automáticos (PCGE)");
        (string titulo, Func<string> valor, Action<string> asignar)[] cuentas =
        {
            ("Caja (efectivo)", () => _cfg.CtaCaja, v => _cfg.CtaCaja = v),
            ("Bancos, Yape, tarjeta, transferencias", () => _cfg.CtaBancos, v => _cfg.CtaBancos = v),
            ("Clientes (por cobrar)", () => _cfg.CtaClientes, v => _cfg.CtaClientes = v),
            ("IGV", () => _cfg.CtaIgv, v => _cfg.CtaIgv = v),
            ("ICBPER", () => _cfg.CtaIcbper, v => _cfg.CtaIcbper = v),
            ("Ventas", () => _cfg.CtaVentas, v => _cfg.CtaVentas = v),
            ("Proveedores (por pagar)", () => _cfg.CtaProveedores, v => _cfg.CtaProveedores = v),
            ("Compras de mercadería", () => _cfg.CtaCompras, v => _cfg.CtaCompras = v),
            ("Inventario (mercaderías)", () => _cfg.CtaInventario, v => _cfg.CtaInventario = v),
            ("Variación de existencias", () => _cfg.CtaVariacion, v => _cfg.CtaVariacion = v),
            ("Costo de ventas", () => _cfg.CtaCostoVentas, v => _cfg.CtaCostoVentas = v),
            ("Otros ingresos", () => _cfg.CtaOtrosIngresos, v => _cfg.CtaOtrosIngresos = v),
            ("Otros gastos", () => _cfg.CtaOtrosEgresos, v => _cfg.CtaOtrosEgresos = v),
            ("Contrapartida de ingresos/retiros de caja", () => _cfg.CtaFondosCaja, v => _cfg.CtaFondosCaja = v)
        };
        // Each account is a title with a getter and a setter on _cfg, so one expression builds the
        // boxes and one loop writes them back. i % 2 alternates left and right columns, which puts
        // two accounts on each row.
        var cajas = cuentas.Select((c, i) => (c, caja: f.Texto(c.titulo, c.valor(), i % 2))).ToList();
        f.Nota("Valores por defecto del Plan Contable General Empresarial. Confírmelos con su contador; si usa una cuenta nueva, agréguela en Contabilidad → Plan de cuentas.");
        _aplicar.Add(() =>
        {
            // Stops at the first invalid code; accounts earlier in the table have already been
            // written to _cfg by then.
            foreach (var (c, caja) in cajas)
            {
                var valor = caja.Text.Trim();
                // A code must be 2 to 10 ASCII digits: "40111" passes, while "4011-1" and "4"
                // fail.
                if (valor.Length is < 2 or > 10 || !valor.All(char.IsAsciiDigit))
                {
                    return $"Contabilidad: \"{c.titulo}\" debe ser un código de 2 a 10 dígitos.";
                }
                c.asignar(valor);
            }
            return null;
        });
        return f.Contenido;
    }

    private UIElement PestañaConsultas()
    {
        var f = new Formulario();
        f.Titulo("Consulta de DNI (RENIEC) y RUC (SUNAT)");
        var proveedores = PuntoVenta.Data.Servicios.ServicioConsultaDocumento.Proveedores.Select(p => (p.Valor, p.Nombre)).ToList();
        var proveedor = f.Combo("Servicio principal", proveedores, _cfg.ConsultaProveedor, 0);
        var url = f.Texto("URL base", _cfg.ConsultaUrlBase, 1);
        var token = f.Clave("Token del servicio principal", _cfg.ConsultaToken, 0, 2);
        f.Titulo("Servicio de respaldo (opcional)");
        // The backup list puts an empty-valued "Sin respaldo" option before the same providers as
        // the main service.
        var respaldo = f.Combo("Servicio de respaldo",
            new[] { ("", "Sin respaldo") }.Concat(proveedores).ToArray(), _cfg.ConsultaRespaldoProveedor, 0);
        var urlRespaldo = f.Texto("URL base", _cfg.ConsultaRespaldoUrlBase, 1);
        var tokenRespaldo = f.Clave("Token del respaldo", _cfg.ConsultaRespaldoToken, 0, 2);
        // The test number is used only by the Probar button and is not stored.
        var numero = f.Texto("Probar con un DNI o RUC", "", 0);
        var probar = new Button { Content = "Probar consulta", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 26, 0, 0) };
        f.Poner(probar, 1);
        f.Nota("Si el principal no responde se pregunta al respaldo. Sin token o sin internet el cajero registra el nombre a mano: la venta nunca se detiene por la consulta. URL habitual: apiperu → https://apiperu.dev/api · decolecta → https://api.decolecta.com/v1 (apis.net.pe → https://api.apis.net.pe/v2).");
        probar.Click += async (_, _) =>
        {
            // Applies the screen values first so the test query uses the providers and tokens as
            // typed.
            AplicarCambiosSinValidar();
            var servicio = new ServicioConsultaDocumento(Comprobantes.Http, _cfg);
            var resultado = await servicio.ConsultarAsync(numero.Text);
            MessageBox.Show(this, resultado.Datos == null ? resultado.Error! :
                $"{resultado.Datos.Nombre}\n{resultado.Datos.Direccion}\n{resultado.Datos.Estado} {resultado.Datos.Condicion}\n{resultado.Datos.Advertencia}",
                "Consulta", MessageBoxButton.OK, resultado.Datos == null ? MessageBoxImage.Warning : MessageBoxImage.Information);
        };
        _aplicar.Add(() =>
        {
            // Falls back to "apiperu" as the main provider and to no backup if a combo has no
            // value.
            _cfg.ConsultaProveedor = (string)proveedor.SelectedValue! ?? "apiperu";
            _cfg.ConsultaUrlBase = url.Text.Trim();
            _cfg.ConsultaToken = token.Password.Trim();
            _cfg.ConsultaRespaldoProveedor = (string)respaldo.SelectedValue! ?? "";
            _cfg.ConsultaRespaldoUrlBase = urlRespaldo.Text.Trim();
            _cfg.ConsultaRespaldoToken = tokenRespaldo.Password.Trim();
            // A backup provider is accepted only together with its own token.
            if (_cfg.ConsultaRespaldoProveedor.Length > 0 && _cfg.ConsultaRespaldoToken.Length == 0)
            {
                return "Consultas: el servicio de respaldo necesita su token.";
            }
            return null;
        });
        return f.Contenido;
    }

    /// <summary>
    /// Runs every closure and discards their messages, so the test buttons can use the values on
    /// screen. A closure that finds an invalid field returns before writing the fields after it,
    /// and those fields keep their earlier values in _cfg.
    /// </summary>
    private void AplicarCambiosSinValidar()
    {
        foreach (var aplicar in _aplicar)
        {
            aplicar();
        }
    }

    private async Task GuardarAsync()
    {
        // Hides any earlier error before validating again.
        _error.Visibility = Visibility.Collapsed;
        foreach (var aplicar in _aplicar)
        {
            // The first closure that returns a message stops the save. The later closures do not
            // run and nothing is written to the database.
            if (aplicar() is { } error)
            {
                Ui.MostrarError(_error, _errorTexto, error);
                return;
            }
        }
        // The context is disposed before the reload, which reads the configuration through its own
        // access.
        await using (var db = Sesion.NuevoContexto())
        {
            await _cfg.GuardarAsync(db, Sesion.Usuario!.Id);
        }
        // Reloading makes the session settings reflect what was actually stored, replacing the
        // live object that CopiarConfiguracion copied from.
        await Sesion.RecargarConfiguracionAsync();
        // Comprobantes.OlvidarCertificado is called after the reload, since the certificate path
        // or password may have changed.
        Comprobantes.OlvidarCertificado();
        MessageBox.Show(this, "Configuración guardada.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
        Close();
    }

    /// <summary>
    /// Wraps each tab's form in a ScrollViewer with an automatic vertical bar. A disabled tab still
    /// shows its header but cannot be selected.
    /// </summary>
    private static TabItem Pestaña(string titulo, UIElement contenido, bool habilitada) =>
        new()
        {
            Header = titulo, IsEnabled = habilitada,
            Content = new ScrollViewer { Content = contenido, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(14) }
        };

    /// <summary>
    /// Makes a shallow copy through reflection: each public property with a setter is read from the
    /// source and set on a new instance. Reference-typed values end up as the same instances in
    /// both objects, and properties without a setter keep the new instance's defaults.
    /// </summary>
    private static ConfiguracionSistema CopiarConfiguracion(ConfiguracionSistema origen)
    {
        var copia = new ConfiguracionSistema();
        foreach (var propiedad in typeof(ConfiguracionSistema).GetProperties().Where(p => p.CanWrite))
        {
            propiedad.SetValue(copia, propiedad.GetValue(origen));
        }
        return copia;
    }

    /// <summary>
    /// Toma la serie de una caja de texto, valida que sea alfanumérica de 4 con la inicial de su tipo
    /// (B boleta, F factura, R retención, P percepción, T/V guía) y la asigna con el <paramref name="asignar"/> dado.
    /// Devuelve el mensaje de error o, si está bien, null.
    /// </summary>
    internal static string? AsignarSerie(System.Windows.Controls.TextBox caja, char inicial, string nombre, System.Action<string> asignar)
    {
        // The text is trimmed and upper-cased before checking, so " r001" with initial 'R' is
        // stored as "R001", while "R01" or "P001" for 'R' return the message.
        var serie = caja.Text.Trim().ToUpperInvariant();
        if (serie.Length != 4 || serie[0] != inicial || !serie.All(char.IsAsciiLetterOrDigit))
        {
            return $"SUNAT: la serie de {nombre} debe tener 4 caracteres y empezar con {inicial}.";
        }
        asignar(serie);
        return null;
    }

    /// <summary>Panel de formulario de dos columnas con etiquetas encima de cada control.</summary>
    private sealed class Formulario
    {
        /// <summary>
        /// Grid with two equal star columns separated by a fixed gap column. Rows are added on
        /// demand as fields are placed.
        /// </summary>
        private readonly Grid _grid = new();
        /// <summary>
        /// Index of the current row; starting at -1 makes the first Poner create row 0.
        /// </summary>
        private int _fila = -1;
        /// <summary>
        /// Logical column of the last placed element, with 2 meaning full width. Starting at 2
        /// forces the first element onto a new row.
        /// </summary>
        private int _columnaUsada = 2;

        public Formulario()
        {
            _grid.ColumnDefinitions.Add(new ColumnDefinition());
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            _grid.ColumnDefinitions.Add(new ColumnDefinition());
        }

        public UIElement Contenido => _grid;

        /// <summary>
        /// Places one element on the grid by logical column (0 left, 1 right) and width (2 spans
        /// the whole row).
        /// </summary>
        public void Poner(UIElement e, int columna, int ancho = 1)
        {
            // A new row starts for every left-column or full-width element, and for a right-column
            // element when the previous one was already on the right or full width. Example:
            // Texto(…, 0) opens row 3, Texto(…, 1) shares row 3, and a second Texto(…, 1) opens
            // row 4.
            if (columna == 0 || _columnaUsada >= columna)
            {
                _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                _fila++;
            }
            Grid.SetRow(e, _fila);
            // Logical column 1 maps to grid column 2, skipping the gap column.
            Grid.SetColumn(e, columna == 0 ? 0 : 2);
            // Full-width elements span all three grid columns, gap included.
            Grid.SetColumnSpan(e, ancho == 2 ? 3 : 1);
            _grid.Children.Add(e);
            // Recording 2 after a full-width element makes the next element start a new row, even
            // one placed in the right column.
            _columnaUsada = ancho == 2 ? 2 : columna;
        }

        public void Titulo(string texto) =>
            Poner(new TextBlock { Text = texto, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 2), TextWrapping = TextWrapping.Wrap }, 0, 2);

        public void Nota(string texto) =>
            Poner(new TextBlock
            {
                Text = texto, Foreground = Ui.Recurso("TintaSuave"), FontSize = 13, Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap
            }, 0, 2);

        /// <summary>
        /// Stacks the label above the control, places the pair, and returns the control so the tab
        /// closures can read it later.
        /// </summary>
        private T Campo<T>(string etiqueta, T control, int columna, int ancho) where T : UIElement
        {
            Poner(new StackPanel { Children = { Ui.Etiqueta(etiqueta), control } }, columna, ancho);
            return control;
        }

        public TextBox Texto(string etiqueta, string valor, int columna, int ancho = 1) =>
            Campo(etiqueta, new TextBox { Text = valor, FontSize = 15 }, columna, ancho);

        public PasswordBox Clave(string etiqueta, string valor, int columna, int ancho = 1) =>
            Campo(etiqueta, new PasswordBox { Password = valor, FontSize = 15 }, columna, ancho);

        public CheckBox Check(string texto, bool valor, int columna)
        {
            // The top margin lowers the checkbox toward the level of the input boxes beside it,
            // which sit under a label.
            var c = new CheckBox { Content = texto, IsChecked = valor, Margin = new Thickness(0, 28, 0, 0) };
            Poner(c, columna);
            return c;
        }

        public ComboBox Combo(string etiqueta, IReadOnlyList<(string codigo, string nombre)> opciones, string? seleccion, int columna, int ancho = 1)
        {
            // Items are Tuple objects, so DisplayMemberPath shows Item2 (the name) and
            // SelectedValuePath returns Item1 (the code).
            var combo = new ComboBox { DisplayMemberPath = "Item2", SelectedValuePath = "Item1", FontSize = 15 };
            foreach (var (codigo, nombre) in opciones)
            {
                combo.Items.Add(Tuple.Create(codigo, nombre));
            }
            // A null or unknown selection leaves SelectedIndex at -1, and the first option is then
            // chosen. So SelectedValue is set whenever there is at least one option, which the
            // casts with ! in the tab closures rely on.
            combo.SelectedValue = seleccion;
            if (combo.SelectedIndex < 0) { combo.SelectedIndex = 0; }
            return Campo(etiqueta, combo, columna, ancho);
        }
    }
}
