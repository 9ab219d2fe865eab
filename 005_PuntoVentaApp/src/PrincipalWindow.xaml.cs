/*
 * Builds the main point-of-sale window, which has three parts: a dark sidebar of foldable
 * sections, a top bar and a host. The top bar shows the page path, the company context, a clock,
 * the electronic-invoicing status chip and a search button, and the host shows one module page at
 * a time. ConstruirMenu declares every section as a Grupo of Entrada items, and AgregarGrupo turns
 * each one into header and row controls. AbrirAsync is the single path by which clicks, Ctrl+digit
 * shortcuts, the command palette and calls from modules open a page. Each module is created once
 * and kept in _modulos, so switching pages swaps the same instance into the host. The highlighted
 * entry, the shown module key and the collapsed flag are shared by the painting, folding and
 * visibility methods.
 */
using System.IO;
using PuntoVenta.App.Modulos;
using PuntoVenta.Core.Peru;
using PuntoVenta.Data.Servicios;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PuntoVenta.App;

// Barra lateral agrupada:
//   · al abrir una sección, las otras se pliegan
//   · Ctrl+Shift+M reduce/expande la barra lateral completa
//   · Ctrl+K abre la paleta de comandos, F1 muestra el teclado
//   · los atajos no globales pasan al módulo activo

/// <summary>Carcasa de navegación: barra lateral de secciones y anfitrión de módulos.</summary>
public sealed class PrincipalWindow : Window
{
    /// <summary>
    /// Preference file in the session data folder. Colapsar writes "1" to it when the sidebar is
    /// reduced and "0" when it is expanded, and the Loaded handler reads it once.
    /// </summary>
    private static string ArchivoLateral =>
        Path.Combine(Sesion.CarpetaDatos, "menu-contraido.txt");
    /// <summary>
    /// Shared sidebar brushes for normal text, hovered text and dimmed shortcut digits.
    /// PintarEncabezado and PintarInactiva put these back once a hover or highlight ends.
    /// </summary>
    private static readonly Brush TextoLateral = Modulos.Piezas.Color("#A7C4D3");
    private static readonly Brush TextoLateralHover = Modulos.Piezas.Color("#DCEBF2");
    private static readonly Brush TeclaLateral = Modulos.Piezas.Color("#5B7F92");

    // ----- menú: cada entrada es una página ya cargada o una abertura bajo demanda -----
    private sealed class Entrada
    {
        /// <summary>
        /// Id is the stable key used by BuscarEntrada, NavegarAsync and the palette. Texto is the
        /// row label and the last part of the page path in the top bar.
        /// </summary>
        public required string Id { get; init; }
        public required string Texto { get; init; }
        /// <summary>
        /// When Modulo is set, the entry places that module in the host and becomes the highlighted
        /// entry. When it is null, the entry only runs Accion and the previous highlight stays.
        /// With both set, the module is shown first and Accion then runs against it.
        /// </summary>
        public string? Modulo { get; init; }
        public Func<Task>? Accion { get; init; }
        /// <summary>
        /// Teclas and MostrarModuloAsync match this by exact text. Each digit from 0 to 9 is given
        /// to exactly one entry in ConstruirMenu.
        /// </summary>
        public string? Atajo { get; init; }           // ej. "1" => Ctrl+1
        /// <summary>
        /// Evaluated again on every visibility refresh, on every open and on every palette build,
        /// so it reads the current session permissions.
        /// </summary>
        public Func<bool>? Visible { get; init; }     // null => siempre visible
        /// <summary>
        /// Left unset until AgregarGrupo assigns them. For a group with a single entry, Fila and
        /// Etiqueta point at the group's own header and label, not at a separate child row.
        /// </summary>
        public Border Fila { get; set; } = null!;
        public Border Riel { get; set; } = null!;
        public TextBlock Etiqueta { get; set; } = null!;
        public Grupo Grupo { get; set; } = null!;
    }

    /// <summary>
    /// A sidebar section made of a clickable header and a panel of child rows. Abierto remembers
    /// that the panel is unfolded even while the reduced sidebar keeps the panel hidden.
    /// </summary>
    private sealed class Grupo
    {
        public required string Texto { get; init; }
        public required string Icono { get; init; }
        /// <summary>
        /// When set, it is combined with the entries' own checks: the header shows only if this
        /// returns true and at least one entry is visible. AbrirAsync also refuses entries of a
        /// group for which it returns false.
        /// </summary>
        public Func<bool>? Visible { get; init; }     // null => según sus entradas
        public required List<Entrada> Entradas { get; init; }
        /// <summary>
        /// Filled by AgregarGrupo. Flecha shows the fold glyph for groups with several entries, or
        /// the shortcut digit for a single-entry group.
        /// </summary>
        public Border Encabezado { get; set; } = null!;
        public TextBlock Etiqueta { get; set; } = null!;
        public TextBlock Glifo { get; set; } = null!;
        public TextBlock Flecha { get; set; } = null!;
        public StackPanel Hijos { get; set; } = null!;
        public bool Abierto { get; set; }

        /// <summary>Sección de una sola página: se abre con un clic y no despliega nada.</summary>
        public bool EsDirecto => Entradas.Count == 1;
    }

