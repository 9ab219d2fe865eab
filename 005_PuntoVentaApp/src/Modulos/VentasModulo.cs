/*
 * Runs the counter sales screen: it builds the whole WPF layout in code, keeps up to nine open
 * carts ("tickets"), and turns scanner input, function keys and clicks into changes on the current
 * cart. Every cart change ends in Refrescar, which rebuilds the grid rows, the totals panel, the
 * document line and the tabs from the cart, so the UI holds no state of its own. Async actions go
 * through Ejecutar, which blocks re-entry with _ocupado, turns validation exceptions into
 * on-screen messages and returns focus to the code box. Charging saves the sale first and only
 * then signs, stores and prints. The other modules hand in quotes, orders and table tickets
 * through the public Cargar methods.
 */
using System.Collections.ObjectModel;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PuntoVenta.App;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Tributos;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Pantalla de ventas del mostrador: se maneja con el lector de código de barras
/// y las teclas de función.
/// </summary>
public sealed partial class VentasModulo : UserControl, IModulo
{
    /// <summary>
    /// Open carts. The constructor adds the first one, and the code that closes or deletes a ticket
    /// only removes an entry when more than one is left, so Carrito can always index into this
    /// list.
    /// </summary>
    private readonly List<CarritoVenta> _tickets = new();
    /// <summary>
    /// Index of the ticket on screen. It is changed by F9, F10, tab clicks, the load methods and
    /// ticket removal, and each of them keeps it inside the bounds of _tickets.
    /// </summary>
    private int _actual;

    /// <summary>
    /// Bound to the grid. Refrescar clears and refills it from the current cart, so editing these
    /// rows directly would be lost on the next refresh.
    /// </summary>
    private readonly ObservableCollection<FilaTicket> _filas = new();
    // Referencias del panel derecho.
    private readonly TextBox _codigo;
    private readonly DataGrid _grid;
    private readonly WrapPanel _pestañas;
    /// <summary>
    /// Value cells of the totals breakdown, plus the customer and document lines. Only Refrescar
    /// writes their text.
    /// </summary>
    private readonly TextBlock _cliente, _documento, _total, _gravado, _descuento, _igv, _otros, _icbper, _articulos;
    private readonly TextBlock _etiquetaIgv;
    private readonly TextBlock _mensaje;          // aviso de error o confirmación, bien visible
    private readonly Border _cajaMensaje;
    private readonly TextBlock _ultimaVenta;      // venta anterior, abajo del todo
    /// <summary>
    /// Comprobante id of the last sale charged in this session. Ctrl+R and Ctrl+W read it, and
    /// while it is null they fall back to other behaviour.
    /// </summary>
    private long? _ultimoComprobanteId;

    /// <summary>
    /// System products loaded in AlMostrarAsync. They stay null until that runs, and F6, INS and
    /// Ctrl+P each check for null before using them.
    /// </summary>
    private ProductoVenta? _bolsa;
    private ProductoVenta? _varios;
    /// <summary>Promociones vigentes, leídas en AlMostrarAsync junto con la bolsa y VARIOS.</summary>
    private List<PromocionDescuento> _promociones = new();
    /// <summary>
    /// Re-entrancy guard set by Ejecutar. While it is true, Ejecutar ignores new actions and
    /// TeclaAsync swallows every key.
    /// </summary>
    private bool _ocupado;

    public string Titulo => "Ventas";

    /// <summary>
    /// Every operation works on this cart, so changing _actual redirects all later edits, totals
    /// and charging to another ticket.
    /// </summary>
    private CarritoVenta Carrito => _tickets[_actual];

    /// <summary>
    /// Owner window passed to every dialog and message box so they open modal over the window that
    /// hosts this control.
    /// </summary>
    private Window Dueño => Window.GetWindow(this);

    /// <summary>
    /// Right-aligned cell in the code font for the breakdown figures.
    /// </summary>
    private static TextBlock Cifra()
    {
        var cifra = new TextBlock
        {
            FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("FuenteCodigo"),
            FontSize = 13, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        // Tabular numerals give every digit the same width, so amounts stacked in the breakdown
        // line up by decimal place.
        System.Windows.Documents.Typography.SetNumeralAlignment(cifra, FontNumeralAlignment.Tabular);
        return cifra;
    }

    /// <summary>
    /// Builds the layout in code: the right panel holds the total, breakdown, customer, message
    /// box, charge button and last-sale shortcuts, and the left panel holds the code box, ticket
    /// tabs, grid and key bar.
    /// </summary>
    public VentasModulo()
    {
        // Piezas de la pantalla.
        _codigo = new TextBox { FontSize = 17, Padding = new Thickness(34, 8, 10, 8) };
        _grid = Piezas.Tabla(38, 14);
        _pestañas = new WrapPanel { Margin = new Thickness(14, 0, 14, 0) };
        _cliente = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        _documento = new TextBlock { FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis };
        _total = new TextBlock { FontSize = 50, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        _gravado = Cifra();
        _descuento = Cifra();
        _igv = Cifra();
        _otros = Cifra();
        _icbper = Cifra();
        _articulos = Cifra();
        _etiquetaIgv = new TextBlock { Text = "IGV 18 %" };
        _mensaje = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
        _cajaMensaje = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(11, 8, 11, 8),
            BorderThickness = new Thickness(1), Visibility = Visibility.Collapsed,
        };
        _ultimaVenta = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Text = "Aún no hay ventas en esta sesión." };

        // The first cart must exist before anything reads Carrito, and this happens before the
        // layout and the event handlers are wired.
        _tickets.Add(NuevoCarrito());

        // Colores del encabezado.
        _total.Foreground = Ui.Recurso("Tinta");
        System.Windows.Documents.Typography.SetNumeralAlignment(_total, FontNumeralAlignment.Tabular);
        _cliente.Foreground = Ui.Recurso("Tinta");
        _documento.Foreground = Ui.Recurso("TintaSecundaria");
        _ultimaVenta.Foreground = Ui.Recurso("TintaSecundaria");

        // The grid shows _filas, not the cart lines, and each column binds by property name to
        // FilaTicket.
        _grid.ItemsSource = _filas;
        Piezas.Columna(_grid, "Cant", nameof(FilaTicket.Cantidad), 80, derecha: true);
        Piezas.Columna(_grid, "Producto", nameof(FilaTicket.Descripcion), 0);
        Piezas.Columna(_grid, "Código", nameof(FilaTicket.Codigo), 140);
        Piezas.Columna(_grid, "P. Unit", nameof(FilaTicket.Precio), 100, derecha: true);
        Piezas.Columna(_grid, "Importe", nameof(FilaTicket.Importe), 110, derecha: true);
        Piezas.Columna(_grid, "Stock", nameof(FilaTicket.Existencia), 80, derecha: true);

        // Los datos de detalle, en gris y con cifras alineadas: son información secundaria.
        foreach (var col in _grid.Columns.OfType<DataGridTextColumn>().Where(c => (string)c.Header is "CÓDIGO" or "STOCK"))
        {
            // The new style is based on the column's existing ElementStyle, so alignment and font
            // setters from Piezas.Columna are kept and only the muted foreground is added.
            var estilo = new Style(typeof(TextBlock), col.ElementStyle);
            estilo.Setters.Add(new Setter(TextBlock.ForegroundProperty, Ui.Recurso("TintaSuave")));
            col.ElementStyle = estilo;
        }

        // Fixed-width right column. With LastChildFill off, the header docks to the top and the
        // last-sale block to the bottom, leaving empty space between them.
        var derecha = new DockPanel { Width = 330 };
        derecha.Background = System.Windows.Media.Brushes.White;
        derecha.LastChildFill = false;

        // Arriba: el total, siempre a la vista, y el desglose.
        var cabecera = new StackPanel { Margin = new Thickness(14, 14, 14, 0) };
        var panelTotal = new Border
        {
            BorderBrush = Ui.Recurso("Borde"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Background = Ui.Recurso("Fondo"), Padding = new Thickness(16, 12, 16, 12),
        };
        var bloque = new StackPanel();
        bloque.Children.Add(new TextBlock { Text = "TOTAL A PAGAR", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Ui.Recurso("TintaSuave") });
        var linea = new DockPanel();
        var sol = new TextBlock
        {
            Text = "S/", FontSize = 21, FontWeight = FontWeights.SemiBold, Foreground = Ui.Recurso("TintaSuave"),
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 6, 10),
        };
        DockPanel.SetDock(sol, Dock.Left);
        linea.Children.Add(sol);
        linea.Children.Add(_total);
        bloque.Children.Add(linea);

        var desglose = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        desglose.ColumnDefinitions.Add(new ColumnDefinition());
        desglose.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        int filaDesglose = 0;
        // Each call adds one auto-height row to the breakdown grid, puts the label in column 0 and
        // the value in column 1, then advances filaDesglose. Rows appear in call order.
        void Fila(UIElement etiqueta, TextBlock valor)
        {
            desglose.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (etiqueta is TextBlock tb)
            {
                tb.FontSize = 12.5; tb.Foreground = Ui.Recurso("TintaSecundaria");
                tb.Margin = new Thickness(0, 2, 0, 2);
            }
            Grid.SetRow(etiqueta, filaDesglose); Grid.SetRow(valor, filaDesglose); Grid.SetColumn(valor, 1);
            valor.Foreground = Ui.Recurso("Tinta"); valor.Margin = new Thickness(0, 2, 0, 2);
            desglose.Children.Add(etiqueta); desglose.Children.Add(valor);
            filaDesglose++;
        }
        Fila(new TextBlock { Text = "Gravado" }, _gravado);
        Fila(new TextBlock { Text = "Descuento" }, _descuento);
        // The IGV label is a field rather than a fixed text so Refrescar can rewrite the rate
        // shown from the session parameters.
        Fila(_etiquetaIgv, _igv);
        Fila(new TextBlock { Text = "Exonerado / inafecto" }, _otros);
        Fila(new TextBlock { Text = "ICBPER" }, _icbper);
        Fila(new TextBlock { Text = "Artículos" }, _articulos);
        bloque.Children.Add(new Border
        {
            BorderBrush = Ui.Recurso("Borde"), BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 10, 0, 0),
            Child = desglose,
        });
        panelTotal.Child = bloque;
        cabecera.Children.Add(panelTotal);

