/*
 * Runs the restaurant screen: a table floor plan, an order editor, a kitchen monitor and a table
 * setup dialog, all swapped into one content area. `_vista` holds whichever screen-building method
 * is current, and every action ends by awaiting it again so the screen is rebuilt from fresh data.
 * Each database operation opens its own short-lived context from `Sesion` and goes through
 * `ServicioRestaurante`. `_comandaId` ties the order screen to one order, and a 20-second timer
 * re-renders the floor plan or the kitchen view while the control is visible. Sending to the
 * kitchen, voiding a sent dish and asking for the bill also print tickets.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>Restaurante: salón de mesas, comandas, cocina y cobro. El pedido viaja a
/// cocina al enviarlo (comanda física en la impresora de cocina) y al pedir la
/// mesa sale la precuenta; cobrar abre el cobro de la comanda en la ventana principal.
/// Dos vistas intercambiables: salón y cocina.</summary>
public sealed class RestauranteModulo : UserControl, IModulo
{
    /// <summary>
    /// Module colour, used for the top band and as the text colour of occupied table cards.
    /// </summary>
    private const string ColorModulo = "#155C7A";

    /// <summary>
    /// Host for the active screen; each screen method replaces its `Content` with a freshly built
    /// page.
    /// </summary>
    private readonly ContentControl _contenido = new()
    {
        Margin = new Thickness(14, 4, 14, 14),
    };

    /// <summary>
    /// Auto-refresh period; the kitchen view's summary text also says "20 s", so the two must
    /// change together.
    /// </summary>
    private readonly DispatcherTimer _refresco = new() { Interval = TimeSpan.FromSeconds(20) };

    /// <summary>Vista actual del módulo (salón, cocina o comanda); el refresco vuelve a cargar salón y cocina.</summary>
    private Func<Task> _vista;

    /// <summary>Comanda abierta en la pantalla de pedido.</summary>
    private long? _comandaId;

    /// <summary>
    /// Replaced every time the order screen is built; the selected row drives the +, −, note and
    /// remove actions.
    /// </summary>
    private DataGrid? _gridComanda;
    /// <summary>
    /// Replaced on each kitchen render; the previous instance is read first so the selected dish
    /// can be restored.
    /// </summary>
    private DataGrid? _gridCocina;
    /// <summary>
    /// Search box of the order screen; it is recreated on each render, so its handlers are attached
    /// only once per instance.
    /// </summary>
    private TextBox? _busqueda;

    public RestauranteModulo()
    {
        // The floor plan is the first screen shown.
        _vista = SalonAsync;

        var raiz = new DockPanel();

        // The `out` value from the band builder is not needed here, so it is discarded.
        var banda = Piezas.Banda("RESTAURANTE", ColorModulo, out _, null);
        DockPanel.SetDock(banda, Dock.Top);
        raiz.Children.Add(banda);

        var acciones = Piezas.BarraAcciones(
            Piezas.Accion("\uE8F1", "Salón y mesas", async (s, e) => await MostrarAsync(SalonAsync), "ALT+1", true),
            Piezas.Accion("\uE823", "Cocina", async (s, e) => await MostrarAsync(CocinaAsync), "ALT+2"),
            Piezas.Accion("\uE898", "Para llevar / delivery", async (s, e) => await NuevaSinMesaAsync(), "ALT+3"),
            Piezas.Accion("\uE713", "Mesas", async (s, e) => await ConfigurarMesasAsync(), "ALT+4"));
        DockPanel.SetDock(acciones, Dock.Top);
        raiz.Children.Add(acciones);

        raiz.Children.Add(_contenido);
        Content = raiz;

        // A tick only rebuilds the floor plan or the kitchen view. Rebuilding the order screen
        // would replace its grid and search box and lose what is being typed.
        _refresco.Tick += async (_, _) =>
        {
            // Covers the case where the control was hidden without `IsVisibleChanged` having
            // stopped the timer.
            if (!IsVisible)
            {
                _refresco.Stop();
                return;
            }

            // Delegate equality compares the target and the method, so a newly created delegate
            // for `SalonAsync` equals the one stored in `_vista`.
            if (_vista == (Func<Task>)SalonAsync || _vista == (Func<Task>)CocinaAsync)
                await _vista();
        };
        // Stops the timer as soon as the module is hidden. `AlMostrarAsync` restarts it when the
        // module is shown again.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
                _refresco.Stop();
        };
    }

    public string Titulo => "Restaurante";

    /// <summary>
    /// Owner window for dialogs and message boxes; it is null while the control is not inside a
    /// window.
    /// </summary>
    private Window? Dueño => Window.GetWindow(this);

    /// <summary>
    /// Ticket width in characters from the configuration, passed to every ticket generator.
    /// </summary>
    private static int Columnas => Sesion.Configuracion.ColumnasTicket;

    /// <summary>
    /// Renders the current screen before starting the timer, so the first tick does not arrive
    /// before the first render.
    /// </summary>
    public async Task AlMostrarAsync()
    {
        await _vista();
        _refresco.Start();
    }

    /// <summary>
    /// Returns true when a key was handled. Alt+digit switches screens everywhere; other keys are
    /// only handled on the order or kitchen screen.
    /// </summary>
    public async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
    {
        if (mod.HasFlag(ModifierKeys.Alt))
        {
            switch (tecla)
            {
                case Key.D1 or Key.NumPad1:
                    await MostrarAsync(SalonAsync);
                    return true;
                case Key.D2 or Key.NumPad2:
                    await MostrarAsync(CocinaAsync);
                    return true;
                case Key.D3 or Key.NumPad3:
                    await NuevaSinMesaAsync();
                    return true;
                case Key.D4 or Key.NumPad4:
                    await ConfigurarMesasAsync();
                    return true;
            }

            // An Alt combination with any other key is left to the caller.
            return false;
        }

        // Order shortcuts need both the order screen and an open order id; `cid` is the id passed
        // to the order actions.
        if (_vista == (Func<Task>)ComandaAsync && _comandaId is long cid)
        {
            switch (tecla)
            {
                case Key.F2:
                    _busqueda?.Focus();
                    _busqueda?.SelectAll();
                    return true;
                case Key.F3:
                    await NotaAsync();
                    return true;
                case Key.F9:
                    await EnviarCocinaAsync(cid);
                    return true;
                case Key.F10:
                    await PrecuentaAsync(cid);
                    return true;
                case Key.F12:
                    await CobrarAsync(cid);
                    return true;
                // Delete, + and − are skipped while the search box has focus so they edit its text
                // instead. `!= true` also covers a null search box.
                case Key.Delete when _busqueda?.IsKeyboardFocused != true:
                    await AnularPlatoAsync();
                    return true;
                case Key.Add or Key.OemPlus when _busqueda?.IsKeyboardFocused != true:
                    await SumarAsync(1);
                    return true;
                case Key.Subtract or Key.OemMinus when _busqueda?.IsKeyboardFocused != true:
                    await SumarAsync(-1);
                    return true;
                case Key.Escape:
                    await MostrarAsync(SalonAsync);
                    return true;
            }
        }

        // Kitchen shortcuts act on the selected dish: Enter marks it ready ("listo"), S marks it
        // served ("servido").
        if (_vista == (Func<Task>)CocinaAsync && _gridCocina?.SelectedItem is PlatoCocina p)
        {
            if (tecla == Key.Enter)
            {
                await MarcarAsync(p, "listo");
                return true;
            }

            if (tecla == Key.S)
            {
                await MarcarAsync(p, "servido");
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Stores the screen before rendering it, so refreshes and the reload in `Ejecutar` rebuild
    /// this same screen.
    /// </summary>
    private async Task MostrarAsync(Func<Task> vista)
    {
        _vista = vista;
        await vista();
    }

    /// <summary>Plano del salón: mesas libres, ocupadas y en cuenta, con precio y minutos.</summary>
    private async Task SalonAsync()
    {
        // The plan and the active orders are read in one context. Orders with no table are the
        // takeaway/delivery ones.
        await using var db = Sesion.NuevoContexto();
        var servicio = new ServicioRestaurante(db);
        var plano = await servicio.PlanoAsync();
        var llevar = (await servicio.ComandasActivasAsync()).Where(c => c.MesaId is null).ToList();

        var pagina = new DockPanel();
        // The summary adds open orders on tables and tables with no table. Example: tables at
        // 45.00 and 30.00 plus one takeaway at 12.50 give an open total of 87.50.
        var resumen = new TextBlock
        {
            FontSize = 15,
            Foreground = Ui.Recurso("TintaSecundaria"),
            Margin = new Thickness(0, 0, 0, 10),
            Text = plano.Count == 0
                ? "Todavía no hay mesas. Créelas con \"Mesas\" (Alt+4)."
                : $"{plano.Count(p => !p.Libre)} de {plano.Count} mesas ocupadas · {llevar.Count} para llevar/delivery · Consumo abierto {ConfiguracionRegional.FormatearMonto(plano.Sum(p => p.Comanda?.Total ?? 0) + llevar.Sum(c => c.Total))}",
        };
        DockPanel.SetDock(resumen, Dock.Top);
        pagina.Children.Add(resumen);

        var stack = new StackPanel();
        // One heading and one wrapping row of cards per area, in the order the plan returns them.
        foreach (var area in plano.GroupBy(p => p.Mesa.Area))
        {
            stack.Children.Add(new TextBlock
            {
                Text = area.Key.ToUpperInvariant(),
                Style = (Style)Application.Current.FindResource("Etiqueta"),
                Margin = new Thickness(2, 8, 0, 6),
            });
            var fila = new WrapPanel();
            foreach (var p in area)
            {
                // Free tables show their capacity; clicking either opens the existing order or
                // asks how many guests to seat.
                fila.Children.Add(Ficha(p.Mesa.Nombre, p.Comanda, $"{p.Mesa.Capacidad} pers.", async () => await AbrirMesaAsync(p)));
            }

            stack.Children.Add(fila);
        }

        // The takeaway/delivery section appears only when such orders exist; each card shows the
        // customer name, or the order number if there is none.
        if (llevar.Count > 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "PARA LLEVAR Y DELIVERY",
                Style = (Style)Application.Current.FindResource("Etiqueta"),
                Margin = new Thickness(2, 14, 0, 6),
            });
            var fila = new WrapPanel();
            foreach (var c in llevar)
            {
                fila.Children.Add(Ficha(
                    TipoServicioRestaurante.Nombre(c.TipoServicio), c, c.ClienteNombre ?? c.NumeroTexto,
                    async () => await AbrirComandaAsync(c.Id)));
            }

            stack.Children.Add(fila);
        }

        pagina.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        _contenido.Content = pagina;
    }

    /// <summary>
    /// Builds a clickable card for a table or an order. A null order means a free table. An order
    /// in state "precuenta" (bill requested) is drawn amber, and any other order is drawn in the
    /// module colour.
    /// </summary>
    private static Button Ficha(string titulo, Comanda? c, string detalle, Func<Task> abrir)
    {
        var (fondo, borde, texto, estado) = c is null
            ? ("#FFFFFF", "#DCE3EA", "#5B6B7A", "Libre")
            : c.Estado == "precuenta"
                ? ("#FBF1DE", "#B4750E", "#8A5A0B", "Precuenta")
                : ("#E3F0F5", "#1A7699", ColorModulo, "Ocupada");

        var tarjeta = new StackPanel { Margin = new Thickness(10, 6, 10, 6) };
        tarjeta.Children.Add(new TextBlock { Text = titulo, FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Ui.Recurso("Tinta") });
        tarjeta.Children.Add(new TextBlock
        {
            Text = estado + (c is null ? "" : $" · {(int)(ConfiguracionRegional.AhoraLima() - c.AbiertaEn).TotalMinutes} min"),
            FontSize = 12,
            Foreground = Piezas.Color(texto),
            Margin = new Thickness(0, 2, 0, 4),
        });
        if (c is null)
        {
            tarjeta.Children.Add(new TextBlock { Text = detalle, FontSize = 12, Foreground = Ui.Recurso("TintaSuave") });
        }
        else
        {
            tarjeta.Children.Add(new TextBlock { Text = ConfiguracionRegional.FormatearMonto(c.Total), FontSize = 18, FontWeight = FontWeights.Bold, Typography = { NumeralAlignment = FontNumeralAlignment.Tabular } });

            // Estado de cocina del consumo, en vivo: qué falta mandar y qué ya está
            // listo para salir. La cocinera remarca "listo" y el mesero lo ve acá.
            var pendientes = c.Detalles.Count(d => d.Estado == "pendiente");
            // Kitchen progress on the card: dishes still to send and dishes ready to serve. The
            // line turns green when at least one dish is ready.
            var listos = c.Detalles.Count(d => d.Estado == "listo");
            var partes = new List<string> { $"{c.Personas} pers." };
            if (pendientes > 0)
                partes.Add($"{pendientes} por enviar");
            if (listos > 0)
                partes.Add($"{listos} listo(s)");
            tarjeta.Children.Add(new TextBlock
            {
                Text = string.Join(" · ", partes),
                FontSize = 12,
                Foreground = listos > 0 ? Ui.Recurso("ExitoTexto") : Ui.Recurso("TintaSuave"),
            });
        }

        var boton = new Button
        {
            Content = tarjeta,
            Width = 172,
            Height = 132,
            Margin = new Thickness(0, 0, 10, 10),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Top,
            Background = Piezas.Color(fondo),
            BorderBrush = Piezas.Color(borde),
            BorderThickness = new Thickness(c is null ? 1 : 2),
        };
        boton.Click += async (_, _) => await abrir();
        return boton;
    }

    /// <summary>
    /// Opening a table with an order goes straight to that order. A free table first asks for the
    /// number of guests and opens a new "mesa" order.
    /// </summary>
    private async Task AbrirMesaAsync(EstadoMesa m)
    {
        if (m.Comanda is { } c)
        {
            await AbrirComandaAsync(c.Id);
            return;
        }

        // The suggested guest count is 2, capped by capacity: a table for 1 suggests "1".
        var personas = TextoDialog.Pedir(Dueño, m.Mesa.Nombre, "¿Cuántas personas?", Math.Min(2, m.Mesa.Capacidad).ToString());
        if (personas is null)
            return;

        // Cancelling returns silently. Non-numeric text is rejected here; only the parse is
        // checked.
        if (!int.TryParse(personas, out var n))
        {
            MessageBox.Show(Dueño, "Escriba un número de personas.", "Restaurante");
            return;
        }

        try
        {
            await using var db = Sesion.NuevoContexto();
            var nueva = await new ServicioRestaurante(db).AbrirAsync(m.Mesa.Id, "mesa", n, null, null, null, Sesion.Usuario!.Id);
            await AbrirComandaAsync(nueva.Id);
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(Dueño, ex.Message, "Restaurante", MessageBoxButton.OK, MessageBoxImage.Warning);
            await SalonAsync();
        }
    }

    /// <summary>
    /// Modal form for an order with no table. Enter creates it and Esc cancels; the new order opens
    /// only if it was actually created.
    /// </summary>
    private async Task NuevaSinMesaAsync()
    {
        var v = Ui.Ventana(Dueño, "Para llevar / delivery", 480);
        var panel = new StackPanel { Margin = new Thickness(24, 18, 24, 18) };
        panel.Children.Add(Ui.Titulo("Pedido sin mesa"));
        var llevar = new RadioButton { Content = "Para llevar", GroupName = "tipo", IsChecked = true, Margin = new Thickness(0, 0, 0, 4) };
        var delivery = new RadioButton { Content = "Delivery", GroupName = "tipo" };
        panel.Children.Add(llevar);
        panel.Children.Add(delivery);
        panel.Children.Add(Ui.Etiqueta("Cliente"));
        var nombre = new TextBox { FontSize = 15 };
        panel.Children.Add(nombre);
        panel.Children.Add(Ui.Etiqueta("Teléfono"));
        var telefono = new TextBox { FontSize = 15 };
        panel.Children.Add(telefono);
        panel.Children.Add(Ui.Etiqueta("Dirección (delivery)"));
        var direccion = new TextBox { FontSize = 15 };
        panel.Children.Add(direccion);
        var error = Ui.CajaMensaje(out var textoError);
        panel.Children.Add(error);
        panel.Children.Add(Ui.Pista("Enter crear · Esc cancelar"));
        v.Content = panel;

        Comanda? creada = null;
        // The handler is async, so `creada` is set before `DialogResult` closes the dialog.
        // `ShowDialog` therefore returns with the order already assigned.
        v.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                v.DialogResult = false;
                return;
            }

            if (e.Key != Key.Enter)
            {
                return;
            }

            e.Handled = true;
            try
            {
                await using var db = Sesion.NuevoContexto();
                // Delivery or takeaway is chosen by the radio button. Guest count is always 1, and
                // name, phone and address are passed as typed.
                creada = await new ServicioRestaurante(db).AbrirAsync(
                    null, delivery.IsChecked == true ? "delivery" : "llevar",
                    1, nombre.Text, telefono.Text, direccion.Text, Sesion.Usuario!.Id);
                v.DialogResult = true;
            }
            catch (InvalidOperationException ex)
            {
                Ui.MostrarError(error, textoError, ex.Message);
            }
        };

        Ui.EnfocarAlCargar(v, nombre);
        if (v.ShowDialog() == true && creada is not null)
        {
            await AbrirComandaAsync(creada.Id);
        }
    }

    /// <summary>
    /// Sets the order id before switching, because `ComandaAsync` reads `_comandaId` when it
    /// renders.
    /// </summary>
    internal async Task AbrirComandaAsync(long id)
    {
        _comandaId = id;
        await MostrarAsync(ComandaAsync);
    }

    /// <summary>Comanda: platos, envío a cocina (impresión), precuenta y cobro.</summary>
    private async Task ComandaAsync()
    {
        // With no order selected, the screen falls back to the floor plan.
        if (_comandaId is not long id)
        {
            await MostrarAsync(SalonAsync);
            return;
        }

        List<Categoria> categorias;
        Comanda c;
        // Order and categories are loaded in a context that is disposed before the page is built;
        // later actions open their own contexts.
        await using (var db = Sesion.NuevoContexto())
        {
            c = await new ServicioRestaurante(db).ObtenerAsync(id);
            categorias = await new ServicioProductos(db).CategoriasAsync();
        }

        // A charged or voided order can no longer be edited. For example, after it is charged from
        // the main window, the next render clears the id and returns to the floor plan.
        if (c.Estado is "cobrada" or "anulada")
        {
            _comandaId = null;
            await MostrarAsync(SalonAsync);
            return;
        }

        // Two columns separated by a fixed 16-pixel gap: the order on the left, the product picker
        // slightly wider on the right.
        var pagina = new Grid();
        pagina.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pagina.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        pagina.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });

        // Izquierda: cabecera, platos y acciones de la comanda.
        var izq = new DockPanel();
        var cabecera = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        cabecera.Children.Add(new TextBlock { Text = c.Lugar + " · " + c.NumeroTexto, FontSize = 20, FontWeight = FontWeights.SemiBold });
        cabecera.Children.Add(new TextBlock
        {
            Text = $"{EstadoComanda.Nombre(c.Estado)} · {c.Personas} pers. · Mozo {c.Mozo?.Nombre} · desde {c.AbiertaEn:HH:mm}" +
                   (c.Direccion is null ? "" : " · " + c.Direccion) + (c.Telefono is null ? "" : " · " + c.Telefono),
            Foreground = Ui.Recurso("TintaSuave"),
        });
        DockPanel.SetDock(cabecera, Dock.Top);
        izq.Children.Add(cabecera);

        var total = new TextBlock
        {
            Text = "TOTAL " + ConfiguracionRegional.FormatearMonto(c.Total),
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
        };
        var acciones = Piezas.BarraAcciones(
            Piezas.Accion("\uE823", "Enviar a cocina", async (s, e) => await EnviarCocinaAsync(c.Id), "F9", true),
            Piezas.Accion("\uE749", "Precuenta", async (s, e) => await PrecuentaAsync(c.Id), "F10"),
            Piezas.Accion("\uE8C7", "Cobrar", async (s, e) => await CobrarAsync(c.Id), "F12"),
            Piezas.Accion("\uE70F", "Nota", async (s, e) => await NotaAsync(), "F3"),
            Piezas.Accion("\uE74D", "Quitar plato", async (s, e) => await AnularPlatoAsync(), "SUPR"),
            Piezas.Accion("\uE8AB", "Cambiar / unir mesa", async (s, e) => await MoverAsync(c)),
            Piezas.Accion("\uE7BA", "Anular comanda", async (s, e) => await AnularComandaAsync(c)),
            Piezas.Accion("\uE7E8", "Volver al salón", async (s, e) => await MostrarAsync(SalonAsync), "ESC"));
        var piePedido = new StackPanel();
        piePedido.Children.Add(total);
        piePedido.Children.Add(acciones);
        DockPanel.SetDock(piePedido, Dock.Bottom);
        izq.Children.Add(piePedido);

        // Rows are sorted by detail id, and the last row is selected, so +, − and note act on the
        // most recently listed dish.
        _gridComanda = Piezas.Tabla(32, 13.5);
        Piezas.Columna(_gridComanda, "Cant.", nameof(FilaPlato.Cantidad), 60, "0.###", true);
        Piezas.Columna(_gridComanda, "Plato", nameof(FilaPlato.Descripcion), 0);
        Piezas.Columna(_gridComanda, "Nota", nameof(FilaPlato.Nota), 120);
        Piezas.Columna(_gridComanda, "Estado", nameof(FilaPlato.EstadoTexto), 118);
        Piezas.Columna(_gridComanda, "Importe", nameof(FilaPlato.Importe), 85, "#,##0.00", true, true);
        _gridComanda.ItemsSource = c.Detalles.OrderBy(d => d.Id).Select(d => new FilaPlato(d)).ToList();
        if (c.Detalles.Count > 0)
            _gridComanda.SelectedIndex = c.Detalles.Count - 1;
        izq.Children.Add(_gridComanda);

        pagina.Children.Add(izq);

        // Derecha: buscador de platos y botoneras por categoría.
        var der = new DockPanel();
        Grid.SetColumn(der, 2);
        _busqueda = new TextBox
        {
            FontSize = 16,
            Margin = new Thickness(0, 0, 0, 8),
            ToolTip = "F2 · escriba el nombre o código y Enter para agregar",
        };
        DockPanel.SetDock(_busqueda, Dock.Top);
        der.Children.Add(_busqueda);

        var departamentos = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(departamentos, Dock.Top);
        der.Children.Add(departamentos);

        var productos = new WrapPanel();
        der.Children.Add(new ScrollViewer { Content = productos, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        pagina.Children.Add(der);

        _contenido.Content = pagina;

        long? categoriaActual = null;
        var estiloElegido = (Style)Application.Current.FindResource("Primario");
        var estiloNormal = (Style)Application.Current.FindResource(typeof(Button));

        // Adds one category button. Clicking it highlights only that button, clears the search and
        // reloads the products for the new category.
        void AgregarCategoria(string texto, long? idCategoria)
        {
            var boton = new Button { Content = texto, Margin = new Thickness(0, 0, 6, 6), Style = idCategoria == categoriaActual ? estiloElegido : estiloNormal };
            boton.Click += async (_, _) =>
            {
                categoriaActual = idCategoria;
                foreach (var otro in departamentos.Children.OfType<Button>())
                {
                    otro.Style = ReferenceEquals(otro, boton) ? estiloElegido : estiloNormal;
                }

                _busqueda!.Text = "";
                await RecargarProductosAsync();
            };
            departamentos.Children.Add(boton);
        }

        // Rebuilds the product buttons from up to 120 products matching the search text. Products
        // flagged `EsVarios` or `EsBolsaIcbper` are left out.
        async Task RecargarProductosAsync()
        {
            await using var db = Sesion.NuevoContexto();
            var lista = await new ServicioProductos(db).ListarAsync(_busqueda!.Text, false, 120);
            productos.Children.Clear();
            var visibles = lista.Where(p => !p.EsVarios && !p.EsBolsaIcbper &&
                                            (categoriaActual is null || p.CategoriaId == categoriaActual || _busqueda.Text.Length > 0));
            foreach (var producto in visibles)
            {
                var tarjeta = new StackPanel();
                tarjeta.Children.Add(new TextBlock { Text = producto.Nombre, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, MaxHeight = 40 });
                tarjeta.Children.Add(new TextBlock
                {
                    Text = ConfiguracionRegional.FormatearMonto(producto.PrecioVenta),
                    Foreground = Ui.Recurso("MarcaTexto"),
                    Margin = new Thickness(0, 4, 0, 0),
                });
                var boton = new Button
                {
                    Content = tarjeta,
                    Width = 150,
                    Height = 72,
                    Margin = new Thickness(0, 0, 8, 8),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    VerticalContentAlignment = VerticalAlignment.Top,
                    Padding = new Thickness(8, 6, 8, 6),
                };
                var productoId = producto.Id;
                // Each product button adds one unit to the open order.
                boton.Click += async (_, _) => await AgregarAsync(productoId, 1);
                productos.Children.Add(boton);
            }
        }

        AgregarCategoria("Todo", null);
        foreach (var cat in categorias)
        {
            AgregarCategoria(cat.Nombre, cat.Id);
        }

        // Any text change reloads the product buttons. The handler belongs to the box built in
        // this render.
        _busqueda.TextChanged += async (_, _) => await RecargarProductosAsync();
        // Enter first tries an exact code, then a name search. The name search asks for at most 2
        // results, so exactly 1 means the match is unambiguous.
        _busqueda.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter)
                return;

            e.Handled = true;
            await using var db = Sesion.NuevoContexto();
            var srv = new ServicioProductos(db);
            var exacto = await srv.BuscarPorCodigoAsync(_busqueda.Text);
            long? productoId = exacto is not null
                ? exacto.Producto.Id
                : (await srv.BuscarPorNombreAsync(_busqueda.Text, 2)) is { Count: 1 } unico ? (long?)unico[0].Id : null;
            if (productoId is long pid)
            {
                _busqueda.Text = "";
                // A code match adds its `Factor` as the quantity: a code with factor 6 adds 6
                // units. A unique name match adds 1. With no match, nothing is added and the text
                // stays.
                await AgregarAsync(pid, exacto?.Factor ?? 1);
            }
        };

        // Fills the picker and focuses the search, ready for typing or barcode scanning.
        await RecargarProductosAsync();
        _busqueda.Focus();
    }

    /// <summary>
    /// Row selected in the order grid, or null when there is none or the order screen has not been
    /// built.
    /// </summary>
    private FilaPlato? PlatoActual => _gridComanda?.SelectedItem as FilaPlato;

    /// <summary>Aplica un cambio con un servicio en un contexto nuevo, muestra los errores y
    /// recarga la vista.</summary>
    private async Task Ejecutar(Func<ServicioRestaurante, Task> accion, bool recargar = true)
    {
        // Only `InvalidOperationException` is caught and shown as a warning; other exceptions
        // reach the caller.
        try
        {
            await using var db = Sesion.NuevoContexto();
            await accion(new ServicioRestaurante(db));
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(Dueño, ex.Message, "Restaurante", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // The reload runs even after a shown error, so the screen matches what the database holds.
        // Callers that print first pass `recargar: false` and reload themselves.
        if (recargar)
            await _vista();
    }

    /// <summary>
    /// Does nothing when no order is open. Otherwise it adds the product with no note, recorded
    /// under the current user.
    /// </summary>
    private Task AgregarAsync(long productoId, decimal cantidad)
    {
        if (_comandaId is not long id)
            return Task.CompletedTask;

        return Ejecutar(s => s.AgregarAsync(id, productoId, cantidad, nota: null, usuarioId: Sesion.Usuario!.Id));
    }

    private async Task SumarAsync(int delta)
    {
        if (PlatoActual is not { } f)
            return;

        // Un plato pendiente cambia de cantidad; sobre uno ya enviado a cocina,
        // "+" carga otro igual (con su nota) y "−" no hace nada.
        if (f.Detalle.Estado != "pendiente")
        {
            if (delta > 0 && _comandaId is long cid)
            {
                await Ejecutar(s => s.AgregarAsync(cid, f.Detalle.ProductoId, 1, f.Detalle.Nota, Sesion.Usuario!.Id));
            }

            return;
        }

        // The new quantity is the current quantity plus `delta`. Taking a row of 1 down to 0
        // passes 0 to the service.
        await Ejecutar(s => s.CambiarCantidadAsync(f.Id, f.Cantidad + delta));
    }

    /// <summary>Nota para cocina: reemplaza el plato pendiente por uno igual con la nota.</summary>
    private async Task NotaAsync()
    {
        if (PlatoActual is not { } fila || _comandaId is not long id)
            return;

        // Notes can only be edited on dishes not yet sent to the kitchen.
        if (fila.Detalle.Estado != "pendiente")
        {
            MessageBox.Show(Dueño, "El plato ya se envió a cocina.", "Restaurante");
            return;
        }

        // The dialog is pre-filled with the row's current note; cancelling leaves the row
        // unchanged.
        var nota = TextoDialog.Pedir(Dueño, "Nota para cocina", fila.Detalle.Descripcion + "\nEj.: sin cebolla, término medio, poco picante:", fila.Nota ?? "");
        if (nota is null)
            return;

        // Both steps use the same service and context: the row's quantity is set to 0, then a row
        // with the same product, the same quantity and the new note is added.
        await Ejecutar(async s =>
        {
            await s.CambiarCantidadAsync(fila.Id, 0);
            await s.AgregarAsync(id, fila.Detalle.ProductoId, fila.Cantidad, nota, Sesion.Usuario!.Id);
        });
    }

    /// <summary>Quita un plato: si todavía no se envió a cocina se borra; si ya se
    /// mandó, queda marcado y se avisa a cocina para que no lo prepare.</summary>
    private async Task AnularPlatoAsync()
    {
        if (PlatoActual is not { } fila)
            return;

        // A reason is asked only for dishes already sent to the kitchen; for pending dishes it
        // stays null.
        string? motivo = null;
        if (fila.Detalle.Estado != "pendiente")
        {
            motivo = TextoDialog.Pedir(Dueño, "Anular plato enviado", $"{fila.Cantidad:0.###} {fila.Detalle.Descripcion} ya está en cocina.\nMotivo:", "");
            if (motivo is null)
                return;
        }

        ComandaDetalle? detalleAnulado = null;
        // No reload here, so the order is read and the notice printed before the screen is
        // rebuilt. If the service fails, `detalleAnulado` stays null and nothing prints.
        await Ejecutar(async s => detalleAnulado = await s.AnularPlatoAsync(fila.Id, motivo, Sesion.Usuario!.Id), recargar: false);
        if (detalleAnulado is not null && _comandaId is long cid)
        {
            await using var db = Sesion.NuevoContexto();
            var c = await new ServicioRestaurante(db).ObtenerAsync(cid);
            // The order is read again in a new context so the notice is printed from its current
            // data.
            Imprimir(GeneradorComanda.Anulacion(c, detalleAnulado, Columnas), "Aviso de anulación");
        }

        await _vista();
    }

    /// <summary>Envía los platos nuevos a cocina y, si hubo novedades, sale impresa la
    /// comanda de cocina.</summary>
    private async Task EnviarCocinaAsync(long id)
    {
        (int Ronda, List<ComandaDetalle> Platos) envio = (0, []);
        // `envio` starts empty and stays empty if the call fails, so nothing is printed in that
        // case.
        await Ejecutar(async s => envio = await s.EnviarCocinaAsync(id), recargar: false);
        if (envio.Platos.Count == 0)
        {
            MessageBox.Show(Dueño, "No hay platos por enviar.", "Restaurante");
            return;
        }

        await using var db = Sesion.NuevoContexto();
        var c = await new ServicioRestaurante(db).ObtenerAsync(id);
        // The kitchen ticket carries only the dishes of this send, their round number and the name
        // of the user who sent them.
        Imprimir(GeneradorComanda.Cocina(c, envio.Platos, envio.Ronda, Sesion.Usuario!.Nombre, Columnas), "Comanda de cocina");
        await _vista();
    }

    private async Task PrecuentaAsync(long id)
    {
        Comanda? c = null;
        // On failure `c` stays null and no bill is printed; the screen is reloaded either way. The
        // waiter's name falls back to the current user.
        await Ejecutar(async s => c = await s.PrecuentaAsync(id), recargar: false);
        if (c is not null)
            Imprimir(GeneradorComanda.Precuenta(c, Sesion.Empresa, c.Mozo?.Nombre ?? Sesion.Usuario!.Nombre, Columnas), "Precuenta");

        await _vista();
    }

    /// <summary>Abre el cobro de la comanda en la ventana principal.</summary>
    private async Task CobrarAsync(long id)
    {
        // Charging is delegated to the main window and only happens when the module is hosted in
        // `PrincipalWindow`.
        if (Dueño is PrincipalWindow principal)
            await principal.CobrarComandaAsync(id);
    }

    /// <summary>
    /// Lists every table except the order's own. A free table moves the order there; an occupied
    /// one merges the order with that table's order.
    /// </summary>
    private async Task MoverAsync(Comanda c)
    {
        var libres = new List<(long MesaId, Comanda? Se, string Texto)>();
        await using (var db = Sesion.NuevoContexto())
        {
            // Orders with no table have a null `MesaId`, so every table is offered. An occupied
            // entry reads the total of `p.Comanda`.
            libres = (await new ServicioRestaurante(db).PlanoAsync())
                .Where(p => p.Mesa.Id != c.MesaId)
                .Select(p => (p.Mesa.Id, p.Comanda, p.Libre ? p.Mesa.Nombre + " (libre) → mover aquí" : p.Mesa.Nombre + " (ocupada, " + ConfiguracionRegional.FormatearMonto(p.Comanda!.Total) + ") → unir"))
                .ToList();
        }

        if (libres.Count == 0)
        {
            MessageBox.Show(Dueño, "No hay otras mesas.", "Restaurante");
            return;
        }

        // Selector con lista: doble clic o Enter elige.
        var elegido = -1;
        var v = Ui.Ventana(Dueño, "Cambiar o unir mesa", 440);
        var lista = new ListBox
        {
            ItemsSource = libres.Select(o => o.Texto).ToList(),
            FontSize = 15,
            Height = 320,
            Margin = new Thickness(20),
        };
        // `elegido` is an index into `libres`, which is valid because the list items are built
        // from `libres` in the same order.
        void Elegir()
        {
            elegido = lista.SelectedIndex;
            if (elegido >= 0)
                v.DialogResult = true;
        }

        lista.MouseDoubleClick += (_, _) => Elegir();
        v.Content = lista;
        v.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Elegir();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                v.DialogResult = false;
            }
        };
        // Selecting the first item on load lets Enter choose immediately.
        v.Loaded += (_, _) =>
        {
            lista.SelectedIndex = 0;
            lista.Focus();
        };
        if (v.ShowDialog() != true)
            return;

        var destino = libres[elegido];
        // A non-null `Se` means the destination is occupied, so the orders are joined; otherwise
        // the order is moved to the free table.
        await Ejecutar(s => destino.Se is not null ? s.UnirAsync(c.Id, destino.Se.Id, Sesion.Usuario!.Id) : s.MoverAsync(c.Id, destino.MesaId), recargar: false);
        if (destino.Se is not null)
        {
            // After a join, the screen follows the destination order.
            _comandaId = destino.Se.Id;
        }

        await _vista();
    }

    private async Task AnularComandaAsync(Comanda c)
    {
        var motivo = TextoDialog.Pedir(Dueño, "Anular comanda", $"{c.Lugar} · {c.NumeroTexto} · {ConfiguracionRegional.FormatearMonto(c.Total)}\nMotivo:", "");
        if (motivo is null)
            return;

        // Errors are shown by `Ejecutar`, but the screen returns to the floor plan and the order
        // id is cleared either way.
        await Ejecutar(s => s.AnularAsync(c.Id, motivo, Sesion.Usuario!.Id), recargar: false);
        _comandaId = null;
        await MostrarAsync(SalonAsync);
    }

    private void Imprimir(TicketPartes ticket, string que)
    {
        // A non-null result is an error text, shown as a warning prefixed by which ticket failed.
        var error = Comprobantes.Imprimir(ticket, false);
        if (error is not null)
        {
            MessageBox.Show(Dueño, que + ": " + error, "Restaurante", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Monitor de cocina: platos enviados pendientes, listo y servido.</summary>
    private async Task CocinaAsync()
    {
        List<PlatoCocina> platos;
        await using (var db = Sesion.NuevoContexto())
        {
            // Loaded in a context that is disposed before the grid is built.
            platos = await new ServicioRestaurante(db).CocinaAsync(true);
        }

        // La selección se perdería en cada recarga: se recuerda por el detalle del plato.
        var seleccion = (_gridCocina?.SelectedItem as PlatoCocina)?.DetalleId;

        var pagina = new DockPanel();
        var resumen = new TextBlock
        {
            Text = $"{platos.Count(p => p.Estado == "en_cocina")} en preparación · {platos.Count(p => p.Estado == "listo")} listos para servir · se actualiza cada 20 s",
            FontSize = 15,
            Foreground = Ui.Recurso("TintaSecundaria"),
            Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(resumen, Dock.Top);
        pagina.Children.Add(resumen);

        var acciones = Piezas.BarraAcciones(
            Piezas.Accion("\uE74E", "Listo", async (s, e) =>
            {
                if (_gridCocina?.SelectedItem is PlatoCocina p) await MarcarAsync(p, "listo");
            }, "ENTER", true),
            Piezas.Accion("\uE7BF", "Servido", async (s, e) =>
            {
                if (_gridCocina?.SelectedItem is PlatoCocina p) await MarcarAsync(p, "servido");
            }, "S"),
            Piezas.Accion("\uE72C", "Actualizar", async (s, e) => await CocinaAsync()));
        DockPanel.SetDock(acciones, Dock.Bottom);
        pagina.Children.Add(acciones);

        _gridCocina = Piezas.Tabla(38, 15);
        Piezas.Columna(_gridCocina, "Min", nameof(PlatoCocina.Minutos), 60, derecha: true, negrita: true);
        Piezas.Columna(_gridCocina, "Mesa / pedido", nameof(PlatoCocina.Lugar), 190);
        Piezas.Columna(_gridCocina, "Cant.", nameof(PlatoCocina.Cantidad), 60, "0.###", true);
        Piezas.Columna(_gridCocina, "Plato", nameof(PlatoCocina.Descripcion), 0);
        Piezas.Columna(_gridCocina, "Nota", nameof(PlatoCocina.Nota), 220);
        Piezas.Columna(_gridCocina, "Ronda", nameof(PlatoCocina.Ronda), 70, derecha: true);
        Piezas.Columna(_gridCocina, "Estado", nameof(PlatoCocina.EstadoTexto), 110);
        _gridCocina.ItemsSource = platos;
        // Keeps the previously selected dish if it is still listed. Otherwise it selects the first
        // dish in preparation, then the first dish of any state.
        _gridCocina.SelectedItem = platos.FirstOrDefault(p => p.DetalleId == seleccion) ?? platos.FirstOrDefault(p => p.Estado == "en_cocina") ?? platos.FirstOrDefault();

        // With no dishes, a message replaces the grid. The grid is still assigned but has no
        // selection, so Enter and S do nothing.
        pagina.Children.Add(platos.Count == 0
            ? new TextBlock { Text = "Sin platos pendientes.", FontSize = 18, Margin = new Thickness(10) }
            : _gridCocina);

        _contenido.Content = pagina;
    }

    private async Task MarcarAsync(PlatoCocina plato, string estado)
    {
        // `Ejecutar` reloads the current screen afterwards, so the kitchen list redraws with the
        // changed state and keeps the selection.
        await Ejecutar(s => s.MarcarAsync(plato.DetalleId, estado));
    }

    private async Task ConfigurarMesasAsync()
    {
        // Only users with the "config_sistema" permission may manage tables.
        if (!Sesion.Puede("config_sistema"))
        {
            MessageBox.Show(Dueño, "Solo un administrador configura las mesas.", "Restaurante");
            return;
        }

        List<MesaRestaurante> mesas;
        await using (var db = Sesion.NuevoContexto())
        {
            // Inactive tables are included so they can be switched back on.
            mesas = await new ServicioRestaurante(db).MesasAsync(incluirInactivas: true);
        }

        var v = Piezas.Ventana(Dueño, "Mesas del restaurante", 720, 560);
        var pagina = new DockPanel { Margin = new Thickness(16) };
        var grid = Piezas.Tabla(34, 13.5);
        Piezas.Columna(grid, "Mesa", nameof(MesaRestaurante.Nombre), 0);
        Piezas.Columna(grid, "Área", nameof(MesaRestaurante.Area), 160);
        Piezas.Columna(grid, "Capacidad", nameof(MesaRestaurante.Capacidad), 90, derecha: true);
        Piezas.Columna(grid, "Activa", nameof(MesaRestaurante.Activa), 70);
        grid.ItemsSource = mesas;

        // Replaces the grid's items with a fresh list after each change.
        async Task Recargar()
        {
            await using var db = Sesion.NuevoContexto();
            grid.ItemsSource = await new ServicioRestaurante(db).MesasAsync(incluirInactivas: true);
        }

        // Edits a table, or a new one when null. Cancelling any prompt, or a capacity that is not
        // a whole number, stops the edit without saving.
        async Task Editar(MesaRestaurante? mesa)
        {
            mesa ??= new MesaRestaurante();
            var nombre = TextoDialog.Pedir(v, "Mesa", "Nombre de la mesa:", mesa.Nombre);
            if (nombre is null)
                return;

            var area = TextoDialog.Pedir(v, "Mesa", "Área (Salón, Terraza, Segundo piso…):", mesa.Area);
            if (area is null)
                return;

            var capStr = TextoDialog.Pedir(v, "Mesa", "Capacidad (personas):", mesa.Capacidad.ToString());
            if (capStr is null || !int.TryParse(capStr, out var capacidad))
                return;

            // The fields are changed on the object before saving. A save error is shown as the
            // message the service returns, and the list is then reloaded.
            mesa.Nombre = nombre;
            mesa.Area = area;
            mesa.Capacidad = capacidad;
            await using var db = Sesion.NuevoContexto();
            var error = await new ServicioRestaurante(db).GuardarMesaAsync(mesa);
            if (error is not null)
                MessageBox.Show(v, error, v.Title);

            await Recargar();
        }

        var acciones = Piezas.BarraAcciones(
            Piezas.Accion("\uE710", "Nueva mesa", async (s, e) => await Editar(null), "INS", true),
            Piezas.Accion("\uE8FD", "Crear varias", async (s, e) =>
            {
                // Defaults to 10 tables. The tables are named by number, as the prompt says, and
                // each gets capacity 4.
                var cantStr = TextoDialog.Pedir(v, "Crear mesas", "¿Cuántas mesas crear? (se llaman Mesa 1, Mesa 2…)", "10");
                if (cantStr is null || !int.TryParse(cantStr, out var cantidad))
                    return;

                // Cancelling the area prompt still creates the tables in "Salón".
                var area = TextoDialog.Pedir(v, "Crear mesas", "Área:", "Salón") ?? "Salón";
                try
                {
                    await using var db = Sesion.NuevoContexto();
                    await new ServicioRestaurante(db).CrearMesasAsync(area, cantidad, 4);
                }
                catch (InvalidOperationException ex)
                {
                    MessageBox.Show(v, ex.Message, v.Title);
                }

                await Recargar();
            }),
            Piezas.Accion("\uE70F", "Editar", async (s, e) =>
            {
                if (grid.SelectedItem is MesaRestaurante m) await Editar(m);
            }, "ENTER"),
            Piezas.Accion("\uE8AB", "Activar / desactivar", async (s, e) =>
            {
                if (grid.SelectedItem is not MesaRestaurante m)
                    return;

                // The flag is flipped in memory, saved, and the grid reloaded from the database.
                m.Activa = !m.Activa;
                await using var db = Sesion.NuevoContexto();
                var error = await new ServicioRestaurante(db).GuardarMesaAsync(m);
                if (error is not null)
                    MessageBox.Show(v, error, v.Title);

                await Recargar();
            }));

        DockPanel.SetDock(acciones, Dock.Bottom);
        pagina.Children.Add(acciones);
        pagina.Children.Add(grid);
        v.Content = pagina;
        // Esc closes, Insert adds a table, and Enter edits the selected one.
        v.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                v.Close();
            }
            else if (e.Key == Key.Insert)
            {
                e.Handled = true;
                await Editar(null);
            }
            else if (e.Key == Key.Enter && grid.SelectedItem is MesaRestaurante m)
            {
                e.Handled = true;
                await Editar(m);
            }
        };
        v.ShowDialog();
        // After the dialog closes, the current screen is rebuilt so the floor plan shows table
        // changes.
        await _vista();
    }

    /// <summary>Fila de la tabla de comanda: muestra un plato de la comanda.</summary>
    private sealed class FilaPlato(ComandaDetalle d)
    {
        public ComandaDetalle Detalle { get; } = d;
        public long Id => Detalle.Id;
        public decimal Cantidad => Detalle.Cantidad;
        /// <summary>
        /// Voided dishes stay listed with an "(anulado)" suffix.
        /// </summary>
        public string Descripcion => Detalle.Estado == "anulado" ? Detalle.Descripcion + " (anulado)" : Detalle.Descripcion;
        public string? Nota => Detalle.Nota;
        /// <summary>
        /// Shows the state name plus the round once sent: a dish in round 2 reads "R2". Round 0
        /// adds nothing.
        /// </summary>
        public string EstadoTexto => EstadoPlato.Nombre(Detalle.Estado) + (Detalle.Ronda > 0 ? $" R{Detalle.Ronda}" : "");
        /// <summary>
        /// Voided dishes count as 0 in the amount column.
        /// </summary>
        public decimal Importe => Detalle.Estado == "anulado" ? 0 : Detalle.Importe;
    }
}