    /// <summary>
    /// Module instances keyed by the strings used in Entrada.Modulo. Every lookup uses the indexer,
    /// so an entry naming a key that is not registered throws KeyNotFoundException when it opens;
    /// AbrirAsync catches and reports that failure.
    /// </summary>
    private readonly Dictionary<string, Modulos.IModulo> _modulos = [];
    /// <summary>
    /// Groups in the order they were created. This order drives the sidebar layout, the Entradas
    /// enumeration, shortcut matching, the module search in MostrarModuloAsync and the palette
    /// list.
    /// </summary>
    private readonly List<Grupo> _grupos = [];
    /// <summary>
    /// Receives each group's header followed by its child panel. It sits in the scrolling middle of
    /// the sidebar.
    /// </summary>
    private readonly StackPanel _navegacion = new() { Margin = new Thickness(0, 0, 0, 10) };
    private readonly Border _lateral;
    private readonly Button _botonLateral;
    private readonly TextBlock _marcaTexto = new()
    {
        Text = "TELVENIX", Foreground = Brushes.White, FontSize = 15,
        FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(10, 0, 0, 0)
    };
    /// <summary>
    /// Page path in the top bar. F1 also passes it to the keyboard help dialog as the current
    /// location.
    /// </summary>
    private readonly TextBlock _ruta = new()
    {
        FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// Company name, tax number and cash-session id, rewritten by ActualizarContexto. Long values
    /// are cut with an ellipsis so the left cluster fits the bar.
    /// </summary>
    private readonly TextBlock _contexto = new()
    {
        FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0),
        TextTrimming = TextTrimming.CharacterEllipsis
    };
    /// <summary>
    /// Rewritten right away in the constructor and then on every timer tick.
    /// </summary>
    private readonly TextBlock _reloj = new()
    {
        FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0)
    };
    /// <summary>
    /// Clickable status chip; ActualizarEstadoSunatAsync replaces its content and its tooltip.
    /// </summary>
    private readonly ContentControl _estadoSunat = new()
    {
        VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand,
        Margin = new Thickness(0, 0, 10, 0)
    };
    /// <summary>
    /// Holds up to two upper-case initials inside the round avatar; ActualizarEncabezado fills it.
    /// </summary>
    private readonly TextBlock _iniciales = new()
    {
        Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.Bold,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
    };
    private readonly TextBlock _usuarioTexto = new()
    {
        Foreground = Modulos.Piezas.Color("#8FB0C1"), FontSize = 12,
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
        TextTrimming = TextTrimming.CharacterEllipsis
    };
    /// <summary>
    /// Shows the current module. AbrirAsync compares its content with the requested module to
    /// decide whether the module must be swapped in and AlMostrarAsync called.
    /// </summary>
    private readonly ContentControl _host = new();
    /// <summary>
    /// Labels, shortcut digits and footer texts that Colapsar hides in reduced mode, leaving only
    /// the icons. It is filled during construction and by AgregarGrupo.
    /// </summary>
    private readonly List<UIElement> _soloExpandido = [];

    /// <summary>
    /// POS module kept with its own type so the hand-off methods can call its loading methods. The
    /// same instance is registered under "ventas".
    /// </summary>
    private readonly Modulos.VentasModulo _ventas = new();
    /// <summary>
    /// Highlighted entry. Only entries with a Modulo are ever stored here.
    /// </summary>
    private PrincipalWindow.Entrada? _activa;
    /// <summary>
    /// Key of the module in the host. It routes keys the window does not handle and picks the page
    /// to refresh after a window-only entry. It stays null until the first module page opens.
    /// </summary>
    private string? _moduloActivo;
    private bool _colapsado;

    /// <summary>
    /// Builds every control in code, in this order: modules, sidebar, top bar, host, timer and
    /// event hooks. Opening the first page waits for Loaded, since it needs the session user and
    /// the saved sidebar width.
    /// </summary>
    public PrincipalWindow()
    {
        Title = "TELVENIX";
        // The window look comes from the application-wide "Ventana" style. The fixed size and
        // minimums only matter once the user leaves the maximized state.
        Style = (Style)Application.Current.FindResource("Ventana");
        Width = 1280;
        Height = 800;
        MinWidth = 1024;
        MinHeight = 650;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowState = WindowState.Maximized;
        _ruta.Foreground = Ui.Recurso("Tinta");
        _contexto.Foreground = Ui.Recurso("TintaSuave");
        _reloj.Foreground = Ui.Recurso("TintaSuave");
        // Each key here must match the Modulo strings in ConstruirMenu and the keys passed to
        // MostrarModuloAsync and Modulo.
        _modulos["ventas"] = _ventas;
        _modulos["clientes"] = new Modulos.ClientesModulo();
        _modulos["productos"] = new Modulos.ProductosModulo();
        _modulos["inventario"] = new Modulos.InventarioModulo();
        _modulos["farmacia"] = new Modulos.FarmaciaModulo();
        _modulos["cotizaciones"] = new Modulos.CotizacionesModulo();
        _modulos["guias"] = new Modulos.GuiasModulo();
        _modulos["compras"] = new Modulos.ComprasModulo();
        _modulos["reportes"] = new Modulos.ReportesModulo();
        _modulos["finanzas"] = new Modulos.FinanzasModulo();
        _modulos["restaurante"] = new Modulos.RestauranteModulo();
        _modulos["comisiones"] = new Modulos.ComisionesModulo();
        _modulos["contabilidad"] = new Modulos.ContabilidadModulo();
        _modulos["hotel"] = new Modulos.HotelModulo();
        _modulos["suscripciones"] = new Modulos.SuscripcionesModulo();
        _modulos["tramite"] = new Modulos.TramiteModulo();
        _modulos["produccion"] = new Modulos.ProduccionModulo();
        _modulos["fidelizacion"] = new Modulos.FidelizacionModulo();
        _modulos["serviciotecnico"] = new Modulos.ServicioTecnicoModulo();
        _modulos["almacenes"] = new Modulos.AlmacenesModulo();
        _modulos["inventarioavanzado"] = new Modulos.InventarioAvanzadoModulo();
        _modulos["comprasfinanzas"] = new Modulos.ComprasFinanzasModulo();
        _modulos["transporte"] = new Modulos.TransporteModulo();
        _modulos["preventa"] = new Modulos.PreventaModulo();
        _modulos["corte"] = new Modulos.CorteModulo();
        _modulos["configuracion"] = new Modulos.ConfiguracionModulo();

        // The sidebar is a DockPanel with the brand docked at the top and the user footer at the
        // bottom. The menu scroller is added last so it fills the space between them.
        var raiz = new DockPanel();

        // <--- cabecera de la barra lateral: marca
        var cabecera = new StackPanel { Orientation = Orientation.Horizontal,
            Margin = new Thickness(16, 16, 12, 14) };
        var icono = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(8),
            Background = Ui.Recurso("Acento") };
        icono.Child = new TextBlock { Text = "F", Foreground = Brushes.White, FontWeight = FontWeights.Bold,
            FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        cabecera.Children.Add(icono);
        cabecera.Children.Add(_marcaTexto);
        // In reduced mode only the square icon stays; the brand text is hidden.
        _soloExpandido.Add(_marcaTexto);
        DockPanel.SetDock(cabecera, Dock.Top);
        raiz.Children.Add(cabecera);
        // <--- abajo: datos del cajero y versión fija sobre la barra; el menú desplaza en medio
        var abajo = new StackPanel();
        // Footer row with the initials avatar and the user's name. A click opens MenuUsuario,
        // which places the menu above this row.
        var usuario = new Border
        {
            BorderBrush = Modulos.Piezas.Color("#123648"), BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(14, 12, 14, 8), Cursor = Cursors.Hand,
            Background = Brushes.Transparent, ToolTip = "Cambiar clave, cajeros o cerrar sesión"
        };
        var usuarioFila = new DockPanel();
        var avatar = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
            Background = Ui.Recurso("MarcaTexto") };
        avatar.Child = _iniciales;
        DockPanel.SetDock(avatar, Dock.Left);
        usuarioFila.Children.Add(avatar);
        usuarioFila.Children.Add(_usuarioTexto);
        _soloExpandido.Add(_usuarioTexto);
        usuario.Child = usuarioFila;
        usuario.MouseLeftButtonUp += (_, _) => MenuUsuario(usuario);
        abajo.Children.Add(usuario);
        // Its hand cursor marks it as clickable; clicking it opens the about dialog.
        var version = new TextBlock
        {
            Text = "TELVENIX · www.telvenix.example", Foreground = TeclaLateral, FontSize = 10.5,
            Margin = new Thickness(14, 0, 14, 10), TextTrimming = TextTrimming.CharacterEllipsis,
            Cursor = Cursors.Hand
        };
        version.MouseLeftButtonUp += (_, _) => AcercaDeDialog.Mostrar(this);
        _soloExpandido.Add(version);
        abajo.Children.Add(version);
        DockPanel.SetDock(abajo, Dock.Bottom);
        raiz.Children.Add(abajo);

        // ConstruirMenu must fill _navegacion before the scroller wraps it. The scroll bar is
        // hidden but the list still scrolls, and Focusable false keeps the scroller from taking
        // keyboard focus.
        ConstruirMenu();
        var desplazamiento = new ScrollViewer
        {
            Content = _navegacion, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false
        };
        raiz.Children.Add(desplazamiento);
        // 236 is the expanded width; Colapsar switches between this and 64.
        _lateral = new Border { Background = Ui.Recurso("BarraOscura"), Width = 236, Child = raiz };
        DockPanel.SetDock(_lateral, Dock.Left);
        var contenido = new DockPanel();
        contenido.Children.Add(_lateral);

        // The right-hand cluster is docked first, so the left cluster, added last, takes the
        // remaining width.
        var cfg = new DockPanel { Height = 48, Background = Brushes.White, LastChildFill = true };
        var derecha = new StackPanel
        {
            Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 0)
        };
        // Opens the receipts window only with the "sunat_ver" permission. Because ShowDialog is
        // modal, the chip refreshes only after that window closes.
        _estadoSunat.MouseLeftButtonUp += async (_, _) =>
        {
            if (!Sesion.Puede("sunat_ver"))
            {
                // Sin el permiso no se consultan los comprobantes.
                return;
            }
            new ComprobantesWindow { Owner = this }.ShowDialog();
            await ActualizarEstadoSunatAsync();
        };
        derecha.Children.Add(_estadoSunat);
        derecha.Children.Add(_reloj);
        // Opens the same palette as Ctrl+K. Not focusable, so clicking it leaves keyboard focus
        // where it was.
        var botonBuscar = new Button { Content = BotonTecla("Ctrl+K", "Buscar"),
            Focusable = false, Padding = new Thickness(10, 3, 10, 3), MinHeight = 30 };
        botonBuscar.Click += async (_, _) => await PaletaAsync();
        derecha.Children.Add(botonBuscar);
        DockPanel.SetDock(derecha, Dock.Right);
        cfg.Children.Add(derecha);

        var izquierda = new StackPanel { Orientation = Orientation.Horizontal,
            Margin = new Thickness(8, 0, 0, 0) };
        // Toggles reduced mode, like Ctrl+Shift+M and the user menu item. Colapsar updates its
        // tooltip to match the new state.
        _botonLateral = new Button
        {
            Content = new TextBlock { Text = "\uE700", FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 16 },
            Width = 36, Height = 32, Padding = new Thickness(0), Margin = new Thickness(0, 0, 10, 0),
            Focusable = false, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand, ToolTip = "Contraer menú lateral (Ctrl+Mayús+M)"
        };
        _botonLateral.Click += (_, _) => Colapsar(!_colapsado);
        izquierda.Children.Add(_botonLateral);
        izquierda.Children.Add(_ruta);
        izquierda.Children.Add(_contexto);
        cfg.Children.Add(izquierda);

        // Border line under the top bar. The host is added last so it fills everything below the
        // bar and to the right of the sidebar.
        var cabeceraBorde = new Border { BorderBrush = Ui.Recurso("Borde"),
            BorderThickness = new Thickness(0, 0, 0, 1), Child = cfg };
        DockPanel.SetDock(cabeceraBorde, Dock.Top);
        contenido.Children.Add(cabeceraBorde);
        contenido.Children.Add(_host);
        Content = contenido;

        // Every 20 seconds the clock and the status chip refresh. The direct call below fills the
        // clock at once, so it is not blank for the first interval.
        var reloj = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        reloj.Tick += async (_, _) => { ActualizarReloj(); await ActualizarEstadoSunatAsync(); };
        reloj.Start();
        ActualizarReloj();

        // PreviewKeyDown travels from the window down to the focused control, so Teclas sees every
        // key before the module's own fields do.
        PreviewKeyDown += Teclas;
        Closing += AlCerrar;
        // The order matters: ActualizarEncabezado applies permissions and the user name, then the
        // saved width is applied, then the POS page opens and the chip refreshes. The
        // null-forgiving operator relies on "ventas.pos" being declared in ConstruirMenu.
        Loaded += async (_, _) =>
        {
            ActualizarEncabezado();
            try
            {
                // A missing file leaves the sidebar expanded. Only the exact text "1", after
                // trimming, reduces it, and a read failure is ignored.
                if (File.Exists(ArchivoLateral)
                    && File.ReadAllText(ArchivoLateral).Trim() == "1")
                {
                    Colapsar(true);
                }
            }
            catch (IOException) { /* preferencia opcional */ }
            await AbrirAsync(BuscarEntrada("ventas.pos")!);
            await ActualizarEstadoSunatAsync();
        };
    }

    // ----- navegación: cada sección es un grupo; las demás páginas caben en lista -----

    /// <summary>Construye el menú: cada sección es un grupo; las demás páginas caben en lista.</summary>
    private void ConstruirMenu()
    {
        // Turns a synchronous window call into the Func<Task> that Accion expects by returning a
        // task that has already completed.
        static Func<Task> Ventana(Action abrir) => () => { abrir(); return Task.CompletedTask; };
        // Replays a keystroke into a module, so a row selects a page by sending a shortcut the
        // module already handles. For example, pag("compras", Key.D4, Alt) sends Alt+4 to the
        // purchases module. The module is looked up only when the row is clicked, and TeclaAsync's
        // result is dropped.
        Func<Task> pag(string modulo, Key tecla, ModifierKeys mods = ModifierKeys.None) =>
            async () => await _modulos[modulo].TeclaAsync(tecla, mods);

        // Reads the current configuration each time, so turning the pharmacy mode on takes effect
        // on the next visibility refresh.
        bool Farmacia() => Sesion.Configuracion.ModoFarmacia;

        // Actividad diaria de la tienda.
        Agregar("Dashboard", "\uE9D9", new Entrada { Id = "dashboard", Texto = "Dashboard", Modulo = "reportes",
            Accion = pag("reportes", Key.D1, ModifierKeys.Alt) });

        // The Dashboard group above has one entry, so its header opens the reports module directly
        // and sends Alt+1. In Preventa, the first two rows drive the preventa module and the last
        // three show the cotizaciones module, each passing a different filter value.
        Agregar("Preventa", "\uE8A5", new Entrada { Id = "preventa.oportunidades", Texto = "Oportunidad de venta", Modulo = "preventa",
                Accion = pag("preventa", Key.D1, ModifierKeys.Alt) },
            new Entrada { Id = "preventa.contratos", Texto = "Contratos", Modulo = "preventa",
                Accion = pag("preventa", Key.D2, ModifierKeys.Alt) },
            new Entrada { Id = "preventa.todas", Texto = "Cotizaciones y pedidos", Modulo = "cotizaciones", Atajo = "5",
                Accion = () => ((CotizacionesModulo)_modulos["cotizaciones"]).FiltrarTipoAsync(0) },
            new Entrada { Id = "preventa.cotizaciones", Texto = "Cotizaciones", Modulo = "cotizaciones",
                Accion = () => ((CotizacionesModulo)_modulos["cotizaciones"]).FiltrarTipoAsync(1) },
            new Entrada { Id = "preventa.pedidos", Texto = "Pedidos", Modulo = "cotizaciones",
                Accion = () => ((CotizacionesModulo)_modulos["cotizaciones"]).FiltrarTipoAsync(2) });

        // "ventas.pos" is the page opened on load and by every POS hand-off method. The receipts
        // row appears only with "sunat_ver". Rows without a Modulo open their own windows and
        // leave the current page highlighted.
        Agregar("Ventas", "\uE7BF", new Entrada { Id = "ventas.pos", Texto = "Punto de venta", Modulo = "ventas", Atajo = "1" },
            new Entrada { Id = "ventas.dia", Texto = "Ventas del día y devoluciones",
                Accion = () => VentasDelDiaWindow.MostrarAsync(this) },
            new Entrada { Id = "ventas.cpe", Texto = "Comprobantes electrónicos", Accion = Ventana(() =>
                    new ComprobantesWindow { Owner = this }.ShowDialog()),
                Visible = () => Sesion.Puede("sunat_ver") },
            new Entrada { Id = "ventas.caja", Texto = "Caja y corte", Modulo = "corte", Atajo = "9" });

        // Row order decides which entry MostrarModuloAsync picks for "compras": the first one with
        // a shortcut, "compras.lista" (Ctrl+7). The last two rows appear only with "reportes_ver".
        Agregar("Compras", "\uE8B5",
            new Entrada { Id = "compras.nueva", Texto = "Nueva compra", Modulo = "compras",
                Accion = pag("compras", Key.Insert) },
            new Entrada { Id = "compras.lista", Texto = "Listado de compras", Modulo = "compras", Atajo = "7",
                Accion = pag("compras", Key.D1, ModifierKeys.Alt) },
            new Entrada { Id = "compras.proveedores", Texto = "Proveedores", Modulo = "compras",
                Accion = pag("compras", Key.D4, ModifierKeys.Alt) },
            new Entrada { Id = "compras.ordenes", Texto = "Órdenes de compra", Modulo = "compras",
                Accion = pag("compras", Key.D5, ModifierKeys.Alt) },
            new Entrada { Id = "compras.devoluciones", Texto = "Devolución a proveedor", Modulo = "inventarioavanzado",
                Accion = pag("inventarioavanzado", Key.D2, ModifierKeys.Alt) },
            new Entrada { Id = "compras.solicitudes", Texto = "Solicitar cotización", Modulo = "comprasfinanzas",
                Accion = pag("comprasfinanzas", Key.D1, ModifierKeys.Alt),
                Visible = () => Sesion.Puede("reportes_ver") },
            new Entrada { Id = "compras.activos", Texto = "Activos fijos", Modulo = "comprasfinanzas",
                Accion = pag("comprasfinanzas", Key.D2, ModifierKeys.Alt),
                Visible = () => Sesion.Puede("reportes_ver") });

        // "Tipos de clientes" is served by the inventarioavanzado module. Opening it highlights
        // this Clientes row while a different module fills the host.
        Agregar("Clientes", "\uE716",
            new Entrada { Id = "clientes.lista", Texto = "Clientes", Modulo = "clientes", Atajo = "2" },
            new Entrada { Id = "clientes.nuevo", Texto = "Nuevo cliente", Modulo = "clientes",
                Accion = pag("clientes", Key.Insert) },
            new Entrada { Id = "clientes.tipos", Texto = "Tipos de clientes", Modulo = "inventarioavanzado",
                Accion = pag("inventarioavanzado", Key.D4, ModifierKeys.Alt) },
            new Entrada { Id = "clientes.consulta", Texto = "Consulta RUC / DNI", Accion = Ventana(() =>
                ConsultaDocumentoDialog.Mostrar(this)) });

        // Departamentos and the import row call methods of the products module after it is shown.
        // The price-list row appears only with "productos_editar".
        Agregar("Productos/Servicios", "\uE8EC",
            new Entrada { Id = "productos.lista", Texto = "Productos", Modulo = "productos", Atajo = "3" },
            new Entrada { Id = "productos.nuevo", Texto = "Nuevo producto", Modulo = "productos",
                Accion = pag("productos", Key.Insert) },
            new Entrada { Id = "productos.departamentos", Texto = "Departamentos", Modulo = "productos",
                Accion = () => ((ProductosModulo)_modulos["productos"]).DepartamentosAsync() },
            new Entrada { Id = "productos.periodo", Texto = "Ventas por periodo",
                Accion = () => VentasPorPeriodoWindow.MostrarAsync(this) },
            new Entrada { Id = "productos.series", Texto = "Series / IMEI", Modulo = "inventarioavanzado",
                Accion = pag("inventarioavanzado", Key.D1, ModifierKeys.Alt) },
            new Entrada { Id = "productos.listas", Texto = "Listas de precios",
                Accion = () => ListasPrecioWindow.MostrarAsync(this),
                Visible = () => Sesion.Puede("productos_editar") },
            new Entrada { Id = "productos.importar", Texto = "Importar desde Excel/CSV", Modulo = "productos",
                Accion = () => ((ProductosModulo)_modulos["productos"]).ImportarAsync() });

        // "inventario.devoluciones" repeats the module and key of "compras.devoluciones". Both
        // show the same page, and the highlight lands on whichever row was clicked.
        Agregar("Inventario", "\uE7B8",
            new Entrada { Id = "inventario.agregar", Texto = "Agregar a inventario", Modulo = "inventario", Atajo = "4",
                Accion = pag("inventario", Key.D1, ModifierKeys.Alt) },
            new Entrada { Id = "inventario.ajustes", Texto = "Ajustes", Modulo = "inventario",
                Accion = pag("inventario", Key.D2, ModifierKeys.Alt) },
            new Entrada { Id = "inventario.bajos", Texto = "Productos bajos", Modulo = "inventario",
                Accion = pag("inventario", Key.D3, ModifierKeys.Alt) },
            new Entrada { Id = "inventario.reporte", Texto = "Reporte de inventario", Modulo = "inventario",
                Accion = pag("inventario", Key.D4, ModifierKeys.Alt) },
            new Entrada { Id = "inventario.kardex", Texto = "Kardex (movimientos)", Modulo = "inventario",
                Accion = pag("inventario", Key.D5, ModifierKeys.Alt) },
            new Entrada { Id = "inventario.valorizado", Texto = "Kardex valorizado", Modulo = "inventarioavanzado",
                Accion = pag("inventarioavanzado", Key.D3, ModifierKeys.Alt),
                Visible = () => Sesion.Puede("reportes_ver") },
            new Entrada { Id = "inventario.devoluciones", Texto = "Devolución a proveedor", Modulo = "inventarioavanzado",
                Accion = pag("inventarioavanzado", Key.D2, ModifierKeys.Alt) },
            new Entrada { Id = "inventario.almacenes", Texto = "Stock por almacén", Modulo = "almacenes",
                Accion = pag("almacenes", Key.D1, ModifierKeys.Alt) },
            new Entrada { Id = "inventario.traslados", Texto = "Traslados entre almacenes", Modulo = "almacenes",
                Accion = pag("almacenes", Key.D2, ModifierKeys.Alt) },
            new Entrada { Id = "inventario.movimientos", Texto = "Ingresos y salidas por almacén", Modulo = "almacenes",
                Accion = pag("almacenes", Key.D3, ModifierKeys.Alt) },
            new Entrada { Id = "inventario.sucursales", Texto = "Almacenes y sucursales", Modulo = "almacenes",
                Accion = pag("almacenes", Key.D4, ModifierKeys.Alt) });

        // Dinero y documentos.
        Agregar("Finanzas", "\uE8C7",
            new Entrada { Id = "finanzas.cuentas", Texto = "Bancos y cuentas", Modulo = "finanzas",
                Accion = pag("finanzas", Key.D1, ModifierKeys.Alt) },
            new Entrada { Id = "finanzas.movimientos", Texto = "Ingresos y egresos", Modulo = "finanzas",
                Accion = pag("finanzas", Key.D2, ModifierKeys.Alt) },
            new Entrada { Id = "finanzas.flujo", Texto = "Flujo de caja", Modulo = "finanzas",
                Accion = pag("finanzas", Key.D3, ModifierKeys.Alt) },
            new Entrada { Id = "finanzas.cxc", Texto = "Cuentas por cobrar", Modulo = "clientes",
                Accion = pag("clientes", Key.S, ModifierKeys.Control) },
            new Entrada { Id = "finanzas.cxp", Texto = "Cuentas por pagar", Modulo = "compras",
                Accion = pag("compras", Key.D2, ModifierKeys.Alt) },
            new Entrada { Id = "finanzas.gastos", Texto = "Gastos", Modulo = "compras", Accion = pag("compras", Key.D3, ModifierKeys.Alt) },
            new Entrada { Id = "finanzas.caja", Texto = "Movimientos de caja", Modulo = "corte" },
            new Entrada { Id = "finanzas.creditos", Texto = "Crédito bancario", Modulo = "comprasfinanzas",
                Accion = pag("comprasfinanzas", Key.D3, ModifierKeys.Alt),
                Visible = () => Sesion.Puede("reportes_ver") });

        // The remitente, transportista and "from a sale" rows send Insert, Ctrl+T and Ctrl+V to
        // the guias module. The last three rows switch to the transport module.
        Agregar("Guías de remisión", "\uE898",
            new Entrada { Id = "guias.lista", Texto = "Listado de guías", Modulo = "guias", Atajo = "6" },
            new Entrada { Id = "guias.nueva", Texto = "G.R. Remitente", Modulo = "guias",
                Accion = pag("guias", Key.Insert) },
            new Entrada { Id = "guias.transportista", Texto = "G.R. Transportista", Modulo = "guias",
                Accion = pag("guias", Key.T, ModifierKeys.Control) },
            new Entrada { Id = "guias.venta", Texto = "Guía desde una venta", Modulo = "guias",
                Accion = pag("guias", Key.V, ModifierKeys.Control) },
            new Entrada { Id = "guias.transportistas", Texto = "Transportistas", Modulo = "transporte",
                Accion = pag("transporte", Key.D1, ModifierKeys.Alt) },
            new Entrada { Id = "guias.conductores", Texto = "Conductores", Modulo = "transporte",
                Accion = pag("transporte", Key.D2, ModifierKeys.Alt) },
            new Entrada { Id = "guias.vehiculos", Texto = "Vehículos", Modulo = "transporte",
                Accion = pag("transporte", Key.D3, ModifierKeys.Alt) });

        // A single-entry group with no module: its header only opens the receipts window, so it
        // never holds the highlight. Without "sunat_ver" its only entry is hidden, which hides the
        // whole section.
        Agregar("Comprobantes pendientes", "\uE7BA", new Entrada
        {
            Id = "pendientes", Texto = "Comprobantes pendientes",
            Accion = Ventana(() => new ComprobantesWindow { Owner = this }.ShowDialog()),
            Visible = () => Sesion.Puede("sunat_ver")
        });
        // The debit-note row opens the same day-sales window as "ventas.dia". The retention and
        // perception rows open one window with different code strings.
        Agregar("Comprobantes avanzados", "\uE8A5",
            new Entrada { Id = "avanzados.debito", Texto = "Notas de débito y bajas",
                Accion = () => VentasDelDiaWindow.MostrarAsync(this) },
            new Entrada { Id = "avanzados.retenciones", Texto = "Retenciones",
                Accion = () => RetencionesWindow.MostrarAsync(this, "20") },
            new Entrada { Id = "avanzados.percepciones", Texto = "Percepciones",
                Accion = () => RetencionesWindow.MostrarAsync(this, "40") },
            new Entrada { Id = "avanzados.consulta", Texto = "Consulta RUC / DNI", Accion = Ventana(() =>
                ConsultaDocumentoDialog.Mostrar(this)) });

        // Every entry here requires "reportes_ver", so without it ActualizarEncabezado hides the
        // whole section. The two commission rows sit in this section but use the comisiones
        // module.
        Agregar("Contabilidad", "\uE9D2",
            new Entrada { Id = "contabilidad.diario", Texto = "Libro diario", Modulo = "contabilidad",
                Accion = pag("contabilidad", Key.D1, ModifierKeys.Alt),
                Visible = () => Sesion.Puede("reportes_ver") },
            new Entrada { Id = "contabilidad.mayor", Texto = "Libro mayor", Modulo = "contabilidad",
                Accion = pag("contabilidad", Key.D2, ModifierKeys.Alt),
                Visible = () => Sesion.Puede("reportes_ver") },
            new Entrada { Id = "contabilidad.balance", Texto = "Balance de comprobación", Modulo = "contabilidad",
                Accion = pag("contabilidad", Key.D3, ModifierKeys.Alt),
                Visible = () => Sesion.Puede("reportes_ver") },
            new Entrada { Id = "contabilidad.ajustes", Texto = "Asientos de ajuste", Modulo = "contabilidad",
                Accion = pag("contabilidad", Key.D4, ModifierKeys.Alt),
                Visible = () => Sesion.Puede("reportes_ver") },
            new Entrada { Id = "contabilidad.plan", Texto = "Plan de cuentas", Modulo = "contabilidad",
                Accion = pag("contabilidad", Key.D5, ModifierKeys.Alt),
                Visible = () => Sesion.Puede("reportes_ver") },
            new Entrada { Id = "contabilidad.ple", Texto = "PLE Registro de ventas", Modulo = "contabilidad",
                Accion = pag("contabilidad", Key.D6, ModifierKeys.Alt),
                Visible = () => Sesion.Puede("reportes_ver") },
            new Entrada { Id = "contabilidad.exportar", Texto = "Exportar a sistema contable", Modulo = "contabilidad",
                Accion = pag("contabilidad", Key.D7, ModifierKeys.Alt),
                Visible = () => Sesion.Puede("reportes_ver") },
            new Entrada { Id = "comisiones.calculo", Texto = "Comisiones de vendedores", Modulo = "comisiones",
                Accion = pag("comisiones", Key.D1, ModifierKeys.Alt),
                Visible = () => Sesion.Puede("reportes_ver") },
            new Entrada { Id = "comisiones.reglas", Texto = "Reglas de comisión", Modulo = "comisiones",
                Accion = pag("comisiones", Key.D2, ModifierKeys.Alt),
                Visible = () => Sesion.Puede("reportes_ver") });

        // Ctrl+8 opens the sales register. The Dashboard entry shares this module through Alt+1.
        Agregar("Reportes", "\uE8FD",
            new Entrada { Id = "reportes.registro", Texto = "Registro de ventas", Modulo = "reportes", Atajo = "8",
                Accion = pag("reportes", Key.D2, ModifierKeys.Alt) },
            new Entrada { Id = "reportes.igv", Texto = "Resumen de IGV", Modulo = "reportes",
                Accion = pag("reportes", Key.D3, ModifierKeys.Alt) },
            new Entrada { Id = "reportes.productos", Texto = "Productos más vendidos", Modulo = "reportes",
                Accion = pag("reportes", Key.D4, ModifierKeys.Alt) });

        // AgregarGrupo is called directly to attach a group-level condition. With the restaurant
        // mode off, the section is hidden and AbrirAsync refuses its entries even when they are
        // reached through NavegarAsync.
        AgregarGrupo(new Grupo
        {
            Texto = "Restaurante", Icono = "\uE8F1",
            Visible = () => Sesion.Configuracion.ModoRestaurante,
            Entradas =
            [
                new Entrada { Id = "restaurante.salon", Texto = "Salón y mesas", Modulo = "restaurante",
                    Accion = pag("restaurante", Key.D1, ModifierKeys.Alt) },
                new Entrada { Id = "restaurante.cocina", Texto = "Cocina", Modulo = "restaurante",
                    Accion = pag("restaurante", Key.D2, ModifierKeys.Alt) },
                new Entrada { Id = "restaurante.llevar", Texto = "Para llevar / delivery", Modulo = "restaurante",
                    Accion = pag("restaurante", Key.D3, ModifierKeys.Alt) },
                new Entrada { Id = "restaurante.mesas", Texto = "Configurar mesas", Modulo = "restaurante",
                    Accion = pag("restaurante", Key.D4, ModifierKeys.Alt) }
            ]
        });

        // Gestión de farmacia y vencimientos.
        AgregarGrupo(new Grupo
        {
            Texto = "Farmacia", Icono = "\uE95E",
            Visible = Farmacia,
            Entradas =
            [
                new Entrada { Id = "farmacia.crear", Texto = "Crear medicamento",
                    Accion = () => CatalogoDigemidWindow.CrearMedicamentoAsync(this, null) },
                new Entrada { Id = "farmacia.catalogo", Texto = "Catálogo DIGEMID",
                    Accion = () => CatalogoDigemidWindow.MostrarAsync(this) },
                new Entrada { Id = "farmacia.importar", Texto = "Importar catálogo DIGEMID",
                    Accion = () => CatalogoDigemidWindow.ImportarAsync(this) },
                new Entrada { Id = "farmacia.formas", Texto = "Formas farmacéuticas",
                    Accion = () => ReporteTablaWindow.FormasFarmaceuticasAsync(this) },
                new Entrada { Id = "farmacia.porvencer", Texto = "Vencimientos de lotes",
                    Modulo = "farmacia", Accion = pag("farmacia", Key.D1, ModifierKeys.Alt) },
                new Entrada { Id = "farmacia.vencidos", Texto = "Vencidos",
                    Modulo = "farmacia", Accion = pag("farmacia", Key.D2, ModifierKeys.Alt) },
                new Entrada { Id = "farmacia.lotes", Texto = "Lotes de un producto",
                    Modulo = "farmacia", Accion = pag("farmacia", Key.D3, ModifierKeys.Alt) },
                new Entrada { Id = "farmacia.stockcero", Texto = "Stock en cero / negativo",
                    Accion = () => ReporteTablaWindow.StockCeroAsync(this) },
                new Entrada { Id = "farmacia.alternativas", Texto = "Alternativas (principio activo)",
                    Modulo = "farmacia", Accion = pag("farmacia", Key.D4, ModifierKeys.Alt) },
                new Entrada { Id = "farmacia.fiscalizadas", Texto = "Libro de sustancias fiscalizadas",
                    Accion = () => ReporteTablaWindow.LibroFiscalizadasAsync(this) },
                new Entrada { Id = "farmacia.digemid", Texto = "Precios DIGEMID",
                    Modulo = "farmacia", Accion = pag("farmacia", Key.D5, ModifierKeys.Alt) },
                new Entrada { Id = "farmacia.oppf", Texto = "Exportar reporte de precios OPPF",
                    Accion = () => ReporteTablaWindow.PreciosOppfAsync(this) }
            ]
        });

        // Reads the configuration lazily, so each mode flag below is checked again on every
        // visibility refresh rather than fixed when the menu is built. The Ctrl+Shift+F shortcut
        // in Teclas targets "farmacia.porvencer" in the Farmacia group above.
        Func<ConfiguracionSistema> cfg = () => Sesion.Configuracion;

        // Taller de reparaciones, fidelización, hotel, suscripciones, trámites y producción.
        AgregarGrupo(new Grupo
        {
            Texto = "Servicio técnico", Icono = "\uE713",
            Visible = () => cfg().ModoServicioTecnico,
            Entradas = [new Entrada { Id = "serviciotecnico.ordenes", Texto = "Órdenes de servicio",
                Modulo = "serviciotecnico", Accion = pag("serviciotecnico", Key.D1, ModifierKeys.Alt) }]
        });
        // The Servicio técnico group above has a single entry, so its header opens the orders page
        // with no fold panel. This group and the following ones each depend on one configuration
        // flag.
        AgregarGrupo(new Grupo
        {
            Texto = "Fidelización y bonos", Icono = "\uE734",
            Visible = () => cfg().ModoFidelizacion,
            Entradas =
            [
                new Entrada { Id = "fidelizacion.clientes", Texto = "Puntos y monedero de clientes",
                    Modulo = "fidelizacion", Accion = pag("fidelizacion", Key.D1, ModifierKeys.Alt) },
                new Entrada { Id = "fidelizacion.promociones", Texto = "Descuentos y promociones",
                    Modulo = "fidelizacion", Accion = pag("fidelizacion", Key.D2, ModifierKeys.Alt) },
                new Entrada { Id = "fidelizacion.tarjetas", Texto = "Tarjetas de regalo",
                    Modulo = "fidelizacion", Accion = pag("fidelizacion", Key.D3, ModifierKeys.Alt) },
                new Entrada { Id = "fidelizacion.vendedores", Texto = "Puntos de vendedores",
                    Modulo = "fidelizacion", Accion = pag("fidelizacion", Key.D4, ModifierKeys.Alt) },
                new Entrada { Id = "fidelizacion.reglas", Texto = "Reglas de bonificación",
                    Modulo = "fidelizacion", Accion = pag("fidelizacion", Key.D5, ModifierKeys.Alt) },
                new Entrada { Id = "fidelizacion.liquidaciones", Texto = "Liquidaciones de bonos",
                    Modulo = "fidelizacion", Accion = pag("fidelizacion", Key.D6, ModifierKeys.Alt) }
            ]
        });
        // Three hotel pages, each selected by sending Alt+1 to Alt+3 to the hotel module.
        AgregarGrupo(new Grupo
        {
            Texto = "Hoteles", Icono = "\uE8D7",
            Visible = () => cfg().ModoHotel,
            Entradas =
            [
                new Entrada { Id = "hotel.rack", Texto = "Rack de habitaciones", Modulo = "hotel",
                    Accion = pag("hotel", Key.D1, ModifierKeys.Alt) },
                new Entrada { Id = "hotel.reservas", Texto = "Reservas", Modulo = "hotel",
                    Accion = pag("hotel", Key.D2, ModifierKeys.Alt) },
                new Entrada { Id = "hotel.habitaciones", Texto = "Habitaciones", Modulo = "hotel",
                    Accion = pag("hotel", Key.D3, ModifierKeys.Alt) }
            ]
        });
        // Shown only while the subscriptions mode is on; its four rows send Alt+1 to Alt+4 to the
        // same module.
        AgregarGrupo(new Grupo
        {
            Texto = "Suscripciones", Icono = "\uE72C",
            Visible = () => cfg().ModoSuscripciones,
            Entradas =
            [
                new Entrada { Id = "suscripciones.cobrar", Texto = "Por cobrar", Modulo = "suscripciones",
                    Accion = pag("suscripciones", Key.D1, ModifierKeys.Alt) },
                new Entrada { Id = "suscripciones.lista", Texto = "Suscriptores", Modulo = "suscripciones",
                    Accion = pag("suscripciones", Key.D2, ModifierKeys.Alt) },
                new Entrada { Id = "suscripciones.planes", Texto = "Planes", Modulo = "suscripciones",
                    Accion = pag("suscripciones", Key.D3, ModifierKeys.Alt) },
                new Entrada { Id = "suscripciones.grados", Texto = "Escolar: grados y secciones", Modulo = "suscripciones",
                    Accion = pag("suscripciones", Key.D4, ModifierKeys.Alt) }
            ]
        });
        // Same pattern: a mode flag gates the section and each row sends one Alt+digit to the
        // tramite module.
        AgregarGrupo(new Grupo
        {
            Texto = "Trámite documentario", Icono = "\uE8B7",
            Visible = () => cfg().ModoTramite,
            Entradas =
            [
                new Entrada { Id = "tramite.expedientes", Texto = "Expedientes", Modulo = "tramite",
                    Accion = pag("tramite", Key.D1, ModifierKeys.Alt) },
                new Entrada { Id = "tramite.tipos", Texto = "Tipos de trámite", Modulo = "tramite",
                    Accion = pag("tramite", Key.D2, ModifierKeys.Alt) },
                new Entrada { Id = "tramite.estadisticas", Texto = "Estadísticas de trámites", Modulo = "tramite",
                    Accion = pag("tramite", Key.D3, ModifierKeys.Alt) }
            ]
        });
        // Five production pages, selected by Alt+1 to Alt+5 in the produccion module.
        AgregarGrupo(new Grupo
        {
            Texto = "Producción", Icono = "\uE9D2",
            Visible = () => cfg().ModoProduccion,
            Entradas =
            [
                new Entrada { Id = "produccion.ordenes", Texto = "Órdenes de producción", Modulo = "produccion",
                    Accion = pag("produccion", Key.D1, ModifierKeys.Alt) },
                new Entrada { Id = "produccion.recetas", Texto = "Recetas", Modulo = "produccion",
                    Accion = pag("produccion", Key.D2, ModifierKeys.Alt) },
                new Entrada { Id = "produccion.maquinaria", Texto = "Maquinaria", Modulo = "produccion",
                    Accion = pag("produccion", Key.D3, ModifierKeys.Alt) },
                new Entrada { Id = "produccion.operarios", Texto = "Operarios", Modulo = "produccion",
                    Accion = pag("produccion", Key.D4, ModifierKeys.Alt) },
                new Entrada { Id = "produccion.embalaje", Texto = "Zona de embalaje", Modulo = "produccion",
                    Accion = pag("produccion", Key.D5, ModifierKeys.Alt) }
            ]
        });

        // Added straight to _navegacion, outside any group, so visibility checks never hide it. It
        // always sits just above the Configuración header.
        _navegacion.Children.Add(new Border { Height = 1, Background = Modulos.Piezas.Color("#123648"),
            Margin = new Thickness(14, 8, 14, 8) });
        // A single-entry group reached by Ctrl+0; the digit "0" is shown at the right of its
        // header.
        Agregar("Configuración", "\uE713",
            new Entrada { Id = "configuracion", Texto = "Configuración", Modulo = "configuracion", Atajo = "0" });

    }

    /// <summary>Agrega un grupo de secciones dentro de la navegación lateral.</summary>
    /// <param name="texto">Título visible del grupo.</param>
    /// <param name="icono">Glifo de Segoe MDL2 para el encabezado.</param>
    /// <param name="entradas">Páginas navegables del grupo.</param>
    private void Agregar(string texto, string icono, params Entrada[] entradas) =>
        AgregarGrupo(new Grupo { Texto = texto, Icono = icono, Entradas = [.. entradas] });

    /// <summary>Incorpora el grupo al panel de navegación y conecta sus controles visuales.</summary>
    /// <param name="g">Grupo ya configurado con sus entradas.</param>
    private void AgregarGrupo(Grupo g)
    {
        // The 22-pixel width matches the first grid column, so icons line up across all headers.
        var glifo = new TextBlock { Text = g.Icono, FontFamily = Modulos.Piezas.FuenteIconos,
            FontSize = 15, VerticalAlignment = VerticalAlignment.Center, Width = 22,
            TextAlignment = TextAlignment.Center, Foreground = TextoLateral };
        var etiqueta = new TextBlock { Text = g.Texto, FontSize = 13.5,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = TextoLateral, Margin = new Thickness(10, 0, 0, 0) };
        // directa is set only for single-entry groups. Its shortcut digit, or an empty text,
        // replaces the fold glyph and uses the code font; groups with several entries show the
        // fold glyph in the icon font. For example, Configuración shows "0" and Dashboard shows
        // nothing.
        var directa = g.EsDirecto ? g.Entradas[0] : null;
        var flecha = new TextBlock
        {
            Text = directa?.Atajo ?? (g.EsDirecto ? "" : "\uE70D"),
            FontFamily = directa is null ? Modulos.Piezas.FuenteIconos
                : (FontFamily)Application.Current.FindResource("FuenteCodigo"),
            FontSize = directa is null ? 10 : 11, Foreground = TeclaLateral,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A 3-pixel strip on the left edge. It stays transparent until PintarActiva paints it with
        // the accent.
        var riel = new Border { Width = 3, Background = Brushes.Transparent, HorizontalAlignment =
            HorizontalAlignment.Left };
        // Three columns: a fixed icon column, a stretching label column and an auto-sized column
        // for the arrow or digit.
        var fila = new Grid { Margin = new Thickness(13, 0, 14, 0) };
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(etiqueta, 1);
        Grid.SetColumn(flecha, 2);
        fila.Children.Add(glifo);
        fila.Children.Add(etiqueta);
        fila.Children.Add(flecha);
        // The rail is layered over the row in the same grid cell, so showing it does not shift the
        // text.
        var marco = new Grid();
        marco.Children.Add(fila);
        marco.Children.Add(riel);
        var encabezado = new Border { Height = 38, Background = Brushes.Transparent, Cursor = Cursors.Hand,
            Child = marco, ToolTip = g.Texto };
        // Starts folded; Desplegar and ActualizarEncabezado later control whether it is shown.
        var hijos = new StackPanel { Visibility = Visibility.Collapsed };
        g.Encabezado = encabezado;
        g.Etiqueta = etiqueta;
        g.Glifo = glifo;
        g.Flecha = flecha;
        g.Hijos = hijos;
        // Both hide in reduced mode, leaving only the icon visible in the 64-pixel sidebar.
        _soloExpandido.Add(etiqueta);
        _soloExpandido.Add(flecha);
        // For a single-entry group the header is the entry's row, so painting that entry active or
        // inactive paints the header.
        if (directa is not null)
        {
            // Toda la fila es el botón; con la barra reducida sólo queda su icono.
            directa.Fila = encabezado;
            directa.Riel = riel;
            directa.Etiqueta = etiqueta;
            directa.Grupo = g;
            if (directa.Atajo is not null)
            {
                encabezado.ToolTip = $"{g.Texto} (Ctrl+{directa.Atajo})";
            }
        }
        else
        {
            // Groups with several entries get one indented row per entry, with the shortcut digit
            // docked at the right.
            foreach (var entrada in g.Entradas)
            {
                var texto = new TextBlock { Text = entrada.Texto, FontSize = 13, VerticalAlignment =
                    VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = TextoLateral };
                var tecla = new TextBlock { Text = entrada.Atajo ?? "", FontFamily = (FontFamily)
                    Application.Current.FindResource("FuenteCodigo"), FontSize = 11, Foreground = TeclaLateral,
                    VerticalAlignment = VerticalAlignment.Center };
                var celda = new DockPanel { Margin = new Thickness(47, 0, 14, 0) };
                DockPanel.SetDock(tecla, Dock.Right);
                celda.Children.Add(tecla);
                celda.Children.Add(texto);
                var riel2 = new Border { Width = 3, Background = Brushes.Transparent, HorizontalAlignment =
                    HorizontalAlignment.Left };
                var marco2 = new Grid();
                marco2.Children.Add(celda);
                marco2.Children.Add(riel2);
                var fila2 = new Border { Height = 32, Background = Brushes.Transparent, Cursor = Cursors.Hand,
                    Child = marco2,
                    ToolTip = entrada.Atajo is null ? entrada.Texto : $"{entrada.Texto} (Ctrl+{entrada.Atajo})" };
                entrada.Fila = fila2;
                entrada.Riel = riel2;
                entrada.Etiqueta = texto;
                entrada.Grupo = g;
                // Per-row copy captured by the handlers below.
                var e = entrada;
                // Hover repaints only rows that are not highlighted, so it never overwrites the
                // active styling. Leaving restores the inactive look through PintarInactiva.
                fila2.MouseEnter += (_, _) =>
                {
                    if (!ReferenceEquals(_activa, e))
                    {
                        fila2.Background = Ui.Recurso("LateralHover");
                        texto.Foreground = TextoLateralHover;
                    }
                };
                fila2.MouseLeave += (_, _) =>
                {
                    if (!ReferenceEquals(_activa, e))
                    {
                        PintarInactiva(e);
                    }
                };
                // A click on a row goes through the same AbrirAsync path as shortcuts and the
                // palette.
                fila2.MouseLeftButtonUp += async (_, _) => await AbrirAsync(e);
                hijos.Children.Add(fila2);
            }
        }
        // For a group with several entries the header is never any entry's Fila, so it always
        // takes the hover colour. For a single-entry group the hover is skipped while that entry
        // is highlighted.
        encabezado.MouseEnter += (_, _) =>
        {
            if (!ReferenceEquals(_activa?.Fila, encabezado))
            {
                encabezado.Background = Ui.Recurso("LateralHover");
                etiqueta.Foreground = TextoLateralHover;
                glifo.Foreground = TextoLateralHover;
            }
        };
        // PintarEncabezado keeps the label white and semibold when the group holds the highlighted
        // entry, so leaving a hovered active section keeps its emphasis.
        encabezado.MouseLeave += (_, _) =>
        {
            if (!ReferenceEquals(_activa?.Fila, encabezado))
            {
                PintarEncabezado(g);
            }
        };
        // A click depends on the group. A single-entry group opens its entry. In reduced mode
        // there are no labels to fold, so the first visible entry opens. Otherwise the panel
        // toggles.
        encabezado.MouseLeftButtonUp += async (_, _) =>
        {
            if (directa is not null)
            {
                await AbrirAsync(directa);
            }
            else if (_colapsado)
            {
                // Sin etiquetas no se despliega el grupo: se abre su primera página visible.
                await AbrirAsync(g.Entradas.First(EsVisible));
            }
            else
            {
                Desplegar(g, !g.Abierto);
            }
        };
        // The header is added before its panel, so the child rows appear directly under their
        // header.
        _grupos.Add(g);
        _navegacion.Children.Add(encabezado);
        _navegacion.Children.Add(hijos);
    }

    /// <summary>
    /// An entry with no predicate always counts as visible.
    /// </summary>
    private static bool EsVisible(Entrada e) => e.Visible?.Invoke() ?? true;

    // <--- submenú desplegado bajo su encabezado: único abierto a la vez
    /// <summary>Expande o contrae un grupo; al abrir uno, los demás se cierran.</summary>
    /// <param name="g">Grupo que se está usando.</param>
    /// <param name="abrir">Indica si se abre el desplegable.</param>
    private void Desplegar(Grupo g, bool abrir)
    {
        // Keeps one panel open at a time: opening a group folds every other open group.
        // Single-entry groups are skipped because they have no child rows.
        if (abrir)
        {
            foreach (var otro in _grupos.Where(o => !ReferenceEquals(o, g) && o.Abierto && !o.EsDirecto))
            {
                otro.Abierto = false;
                otro.Hijos.Visibility = Visibility.Collapsed;
                otro.Flecha.Text = "\uE70D";
            }
        }
        // Abierto records the request even in reduced mode, where the panel stays hidden.
        // ActualizarEncabezado shows it again once the sidebar expands.
        g.Abierto = abrir;
        g.Hijos.Visibility = abrir && !_colapsado ? Visibility.Visible : Visibility.Collapsed;
        if (!g.EsDirecto)
        {
            g.Flecha.Text = abrir ? "\uE70E" : "\uE70D";
        }
    }

    /// <summary>
    /// The label turns white and semibold, and the icon takes the accent, when the group holds the
    /// highlighted entry. It always clears the header background, even for an active single-entry
    /// group, which is why AbrirAsync calls PintarActiva after it.
    /// </summary>
    private void PintarEncabezado(Grupo g)
    {
        var activo = ReferenceEquals(_activa?.Grupo, g);
        g.Encabezado.Background = Brushes.Transparent;
        Brush letra = activo ? (Brush)Brushes.White : TextoLateral;
        g.Etiqueta.Foreground = letra;
        g.Glifo.Foreground = activo ? (Brush)Ui.Recurso("Destello") : TextoLateral;
        g.Etiqueta.FontWeight = activo ? FontWeights.SemiBold : FontWeights.Normal;
    }

    /// <summary>
    /// For a single-entry group the row is the header, so restoring the header look, including its
    /// cleared background, is enough; the rail is cleared as well.
    /// </summary>
    private void PintarInactiva(Entrada e)
    {
        if (e.Grupo.EsDirecto)
        {
            PintarEncabezado(e.Grupo);
            e.Riel.Background = Brushes.Transparent;
            return;
        }
        e.Fila.Background = Brushes.Transparent;
        e.Riel.Background = Brushes.Transparent;
        e.Etiqueta.Foreground = TextoLateral;
        e.Etiqueta.FontWeight = FontWeights.Normal;
    }

    /// <summary>
    /// For a single-entry group the icon turns white, replacing the accent colour that
    /// PintarEncabezado set just before.
    /// </summary>
    private void PintarActiva(Entrada e)
    {
        e.Fila.Background = Ui.Recurso("LateralActivo");
        e.Riel.Background = Ui.Recurso("Destello");
        e.Etiqueta.Foreground = Brushes.White;
        e.Etiqueta.FontWeight = FontWeights.SemiBold;
        if (e.Grupo.EsDirecto)
        {
            e.Grupo.Glifo.Foreground = Brushes.White;
        }
    }

    /// <summary>Todas las órdenes de la navegación, en el orden en que aparecen.</summary>
    private IEnumerable<Entrada> Entradas => _grupos.SelectMany(g => g.Entradas);

    /// <summary>
    /// Returns the first match in sidebar order, or null for an unknown id.
    /// </summary>
    private Entrada? BuscarEntrada(string id) => Entradas.FirstOrDefault(e => e.Id == id);

    // ----- apertura -----
    private async Task AbrirAsync(Entrada e)
    {
        // Refuses entries whose own check fails or whose group check returns false; a null group
        // check counts as allowed. This keeps shortcuts, palette picks and NavegarAsync calls away
        // from hidden pages.
        if (!EsVisible(e) || e.Grupo.Visible?.Invoke() == false)
        {
            return;
        }
        try
        {
            if (e.Modulo is not null)
            {
                // _activa is set before the old entry is repainted, so PintarEncabezado inside
                // PintarInactiva already sees the old group as inactive.
                var anterior = _activa;
                _activa = e;
                if (anterior is not null)
                {
                    PintarInactiva(anterior);
                }
                // Repainting every header clears any earlier group emphasis. PintarActiva must
                // follow, because PintarEncabezado resets backgrounds, including the header of a
                // single-entry group.
                foreach (var g in _grupos)
                {
                    PintarEncabezado(g);
                }
                PintarActiva(e);
                // Unfolds the entry's group, which also folds any other open group, so the
                // highlighted row is visible.
                if (!e.Grupo.EsDirecto && !e.Grupo.Abierto)
                {
                    Desplegar(e.Grupo, true);
                }
                // Submenú de una sección: el título arriba y luego la página marcada.
                _ruta.Text = e.Grupo.EsDirecto ? e.Texto : $"{e.Grupo.Texto}  ›  {e.Texto}";
                // The module is swapped only when a different one is asked for or the host holds
                // something else. Moving from "inventario.agregar" to "inventario.ajustes" skips
                // AlMostrarAsync and only sends Alt+2.
                if (_moduloActivo != e.Modulo || !ReferenceEquals(_host.Content, _modulos[e.Modulo]))
                {
                    _moduloActivo = e.Modulo;
                    _host.Content = _modulos[e.Modulo];
                    await _modulos[e.Modulo].AlMostrarAsync();
                }
            }
            // Runs after the module is in the host, so keys sent by pag reach the page on screen.
            if (e.Accion is not null)
            {
                await e.Accion();
            }
            // For window-only entries, once the window's task finishes, the page still in the host
            // gets AlMostrarAsync again.
            if (e.Modulo is null && _moduloActivo is not null)
            {
                await _modulos[_moduloActivo].AlMostrarAsync();
            }
        }
        catch (Exception ex)
        {
            // Failures are logged with the entry id and shown in a warning, and nothing is
            // rethrown. Any highlight change already made stays in place.
            Registro.Error($"Menú {e.Id}", ex);
            MessageBox.Show(this, "No se pudo abrir: " + ex.Message, Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Abre una entrada del menú por su identificador interno.</summary>
    internal async Task NavegarAsync(string idEntrada)
    {
        // Unknown ids do nothing; known ones still pass the visibility checks in AbrirAsync.
        var entrada = BuscarEntrada(idEntrada);
        if (entrada is not null)
        {
            await AbrirAsync(entrada);
        }
    }

    /// <summary>Control visual para los atajos de teclado.</summary>
    private static StackPanel BotonTecla(string tecla, string texto)
    {
        // The shortcut text is followed by two spaces and dimmed with Opacity 0.75 in the code
        // font, so it reads as a key hint before the label.
        var s = new StackPanel { Orientation = Orientation.Horizontal };
        s.Children.Add(new TextBlock { Text = tecla + "  ", FontFamily = (FontFamily)
            Application.Current.FindResource("FuenteCodigo"), FontSize = 12, Opacity = 0.75,
            VerticalAlignment = VerticalAlignment.Center });
        s.Children.Add(new TextBlock { Text = texto, VerticalAlignment = VerticalAlignment.Center });
        return s;
    }

    /// <summary>Oculta las secciones sin permisos y actualiza el usuario y el contexto de la cabecera.</summary>
    public void ActualizarEncabezado()
    {
        // Las secciones sin permisos nunca aparecen.
        foreach (var g in _grupos)
        {
            // A section shows only when its own check passes and at least one entry is visible.
            // Contabilidad without "reportes_ver" has no visible entry, so both its header and its
            // panel collapse.
            var visible = (g.Visible?.Invoke() ?? true) && g.Entradas.Any(EsVisible);
            g.Encabezado.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (!visible)
            {
                g.Hijos.Visibility = Visibility.Collapsed;
            }
            else if (!g.EsDirecto)
            {
                // Restores the fold state: the panel shows only when the group is marked open and
                // the sidebar is expanded.
                g.Hijos.Visibility = g.Abierto && !_colapsado
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            // The filter is all or nothing per group: single-entry groups skip it because their
            // only row is the header handled above.
            foreach (var e in g.Entradas.Where(_ => !g.EsDirecto))
            {
                e.Fila.Visibility = EsVisible(e) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        // Takes the first letter of up to two space-separated words, upper-cased; a three-word
        // name yields two letters and a blank name gives an empty avatar. The role's first letter
        // is capitalised, so "cajero" shows as "Cajero".
        var nombre = Sesion.Usuario.Nombre;
        _iniciales.Text = string.Concat(nombre.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2).Select(p => char.ToUpperInvariant(p[0])));
        _usuarioTexto.Text = $"{nombre} · {char.ToUpper(Sesion.Usuario.Rol[0])}"
            + $"{Sesion.Usuario.Rol[1..]}";
        ActualizarContexto();
    }

    /// <summary>Actualiza la razón social, el RUC y la caja en la cabecera.</summary>
    private void ActualizarContexto()
    {
        // Reads the configuration on every call. Each status refresh calls this too, so changes
        // reach the bar within one timer interval.
        var cfg = Sesion.Configuracion;
        _contexto.Text = $"{cfg.RazonSocial} · RUC {cfg.Ruc} · Caja {Sesion.CajaSesionId}";
    }

    /// <summary>Muestra la fecha y hora actuales en la zona horaria de Lima.</summary>
    private void ActualizarReloj() => _reloj.Text =
        ConfiguracionRegional.AhoraLima().ToString("ddd dd MMM · hh:mm tt",
            ConfiguracionRegional.Cultura);

    // ----- los módulos llaman a estos -----
    /// <summary>Permite a un módulo solicitar la apertura de otro área funcional.</summary>
    /// <param name="clave">Clave pública del módulo destino.</param>
    internal async Task MostrarModuloAsync(string clave)
    {
        // Primero la entrada con atajo, luego la que sólo muestra el módulo.
        var entrada = Entradas.FirstOrDefault(x => x.Modulo == clave && x.Atajo is not null)
            ?? Entradas.FirstOrDefault(x => x.Modulo == clave && x.Accion is null)
            ?? Entradas.FirstOrDefault(x => x.Modulo == clave);
        // The search tries the first entry with a shortcut, then the first with no Accion, then
        // any entry. "reportes" gives "reportes.registro" (Ctrl+8) rather than the Dashboard.
        // "inventarioavanzado" has neither, so it falls to its first row, "compras.devoluciones".
        // Unknown keys do nothing.
        if (entrada is not null)
        {
            await AbrirAsync(entrada);
        }
    }

    /// <summary>Envía una cotización al punto de venta para completar la venta.</summary>
    /// <param name="cotizacionId">Identificador de la cotización.</param>
    internal async Task VenderCotizacionAsync(long cotizacionId)
    {
        // Going to the POS first puts the ventas module in the host and highlights it before the
        // quote is loaded into it.
        await NavegarAsync("ventas.pos");
        await _ventas.CargarCotizacionAsync(cotizacionId);
    }
    /// <summary>Devuelve la instancia única de un módulo registrado en la ventana.</summary>
    internal Modulos.IModulo Modulo(string clave) => _modulos[clave];

    /// <summary>Pasa una reserva/pedido al punto de venta como venta preliminar vinculada.</summary>
    internal async Task CobrarEnVentasAsync(string tipo, long id,
        Func<PuntoVenta.Data.PuntoVentaDbContext, PuntoVenta.Core.Ventas.CarritoVenta, Task> cargar)
    {
        // Same order as VenderCotizacionAsync: show the POS, then let it load the linked record
        // through the given callback.
        await NavegarAsync("ventas.pos");
        await _ventas.CargarVinculoAsync(tipo, id, cargar);
    }

    /// <summary>Envía la cuenta de una mesa del salón al punto de venta para cobrarla.</summary>
    internal async Task CobrarComandaAsync(long comandaId)
    {
        // The POS is shown first so the table's bill loads into the page on screen.
        await NavegarAsync("ventas.pos");
        await _ventas.CargarComandaAsync(comandaId);
    }

    // ----- atajos: los globales y luego los del módulo activo -----
    private async void Teclas(object sender, KeyEventArgs e)
    {
        // Keys typed inside a date field stay with that field, so global and module shortcuts are
        // skipped there.
        if (e.OriginalSource is DatePickerTextBox)
        {
            // Dentro de un campo de fecha las teclas quedan para el propio campo.
            return;
        }
        // Alt combinations arrive as Key.System with the real key in SystemKey. Unwrapping it lets
        // Alt+digit reach modules as ordinary digit keys.
        var tecla = e.Key == Key.System ? e.SystemKey : e.Key;
        // Modifiers are compared exactly, so Ctrl+Shift+1 does not count as Ctrl+1.
        var mods = Keyboard.Modifiers;

        // Navegación global: Ctrl+0..9.
        if (mods == ModifierKeys.Control)
        {
            // For example, Ctrl+NumPad7 gives "7", which opens "compras.lista". A Ctrl+digit that
            // no entry owns falls through to the module.
            var numero = NumeroDe(tecla);
            var entrada = numero is null ? null : Entradas.FirstOrDefault(x => x.Atajo == numero);
            if (entrada is not null)
            {
                // Handled is set before the await, so the key is already marked while this key
                // event is still being routed.
                e.Handled = true;
                await AbrirAsync(entrada);
                return;
            }
        }
        // Opens the expiring-lots page; AbrirAsync ignores it while the pharmacy mode is off.
        if (mods == (ModifierKeys.Control | ModifierKeys.Shift) && tecla == Key.F)
        {
            e.Handled = true;
            await NavegarAsync("farmacia.porvencer");
            return;
        }
        if (mods == ModifierKeys.Control && tecla == Key.K)
        {
            e.Handled = true;
            await PaletaAsync();
            return;
        }
        if (mods == (ModifierKeys.Control | ModifierKeys.Shift) && tecla == Key.M)
        {
            e.Handled = true;
            Colapsar(!_colapsado);
            return;
        }
        // F1 without modifiers opens the keyboard help for the current page path.
        if (mods == ModifierKeys.None && tecla == Key.F1)
        {
            e.Handled = true;
            AyudaTecladoDialog.Mostrar(this, _ruta.Text);
            return;
        }
        // Before any module is shown, the remaining keys are left unhandled.
        if (_moduloActivo is null)
        {
            return;
        }
        try
        {
            // The active module decides whether it used the key, and true marks it handled. Errors
            // are logged with the key and shown to the user.
            if (await _modulos[_moduloActivo].TeclaAsync(tecla, mods))
            {
                e.Handled = true;
            }
        }
        catch (Exception ex)
        {
            Registro.Error("Tecla " + tecla, ex);
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Traduce una tecla numérica al número usado por los atajos.</summary>
    /// <param name="k">Tecla recibida desde WPF.</param>
    private static string? NumeroDe(Key k) => k switch
    {
        >= Key.D0 and <= Key.D9 => ((int)k - (int)Key.D0).ToString(),
        >= Key.NumPad0 and <= Key.NumPad9 => ((int)k - (int)Key.NumPad0).ToString(),
        _ => null
    };

    /// <summary>Reduce o expande el menú y recuerda esa preferencia.</summary>
    internal void Colapsar(bool colapsar)
    {
        // 64 pixels leaves room for the icons only; 236 is the full width set in the constructor.
        _colapsado = colapsar;
        _lateral.Width = colapsar ? 64 : 236;
        // Hides or shows every label, digit and footer text collected in _soloExpandido.
        foreach (var elemento in _soloExpandido)
        {
            elemento.Visibility = colapsar ? Visibility.Collapsed : Visibility.Visible;
        }
        // ActualizarEncabezado checks _colapsado, so it hides open panels in reduced mode and
        // shows them again on expand.
        ActualizarEncabezado();
        _botonLateral.ToolTip = colapsar
            ? "Expandir menú lateral (Ctrl+Mayús+M)" : "Contraer menú lateral (Ctrl+Mayús+M)";
        try
        {
            // Also runs when the saved preference is applied on load, which writes the same value
            // back.
            File.WriteAllText(ArchivoLateral, colapsar ? "1" : "0");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Si no se puede guardar, el menú se conserva en la sesión actual.
        }
    }

    /// <summary>Indica si la barra lateral está compacta en este momento.</summary>
    internal bool Colapsado => _colapsado;

    /// <summary>Recalcula y muestra el stock actual en el módulo de inventario.</summary>
    internal Task RecalcularStockAsync() => ((Modulos.InventarioModulo)_modulos["inventario"]).RecalcularAsync();

    /// <summary>Busca y abre una sección desde cualquier pantalla del sistema.</summary>
    private async Task PaletaAsync()
    {
        // Collects visible entries of allowed groups as (id, label, shortcut) entries. The label
        // is "Group › Entry" except in single-entry groups, and the shortcut is "Ctrl+N" or empty.
        var comandos = _grupos.Where(g => g.Visible?.Invoke() ?? true)
            .SelectMany(g => g.Entradas.Where(EsVisible)
                .Select(x => (x.Id, g.EsDirecto ? x.Texto : $"{g.Texto} › {x.Texto}",
                    x.Atajo is null ? "" : $"Ctrl+{x.Atajo}"))).ToList();
        var id = PaletaComandosDialog.Mostrar(this, comandos);
        if (id is not null)
        {
            // The dialog returns null on cancel. A chosen id still goes through AbrirAsync and its
            // visibility checks.
            await NavegarAsync(id);
        }
    }

    /// <summary>Muestra acciones de la sesión y la información del programa.</summary>
    private void MenuUsuario(FrameworkElement origen)
    {
        // A new menu is built on each click, so the permission check for the users item reflects
        // the current session.
        var menu = new ContextMenu();
        var clave = new MenuItem { Header = "Cambiar mi clave" };
        clave.Click += (_, _) => CambiarClaveDialog.Mostrar(this);
        // Without "usuarios_administrar" the item is shown but disabled.
        var usuarios = new MenuItem { Header = "Cajeros y privilegios",
            IsEnabled = Sesion.Puede("usuarios_administrar") };
        usuarios.Click += (_, _) =>
            new UsuariosWindow { Owner = this }.ShowDialog();
        var lateral = new MenuItem { Header = "Contraer / expandir barra lateral (Ctrl+Mayús+M)" };
        lateral.Click += (_, _) => Colapsar(!_colapsado);
        var acerca = new MenuItem { Header = "Acerca de TELVENIX" };
        acerca.Click += (_, _) => AcercaDeDialog.Mostrar(this);
        var salir = new MenuItem { Header = "Cerrar sesión (cambiar de cajero)" };
        // CerrarSesion is set before Close, so AlCerrar skips the exit question unless tickets are
        // still open; the flag stays readable after the window closes.
        salir.Click += (_, _) => { CerrarSesion = true; Close(); };
        var quitar = new MenuItem { Header = "Salir del sistema" };
        // A plain Close leaves CerrarSesion false, so AlCerrar asks for confirmation.
        quitar.Click += (_, _) => Close();
        menu.Items.Add(clave);
        menu.Items.Add(usuarios);
        menu.Items.Add(lateral);
        menu.Items.Add(acerca);
        menu.Items.Add(new Separator());
        menu.Items.Add(salir);
        menu.Items.Add(quitar);
        // Opens above the footer row, since the row sits at the bottom of the sidebar.
        menu.PlacementTarget = origen;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
        menu.IsOpen = true;
    }

    /// <summary>Indica si el usuario eligió cerrar sesión en lugar de salir del sistema.</summary>
    public bool CerrarSesion { get; private set; }

    /// <summary>Actualiza estado SUNAT.</summary>
    private async Task ActualizarEstadoSunatAsync()
    {
        // Refreshes the company and cash context on every call, including each timer tick.
        ActualizarContexto();
        var cfg = Sesion.Configuracion;
        // With electronic invoicing off, a neutral chip and an explanatory tooltip are shown, and
        // nothing is queried.
        if (!cfg.FacturacionElectronicaActiva)
        {
            _estadoSunat.Content = Modulos.Piezas.Chip("SUNAT desactivado", Modulos.Piezas.TipoEstado.Neutro);
            _estadoSunat.ToolTip = "La facturación electrónica está desactivada "
                + "(Configuración → SUNAT).";
            return;
        }
        // Without the permission, no query runs and only the production or beta environment is
        // shown.
        if (!Sesion.Puede("sunat_ver"))
        {
            // Sin el permiso sólo se muestra el tipo de envío, sin cifras ni pendientes.
            _estadoSunat.Content = Modulos.Piezas.Chip(cfg.EsProduccion ? "SUNAT producción" : "SUNAT beta",
                Modulos.Piezas.TipoEstado.Marca);
            return;
        }
        try
        {
            // Each refresh uses a fresh database context, which await using disposes when the
            // block ends.
            await using var db = Sesion.NuevoContexto();
            var resumen = await new ServicioEmisionElectronica(db, cfg).EstadoAsync();

            // A null summary and an all-zero summary both show the conformity text. Otherwise
            // rejected documents come first, then pending over 24 hours, then pending. For
            // example, Rechazados 0, PendientesMas24h 2 and Pendientes 5 give "2 pendiente(s) +24
            // h" in the danger style.
            var (texto, tipo) = resumen is null
                ? (cfg.EsProduccion ? "SUNAT conforme" : "SUNAT beta conforme",
                    Modulos.Piezas.TipoEstado.Exito)
                : resumen.Rechazados > 0
                    ? ($"{resumen.Rechazados} rechazado(s)", Modulos.Piezas.TipoEstado.Peligro)
                    : resumen.PendientesMas24h > 0
                        ? ($"{resumen.PendientesMas24h} pendiente(s) +24 h",
                            Modulos.Piezas.TipoEstado.Peligro)
                        : resumen.Pendientes > 0
                            ? ($"{resumen.Pendientes} por enviar", Modulos.Piezas.TipoEstado.Atencion)
                            : (cfg.EsProduccion ? "SUNAT conforme" : "SUNAT beta conforme",
                                Modulos.Piezas.TipoEstado.Exito);

            _estadoSunat.Content = Modulos.Piezas.Chip(texto, tipo);
            // The tooltip lists each count, using 0 when there is no summary.
            _estadoSunat.ToolTip =
                $"Enviados hoy {resumen?.EnviadosHoy ?? 0} · pendientes {resumen?.Pendientes ?? 0} · "
                + $"rechazados o con error {resumen?.Rechazados ?? 0} · "
                + $"resúmenes por enviar {resumen?.ResumenesPendientes ?? 0}. "
                + "Clic para ver el detalle.";
        }
        catch (Exception ex)
        {
            // Failures are only logged; the chip keeps whatever it showed before.
            Registro.Error("Estado SUNAT", ex);
        }
    }

    private void AlCerrar(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // When the window is no longer visible, closing goes ahead with no question.
        if (!IsVisible)
        {
            return;
        }
        // Open tickets always trigger the loss warning, even when logging out. A logout with no
        // open tickets closes silently, and a plain exit asks for confirmation.
        var pregunta = _ventas.TieneVentasAbiertas
            ? "Hay tickets con productos sin cobrar y se perderán.\n\n¿Salir de todos modos?"
            : CerrarSesion ? null : "¿Salir del sistema?";
        // No is the default button, and any answer other than Yes cancels the close.
        if (pregunta is not null
            && MessageBox.Show(this, pregunta, Title, MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            // Reset so a later plain close is not treated as a logout.
            CerrarSesion = false;
        }
    }
}