        // Cliente y tipo de comprobante: se ven siempre.
        // Hay dos accesos equivalentes (F4/F5 y un clic), para no depender de recordar una tecla.
        var filaComprobante = new Border
        {
            BorderBrush = Ui.Recurso("Borde"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 10, 0, 0),
            Cursor = Cursors.Hand, ToolTip = "F4 cliente · F5 tipo de comprobante",
        };
        var textos = new StackPanel();
        textos.Children.Add(_cliente);
        textos.Children.Add(_documento);
        filaComprobante.Child = textos;
        // Clicking the customer/document card opens the same customer dialog as F4, routed through
        // Ejecutar so it respects the busy guard.
        filaComprobante.MouseLeftButtonUp += async (_, _) => await Ejecutar(AsignarClienteAsync);
        cabecera.Children.Add(filaComprobante);

        // Mensaje de confirmación o de error: debe verse de inmediato, no al final.
        _cajaMensaje.Child = _mensaje;
        _cajaMensaje.Margin = new Thickness(0, 10, 0, 0);
        cabecera.Children.Add(_cajaMensaje);

        // Focusable is off so clicking Cobrar does not take keyboard focus from the code box,
        // where the scanner's next Enter must land.
        var cobrar = new Button { Style = (Style)Application.Current.FindResource("Cobrar"), Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(16, 13, 16, 13), Focusable = false };
        cobrar.Content = new TextBlock { Text = "F12  ·  Cobrar", FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White };
        cobrar.Click += async (_, _) => await Ejecutar(CobrarAsync);
        // Los accesos de abajo son seguros: una ventana más o menos, sin efectos permanentes.
        Button Silencioso(string icono, string texto, string tecla, Func<Task> accion)
        {
            // Quick actions run through Ejecutar, so they share the busy guard and the error
            // handling of the keyboard shortcuts.
            var boton = Piezas.Accion(icono, texto, async (_, _) => await Ejecutar(accion), tecla, primario: false);
            boton.Style = (Style)Application.Current.FindResource("Silencioso");
            boton.Margin = new Thickness(0, 0, 2, 2); boton.Padding = new Thickness(6, 4, 8, 4); boton.MinHeight = 28;
            return boton;
        }
        cabecera.Children.Add(cobrar);
        DockPanel.SetDock(cabecera, Dock.Top);
        derecha.Children.Add(cabecera);

        // Abajo: accesos rápidos a lo que se hace después de cobrar.
        var ultimo = new StackPanel { Margin = new Thickness(14, 0, 14, 12) };
        ultimo.Children.Add(new TextBlock
        {
            Text = "ÚLTIMA VENTA", FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Recurso("TintaSuave"), Margin = new Thickness(0, 0, 0, 3),
        });
        ultimo.Children.Add(_ultimaVenta);
        var accesos = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        accesos.Children.Add(Silencioso("\uE749", "Reimprimir", "Ctrl+R", ReimprimirAsync));
        accesos.Children.Add(Silencioso("\uE8BD", "WhatsApp", "Ctrl+W", WhatsAppUltimoAsync));
        accesos.Children.Add(Silencioso("\uE8FD", "Ventas del día", "", VentasDelDiaAsync));
        accesos.Children.Add(Silencioso("\uE74E", "Cotizar", "Ctrl+G", GuardarCotizacionAsync));
        accesos.Children.Add(Silencioso("\uE8B7", "Abrir cotización", "Ctrl+O", AbrirCotizacionAsync));
        ultimo.Children.Add(accesos);
        DockPanel.SetDock(ultimo, Dock.Bottom);
        derecha.Children.Add(ultimo);

        var bordeDerecha = new Border { BorderBrush = Ui.Recurso("Borde"), BorderThickness = new Thickness(1, 0, 0, 0), Child = derecha };
        DockPanel.SetDock(bordeDerecha, Dock.Right);

