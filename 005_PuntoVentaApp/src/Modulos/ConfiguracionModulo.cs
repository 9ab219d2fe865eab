/*
 * Builds the settings screen as a grid of cards, each listing links whose enabled state comes from
 * session privileges read every time the module is shown. AlMostrarAsync rebuilds all cards, and
 * Tarjeta turns each (text, enabled, action) tuple into a clickable row. A click runs its action
 * synchronously. Actions that start asynchronous work store their task in _pendiente, so the click
 * handler can await it before reloading the session configuration and refreshing the main window
 * header. Destructive actions ask for confirmation and report results or exceptions in message
 * boxes. Restore and start-from-zero close the application when they succeed.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

using Microsoft.EntityFrameworkCore;
namespace PuntoVenta.App.Modulos;

/// <summary>
/// Configuración: panel con tarjetas y enlaces agrupados por tema.
/// Cada enlace abre la ventana de configuración ya posicionada en su sección
/// (o ejecuta una acción). Los enlaces sin privilegio se ven apagados.
/// </summary>
public sealed class ConfiguracionModulo : UserControl, IModulo
{
    private const string ColorModulo = "#155C7A";

    // Tarea de la última acción asíncrona lanzada desde un enlace, para esperarla antes de refrescar.
    private Task? _pendiente;

    public string Titulo => "Configuración";
    /// <summary>
    /// The window is looked up on each read, so it is whatever window currently hosts the control.
    /// The ! assumes the control is already inside a window when a link or dialog uses it.
    /// </summary>
    private Window Dueño => Window.GetWindow(this)!;

    /// <summary>
    /// Starts with three columns; the SizeChanged handler in the constructor switches between two
    /// and three.
    /// </summary>
    private readonly UniformGrid _tarjetas = new()
    {
        Columns = 3,
        Margin = new Thickness(14,12,4,14),
    };

    public ConfiguracionModulo()
    {
        DockPanel contenido = new();
        // The band is docked at the top. The scroll viewer is added last, so it fills the
        // remaining space because DockPanel's LastChildFill defaults to true.
        Border banda = Piezas.Banda("Configuración", ColorModulo, out _);
        DockPanel.SetDock(banda, Dock.Top);
        contenido.Children.Add(banda);

        contenido.Children.Add(new ScrollViewer
        {
            Content = _tarjetas,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });

        Content = contenido;
        // For example, a width of 850 gives 2 columns, while 900 or more gives 3.
        SizeChanged += (_, e) => _tarjetas.Columns = e.NewSize.Width < 900 ? 2 : 3;
    }

    /// <summary>
    /// Clears and rebuilds every card on each show, so privilege changes made since the last visit
    /// take effect. Four privileges are read once into locals, and sunat_ver is queried inline. All
    /// the work is synchronous, so an already completed task is returned.
    /// </summary>
    public Task AlMostrarAsync()
    {
        _tarjetas.Children.Clear();
        bool empresa = Sesion.Puede("config_empresa");
        bool sistema = Sesion.Puede("config_sistema");
        bool usuarios = Sesion.Puede("usuarios_administrar");
        bool productos = Sesion.Puede("productos_editar");

        // Several links share one tab index; the link text names the content, and the index
        // decides which tab opens.
        Tarjeta("Empresa",
            ("Datos de la empresa (RUC, razón social, dirección)", empresa, () => AbrirConfiguracion(ConfiguracionWindow.PestañaEmpresaIndice)),
            ("Logo y mensaje del ticket", empresa, () => AbrirConfiguracion(ConfiguracionWindow.PestañaEmpresaIndice)),
            ("Descargar manual de usuario (PDF)", true, () => AbrirConfiguracion(ConfiguracionWindow.PestañaEmpresaIndice)),
            ("WhatsApp para envío de comprobantes", sistema, () => AbrirConfiguracion(ConfiguracionWindow.PestañaWhatsAppIndice)));

        // The comprobantes status link opens its own modal window instead of a configuration tab.
        // The dialog result is discarded because the lambda is used as an Action.
        Tarjeta("SUNAT y comprobantes",
            ("Facturación electrónica y certificado digital", sistema, () => AbrirConfiguracion(ConfiguracionWindow.PestañaSunatIndice)),
            ("Guía de remisión electrónica (API GRE)", sistema, () => AbrirConfiguracion(ConfiguracionWindow.PestañaSunatIndice)),
            ("Series de numeración e IGV / ICBPER", sistema, () => AbrirConfiguracion(ConfiguracionWindow.PestañaComprobantesIndice)),
            ("Estado de comprobantes y cola de envío", Sesion.Puede("sunat_ver"),
                () => new ComprobantesWindow { Owner = Dueño }.ShowDialog()));

        Tarjeta("Impresión",
            ("Impresora y tamaño de ticket (80 / 58 mm)", sistema, () => AbrirConfiguracion(ConfiguracionWindow.PestañaImpresionIndice)),
            ("Cajón de dinero", sistema, () => AbrirConfiguracion(ConfiguracionWindow.PestañaImpresionIndice)),
            ("Formato de comprobante (A4 o ticket)", sistema, () => AbrirConfiguracion(ConfiguracionWindow.PestañaImpresionIndice)));

        Tarjeta("Giros de negocio",
            ("Activar farmacia, restaurante, hotel, etc.", sistema, () => AbrirConfiguracion(ConfiguracionWindow.PestañaComprobantesIndice)),
            ("Farmacia / botica (DIGEMID)", sistema, () => AbrirConfiguracion(ConfiguracionWindow.PestañaComprobantesIndice)),
            ("Fidelización y bonos", sistema, () => AbrirConfiguracion(ConfiguracionWindow.PestañaComprobantesIndice)),
            ("Contabilidad (cuentas de los asientos)", sistema, () => AbrirConfiguracion(ConfiguracionWindow.PestañaContabilidadIndice)));

        Tarjeta("Usuarios y consultas",
            ("Cajeros y privilegios", usuarios, () => new UsuariosWindow { Owner = Dueño }.ShowDialog()),
            ("Cambiar mi clave", true, () => CambiarClaveDialog.Mostrar(Dueño)),
            ("Consultas DNI / RUC (RENIEC / SUNAT)", sistema, () => AbrirConfiguracion(ConfiguracionWindow.PestañaConsultasIndice)),
            ("Lector de códigos de barras", true, () =>
                MessageBox.Show(Dueño, "El lector funciona como un teclado: no requiere configuración.\nEscanee en el campo de código de la pantalla de Ventas.", "Lector de códigos")));

        // Links that start asynchronous work assign their task to _pendiente instead of awaiting
        // it. The click handler then awaits that task before it refreshes.
        Tarjeta("Avanzado",
            ("Recalcular stock desde el kardex", productos, () => _pendiente = RecalcularAsync()),
            ("Tareas programadas (cola SUNAT)", Sesion.Puede("sunat_ver"), TareasProgramadas),
            ("Cómo funciona el modo sin internet", true, () =>
                MessageBox.Show(Dueño, "El sistema trabaja sin internet: las ventas se guardan en esta PC y los comprobantes electrónicos quedan en cola.\n"
                    + "Cuando vuelve la conexión, la cola los envía sola (cada minuto) con reintentos 1 min · 5 min · 15 min · 1 h · 6 h.", "Modo sin internet")),
            ("Ayuda de teclado (F1)", true, () => AyudaTecladoDialog.Mostrar(Dueño, "Configuración")),
            ("Acerca de FACTUREPOS", true, () => AcercaDeDialog.Mostrar(Dueño)));

        // Datos de prueba: rellenar / limpiar catálogo y movimientos para demostrar.
        Tarjeta("Datos de prueba (demostración)",
            ("Crear 30 productos de prueba por rubro", productos, () => _pendiente = CrearProductosPruebaAsync()),
            ("Limpiar productos (dejar el catálogo en 0)", productos, () => _pendiente = LimpiarProductosAsync()),
            ("Limpiar movimientos (stock a 0)", productos, () => _pendiente = LimpiarMovimientosAsync()));

        // Respaldar and Restaurar are passed as method groups. The data-folder path is wrapped in
        // quotes so explorer.exe receives it as one argument even when it contains spaces.
        Tarjeta("Mantenimiento de datos",
            ("Respaldar ahora", sistema, Respaldar),
            ("Restaurar respaldo", sistema, Restaurar),
            ("Importar productos desde Excel/CSV", productos, () => Navegar("productos.importar")),
            ("Abrir carpeta de datos", sistema, () =>
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{Sesion.CarpetaDatos}\"") { UseShellExecute = true }))
            ,
            ("Borrar datos de prueba (empezar de cero)", sistema, () => _pendiente = EmpezarDeCeroAsync()));

        return Task.CompletedTask;
    }

    /// <summary>
    /// Reports every key as unhandled, so the caller keeps processing all keystrokes.
    /// </summary>
    public Task<bool> TeclaAsync(Key tecla, ModifierKeys mod) => Task.FromResult(false);

    /// <summary>Una tarjeta con un título y la lista de enlaces. Los
    /// enlaces deshabilitados se muestran apagados y no responden.</summary>
    private void Tarjeta(string titulo, params (string texto, bool habilitado, Action accion)[] enlaces)
    {
        // Each card is a vertical stack: a tinted title border, then one DockPanel row per link.
        // Cards are added to the grid in call order, filling each row of columns left to right.
        StackPanel caja = new();
        caja.Children.Add(new Border
        {
            Background = Ui.Recurso("MarcaFila"),
            BorderBrush = Ui.Recurso("MarcaSuave"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 9, 14, 9),
            Margin = new Thickness(0, 0, 0, 10),
            Child = new TextBlock
            {
                Text = titulo,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Recurso("Tinta"),
            },
        });

        foreach ((string texto, bool habilitado, Action accion) in enlaces)
        {
            DockPanel fila = new() { Margin = new Thickness(6, 3, 6, 3) };

            // The bullet uses a darker brush for enabled links and the border colour for disabled
            // ones.
            System.Windows.Shapes.Ellipse punto = new()
            {
                Width = 5,
                Height = 5,
                Fill = Ui.Recurso(habilitado ? "TintaSecundaria" : "Borde"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            };
            DockPanel.SetDock(punto, Dock.Left);
            fila.Children.Add(punto);

            // Disabled links get the arrow cursor and an explanatory tooltip. They never receive
            // event handlers, so clicking them does nothing.
            TextBlock enlace = new()
            {
                Text = texto,
                FontSize = 13.5,
                TextWrapping = TextWrapping.Wrap,
                Cursor = habilitado ? Cursors.Hand : Cursors.Arrow,
                Foreground = Ui.Recurso(habilitado ? "Tinta" : "TintaSuave"),
                ToolTip = habilitado ? null : "Su usuario no tiene este privilegio",
            };
            if (habilitado)
            {
                // El subrayado no va siempre; aparece al pasar el mouse.
                enlace.MouseEnter += (_, _) => { enlace.Foreground = Ui.Recurso("MarcaTexto"); enlace.TextDecorations = TextDecorations.Underline; };
                enlace.MouseLeave += (_, _) => { enlace.Foreground = Ui.Recurso("Tinta"); enlace.TextDecorations = null; };
                // The order matters: run the action, await any task it left in _pendiente, then
                // reload configuration and refresh the header. This way the refresh sees data
                // changed by the action.
                enlace.MouseLeftButtonUp += async (_, _) =>
                {
                    // Modal dialogs opened by the action block here until they close, so the
                    // refresh below runs afterwards.
                    accion();
                    // The field is cleared before awaiting, so a later click whose action starts
                    // no task does not await this one again.
                    if (_pendiente is { } tarea) { _pendiente = null; await tarea; }
                    // Las acciones pueden haber cambiado el catálogo, la razón social o el modo
                    // del sistema: se recarga la configuración y se refresca el encabezado.
                    await Sesion.RecargarConfiguracionAsync();
                    (Dueño as PrincipalWindow)?.ActualizarEncabezado();
                };
            }
            fila.Children.Add(enlace);
            caja.Children.Add(fila);
        }

        // The card body is wrapped in a white rounded border. Its right and bottom margins space
        // it from neighbouring cards.
        _tarjetas.Children.Add(new Border
        {
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = Ui.Recurso("Borde"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 16, 16, 18),
            Margin = new Thickness(0, 0, 10, 10),
            Child = caja,
        });
    }

    /// <summary>
    /// Does nothing unless hosted in PrincipalWindow. The navigation task is not awaited, so the
    /// caller's configuration reload can run while navigation is still in progress.
    /// </summary>
    private void Navegar(string idMenu)
    {
        if (Dueño is PrincipalWindow win) win.NavegarAsync(idMenu);
    }

    /// <summary>Abre la ventana de configuración ya posicionada en su
    /// pestaña y refresca el encabezado al cerrar.</summary>
    private void AbrirConfiguracion(int pestaña)
    {
        // ShowDialog blocks until the configuration window closes. The header is then refreshed
        // once here and again by the click handler after the configuration reload.
        new ConfiguracionWindow(pestaña) { Owner = Dueño }.ShowDialog();
        (Dueño as PrincipalWindow)?.ActualizarEncabezado();
    }

    /// <summary>
    /// Navigates to the inventory report first, then runs the recalculation, awaiting each step in
    /// turn. It returns without doing anything when the host is not a PrincipalWindow.
    /// </summary>
    private async Task RecalcularAsync()
    {
        Window owner = Dueño;
        if (owner is not PrincipalWindow win) return;
        await win.NavegarAsync("inventario.reporte");
        await win.RecalcularStockAsync();
    }

    private void TareasProgramadas()
    {
        // The time is shown day-first with seconds. When the background service has not run yet,
        // the fallback text is shown instead.
        string ultimo = ServicioSunatSegundoPlano.UltimaEjecucion?.ToString("dd/MM/yyyy HH:mm:ss") ?? "todavía no se ejecuta";
        MessageBox.Show(Dueño,
            "Cada minuto, en segundo plano:\n"
            + "• Envía facturas y notas de crédito de factura.\n"
            + "• Arma y envía el resumen diario de boletas y consulta sus tickets.\n"
            + "• Envía las guías de remisión y consulta su estado.\n\n"
            + $"Última ejecución: {ultimo}\nResultado: {ServicioSunatSegundoPlano.UltimoResultado}",
            "Tareas programadas", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Re-checks config_sistema even though the link is enabled by the same privilege, so the
    /// method refuses on its own if called another way. Two separate Yes/No prompts, each
    /// defaulting to No, must both be answered Yes.
    /// </summary>
    private async Task EmpezarDeCeroAsync()
    {
        if (!Sesion.Puede("config_sistema"))
        {
            MessageBox.Show(Dueño, "Solo un administrador puede borrar los datos.", "Empezar de cero");
            return;
        }

        MessageBoxResult r = MessageBox.Show(Dueño,
            "Esto BORRARÁ todos los datos de prueba: productos, clientes, ventas, compras, inventario, almacenes y la configuración.\n\n"
            + "El sistema quedará como recién instalado (usuario admin, clave admin). "
            + "Antes se guarda un respaldo automático.\n\n¿Desea continuar?",
            "Empezar de cero", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (r != MessageBoxResult.Yes) return;

        MessageBoxResult r2 = MessageBox.Show(Dueño,
            "Confirme una vez más: se borrarán TODOS los datos y no se puede deshacer (salvo restaurando el respaldo).\n\n¿Borrar y empezar de cero?",
            "Empezar de cero", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (r2 != MessageBoxResult.Yes) return;

        try
        {
            // Respaldo de seguridad antes de borrar.
            try { ServicioRespaldo.Respaldar(Sesion.RutaBaseDatos, Path.Combine(Sesion.CarpetaDatos, "respaldos")); }
            catch (Exception exRespaldo)
            {
                // If the safety backup throws, the method returns here before any data is deleted.
                MessageBox.Show(Dueño, "No se pudo guardar el respaldo; no se borró ningún dato: " + exRespaldo.Message,
                    "Empezar de cero", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The context is disposed as soon as the wipe finishes, before the marker file is
            // written and the application shuts down.
            await using (PuntoVentaDbContext db = Sesion.NuevoContexto())
            {
                await ServicioMantenimiento.EmpezarDeCeroAsync(db);
            }

            // Only IOException is ignored here. Other exceptions from the write reach the outer
            // catch and are reported as a failure to delete, even though the data was already
            // wiped.
            try { File.WriteAllText(App.MarcadorPrimeraVez, ""); } catch (IOException) { /* no crítico */ }

            MessageBox.Show(Dueño,
                "Listo. El sistema quedó vacío y como recién instalado.\nAhora se cerrará; vuelva a abrirlo e ingrese con usuario \"admin\" y clave \"admin\".",
                "Empezar de cero", MessageBoxButton.OK, MessageBoxImage.Information);
            // The session now refers to deleted users and configuration, so the application closes
            // instead of continuing.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            MessageBox.Show(Dueño, "No se pudo borrar los datos: " + ex.Message, "Empezar de cero", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Crea 30 productos de prueba por rubro y
    /// muestra un resumen de lo que quedó anotado por cada uno.</summary>
    private async Task CrearProductosPruebaAsync()
    {
        // Checks productos_editar itself, matching the privilege that enables the link.
        if (!Sesion.Puede("productos_editar"))
        {
            MessageBox.Show(Dueño, "Su usuario no puede crear productos.", "Datos de prueba");
            return;
        }

        // The context is created before the prompt so the service can supply the totals shown in
        // it. The using declaration disposes it when the method ends, including when the user
        // answers No.
        await using PuntoVentaDbContext db = Sesion.NuevoContexto();
        ServicioDatosPrueba svc = new(db);

        // This prompt defaults to Yes, unlike the deletion prompts, which default to No.
        MessageBoxResult r = MessageBox.Show(Dueño,
            $"Se crearán {svc.TotalProductos} productos de prueba ({svc.TotalRubros} rubros × 30) con stock, para demostrar el sistema.\n\n"
            + "Después puede limpiarlos con \"Limpiar productos\". ¿Continuar?",
            "Crear productos de prueba", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
        if (r != MessageBoxResult.Yes) return;

        try
        {
            // The created data is attributed to the logged-in user's id. The service returns a
            // summary text that is shown as is.
            string resumen = await svc.CrearProductosAsync(Sesion.Usuario.Id);
            MessageBox.Show(Dueño, resumen, "Crear productos de prueba", MessageBoxButton.OK, MessageBoxImage.Information);
            (Dueño as PrincipalWindow)?.ActualizarEncabezado();
        }
        catch (Exception ex)
        {
            MessageBox.Show(Dueño, "No se pudieron crear los productos: " + ex.Message, "Crear productos de prueba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Borra el catálogo de productos y sus movimientos (deja el catálogo en 0).</summary>
    private async Task LimpiarProductosAsync()
    {
        // Same privilege check as the other test-data actions.
        if (!Sesion.Puede("productos_editar"))
        {
            MessageBox.Show(Dueño, "Su usuario no puede borrar productos.", "Datos de prueba");
            return;
        }
        MessageBoxResult r = MessageBox.Show(Dueño,
            "Esto BORRARÁ todos los productos y sus movimientos de inventario. El catálogo quedará en cero.\n\n"
            + "No se tocan la configuración, los usuarios ni los clientes. ¿Continuar?",
            "Limpiar productos", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (r != MessageBoxResult.Yes) return;

        try
        {
            // Unlike product creation, the context is opened only after confirmation and inside
            // the try, so a failure to open it is also reported.
            await using PuntoVentaDbContext db = Sesion.NuevoContexto();
            string resumen = await new ServicioDatosPrueba(db).LimpiarProductosAsync();
            MessageBox.Show(Dueño, resumen, "Limpiar productos", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Dueño, "No se pudo limpiar: " + ex.Message, "Limpiar productos", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Borra los movimientos de inventario (kardex, almacenes, traslados,
    /// lotes) para dejar el stock en cero, conservando los productos.</summary>
    private async Task LimpiarMovimientosAsync()
    {
        // Uses the same guard, confirmation and reporting pattern as LimpiarProductosAsync, but
        // calls the movement-clearing operation.
        if (!Sesion.Puede("productos_editar"))
        {
            MessageBox.Show(Dueño, "Su usuario no puede borrar movimientos.", "Datos de prueba");
            return;
        }
        MessageBoxResult r = MessageBox.Show(Dueño,
            "Esto BORRARÁ los movimientos de inventario (kardex, almacenes, traslados y lotes) y dejará el stock de todos los productos en cero.\n\n"
            + "Los productos se conservan. ¿Continuar?",
            "Limpiar movimientos", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (r != MessageBoxResult.Yes) return;

        try
        {
            await using PuntoVentaDbContext db = Sesion.NuevoContexto();
            string resumen = await new ServicioDatosPrueba(db).LimpiarMovimientosAsync();
            MessageBox.Show(Dueño, resumen, "Limpiar movimientos", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Dueño, "No se pudo limpiar: " + ex.Message, "Limpiar movimientos", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Runs without confirmation because it only adds a file. The service returns the destination
    /// path, and Conservar is the retention count shown to the user.
    /// </summary>
    private void Respaldar()
    {
        string carpeta = Path.Combine(Sesion.CarpetaDatos, "respaldos");
        try
        {
            string destino = ServicioRespaldo.Respaldar(Sesion.RutaBaseDatos, carpeta);
            MessageBox.Show(Dueño,
                $"Respaldo verificado y guardado en:\n{destino}\n\n"
                + $"Se conservan los últimos {ServicioRespaldo.Conservar}. "
                + "Copie esta carpeta a una USB o a la nube regularmente.",
                "Respaldo", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Dueño, "No se pudo respaldar: " + ex.Message, "Respaldo",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Restaurar()
    {
        // Opens in the same backups folder that Respaldar writes to and shows only .db files.
        OpenFileDialog dlg = new()
        {
            Filter = "Respaldo (*.db)|*.db",
            InitialDirectory = Path.Combine(Sesion.CarpetaDatos, "respaldos"),
            Title = "Elegir respaldo",
        };
        // ShowDialog returns a nullable bool; only an explicit true continues, and cancelling or
        // closing returns false or null.
        if (dlg.ShowDialog(Dueño) != true) return;

        MessageBoxResult r = MessageBox.Show(Dueño,
            "Se reemplazarán TODOS los datos actuales por los del respaldo elegido.\n"
            + "Antes se guardará una copia de los datos actuales.\n\n¿Continuar?",
            "Restaurar", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (r != MessageBoxResult.Yes) return;

        try
        {
            // The service copies the current data aside before replacing it and returns the path
            // of that copy for the message.
            string copia = ServicioRespaldo.Restaurar(dlg.FileName, Sesion.RutaBaseDatos,
                Path.Combine(Sesion.CarpetaDatos, "respaldos"));
            MessageBox.Show(Dueño,
                $"Datos restaurados. Copia de los datos anteriores: {copia}\n\nEl sistema se cerrará; vuelva a abrirlo.",
                "Restaurar", MessageBoxButton.OK, MessageBoxImage.Information);
            // The open session still reflects the replaced database, so the application closes and
            // must be reopened.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            MessageBox.Show(Dueño, "No se pudo restaurar: " + ex.Message, "Restaurar",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