        // Izquierda: código arriba, barra de teclas abajo y la tabla en el medio.
        var panel = new DockPanel();
        var codigoBarra = new Grid { Margin = new Thickness(14, 14, 14, 10) };
        codigoBarra.Children.Add(_codigo);
        // Search icon drawn over the left padding of the text box. With hit testing off, clicks
        // pass through to the box.
        codigoBarra.Children.Add(new TextBlock { Text = "\uE721", FontFamily = Piezas.FuenteIconos, FontSize = 15, Foreground = Ui.Recurso("TintaSuave"), IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) });
        // Texto de ayuda dentro del campo mientras está vacío.
        var sugerencia = new TextBlock
        {
            Text = "Código de barras o nombre del producto…   (3*código multiplica)",
            FontSize = 15, Foreground = Ui.Recurso("TintaSuave"), IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(38, 0, 0, 0),
        };
        codigoBarra.Children.Add(sugerencia);
        // Shows the placeholder only while the box is empty. It reacts to every text change,
        // including Clear calls from code.
        _codigo.TextChanged += (_, _) => sugerencia.Visibility = _codigo.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        DockPanel.SetDock(codigoBarra, Dock.Top);
        panel.Children.Add(codigoBarra);

        // Pestañas de venta en espera, justo debajo del código: a la vista de inmediato.
        DockPanel.SetDock(_pestañas, Dock.Top);
        panel.Children.Add(_pestañas);

        // Abajo del todo: todas las teclas de una vez.
        var barraTeclas = BarraTeclas();
        DockPanel.SetDock(barraTeclas, Dock.Bottom);
        panel.Children.Add(barraTeclas);

        // Added last, so the DockPanel's default LastChildFill gives the grid whatever space the
        // code bar, tabs and key bar leave.
        panel.Children.Add(new Border
        {
            Margin = new Thickness(14, 0, 14, 10), CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = _grid,
        });

        // The right panel is added first and docked right, so the left panel takes all remaining
        // width.
        Content = new DockPanel { Children = { bordeDerecha, panel } };

        // Con el campo vacío, + y − suman o restan uno a la línea seleccionada.
        _codigo.PreviewKeyDown += async (_, e) =>
        {
            // With text in the box, + and − are typed normally; this lets a quantity prefix like
            // 3* or a name search contain those characters.
            if (_codigo.Text.Length > 0) return;
            if (e.Key == Key.Add || e.Key == Key.OemPlus)      { e.Handled = true; Incrementar(+1); }
            else if (e.Key == Key.Subtract || e.Key == Key.OemMinus) { e.Handled = true; Incrementar(-1); }
            await Task.CompletedTask;
        };

        // El lector de código de barras siempre termina en Enter: el campo tiene que
        // estar listo para recibirlo.
        Loaded += (_, _) => EnfocarCodigo();
    }

    /// <summary>Barra inferior con todas las teclas y su función, siempre a la vista.</summary>
    private Border BarraTeclas()
    {
        // Builds the bottom key legend. Each entry is clickable and runs the same action as its
        // key. Synchronous actions are called directly, and async ones go through Ejecutar.
        var barra = new WrapPanel();
        // Local helper for one legend item: key label, description and click handler. The
        // highlighted style (green background, white text) is used only for F12.
        void Tecla(string tecla, string texto, Action accion, bool destacada = false)
        {
            var contenido = new StackPanel { Orientation = Orientation.Horizontal };
            contenido.Children.Add(new TextBlock
            {
                Text = tecla, FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("FuenteCodigo"),
                FontWeight = FontWeights.SemiBold, FontSize = 12,
                Foreground = destacada ? System.Windows.Media.Brushes.White : Ui.Recurso("MarcaTexto"),
                Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center,
            });
            contenido.Children.Add(new TextBlock
            {
                Text = texto, FontSize = 12, Foreground = destacada ? System.Windows.Media.Brushes.White : Ui.Recurso("TintaSecundaria"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            var item = new Border
            {
                Style = (Style)Application.Current.FindResource("Tecla"),
                Child = contenido, Cursor = Cursors.Hand,
                Background = destacada ? Ui.Recurso("Exito") : System.Windows.Media.Brushes.White,
                BorderBrush = destacada ? Ui.Recurso("Exito") : Ui.Recurso("Borde"),
            };
            // Un clic hace exactamente lo mismo que la tecla.
            item.MouseLeftButtonUp += (_, _) => accion();
            barra.Children.Add(item);
        }

        // Primero lo más usado (buscar, cantidad, cobrar), luego el resto.
        Tecla("F2", "Buscar", () => Ejecutar(BuscarAsync));
        Tecla("F3", "Cantidad", CambiarCantidad);
        Tecla("F4", "Cliente", () => Ejecutar(AsignarClienteAsync));
        Tecla("F5", "Comprobante", AlternarComprobante);
        Tecla("F6", "Bolsa", AgregarBolsas);
        Tecla("F7", "Entrada caja", () => Ejecutar(() => MovimientoCajaAsync("ingreso")));
        Tecla("⇧F7", "Salida caja", () => Ejecutar(() => MovimientoCajaAsync("retiro")));
        Tecla("F8", "Quitar", QuitarLinea);
        Tecla("F9", "Espera", NuevoTicket);
        Tecla("F10", "Recuperar", CambiarTicket);
        Tecla("F11", "Mayoreo", Mayoreo);
        Tecla("Ctrl+D", "Descuento", () => Ejecutar(DescuentoAsync));
        Tecla("Ctrl+T", "Detracción", () => Ejecutar(DetraccionAsync));
        Tecla("Ins", "Varios", () => Ejecutar(VariosAsync));
        Tecla("Ctrl+P", "Art. común", () => Ejecutar(ArticuloComunAsync));
        Tecla("F12", "COBRAR", () => Ejecutar(CobrarAsync), destacada: true);
        // Wrapped in a bordered strip so the legend can wrap onto several lines on narrow windows.
        return new Border
        {
            Background = Ui.Recurso("Superficie2"), BorderBrush = Ui.Recurso("Borde"),
            BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(14, 8, 14, 4),
            Child = barra,
        };
    }

    /// <summary>
    /// Called each time the screen is shown. It reloads the bag product, the VARIOS product and the
    /// promotions valid on the current Lima date, then rechecks each open ticket's document type,
    /// because permissions or settings may have changed while it was hidden.
    /// </summary>
    public async Task AlMostrarAsync()
    {
        // One short-lived context for the three reads. It is disposed before Refrescar, and no
        // entity from it is kept besides the returned sale products and promotions.
        await using (var db = Sesion.NuevoContexto())
        {
            var servicio = new ServicioProductos(db);
            _bolsa = await servicio.BolsaAsync();
            _varios = await servicio.VariosAsync();
            _promociones = await new ServicioFidelizacion(db, Sesion.Configuracion)
                .VigentesAsync(DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima()));
        }

        // Un comprobante que ya no corresponde (usuario sin permiso o nota de venta
        // desactivada) vuelve a su valor por defecto.
        foreach (var tk in _tickets) tk.TipoComprobante = TipoValido(tk.TipoComprobante);

        // Refreshes the grid, totals and tabs so the rechecked document types are shown before
        // focus returns to the code box.
        Refrescar();
        EnfocarCodigo();
    }

    /// <summary>False si la tecla no era de la pantalla de ventas.</summary>
    public async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
    {
        // While an action is running, every key is reported as handled, so the host does not act
        // on keys meant for this screen.
        if (_ocupado) return true;
        bool shift = mod.HasFlag(ModifierKeys.Shift);
        bool ctrl = mod.HasFlag(ModifierKeys.Control);

        // Order matters where cases share a key: "F7 when shift" must come before plain F7 or
        // Shift+F7 would record an entry instead of a withdrawal.
        switch (tecla)
        {
            // Ctrl+Enter is left unhandled here. A plain Enter, which the scanner sends after each
            // code, processes the box contents.
            case Key.Enter when !ctrl:
                await Ejecutar(ProcesarCodigoAsync);   // Enter: confirma el código
                return true;

            case Key.Insert:
                await Ejecutar(VariosAsync);         // INS varios
                return true;
            case Key.P when ctrl:
                await Ejecutar(ArticuloComunAsync);  // Ctrl+P artículo común
                return true;

            case Key.F2:
                await Ejecutar(BuscarAsync);
                return true;
            case Key.F3:
            case Key.Q when ctrl:
                CambiarCantidad();
                return true;

            case Key.F4:
                await Ejecutar(AsignarClienteAsync);
                return true;
            case Key.F5:
                AlternarComprobante();
                return true;

            case Key.D when ctrl:
                await Ejecutar(DescuentoAsync);
                return true;
            case Key.T when ctrl:
                await Ejecutar(DetraccionAsync);
                return true;

            case Key.F6:
            case Key.B when ctrl:
                AgregarBolsas();
                return true;

            case Key.F7 when shift:
                await Ejecutar(() => MovimientoCajaAsync("retiro"));
                return true;
            case Key.F7:
                await Ejecutar(() => MovimientoCajaAsync("ingreso"));
                return true;
            case Key.F8:
                QuitarLinea();
                return true;
            // Delete removes a line only when the box is empty. Otherwise it falls through to
            // false, and the text box deletes characters as usual.
            case Key.Delete when _codigo.Text.Length == 0:
                QuitarLinea();             // Supr (con el campo vacío)
                return true;

            case Key.F9:
                NuevoTicket();
                return true;
            case Key.F10:
                CambiarTicket();
                return true;
            case Key.F11:
                Mayoreo();
                return true;
            case Key.F12:
                await Ejecutar(CobrarAsync);
                return true;
            case Key.R when ctrl:
                await Ejecutar(ReimprimirAsync);
                return true;
            case Key.W when ctrl:
                await Ejecutar(WhatsAppUltimoAsync);
                return true;
            case Key.G when ctrl:
                await Ejecutar(GuardarCotizacionAsync);
                return true;
            case Key.O when ctrl:
                await Ejecutar(AbrirCotizacionAsync);
                return true;

            case Key.Escape:
                Cancelar();
                return true;
            case Key.Up:                       // ↑ : sube un artículo
                Piezas.Mover(_grid, -1);
                return true;
            case Key.Down:                     // ↓ : baja un artículo
                Piezas.Mover(_grid, +1);
                return true;
        }
        // Unlisted keys return false so the caller can handle them outside the sales screen.
        return false;
    }

    /// <summary>Si hay ventas sin cobrar, el programa no debe cerrarse en silencio.</summary>
    public bool TieneVentasAbiertas => _tickets.Any(t => !t.EstaVacio);

    /// <summary>
    /// Wrapper for every async action. When busy it returns without running anything.
    /// InvalidOperationException and ArgumentOutOfRangeException become red messages, and any other
    /// exception propagates. The finally block clears the flag and refocuses the code box even on
    /// error. The .NET suffix is cut from range messages: "Cantidad inválida (Parameter
    /// 'cantidad')" shows as "Cantidad inválida".
    /// </summary>
    private async Task Ejecutar(Func<Task> accion)
    {
        if (_ocupado) return;
        _ocupado = true;
        try { await accion(); }
        // Los errores de validación se muestran como aviso sencillo debajo del campo.
        catch (InvalidOperationException ex) { Mensaje(ex.Message, esError: true); }
        catch (ArgumentOutOfRangeException ex) { Mensaje(ex.Message.Split(" (Parameter")[0], esError: true); }
        finally { _ocupado = false; EnfocarCodigo(); }
    }

    // --- Agregar productos ----------------------------------------------------

    private async Task ProcesarCodigoAsync()
    {
        // Handles Enter. It first tries the code as a barcode or alternate code, then as a serial
        // number, then as a name when it has non-digits, and finally offers to create the product.
        string texto = _codigo.Text.Trim();
        if (texto.Length == 0) return;

        decimal? cantidad = null;
        // Only the first * splits the input. For "3*7751234567890", posAst is 1, the quantity is 3
        // and the code is "7751234567890".
        int posAst = texto.IndexOf('*');
        if (posAst >= 0)
        {
            // The quantity before * must parse and be positive. For "0*123" or "abc*123" the
            // method shows an example and stops without a lookup.
            if (!Numeros.TryLeer(texto[..posAst], out decimal cant) || cant <= 0)
            {
                Mensaje("Para multiplicar escriba: cantidad * código   (ej. 3*7751234567890)", esError: true);
                return;
            }
            cantidad = cant;
            texto = texto[(posAst + 1)..].Trim();
            if (texto.Length == 0)
            {
                Mensaje("Falta el código después del *.", esError: true);
                return;
            }
        }

        // Disposed at the end of the method, so the context stays open across the dialogs shown
        // below.
        await using var db = Sesion.NuevoContexto();
        var servicio = new ServicioProductos(db);
        var encontrado = await servicio.BuscarPorCodigoAsync(texto);
        if (encontrado is not null)
        {
            // A code that resolves to the VARIOS product opens the amount prompt instead of adding
            // a priced line.
            if (encontrado.Producto.EsVarios) { _codigo.Clear(); await VariosAsync(); return; }

            // A code can carry a pack factor. With factor 12, "3*code" gives 36 and a plain scan
            // gives 12. With factor 1 and no prefix, the value stays null so AgregarProducto can
            // still ask for the weight or default to 1.
            decimal? cantidadFinal = cantidad.HasValue
                ? cantidad.Value * encontrado.Factor
                : encontrado.Factor != 1m ? encontrado.Factor : null;
            await AgregarAsync(encontrado.Producto, cantidadFinal);
            return;
        }

        // Only reached when no product code matched. Scanning a serial adds that exact unit with
        // quantity 1, without running AgregarAsync's presentation, price-list and promotion steps.
        var serie = await new ServicioInventarioAvanzado(db).BuscarDisponibleAsync(texto);
        if (serie?.Producto is { Activo: true } productoSerie)
        {
            // Se escanea la serie como cualquier código: queda registrada y solo puede ir en una venta.
            AgregarProducto(ConSerie(ServicioProductos.AVenta(productoSerie), serie), 1m);
            return;
        }

        // Digit-only input is treated as an unknown barcode and never searched by name.
        bool soloDigitos = texto.All(char.IsAsciiDigit);
        if (!soloDigitos)
        {
            // Two results are enough to tell "exactly one" from "several". With several matches,
            // the search dialog opens pre-filled with the typed text.
            var porNombre = await servicio.BuscarPorNombreAsync(texto, maximo: 2);
            if (porNombre.Count == 1) { await AgregarAsync(porNombre[0], cantidad); return; }
            if (porNombre.Count > 1)
            {
                var elegido = BuscarProductoDialog.Mostrar(Dueño, texto);
                if (elegido is not null) await AgregarAsync(elegido, cantidad);
                return;
            }
        }

        // No existe: se ofrece crearlo en caliente, con el código ya escrito, para
        // que no se pierda la venta.
        string consulta = soloDigitos
            ? $"El código {texto} no está registrado.\n\n¿Desea crear el producto ahora?"
            : $"No hay productos con \"{texto}\".\n\n¿Desea crear el producto ahora?";
        // The default button is Yes, so Enter in the prompt goes on to creation.
        if (MessageBox.Show(Dueño, consulta, "Producto no encontrado",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
        {
            // Without the product editing permission, the answer Yes only shows a message and
            // nothing is added.
            if (!Sesion.Puede("productos_editar"))
                Mensaje("Su usuario no puede crear productos. Use INS Varios o pida ayuda a un supervisor.", esError: true);
            else
            {
                // Prefills the editor: digits become the barcode with an empty name, and other
                // text becomes the name with no barcode. Cancelling the editor adds nothing.
                var nuevo = ProductoEditorDialog.Mostrar(Dueño, new Producto
                {
                    CodigoBarras = soloDigitos ? texto : null,
                    Nombre = soloDigitos ? "" : texto,
                });
                if (nuevo is not null) await AgregarAsync(ServicioProductos.AVenta(nuevo), cantidad);
            }
        }
    }

    /// <summary>
    /// Returns a copy with the serial number appended to the name, for example "Laptop S/N ABC123",
    /// and SerieId set. AgregarProducto and AgregarAsync use SerieId to keep a serial to one line.
    /// </summary>
    private static ProductoVenta ConSerie(ProductoVenta producto, ProductoSerie serie) =>
        producto with { Nombre = producto.Nombre + " S/N " + serie.Numero, SerieId = serie.Id };

    /// <summary>
    /// Agrega el producto encontrado al ticket (ver <see cref="AgregarProducto"/>): antes pide la
    /// presentación y la serie cuando el código no las trajo, y aplica la lista de precios del
    /// cliente y la promoción vigente. Cancelar un diálogo no agrega nada.
    /// </summary>
    private async Task AgregarAsync(ProductoVenta producto, decimal? cantidad)
    {
        await using (var db = Sesion.NuevoContexto())
        {
            // Only products without a chosen presentation are asked. A code that already named a
            // presentation skips this dialog.
            if (producto.PresentacionId is null)
            {
                var presentaciones = await new ServicioProductos(db).PresentacionesAsync(producto.Id);
                if (presentaciones.Count > 0)
                {
                    var elegido = ElegirPresentacionDialog.Mostrar(Dueño, producto, presentaciones);
                    if (elegido is null) return;
                    producto = elegido;
                }
            }

            // Serial-tracked products with available units must pick one. Serials already on this
            // cart are passed as excluded, and the quantity is forced to 1, since one serial is
            // one unit.
            if (producto.SerieId is null)
            {
                var series = await new ServicioInventarioAvanzado(db).DisponiblesAsync(producto.Id);
                if (series.Count > 0)
                {
                    var yaEnVenta = Carrito.Lineas.Where(l => l.Producto.SerieId is not null)
                        .Select(l => l.Producto.SerieId!.Value).ToHashSet();
                    var serie = ElegirSerieDialog.Mostrar(Dueño, producto.Nombre, series, yaEnVenta);
                    if (serie is null) return;
                    producto = ConSerie(producto, serie);
                    cantidad = 1m;
                }
            }

            // A customer with a price list replaces the sale price. The wholesale price and
            // threshold are cleared so F11 cannot apply a different price on top.
            if (Carrito.Cliente?.ListaPrecioId is { } listaId &&
                await new ServicioCatalogoAvanzado(db).PrecioListaAsync(listaId, producto) is { } lista)
                producto = producto with { PrecioVenta = lista.Precio, PrecioMayoreo = null, CantidadMayoreo = null };
        }

        // Promotions are applied after the price list, so they act on the customer's price, and
        // conCliente lets the rule set depend on whether a customer is assigned.
        var (conPromocion, promocion) = ServicioFidelizacion.Aplicar(producto, producto.CategoriaId, _promociones,
            conCliente: Carrito.Cliente is not null);
        // The promotion name is stored on the product so AgregarProducto can report it and it
        // travels with the line.
        if (promocion is not null) producto = conPromocion with { Promocion = promocion.Nombre };

        AgregarProducto(producto, cantidad);
    }

    /// <summary>
    /// Suma una línea y decide qué mostrar en el mensaje: el aviso de
    /// stock negativo manda por encima de la promoción o el mayoreo.
    /// </summary>
    private void AgregarProducto(ProductoVenta producto, decimal? cantidad)
    {
        // Second guard against the same serial twice, for paths such as a direct serial scan that
        // skip the dialog's exclusion list.
        if (producto.SerieId is { } sid &&
            Carrito.Lineas.Any(l => l.Producto.SerieId == sid))
        {
            Mensaje("Esa serie ya está en la venta.", esError: true);
            _codigo.Clear();
            return;
        }

        // Los productos por peso (fruta, queso...) piden los kilos antes de sumar.
        if (cantidad is null && producto.EsPesable)
        {
            // Asks for the weight only when no quantity came in. It accepts 0.001 to 9999 kg with
            // three decimals, and cancelling adds nothing.
            cantidad = EntradaNumeroDialog.Pedir(Dueño, "Peso", $"{producto.Nombre}\nIngrese el peso en kilogramos:",
                valorInicial: 1m, decimales: 3, minimo: 0.001m, maximo: 9999m);
            if (cantidad is null) return;
        }

        // Carrito.Agregar returns the index of the affected line, which is then selected; a
        // repeated product may land on an existing line. A null quantity becomes 1.
        int indice = Carrito.Agregar(producto, cantidad ?? 1);
        _codigo.Clear();
        Refrescar(indice);
        var linea = Carrito.Lineas[indice];
        // The stock check uses the line's total quantity times the factor. With stock 10 and a
        // line of 2 boxes of 6, 10 − 12 = −2 gives the warning. This warning takes priority over
        // the promotion and wholesale messages.
        if (producto.ControlaStock && producto.Stock - linea.Cantidad * producto.Factor < 0)
            Mensaje($"Aviso: \"{producto.Nombre}\" queda con existencia negativa. La venta continúa; revise el inventario.", esError: false);
        else if (producto.Promocion is not null)
            Mensaje($"Promoción aplicada: {producto.Promocion}.", esError: false);
        else if (linea.EnMayoreo)
            Mensaje($"Precio de mayoreo aplicado a \"{producto.Nombre}\".", esError: false);
        else
            OcultarMensaje();

        // Aviso en segundo plano de vencimiento o receta (modo farmacia).
        if (Sesion.Configuracion.ModoFarmacia && (producto.RequiereReceta || producto.UsaLote))
            _ = AvisoFarmaciaAsync(producto, linea.Cantidad * producto.Factor);
    }

    /// <summary>Aviso de vencimiento y receta al agregar un artículo (modo farmacia).
    /// Corre en segundo plano: si falla, la venta no se interrumpe.</summary>
    private async Task AvisoFarmaciaAsync(ProductoVenta producto, decimal cantidad)
    {
        // Runs fire-and-forget from AgregarProducto. Database and invalid-operation errors are
        // only logged so the sale is not interrupted. The message it may show can replace whatever
        // the add just displayed.
        try
        {
            await using var db = Sesion.NuevoContexto();
            var servicio = new ServicioFarmacia(db);
            // The quantity passed is in base units (line quantity × factor), and the expiry
            // warning window comes from the configuration.
            string? aviso = await servicio.AvisoVentaAsync(producto.Id, cantidad,
                Sesion.Configuracion.DiasAlertaVencimiento);
            // The message is red when the product needs a prescription or the warning text
            // contains "VENCIDAS", and otherwise goes through Mensaje's own colour rules.
            if (aviso is not null)
                Mensaje(aviso, esError: producto.RequiereReceta || aviso.Contains("VENCIDAS"));
        }
        catch (Exception ex) when (ex is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            Registro.Error("Aviso farmacia", ex);
        }
    }

    private async Task BuscarAsync()
    {
        // A box holding a quantity prefix such as "3*" opens an empty search, because the prefix
        // is not a useful search term; the quantity is not carried into the search.
        var elegido = BuscarProductoDialog.Mostrar(Dueño, _codigo.Text.Contains('*') ? "" : _codigo.Text.Trim());
        if (elegido is not null) await AgregarAsync(elegido, null);
    }

    private async Task VariosAsync()
    {
        if (_varios is null)
        {
            Mensaje("No existe el producto de sistema \"Artículos varios\". Reinicie el programa.", esError: true);
            return;
        }
        // Asks for the amount with two decimals between 0.01 and 99999. The line is added with the
        // description "VARIOS" at that price.
        var importe = EntradaNumeroDialog.Pedir(Dueño, "Varios", "Importe del artículo (S/):", 1m, 2, 0.01m, 99999m);
        if (importe is null) return;
        // AgregarVarios returns the new line's index, which Refrescar selects. No stock, promotion
        // or price-list step applies here.
        Refrescar(Carrito.AgregarVarios(_varios, "VARIOS", importe.Value));
        await Task.CompletedTask;
    }

    private async Task ArticuloComunAsync()
    {
        if (_varios is null)
        {
            Mensaje("No existe el producto de sistema \"Artículos varios\". Reinicie el programa.", esError: true);
            return;
        }
        // The dialog returns a description, price and quantity, or null on cancel, and the values
        // go straight onto a VARIOS line.
        var datos = ArticuloComunDialog.Pedir(Dueño);
        if (datos is null) return;
        Refrescar(Carrito.AgregarVarios(_varios, datos.Value.Descripcion, datos.Value.Precio, datos.Value.Cantidad));
        await Task.CompletedTask;
    }

    // --- Líneas del ticket ----------------------------------------------------

    private void CambiarCantidad()
    {
        // Works on the grid selection. Row indices match cart line indices because Refrescar
        // builds one row per line in order.
        int indice = _grid.SelectedIndex;
        if (indice < 0)
        {
            Mensaje("No hay un artículo seleccionado. Use ↑ ↓ para elegirlo.", esError: true);
            return;
        }
        var linea = Carrito.Lineas[indice];
        // Weighed products accept three decimals from 0.001. Everything else takes whole numbers
        // from 1. The maximum is 99999 either way.
        int decimales = linea.Producto.EsPesable ? 3 : 0;
        var cantidad = EntradaNumeroDialog.Pedir(Dueño, "Cantidad", linea.Descripcion,
            linea.Cantidad, decimales, decimales == 0 ? 1 : 0.001m, 99999m);
        if (cantidad is null) return;
        Carrito.CambiarCantidad(indice, cantidad.Value);
        Refrescar(indice);
    }

    /// <summary>Teclas + y −: suman o restan uno a la línea seleccionada.</summary>
    private void Incrementar(int delta)
    {
        // With no selection, + and − do nothing and show no message, unlike F3.
        int indice = _grid.SelectedIndex;
        if (indice < 0) return;
        bool pudo = Carrito.Incrementar(indice, delta);
        // When the cart reports false, the selection is clamped to the last remaining index in
        // case the list got shorter.
        Refrescar(pudo ? indice : Math.Min(indice, Carrito.Lineas.Count - 1));
    }

    private void Mayoreo()
    {
        // F11 toggles the wholesale price on the selected line. The cart returns false when the
        // product has none.
        int indice = _grid.SelectedIndex;
        if (indice < 0)
        {
            Mensaje("Seleccione el artículo para aplicar el precio de mayoreo.", esError: true);
            return;
        }
        if (!Carrito.AlternarMayoreo(indice))
        {
            Mensaje("Este producto no tiene precio de mayoreo. Asígnelo en F3 Productos.", esError: true);
            return;
        }
        Refrescar(indice);
        // Reads the line after the toggle to tell which way it went.
        Mensaje(Carrito.Lineas[indice].EnMayoreo ? "Precio de mayoreo aplicado." : "Precio normal restaurado.", esError: false);
    }

    /// <summary>Descuento a la línea seleccionada o a la venta entera, en porcentaje
    /// o en monto. Requiere permiso para aplicar descuentos.</summary>
    private async Task DescuentoAsync()
    {
        // Needs the discount permission and a non-empty cart before the dialog opens.
        if (!Sesion.Puede("aplicar_descuento"))
        {
            Mensaje("Su usuario no puede aplicar descuentos.", esError: true);
            return;
        }
        if (Carrito.EstaVacio)
        {
            Mensaje("Agregue productos antes de aplicar un descuento.", esError: true);
            return;
        }

        // Bag lines are excluded as discount targets, so with a bag line selected the dialog opens
        // offering only a whole-sale discount.
        int indice = _grid.SelectedIndex;
        bool hayLinea = indice >= 0 && indice < Carrito.Lineas.Count
                        && !Carrito.Lineas[indice].Producto.EsBolsaIcbper;
        var elegido = DescuentoDialog.Pedir(Dueño, hayLinea, hayLinea ? Carrito.Lineas[indice].Descripcion : null);
        if (elegido is null) return;

        // A whole-sale discount needs no selected line. A line discount with no valid line is
        // rejected after the dialog, not before.
        if (elegido.Value.ATotal)
        {
            if (elegido.Value.EsPorcentaje) Carrito.DescontarTotalPorcentaje(elegido.Value.Valor);
            else Carrito.DescontarTotalMonto(elegido.Value.Valor);
        }
        else
        {
            if (!hayLinea) { Mensaje("Seleccione un artículo (↑ ↓) para descontarle.", esError: true); return; }
            if (elegido.Value.EsPorcentaje) Carrito.DescontarLineaPorcentaje(indice, elegido.Value.Valor);
            else Carrito.DescontarLineaMonto(indice, elegido.Value.Valor);
        }

        // After a whole-sale discount, null selects the last line. The message reads the
        // recomputed totals.
        Refrescar(hayLinea ? indice : null);
        var t = Carrito.Totales;
        Mensaje($"Descuento aplicado: {ConfiguracionRegional.FormatearMonto(t.DescuentoConIgv)}. " +
                $"Total a pagar {ConfiguracionRegional.FormatearMonto(t.Total)}.", esError: false);
        await Task.CompletedTask;
    }

    /// <summary>Marca la factura con detracción: necesita un cliente con RUC y la
    /// cuenta de detracciones configurada.</summary>
    private async Task DetraccionAsync()
    {
        // Preconditions in order: invoice type "01", lines present, a customer with document type
        // "6" (which the message calls RUC) and a configured detraction account.
        if (Carrito.TipoComprobante != "01")
        {
            Mensaje("La detracción solo aplica a facturas. Cambie el comprobante con F5.", esError: true);
            return;
        }
        if (Carrito.EstaVacio)
        {
            Mensaje("Agregue productos antes de marcar la detracción.", esError: true);
            return;
        }
        if (Carrito.Cliente?.TipoDoc != "6")
        {
            Mensaje("La factura con detracción necesita un cliente con RUC (F4).", esError: true);
            return;
        }
        if (string.IsNullOrWhiteSpace(Sesion.Configuracion.CuentaDetraccion))
        {
            Mensaje("Configure primero su cuenta de detracciones (Configuración → Empresa).", esError: true);
            return;
        }

        // The dialog starts with the cart's current code and percentage, so it can edit or remove
        // an existing mark.
        var elegido = DetraccionDialog.Pedir(Dueño, Carrito.DetraccionCodigo, Carrito.DetraccionPorcentaje);
        if (elegido is null) return;
        // Removing clears the code and sets the percentage to zero, and the document line then
        // stops showing it.
        if (elegido.Value.Quitar)
        {
            Carrito.DetraccionCodigo = null;
            Carrito.DetraccionPorcentaje = 0m;
            Refrescar(_grid.SelectedIndex);
            Mensaje("Detracción quitada de la factura.", esError: false);
            return;
        }

        Carrito.DetraccionCodigo = elegido.Value.Codigo;
        Carrito.DetraccionPorcentaje = elegido.Value.Porcentaje;
        Refrescar(_grid.SelectedIndex);

        // The amount is computed from the current total and the chosen percentage. Below the
        // configured threshold the mark is still saved, and the message only adds a note.
        decimal monto = Detraccion.Monto(Carrito.Totales.Total, elegido.Value.Porcentaje);
        decimal umbral = Sesion.Configuracion.UmbralDetraccion;
        string aviso = Carrito.Totales.Total < umbral
            ? $" Aviso: el total es menor a {ConfiguracionRegional.FormatearMonto(umbral)}."
            : "";
        Mensaje($"Detracción {elegido.Value.Porcentaje:0.##}% ({elegido.Value.Codigo}): " +
                $"{ConfiguracionRegional.FormatearMonto(monto)} irá a su cuenta del Banco de la Nación.{aviso}",
            esError: false);
        await Task.CompletedTask;
    }

    private void QuitarLinea()
    {
        // Removing with no selection does nothing.
        int indice = _grid.SelectedIndex;
        if (indice < 0) return;
        Carrito.Quitar(indice);
        Refrescar(Math.Min(indice, Carrito.Lineas.Count - 1));
    }

    /// <summary>Fija la cantidad de bolsas plásticas de la venta (F6).</summary>
    private void AgregarBolsas()
    {
        // Needs an active bag product, loaded in AlMostrarAsync.
        if (_bolsa is null)
        {
            Mensaje("No hay un producto \"Bolsa plástica\" activo. Créelo en F3 Productos y marque \"Es bolsa plástica\".", esError: true);
            return;
        }
        // The prompt starts at the current bag count, or 1 when there is none, accepts 0 to 999
        // whole bags, and shows the unit price plus the per-bag ICBPER from the tax parameters.
        var cuantas = EntradaNumeroDialog.Pedir(Dueño, "Bolsas plásticas",
            $"¿Cuántas bolsas? Cada una: {ConfiguracionRegional.FormatearMonto(_bolsa.PrecioVenta)} + ICBPER {ConfiguracionRegional.FormatearMonto(Sesion.Parametros.IcbperPorBolsa)}.",
            Carrito.CantidadBolsas == 0 ? 1m : Carrito.CantidadBolsas, decimales: 0, minimo: 0, maximo: 999m);
        if (cuantas is null) return;

        // Sets the bag count rather than adding to it. A negative index means no line to select,
        // so Refrescar falls back to the last line.
        int indice = Carrito.FijarBolsas(_bolsa, (int)cuantas.Value);
        Refrescar(indice < 0 ? null : indice);
    }

    // --- Cabecera: cliente, comprobante, tickets ------------------------------

    private async Task AsignarClienteAsync()
    {
        // The dialog gets the current customer. A null result means cancel, and a result whose
        // Cliente is null clears the customer.
        var elegido = ClienteDialog.Mostrar(Dueño, Carrito.Cliente);
        if (elegido is null) return;

        var clienteElegido = elegido.Cliente;
        if (clienteElegido is not null)
        {
            // Se recarga del registro para tener los datos completos del cliente.
            await using var db = Sesion.NuevoContexto();
            var completo = await new ServicioClientes(db).ObtenerAsync(clienteElegido.Id);
            // Reloads the customer by id so fields the dialog's copy may lack, such as the price
            // list, are present. If the record is gone, the dialog's copy is used.
            if (completo is not null) clienteElegido = ServicioClientes.AVenta(completo);
        }
        // Changing the customer does not reprice lines already on the ticket; the price list
        // applies to products added afterwards.
        Carrito.Cliente = clienteElegido;

        // Cliente con RUC: se ofrece pasar a factura con el mismo cliente.
        if (Carrito.Cliente?.TipoDoc == "6" && Carrito.TipoComprobante != "01"
            && Sesion.Puede("emitir_factura")
            && MessageBox.Show(Dueño, "El cliente tiene RUC. ¿Emitir factura?",
                "Comprobante", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
            Carrito.TipoComprobante = "01";

        Refrescar();
    }

    /// <summary>Un comprobante que el usuario ya no puede emitir (sin permiso de factura
    /// o nota de venta desactivada) vuelve a boleta (ENT-87).</summary>
    private string TipoValido(string tipo) => tipo switch
    {
        "01" when !Sesion.Puede("emitir_factura") => "03",
        "NV" when !Sesion.Configuracion.PermitirNotaVenta => "03",
        _ => tipo,
    };

    private void AlternarComprobante()
    {
        // Builds the allowed cycle. "03" is always present, "01" needs the invoice permission, and
        // "NV" needs the setting enabled.
        var tipos = new List<string> { "03" };
        if (Sesion.Puede("emitir_factura")) tipos.Add("01");
        if (Sesion.Configuracion.PermitirNotaVenta) tipos.Add("NV");

        // Steps to the next allowed type with wrap-around. With ["03","01","NV"], "01" → "NV" and
        // "NV" → "03". A type not in the list gives IndexOf −1 and lands on "03".
        int siguiente = (tipos.IndexOf(Carrito.TipoComprobante) + 1) % tipos.Count;
        Carrito.TipoComprobante = tipos[siguiente];
        Refrescar();
        // Choosing an invoice without a RUC customer only warns. The hard check happens in
        // CobrarAsync.
        if (Carrito.TipoComprobante == "01" && Carrito.Cliente?.TipoDoc != "6")
            Mensaje("La factura necesita un cliente con RUC. Presione F4.", esError: false);
        else if (Carrito.TipoComprobante == "NV")
            Mensaje("Nota de venta: documento interno, NO es comprobante de pago y no se envía a SUNAT.", esError: false);
        else
            OcultarMensaje();
    }

    /// <summary>Escape: primero borra el código a medio tipear, después cancela la venta del ticket.</summary>
    private void Cancelar()
    {
        // Escape first clears the typed code. An empty cart is left as it is without prompting.
        if (_codigo.Text.Length > 0) { _codigo.Clear(); return; }
        if (Carrito.EstaVacio) return;
        // The default button is No, so a stray Enter does not wipe the sale.
        if (MessageBox.Show(Dueño, "¿Cancelar la venta de este ticket?", "Cancelar venta",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

        // Empties the cart but keeps the ticket open.
        Carrito.Vaciar();
        Refrescar();
        Mensaje("Venta cancelada.", esError: false);
    }

    /// <summary>
    /// Each cart gets its own tax calculator from the session parameters and starts with the
    /// configured default document, downgraded by TipoValido when the user may not issue it.
    /// </summary>
    private CarritoVenta NuevoCarrito() => new(new CalculadoraTributaria(Sesion.Parametros))
    {
        // El comprobante por defecto de la configuración, si el usuario puede emitirlo.
        TipoComprobante = TipoValido(Sesion.Configuracion.ComprobantePorDefecto),
    };

    // --- Venta en espera ------------------------------------------------------

    /// <summary>F9: pone la venta actual en espera y abre otra
    /// (hasta 9 tickets abiertos a la vez).</summary>
    private void NuevoTicket()
    {
        // The limit of nine is checked here and in the three load methods.
        if (_tickets.Count >= 9)
        {
            Mensaje("Máximo 9 tickets abiertos. Cobre o elimine alguno.", esError: true);
            return;
        }
        // The previous cart stays in _tickets untouched, and the new empty one becomes current.
        _tickets.Add(NuevoCarrito());
        _actual = _tickets.Count - 1;
        Refrescar();
        Mensaje("Venta anterior en espera. F10 la recupera.", esError: false);
    }

    /// <summary>F10: cambia entre los tickets abiertos.</summary>
    private void CambiarTicket()
    {
        if (_tickets.Count == 1)
        {
            Mensaje("No hay ventas en espera. F9 pone la actual en espera.", esError: false);
            return;
        }
        // Cycles forward through the tickets. With three tickets, the third goes back to the
        // first.
        _actual = (_actual + 1) % _tickets.Count;
        Refrescar();
        OcultarMensaje();
    }

    /// <summary>Elimina el ticket actual preguntando antes (no se puede deshacer). Si
    /// era el único, solo se vacía.</summary>
    private void EliminarTicket()
    {
        // Asks only when the ticket has lines, and the default button is No.
        if (!Carrito.EstaVacio &&
            MessageBox.Show(Dueño, $"¿Eliminar el Ticket {_actual + 1} con {Carrito.Lineas.Count} artículo(s)?",
                "Eliminar ticket", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // The last remaining ticket is emptied instead of removed so Carrito stays valid.
        // Otherwise _actual is clamped, so removing the last tab selects the new last one.
        if (_tickets.Count == 1) Carrito.Vaciar();
        else { _tickets.RemoveAt(_actual); _actual = Math.Min(_actual, _tickets.Count - 1); }
        Refrescar();
        EnfocarCodigo();
    }

    /// <summary>Tras cobrar, el ticket se va: el programa siempre muestra uno, vacío si no queda otro.</summary>
    private void CerrarTicketCobrado()
    {
        // Same removal rule as EliminarTicket, but without a prompt or refresh; callers refresh.
        // With three tickets and _actual 2, the list drops to two and _actual becomes 1.
        if (_tickets.Count == 1) Carrito.Vaciar();
        else { _tickets.RemoveAt(_actual); _actual = Math.Min(_actual, _tickets.Count - 1); }
    }

    // --- Caja: entradas y salidas de efectivo (F7 / Shift+F7) -----------------

    private async Task MovimientoCajaAsync(string tipo)
    {
        // Withdrawals need the cash drawer permission, and entries do not.
        bool entrada = tipo == "ingreso";
        // Sacar efectivo lo autoriza un supervisor con «abrir_cajon».
        // Meter efectivo no lo requiere.
        if (!entrada && !Sesion.Puede("abrir_cajon"))
        {
            Mensaje("Su usuario no puede retirar efectivo. Pida autorización a un supervisor.", esError: true);
            return;
        }
        // The dialog returns an amount and a concept, or null on cancel, which records nothing.
        var datos = MovimientoCajaDialog.Pedir(Dueño, entrada);
        if (datos is null) return;

        await using (var db = Sesion.NuevoContexto())
        {
            // The movement is stored against the current cash session and user before the drawer
            // opens, so the record exists even if opening it fails.
            await new ServicioCaja(db).RegistrarMovimientoAsync(Sesion.CajaSesionId, Sesion.Usuario!.Id,
                tipo, datos.Value.Monto, datos.Value.Concepto);
        }

        // El cajón se abre para meter o sacar el efectivo ya registrado.
        Comprobantes.AbrirCajon();
        // Confirms with the formatted amount and the concept entered.
        Mensaje($"{(entrada ? "Entrada" : "Salida")} de {ConfiguracionRegional.FormatearMonto(datos.Value.Monto)} registrada: {datos.Value.Concepto}.", esError: false);
    }

    // --- Cobro ----------------------------------------------------------------

    /// <summary>
    /// Registra la venta con sus pagos y después firma, guarda e imprime el ticket.
    /// </summary>
    private async Task CobrarAsync()
    {
        // Checks in order: lines present, sale permission, an allowed document type, then the
        // document rules for the customer and total.
        if (Carrito.Lineas.Count == 0)
        {
            Mensaje("Agregue productos antes de cobrar.", esError: true);
            return;
        }
        if (!Sesion.Puede("vender"))
        {
            Mensaje("Su usuario no tiene privilegio para vender.", esError: true);
            return;
        }

        // Rechecks the type at charge time in case the user lost permission or the setting changed
        // after it was chosen.
        Carrito.TipoComprobante = TipoValido(Carrito.TipoComprobante);

        // Returns a message when the document, customer and total do not fit together. The
        // customer dialog then opens once, and if the rules still fail the charge stops with the
        // message shown.
        string? falta = ReglasComprobante.Validar(Carrito.TipoComprobante, Carrito.Cliente, Carrito.Totales.Total);
        if (falta is not null)
        {
            Mensaje(falta, esError: true);
            await AsignarClienteAsync();
            if (ReglasComprobante.Validar(Carrito.TipoComprobante, Carrito.Cliente, Carrito.Totales.Total) is not null) return;
        }

        var totales = Carrito.Totales;
        // The payment dialog returns the list of payments, or null on cancel. Nothing has been
        // saved at this point.
        var pagos = CobroDialog.Cobrar(Dueño, totales.Total, Carrito.Cliente);
        if (pagos is null) return;

        VentaRegistrada registrada;
        // The charged cart is captured here; after the awaits below its index is looked up again
        // instead of trusting _actual, which a tab click could have changed.
        var cobrado = Carrito;
        await using (var db = Sesion.NuevoContexto())
        {
            // Saves the sale with its payments, cash session, user and the series for its document
            // type. An exception here leaves the ticket open, and InvalidOperationException
            // appears as a message through Ejecutar.
            registrada = await new ServicioVentas(db).RegistrarAsync(
                Carrito, pagos, Sesion.CajaSesionId, Sesion.Usuario!.Id,
                Sesion.SerieDe(Carrito.TipoComprobante));
        }

        // Reimpresión (Ctrl+R) y WhatsApp (Ctrl+W) siempre se refieren a la última
        // venta cobrada esta sesión.
        _ultimoComprobanteId = registrada.ComprobanteId;

        // The amount shown as paid is the sum of all payments. Change comes from the saved result.
        decimal recibido = pagos.Sum(p => p.Monto);
        _ultimaVenta.Text = $"{registrada.Numero} · Total {ConfiguracionRegional.FormatearMonto(registrada.Totales.Total)} · Pagó {ConfiguracionRegional.FormatearMonto(recibido)} · Vuelto {ConfiguracionRegional.FormatearMonto(registrada.Vuelto)}";
        _actual = _tickets.IndexOf(cobrado);
        // The ticket is closed before the post-sale steps, so a printing or signing failure cannot
        // leave the paid cart open to be charged twice.
        CerrarTicketCobrado();
        Refrescar();

        // Lo que pasa después del cobro no puede hacer fallar la venta: ya está
        // guardada y con sus correlativos.
        string? aviso = null;
        // Everything from here on runs after the sale is committed. Failures are logged and added
        // to the message instead of being thrown.
        try
        {
            // El comprobante electrónico se firma antes de armar el ticket.
            if (TipoComprobante.EsElectronico(registrada.TipoComprobante) && Sesion.Configuracion.FacturacionElectronicaActiva
                && await Comprobantes.FirmarAsync(registrada.ComprobanteId) is null)
                aviso = " No se pudo firmar todavía (revise el certificado); se reintentará.";

            // Reloads the saved comprobante to build the ticket, and adds the change, which the
            // stored data does not carry.
            var (datos, comprobante) = await Comprobantes.DatosTicketAsync(registrada.ComprobanteId, false);
            // Splits the ticket into parts for the configured number of print columns, and those
            // parts are both saved to files and printed.
            var ticket = GeneradorTicket.Partes(datos with { Vuelto = registrada.Vuelto }, Sesion.Configuracion.ColumnasTicket);
            await Comprobantes.GuardarArchivosAsync(ticket, comprobante);

            // El cajón se abre al imprimir si se pagó en efectivo y así está configurado.
            bool abrirCajon = Sesion.Configuracion.AbrirCajonAlCobrar
                              && registrada.Pagos.Any(p => p.Medio == "efectivo");
            // Opens the drawer while printing only when that option is on and at least one payment
            // is cash.
            if (Sesion.Configuracion.ImprimirAlCobrar)
            {
                // A non-null result is a printer problem and is appended with a hint to reprint.
                // Because aviso may still be null, the text then starts with a space.
                string? imprimir = Comprobantes.Imprimir(ticket, abrirCajon);
                if (imprimir is not null) aviso += " " + imprimir + " Use Ctrl+R para reimprimir.";
            }
        }
        catch (Exception ex)
        {
            // The error is logged under the sale number. The sale itself stays saved.
            Registro.Error($"Post-venta {registrada.Numero}", ex);
            aviso += " El ticket no se pudo preparar: " + ex.Message;
        }

        // Las facturas se envían a SUNAT de inmediato, en segundo plano.
        if (registrada.TipoComprobante == "01")
            _ = ServicioSunatSegundoPlano.ProcesarAhoraAsync();
        // With no warnings the message is green, since it contains "guardada", and adds the
        // shortcut hint. Any warning turns the same message red.
        Mensaje($"Venta {registrada.Numero} guardada. Cambio: {ConfiguracionRegional.FormatearMonto(registrada.Vuelto)}." +
                (aviso ?? " Ctrl+R reimprimir · Ctrl+W WhatsApp."), esError: aviso is not null);
    }

    /// <summary>Abre la última venta cobrada esta sesión (Ctrl+R). Sin nada cobrado
    /// todavía, lleva el vendedor a "Ventas del día".</summary>
    private async Task ReimprimirAsync()
    {
        // Before any sale this session, Ctrl+R opens the day's sales list instead.
        if (_ultimoComprobanteId is not { } id)
        {
            await VentasDelDiaAsync();
            return;
        }
        // Opens the ticket preview for the last comprobante, where it can be reprinted.
        await VistaTicketDialog.MostrarAsync(Dueño, id);
    }

    /// <summary>Manda por WhatsApp la última venta cobrada esta sesión (Ctrl+W).</summary>
    private async Task WhatsAppUltimoAsync()
    {
        // Before any sale this session, this shows a hint and sends nothing.
        if (_ultimoComprobanteId is not { } id)
        {
            Mensaje("Todavía no hay ventas en esta sesión. Use \"Ventas del día\".", esError: false);
            return;
        }
        // Passes the owner window and comprobante id to the shared messaging share flow.
        await Comprobantes.EnviarWhatsAppAsync(Dueño, id);
    }

    private async Task VentasDelDiaAsync()
    {
        await VentasDelDiaWindow.MostrarAsync(Dueño);
        // Reloads products, promotions and document types on return, since the day's sales window
        // may have changed them.
        await AlMostrarAsync(); // al volver se recarga la pantalla
    }

    // --- Cotizaciones (Presupuestos) ------------------------------------------

    /// <summary>Guarda el contenido del ticket como cotización o pedido y deja el
    /// ticket libre para la siguiente venta. No le descuenta stock, no cobra ni
    /// emite comprobante.</summary>
    private async Task GuardarCotizacionAsync()
    {
        // The save dialog receives the whole cart and returns the saved quote, or null on cancel,
        // which leaves the ticket as it was.
        if (Carrito.EstaVacio)
        {
            Mensaje("Agregue productos al ticket para cotizar o tomar un pedido.", esError: true);
            return;
        }
        var cotizacion = await GuardarCotizacionDialog.MostrarAsync(Dueño, Carrito);
        if (cotizacion is null) return;

        // Reuses the post-charge closing so the ticket is freed once the quote is stored.
        CerrarTicketCobrado();
        Refrescar();
        Mensaje($"{TipoCotizacion.Nombre(cotizacion.Tipo)} {cotizacion.NumeroTexto} guardada por " +
                $"{ConfiguracionRegional.FormatearMonto(cotizacion.Total)}. Ctrl+O para abrirla y venderla.", esError: false);
    }

    /// <summary>Abre una cotización en un ticket (Ctrl+O).</summary>
    private async Task AbrirCotizacionAsync()
    {
        // The picker returns a quote id, or null on cancel.
        long? elegida = ElegirCotizacionDialog.Mostrar(Dueño);
        if (elegida is not null)
            await CargarCotizacionAsync(elegida.Value);
    }

    /// <summary>
    /// Carga una cotización como venta común (ENT-120) en su propio ticket: si la
    /// actual tiene artículos, esta continúa en otra pestaña, igual que con F9.
    /// </summary>
    public async Task CargarCotizacionAsync(long id)
    {
        // Ya cargada en otro ticket: de una cotización se despacha un único
        // comprobante, no conviene fabricar dos por error.
        int repetida = _tickets.FindIndex(t => t.CotizacionId == id);
        // If the quote is already open in a ticket, that ticket is shown instead of loading it a
        // second time.
        if (repetida >= 0)
        {
            _actual = repetida;
            Refrescar();
            Mensaje("Esa cotización ya está abierta en este ticket.", esError: false);
            return;
        }

        // A non-empty current cart is kept, and the quote goes into a new ticket, subject to the
        // nine-ticket limit. An empty current cart is reused.
        if (!Carrito.EstaVacio)
        {
            if (_tickets.Count >= 9)
            {
                Mensaje("Máximo 9 tickets abiertos. Cobre o elimine alguno.", esError: true);
                return;
            }
            _tickets.Add(NuevoCarrito());
            _actual = _tickets.Count - 1;
        }

        List<string> avisos;
        try
        {
            await using var db = Sesion.NuevoContexto();
            // The service fills the cart and returns warnings, such as items that changed since
            // the quote.
            avisos = await new ServicioCotizaciones(db).CargarEnCarritoAsync(id, Carrito);
        }
        catch (InvalidOperationException)
        {
            // La cotización no se pudo cargar: el ticket queda vacío.
            Carrito.Vaciar();
            // Empties the half-filled cart, then rethrows to the caller. Unlike the other load
            // methods, no message is shown here.
            throw;
        }

        // Los parámetros de ahora mandan sobre lo que decía la cotización.
        Carrito.TipoComprobante = TipoValido(Carrito.TipoComprobante);

        // Selects the first line so review starts at the top. Any warnings are appended and turn
        // the message red.
        Refrescar(0);
        Mensaje($"{Carrito.Referencia} cargada en el Ticket {_actual + 1}. Revise y cobre con F12." +
                (avisos.Count > 0 ? " " + string.Join(" ", avisos) : ""),
            esError: avisos.Count > 0);
        EnfocarCodigo();
    }

    /// <summary>
    /// Carga en un ticket del mostrador un documento vinculado, con la función de
    /// carga que se recibe, para cobrarlo como una venta más.
    /// </summary>
    public async Task CargarVinculoAsync(string tipo, long id,
        Func<PuntoVentaDbContext, CarritoVenta, Task> cargar)
    {
        // Linked documents are matched by type plus id, so the same id under another type counts
        // as a different document.
        int repetido = _tickets.FindIndex(t => t.VinculoTipo == tipo && t.VinculoId == id);
        if (repetido >= 0)
        {
            _actual = repetido;
            Refrescar();
            Mensaje("Eso ya está cargado en este ticket. Cobre con F12.", esError: false);
            return;
        }

        // Same ticket rule as quotes: reuse an empty cart, otherwise open a new ticket within the
        // limit of nine.
        if (!Carrito.EstaVacio)
        {
            if (_tickets.Count >= 9)
            {
                Mensaje("Máximo 9 tickets abiertos. Cobre o elimine alguno.", esError: true);
                return;
            }
            _tickets.Add(NuevoCarrito());
            _actual = _tickets.Count - 1;
        }

        try
        {
            await using var db = Sesion.NuevoContexto();
            // The caller's loader fills the cart using a context this method creates and disposes.
            await cargar(db, Carrito);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // On a load error the cart is emptied and the message is shown here, so nothing
            // propagates to the caller.
            Carrito.Vaciar();
            Refrescar();
            Mensaje(ex.Message, esError: true);
            return;
        }

        // Any document type set by the loader is downgraded if the user may not issue it.
        Carrito.TipoComprobante = TipoValido(Carrito.TipoComprobante);

        Refrescar(0);
        Mensaje($"{Carrito.Referencia} cargado en el Ticket {_actual + 1}. Elija comprobante (F5) y cobre con F12.",
            esError: false);
        EnfocarCodigo();
    }

    /// <summary>
    /// Carga una comanda de mesa (ENT-134) en su propio ticket para cobrarla.
    /// </summary>
    public async Task CargarComandaAsync(long id)
    {
        // A table ticket already open is shown again instead of being loaded twice.
        int repetida = _tickets.FindIndex(t => t.ComandaId == id);
        if (repetida >= 0)
        {
            _actual = repetida;
            Refrescar();
            Mensaje("Esa comanda ya está en este ticket. Cobre con F12.", esError: false);
            return;
        }

        // Reuses an empty current cart, otherwise opens a new ticket within the limit of nine.
        if (!Carrito.EstaVacio)
        {
            if (_tickets.Count >= 9)
            {
                Mensaje("Máximo 9 tickets abiertos. Cobre o elimine alguno.", esError: true);
                return;
            }
            _tickets.Add(NuevoCarrito());
            _actual = _tickets.Count - 1;
        }

        List<string> avisos;
        try
        {
            await using var db = Sesion.NuevoContexto();
            // The restaurant service fills the cart and returns warnings, which are appended to
            // the confirmation and turn it red.
            avisos = await new ServicioRestaurante(db).CargarEnCarritoAsync(id, Carrito);
        }
        catch (InvalidOperationException ex)
        {
            // On failure the cart is emptied and the error shown, and the ticket that may have
            // been opened stays as an empty tab.
            Carrito.Vaciar();
            Refrescar();
            Mensaje(ex.Message, esError: true);
            return;
        }

        Carrito.TipoComprobante = TipoValido(Carrito.TipoComprobante);

        Refrescar(0);
        Mensaje(
            $"{Carrito.Referencia} cargada en el Ticket {_actual + 1}. Elija comprobante (F5) y cobre con F12." +
            (avisos.Count > 0 ? " " + string.Join(" ", avisos) : ""),
            esError: avisos.Count > 0);
        EnfocarCodigo();
    }

    // --------------------------------------------------------------------------

    private void Refrescar(int? seleccion = null)
    {
        // Full rebuild: every row, total, label and tab comes from the current cart. Every
        // mutation calls this, and the optional argument picks which row to select.
        _filas.Clear();
        // VARIOS lines show an empty code. The stock column shows what remains after this line in
        // base units, for example stock 10 minus 2 × 6 shows −2, and "—" for products without
        // stock control.
        foreach (var linea in Carrito.Lineas)
            _filas.Add(new FilaTicket(
                linea.Producto.EsVarios ? "" : linea.Producto.Codigo,
                linea.Descripcion +
                    (linea.EnMayoreo ? "  (mayoreo)" : "") +
                    (linea.DescuentoPorcentaje > 0 ? $"  (−{linea.DescuentoPorcentaje:0.##}%)" : ""),
                Numeros.Monto(linea.PrecioUnitario), Numeros.Cantidad(linea.Cantidad),
                Numeros.Monto(linea.Importe),
                linea.Producto.ControlaStock ? Numeros.Cantidad(linea.Producto.Stock - linea.Cantidad * linea.Producto.Factor) : "—"));

        if (_filas.Count > 0)
        {
            // With no argument the last row is selected, which is the line just added.
            // Out-of-range values are clamped, so −1 selects row 0.
            _grid.SelectedIndex = Math.Clamp(seleccion ?? _filas.Count - 1, 0, _filas.Count - 1);
            _grid.ScrollIntoView(_grid.SelectedItem);
        }

        var t = Carrito.Totales;
        // The large total uses the regional culture with thousands separators, for example 1234.5
        // shows as 1,234.50.
        _total.Text = t.Total.ToString("#,##0.00", ConfiguracionRegional.Cultura);
        _gravado.Text = Numeros.Monto(t.SubtotalGravado);
        _descuento.Text = Numeros.Monto(t.DescuentoConIgv);
        // The label follows the configured rate, so 0.18 shows as "IGV 18 %".
        _etiquetaIgv.Text = $"IGV {Sesion.Parametros.TasaIgv * 100:0.##} %";
        _igv.Text = Numeros.Monto(t.Igv);
        _otros.Text = Numeros.Monto(t.SubtotalExonerado + t.SubtotalInafecto);
        _icbper.Text = Numeros.Monto(t.Icbper);
        _articulos.Text = Numeros.Cantidad(Carrito.Articulos);
        // Codes other than "01" and "NV" display as Boleta.
        string documento = Carrito.TipoComprobante switch
        {
            "01" => "Factura",
            "NV" => "Nota de venta",
            _ => "Boleta",
        };
        // With no customer, the ticket is shown as sold to a final consumer.
        _cliente.Text = Carrito.Cliente?.Nombre ?? "Consumidor final";
        // El documento del cliente, la detracción y el origen de la venta se ven en
        // la misma línea del comprobante.
        var detraccion = Carrito.TipoComprobante == "01" ? Carrito.DetraccionEfectiva() : null;
        // Joins the document name and series, the customer's document if present, the detraction
        // amount for invoices, and the source reference. Empty parts add nothing.
        _documento.Text = $"{documento} {Sesion.SerieDe(Carrito.TipoComprobante)}" +
                          (Carrito.Cliente is { } cli && !string.IsNullOrWhiteSpace(cli.NumDoc)
                              ? " · " + ValidadorDocumento.NombreTipo(cli.TipoDoc) + " " + cli.NumDoc : "") +
                          (detraccion is null ? ""
                              : $" · Detracción {detraccion.Value.Porcentaje:0.##}% (S/ {Numeros.Monto(Detraccion.Monto(Carrito.Totales.Total, detraccion.Value.Porcentaje))})") +
                          (Carrito.Referencia is not null ? $" · desde {Carrito.Referencia}" : "");

        // Pestañas de venta en espera (ENT-90): solo aparecen cuando hay más de una abierta.
        _pestañas.Children.Clear();
        // Tabs are hidden with a single ticket but still rebuilt, so they are ready when a second
        // one opens.
        _pestañas.Visibility = _tickets.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        for (int i = 0; i < _tickets.Count; i++)
        {
            // Copy of the loop variable, because a for loop shares one variable among all the
            // closures and every tab would otherwise select the final value.
            int indice = i;
            bool activa = i == _actual;
            // The label has the ticket number, the source reference if any, and the total when the
            // ticket has lines.
            string etiqueta = $"Ticket {i + 1}" +
                              (_tickets[i].Referencia is { } r ? " · " + r : "") +
                              (_tickets[i].EstaVacio ? "" : " · S/ " + Numeros.Monto(_tickets[i].Totales.Total));
            var pestaña = new Border
            {
                Background = activa ? Ui.Recurso("MarcaSuave") : System.Windows.Media.Brushes.White,
                BorderBrush = activa ? Ui.Recurso("Acento") : Ui.Recurso("Borde"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 6, 8), Cursor = Cursors.Hand,
                Child = new TextBlock
                {
                    Text = etiqueta, FontSize = 12.5,
                    FontWeight = activa ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = activa ? Ui.Recurso("MarcaTexto") : Ui.Recurso("TintaSecundaria"),
                },
            };
            // Tab clicks switch tickets directly without Ejecutar, so they also work while an
            // action is running.
            pestaña.MouseLeftButtonUp += (_, _) =>
            {
                _actual = indice;
                Refrescar();
                EnfocarCodigo();
            };
            _pestañas.Children.Add(pestaña);
        }
    }

    /// <summary>
    /// Shows text in the coloured box under the total. An empty text hides the box.
    /// </summary>
    private void Mensaje(string texto, bool esError)
    {
        _mensaje.Text = texto;

        // Cajita de color bajo el campo de código: rojo si es error, naranja si
        // el mensaje es un aviso (stock, receta, vencimiento), verde si
        // todo se guardó bien.
        bool esAviso = !esError && (texto.StartsWith("Aviso", StringComparison.Ordinal) || texto.Contains("RECETA") ||
                                    texto.Contains("vence", StringComparison.OrdinalIgnoreCase));
        // The colour comes from the text when esError is false. "Aviso", "RECETA" or "vence" (any
        // case) give amber, "guardada" gives green, anything else neutral. A true esError always
        // wins and gives red.
        bool esExito = !esError && texto.Contains("guardada", StringComparison.OrdinalIgnoreCase);
        // Backgrounds come from theme resources, while borders and text use fixed hex colours.
        string fondo = esError ? "AlertaSuave" : esAviso ? "AtencionSuave" : esExito ? "ExitoSuave" : "Superficie2";
        string borde = esError ? "#EFB6AC" : esAviso ? "#E8CE93" : esExito ? "#A6D9BC" : "#DCE3EA";
        string colorTexto = esError ? "#7E2019" : esAviso ? "#6B4706" : esExito ? "#11562F" : "#47586A";
        _cajaMensaje.Background = Ui.Recurso(fondo);
        _cajaMensaje.BorderBrush = Piezas.Color(borde);
        _mensaje.Foreground = Piezas.Color(colorTexto);
        _cajaMensaje.Visibility = texto.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Only errors play the system exclamation sound, so warnings stay silent.
        if (esError) SystemSounds.Exclamation.Play();
    }

    /// <summary>
    /// Hides the box without clearing its text.
    /// </summary>
    private void OcultarMensaje() => _cajaMensaje.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Queued at Input priority so it runs after the current input and layout work, for example
    /// once a closing dialog has given focus back.
    /// </summary>
    private void EnfocarCodigo() => Dispatcher.BeginInvoke(() =>
    {
        // Skips focusing while the screen is hidden, so a pending call does not pull focus into an
        // invisible module.
        if (IsVisible) Keyboard.Focus(_codigo);
    }, System.Windows.Threading.DispatcherPriority.Input);
}
