/*
 * Shows five pharmacy panels in one WPF control: lots expiring soon, expired lots, the lots of one
 * chosen product, alternatives by active ingredient, and a DIGEMID price table. Each panel builder
 * returns a title, a freshly built view and a load delegate. MostrarAsync puts the title and view
 * on screen, keeps the delegate in _recargar and runs it, so AlMostrarAsync can re-run the last
 * panel's load when the module is shown again. Toolbar buttons and Alt+1 to Alt+5 both go through
 * MostrarAsync. Loads and edits open a new database context from Sesion for each call and work
 * through ServicioFarmacia.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Reportes;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>Módulo farmacia: lotes, vencimientos y alternativas.</summary>
public sealed class FarmaciaModulo : UserControl, IModulo
{
    /// <summary>
    /// Colour handed to the header band built in the constructor.
    /// </summary>
    private const string ColorModulo = "#155C7A";
    public string Titulo => "Farmacia";
    /// <summary>
    /// Load delegate of the panel currently on screen. It stays null until the first MostrarAsync,
    /// and AlMostrarAsync uses that null to open "Por vencer" first.
    /// </summary>
    private Func<Task>? _recargar;
    /// <summary>
    /// Id of the product chosen in the lots panel. It is kept in a field because PanelLotes
    /// rebuilds all its local controls on every MostrarAsync, so the choice survives switching to
    /// another panel and back.
    /// </summary>
    private long? _productoLotes;
    /// <summary>
    /// Owner window for every dialog. The null-forgiving operator assumes the control is already
    /// hosted in a window whenever a dialog opens.
    /// </summary>
    private Window Dueño => Window.GetWindow(this)!;
    /// <summary>
    /// Recomputed from ConfiguracionRegional.AhoraLima() on each access, so day counts and status
    /// labels follow the clock at load time.
    /// </summary>
    private static DateOnly Hoy => DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());

    /// <summary>
    /// Host whose Content is replaced by each panel's view.
    /// </summary>
    private readonly ContentControl _contenido = new() { Margin = new Thickness(14, 4, 14, 14) };
    /// <summary>
    /// Shows the title returned by the active panel builder. It is cleared when pharmacy mode is
    /// off.
    /// </summary>
    private readonly TextBlock _subtitulo = new()
    {
        FontSize = 16, FontWeight = FontWeights.SemiBold,
        Foreground = Ui.Recurso("TintaSecundaria"), Margin = new Thickness(14, 2, 14, 0)
    };

    public FarmaciaModulo()
    {
        var raiz = new DockPanel();
        var banda = Piezas.Banda("FARMACIA · LOTES Y VENCIMIENTOS", ColorModulo, out var _);
        DockPanel.SetDock(banda, Dock.Top);
        raiz.Children.Add(banda);
        // Each button rebuilds its panel through MostrarAsync. The ALT+n texts match the keys
        // mapped in TeclaAsync.
        var barra = Piezas.BarraAcciones(
            Piezas.Accion("\uE823", "Por vencer", async (_, _) => await MostrarAsync(PanelPorVencer), "ALT+1", true),
            Piezas.Accion("\uE7BA", "Vencidos", async (_, _) => await MostrarAsync(PanelVencidos), "ALT+2"),
            Piezas.Accion("\uE7B8", "Lotes de un producto", async (_, _) => await MostrarAsync(PanelLotes), "ALT+3"),
            Piezas.Accion("\uE721", "Alternativas (principio activo)", async (_, _) => await MostrarAsync(PanelAlternativas), "ALT+4"),
            Piezas.Accion("\uE8A5", "Precios DIGEMID", async (_, _) => await MostrarAsync(PanelDigemid), "ALT+5"));
        DockPanel.SetDock(barra, Dock.Top);
        raiz.Children.Add(barra);
        // Band, action bar and subtitle dock to the top in the order they are added. _contenido is
        // added last and left undocked, so it fills the remaining space.
        DockPanel.SetDock(_subtitulo, Dock.Top);
        raiz.Children.Add(_subtitulo);
        raiz.Children.Add(_contenido);
        Content = raiz;
    }

    public async Task AlMostrarAsync()
    {
        // With pharmacy mode off, only a hint is shown and _recargar is left as it was, so the
        // previous panel reloads once the mode is turned on.
        if (!Sesion.Configuracion.ModoFarmacia)
        {
            _subtitulo.Text = "";
            _contenido.Content = new TextBlock
            {
                Text = "Active el modo farmacia en Configuración → Comprobantes.",
                FontSize = 18
            };
            return;
        }
        // First display: open the expiring-lots panel.
        if (_recargar is null)
        {
            await MostrarAsync(PanelPorVencer);
            return;
        }
        // Later displays rerun the stored loader without rebuilding the view, so filters such as
        // the day range or checkboxes keep their values.
        await _recargar();
    }

    public async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
    {
        // Only Alt combinations are handled. Returning false reports the key as not consumed.
        if (!mod.HasFlag(ModifierKeys.Alt))
        {
            return false;
        }
        // Top-row digits and numpad digits map to the same panel. Any other key leaves accion
        // null.
        Func<(string, UIElement, Func<Task>)>? accion = tecla switch
        {
            Key.D1 or Key.NumPad1 => PanelPorVencer,
            Key.D2 or Key.NumPad2 => PanelVencidos,
            Key.D3 or Key.NumPad3 => PanelLotes,
            Key.D4 or Key.NumPad4 => PanelAlternativas,
            Key.D5 or Key.NumPad5 => PanelDigemid,
            _ => null
        };
        if (accion is null)
        {
            return false;
        }
        await MostrarAsync(accion);
        return true;
    }

    /// <summary>
    /// The builder creates brand-new controls on every call. _recargar is set before the load runs,
    /// so a load that fails can still be retried by AlMostrarAsync. Only InvalidOperationException
    /// is turned into a warning; other exceptions propagate to the caller.
    /// </summary>
    private async Task MostrarAsync(Func<(string, UIElement, Func<Task>)> crear)
    {
        var (titulo, vista, cargar) = crear();
        _subtitulo.Text = titulo;
        _contenido.Content = vista;
        _recargar = cargar;
        try
        {
            await cargar();
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(Dueño, ex.Message, Titulo, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Guards every edit on the "productos_editar" permission and tells the user when it is
    /// missing.
    /// </summary>
    private bool PuedeEditar()
    {
        if (Sesion.Puede("productos_editar"))
        {
            return true;
        }
        MessageBox.Show(Dueño, "Su usuario no puede modificar el inventario.", Titulo);
        return false;
    }

    /// <summary>
    /// luego runs after accion either when it succeeds or when it fails with
    /// InvalidOperationException, so the grid is reloaded from the database either way. Any other
    /// exception skips luego and propagates.
    /// </summary>
    private async Task Intentar(Func<Task> accion, Func<Task> luego)
    {
        try
        {
            await accion();
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(Dueño, ex.Message, Titulo, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        await luego();
    }

    /// <summary>
    /// Columns bind by FilaLoteVista property names. conDias inserts the Días column before
    /// Cantidad.
    /// </summary>
    private DataGrid TablaLotes(bool conDias)
    {
        var tabla = Piezas.Tabla(34, 13.5);
        Piezas.Columna(tabla, "Código", nameof(FilaLoteVista.Codigo), 130);
        Piezas.Columna(tabla, "Producto", nameof(FilaLoteVista.Producto));
        Piezas.Columna(tabla, "Laboratorio", nameof(FilaLoteVista.Laboratorio), 130);
        Piezas.Columna(tabla, "Lote", nameof(FilaLoteVista.Lote), 120);
        Piezas.Columna(tabla, "Vence", nameof(FilaLoteVista.Vencimiento), 105, "dd/MM/yyyy");
        if (conDias)
        {
            Piezas.Columna(tabla, "Días", nameof(FilaLoteVista.Dias), 70, derecha: true);
        }
        Piezas.Columna(tabla, "Cantidad", nameof(FilaLoteVista.Cantidad), 90, "#,##0.###", true);
        Piezas.Columna(tabla, "Valor costo", nameof(FilaLoteVista.ValorCosto), 100, "#,##0.00", true);
        return tabla;
    }

    /// <summary>
    /// Display row: FilaLote fields plus Dias, computed once when the list is projected.
    /// </summary>
    private sealed record FilaLoteVista(long LoteId, string Codigo, string Producto, string Laboratorio,
        string Lote, DateOnly Vencimiento, int Dias, decimal Cantidad, decimal ValorCosto);

    /// <summary>
    /// Dias comes from FilaLote.DiasParaVencer(Hoy), evaluated at each reload.
    /// </summary>
    private static List<FilaLoteVista> Vista(IEnumerable<FilaLote> filas) => filas
        .Select(f => new FilaLoteVista(f.LoteId, f.Codigo, f.Producto, f.Laboratorio, f.Lote,
            f.Vencimiento, f.DiasParaVencer(Hoy), f.Cantidad, f.ValorCosto)).ToList();

    /// <summary>
    /// fila is null when no grid row is selected. A null motivo means the user cancelled the
    /// dialog, and nothing is written.
    /// </summary>
    private async Task DarDeBajaAsync(FilaLoteVista? fila, Func<Task> recargar)
    {
        if (fila is null || !PuedeEditar())
        {
            return;
        }
        var motivo = TextoDialog.Pedir(Dueño, "Dar de baja lote",
            $"{fila.Producto}\nLote {fila.Lote} · vence {fila.Vencimiento:dd/MM/yyyy} · {fila.Cantidad:0.###} unidades.\n\nSale del stock como merma. Motivo:");
        if (motivo is null)
        {
            return;
        }
        await Intentar(async () =>
        {
            await using var db = Sesion.NuevoContexto();
            // The context is disposed when this lambda ends, which is before Intentar calls
            // recargar, and recargar opens its own context.
            await new ServicioFarmacia(db).DarDeBajaAsync(fila.LoteId, motivo, Sesion.Usuario!.Id);
        }, recargar);
    }

    private (string, UIElement, Func<Task>) PanelPorVencer()
    {
        // Fixed choices of look-ahead days.
        var dias = new ComboBox { Width = 110, FontSize = 14 };
        foreach (var d in new[] { 30, 60, 90, 180, 365 })
        {
            dias.Items.Add(d);
        }
        // The configured alert days are used only if they match one of the choices; otherwise the
        // range falls back to 90. For example, 60 stays 60 and 45 becomes 90. This runs before the
        // SelectionChanged handler is attached, so it does not start a load during construction.
        dias.SelectedItem = new[] { 30, 60, 90, 180, 365 }.Contains(Sesion.Configuracion.DiasAlertaVencimiento)
            ? Sesion.Configuracion.DiasAlertaVencimiento : 90;
        var incluirVencidos = new CheckBox { Content = "Incluir vencidos", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        var resumen = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
        var grid = TablaLotes(true);
        // Raw service rows. The export lambdas capture this variable, and Recargar reassigns it,
        // so Excel and PDF always export the most recently loaded list.
        var filas = new List<FilaLote>();
        var arriba = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        arriba.Children.Add(new TextBlock { Text = "Vencen en los próximos ", VerticalAlignment = VerticalAlignment.Center });
        arriba.Children.Add(dias);
        arriba.Children.Add(new TextBlock { Text = " días", VerticalAlignment = VerticalAlignment.Center });
        arriba.Children.Add(incluirVencidos);
        arriba.Children.Add(resumen);
        // The export title reads the current day range when the button is clicked.
        var barra = Piezas.BarraAcciones(
            Piezas.Accion("\uE74D", "Dar de baja lote", async (_, _) => await DarDeBajaAsync(grid.SelectedItem as FilaLoteVista, Recargar)),
            Piezas.Accion("\uE74E", "Excel", async (_, _) => await Exportador.GuardarAsync(Dueño, ServicioFarmacia.TablaLotes(
                $"Productos por vencer ({dias.SelectedItem} días)", filas), true)),
            Piezas.Accion("\uE8A5", "PDF", async (_, _) => await Exportador.GuardarAsync(Dueño, ServicioFarmacia.TablaLotes(
                $"Productos por vencer ({dias.SelectedItem} días)", filas), false)));
        // Changing the range or the checkbox reloads the list with the new filter.
        dias.SelectionChanged += async (_, __) => await Recargar();
        incluirVencidos.Click += async (_, __) => await Recargar();
        async Task Recargar()
        {
            await using var db = Sesion.NuevoContexto();
            // The cast is valid because the combo only holds ints and always has a selection set
            // above. IsChecked is nullable, so it is compared to true.
            filas = await new ServicioFarmacia(db).PorVencerAsync(
                (int)dias.SelectedItem!, incluirVencidos.IsChecked == true);
            grid.ItemsSource = Vista(filas);
            // For example, two lots with 10 and 5.5 units show as "2 lote(s) · 15.5 unidades",
            // followed by the summed cost formatted by ConfiguracionRegional.
            resumen.Text = $"{filas.Count} lote(s) · {filas.Sum(f => f.Cantidad):#,##0.###} unidades · {ConfiguracionRegional.FormatearMonto(filas.Sum(f => f.ValorCosto))} al costo";
        }
        return ("POR VENCER", Armar(arriba, grid, barra,
            "Ofrezca primero estos lotes; la venta ya descuenta automáticamente el que vence antes."), Recargar);
    }

    private (string, UIElement, Func<Task>) PanelVencidos()
    {
        var grid = TablaLotes(true);
        var resumen = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        var filas = new List<FilaLote>();
        var barra = Piezas.BarraAcciones(
            Piezas.Accion("\uE74D", "Dar de baja lote", async (_, _) => await DarDeBajaAsync(grid.SelectedItem as FilaLoteVista, Recargar), null, true),
            Piezas.Accion("\uE74E", "Excel", async (_, _) => await Exportador.GuardarAsync(Dueño,
                ServicioFarmacia.TablaLotes("Productos vencidos", filas), true)),
            Piezas.Accion("\uE8A5", "PDF (acta de baja)", async (_, _) => await Exportador.GuardarAsync(Dueño,
                ServicioFarmacia.TablaLotes("Productos vencidos", filas), false)));
        async Task Recargar()
        {
            await using var db = Sesion.NuevoContexto();
            // Unlike "Por vencer", this panel has no filter controls: the service call takes no
            // arguments.
            filas = await new ServicioFarmacia(db).VencidosAsync();
            grid.ItemsSource = Vista(filas);
            // The summary text and its colour both switch on whether any expired lot remains.
            resumen.Text = filas.Count == 0
                ? "No hay productos vencidos con stock."
                : $"⚠ {filas.Count} lote(s) vencidos con {filas.Sum(f => f.Cantidad):#,##0.###} unidades ({ConfiguracionRegional.FormatearMonto(filas.Sum(f => f.ValorCosto))} al costo). Retírelos de los anaqueles.";
            resumen.Foreground = filas.Count == 0 ? Ui.Recurso("Tinta") : Ui.Recurso("Alerta");
        }
        return ("VENCIDOS", Armar(resumen, grid, barra,
            "Los lotes vencidos nunca se descuentan al vender. Dar de baja registra la merma en el kardex."), Recargar);
    }

    private (string, UIElement, Func<Task>) PanelLotes()
    {
        // fila = (Id, Numero, Vencimiento, Dias, Cantidad, Estado)
        var producto = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        var detalle = new TextBlock { Foreground = Ui.Recurso("TintaSuave"), Margin = new Thickness(0, 4, 0, 8), TextWrapping = TextWrapping.Wrap };
        var agotados = new CheckBox { Content = "Ver lotes agotados", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        // Columns bind by string paths that must match the FilaLoteProducto property names.
        var grid = Piezas.Tabla(34, 13.5);
        Piezas.Columna(grid, "Lote", "Numero", 160);
        Piezas.Columna(grid, "Vence", "Vencimiento", 110, "dd/MM/yyyy");
        Piezas.Columna(grid, "Días", "Dias", 80, derecha: true);
        Piezas.Columna(grid, "Cantidad", "Cantidad", 110, "#,##0.###", true, true);
        Piezas.Columna(grid, "Estado", "Estado");
        // Reads the selection at click time rather than when the panel is built.
        Func<FilaLoteProducto?> seleccion = () => grid.SelectedItem as FilaLoteProducto;
        var arriba = new DockPanel();
        var buscar = new StackPanel { Orientation = Orientation.Horizontal };
        buscar.Children.Add(Piezas.Accion("\uE721", "Buscar producto", async (_, _) => await BuscarProductoAsync(), "F10"));
        buscar.Children.Add(producto);
        buscar.Children.Add(agotados);
        DockPanel.SetDock(buscar, Dock.Top);
        arriba.Children.Add(buscar);
        arriba.Children.Add(detalle);
        // "Dar de baja" turns the selected FilaLoteProducto into a FilaLoteVista so DarDeBajaAsync
        // can be reused. The blank code, blank laboratory and zero cost are not read there: only
        // the id, product, lot, expiry and quantity reach the dialog and the service.
        var barra = Piezas.BarraAcciones(
            Piezas.Accion("\uE710", "Ingresar lote (mercadería nueva)", async (_, _) => await IngresarAsync(false), null, true),
            Piezas.Accion("\uE8EC", "Asignar lote a stock sin lote", async (_, _) => await IngresarAsync(true)),
            Piezas.Accion("\uE70F", "Corregir lote", async (_, _) => await CorregirAsync()),
            Piezas.Accion("\uE74D", "Dar de baja", async (_, _) => await DarDeBajaAsync(
                seleccion() is { } fila ? new FilaLoteVista(fila.Id, "", producto.Text, "", fila.Numero, fila.Vencimiento, fila.Dias, fila.Cantidad, 0) : null, Recargar)));
        agotados.Click += async (_, __) => await Recargar();
        var raiz = Armar(arriba, grid, barra,
            "Al activar el modo farmacia, asigne lote al stock existente. Las compras nuevas piden lote y vencimiento en cada línea.");
        // PreviewKeyDown on the panel root catches F10 before a child control such as the grid
        // sees it. Marking it handled stops it going further.
        raiz.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.F10)
            {
                e.Handled = true;
                await BuscarProductoAsync();
            }
        };
        // The first load with no product chosen opens the search dialog. Recargar then runs in any
        // case, so cancelling the dialog leaves the "Elija un producto" prompt.
        return ("LOTES DE UN PRODUCTO", raiz, async () =>
        {
            if (_productoLotes is null)
            {
                await BuscarProductoAsync();
            }
            await Recargar();
        });

        async Task BuscarProductoAsync()
        {
            // The search dialog opens with empty text.
            var elegido = BuscarProductoDialog.Mostrar(Dueño, "");
            if (elegido is null)
            {
                return;
            }
            // Stored in the field so the choice survives panel rebuilds.
            _productoLotes = elegido.Id;
            await Recargar();
        }

        // sinLote true assigns existing unlotted stock to a lot without asking for a cost. false
        // records new merchandise with a cost and the note "ingreso manual". Both need a chosen
        // product and edit permission.
        async Task IngresarAsync(bool sinLote)
        {
            if (_productoLotes is not { } id || !PuedeEditar())
            {
                return;
            }
            var datos = LoteDialog.Pedir(Dueño, sinLote ? "Asignar lote al stock sin lote" : "Ingresar mercadería con lote",
                pedirCosto: !sinLote, numero: null, vencimiento: null);
            if (datos is null)
            {
                return;
            }
            await Intentar(async () =>
            {
                await using var db = Sesion.NuevoContexto();
                var servicio = new ServicioFarmacia(db);
                if (sinLote)
                {
                    await servicio.AsignarStockSinLoteAsync(id, datos.Value.Numero, datos.Value.Vencimiento,
                        datos.Value.Cantidad, Sesion.Usuario!.Id);
                }
                else
                {
                    await servicio.IngresarLoteAsync(id, datos.Value.Numero, datos.Value.Vencimiento,
                        datos.Value.Cantidad, datos.Value.ValorCosto, "ingreso manual", Sesion.Usuario!.Id);
                }
            }, Recargar);
        }

        // Prefills the current number and expiry and asks for neither cost nor quantity, so only
        // those two fields change.
        async Task CorregirAsync()
        {
            if (seleccion() is not { } fila || !PuedeEditar())
            {
                return;
            }
            var datos = LoteDialog.Pedir(Dueño, "Corregir lote", pedirCosto: false, pedirCantidad: false,
                numero: fila.Numero, vencimiento: fila.Vencimiento);
            if (datos is null)
            {
                return;
            }
            await Intentar(async () =>
            {
                await using var db = Sesion.NuevoContexto();
                await new ServicioFarmacia(db).CorregirLoteAsync(fila.Id, datos.Value.Numero,
                    datos.Value.Vencimiento, Sesion.Usuario!.Id);
            }, Recargar);
        }

        // Without a chosen product, the panel shows a prompt and clears the grid.
        async Task Recargar()
        {
            if (_productoLotes is not { } id)
            {
                producto.Text = "Elija un producto (F10 o botón Buscar).";
                detalle.Text = "";
                grid.ItemsSource = null;
                return;
            }
            await using var db = Sesion.NuevoContexto();
            var resumen = await new ServicioFarmacia(db).LotesDeAsync(id, agotados.IsChecked == true);
            var p = resumen.Producto;
            producto.Text = p.Nombre;
            // "En lotes" sums only the lots returned for the current checkbox state. For example,
            // a stock of 50 with lots of 20 and 10 and 20 unlotted reads "Stock total 50 · en
            // lotes 30 · sin lote 20". Active ingredient and sanitary registration are appended
            // only when they are not blank.
            detalle.Text = $"Stock total {p.Stock:#,##0.###} · en lotes {resumen.Lotes.Sum(l => l.Cantidad):#,##0.###} · sin lote {resumen.SinLote:#,##0.###}" +
                (p.UsaLote ? "" : " · (este producto aún no se controla por lotes)") +
                (string.IsNullOrWhiteSpace(p.PrincipioActivo) ? "" : $" · {p.PrincipioActivo} {p.Concentracion}") +
                (string.IsNullOrWhiteSpace(p.RegistroSanitario) ? "" : $" · RS {p.RegistroSanitario}");
            // Dias is the DayNumber difference, so it is negative once a lot has expired. Status
            // is tested in order: quantity at or below zero gives "Agotado" even if the lot has
            // expired, then a past expiry gives "VENCIDO", then Dias within the configured alert
            // days gives "Por vencer". With 90 alert days, a lot expiring today (Dias 0) or in 30
            // days is "Por vencer", and one expiring in 120 days is "Vigente".
            grid.ItemsSource = resumen.Lotes.Select(l => new FilaLoteProducto(l.Id, l.Numero, l.Vencimiento,
                l.Vencimiento.DayNumber - Hoy.DayNumber, l.Cantidad,
                l.Cantidad <= 0 ? "Agotado"
                : l.Vencimiento < Hoy ? "VENCIDO"
                : l.Vencimiento.DayNumber - Hoy.DayNumber <= Sesion.Configuracion.DiasAlertaVencimiento ? "Por vencer" : "Vigente"))
                .ToList();
        }
    }

    private sealed record FilaLoteProducto(long Id, string Numero, DateOnly Vencimiento, int Dias, decimal Cantidad, string Estado);

    private (string, UIElement, Func<Task>) PanelAlternativas()
    {
        var buscar = new TextBox { FontSize = 18, Width = 420 };
        var grid = Piezas.Tabla(34, 13.5);
        Piezas.Columna(grid, "Producto", nameof(FilaAlternativa.Producto));
        Piezas.Columna(grid, "Principio activo", nameof(FilaAlternativa.PrincipioActivo), 160);
        Piezas.Columna(grid, "Concentración", nameof(FilaAlternativa.Concentracion), 110);
        Piezas.Columna(grid, "Forma", nameof(FilaAlternativa.Forma), 100);
        Piezas.Columna(grid, "Laboratorio", nameof(FilaAlternativa.Laboratorio), 120);
        Piezas.Columna(grid, "Condición", nameof(FilaAlternativa.Condicion), 150);
        Piezas.Columna(grid, "Precio", nameof(FilaAlternativa.Precio), 90, "#,##0.00", true, true);
        Piezas.Columna(grid, "Stock", nameof(FilaAlternativa.Stock), 80, "#,##0.###", true);
        var arriba = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        arriba.Children.Add(Ui.Etiqueta("Escriba la marca o el principio activo (ej. \"panadol\" o \"paracetamol\"): se listan todas las opciones con el mismo principio activo."));
        arriba.Children.Add(buscar);
        // Every keystroke starts a new query.
        buscar.TextChanged += async (_, _) => await Recargar();
        var raiz = Armar(arriba, grid, null,
            "Útil cuando el cliente pide una marca agotada o busca una opción más económica.");
        // Focuses the search box once the view is loaded.
        raiz.Loaded += (_, _) => buscar.Focus();
        return ("ALTERNATIVAS POR PRINCIPIO ACTIVO", raiz, Recargar);

        // The text is captured before the await, and results are applied only if the box still
        // holds that text. If "pa" is answered after the user has typed "pan", the "pa" results
        // are dropped, so a slow earlier query cannot overwrite a newer one.
        async Task Recargar()
        {
            var texto = buscar.Text;
            await using var db = Sesion.NuevoContexto();
            var resultado = await new ServicioFarmacia(db).AlternativasAsync(texto);
            if (texto == buscar.Text)
            {
                grid.ItemsSource = resultado;
            }
        }
    }

    private (string, UIElement, Func<Task>) PanelDigemid()
    {
        var grid = Piezas.Tabla(28, 13.5);
        // Stays null until the first load, and the export button does nothing until then.
        TablaReporte? tabla = null;
        var resumen = new TextBlock { Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
        var barra = Piezas.BarraAcciones(
            Piezas.Accion("\uE74E", "Exportar Excel", async (_, _) =>
            {
                if (tabla is not null)
                {
                    await Exportador.GuardarAsync(Dueño, tabla, excel: true, $"Precios DIGEMID {Hoy:yyyy-MM-dd}");
                }
            }, null, true));
        return ("PRECIOS PARA EL OBSERVATORIO DIGEMID", Armar(resumen, grid, barra,
            "Formato referencial con los datos que pide el Observatorio Peruano de Productos Farmacéuticos. Verifique la plantilla vigente en el portal de DIGEMID antes de enviarla."),
            async () =>
        {
            await using var db = Sesion.NuevoContexto();
            var config = Sesion.Configuracion;
            // The commercial name is sent when present; otherwise the company name is used.
            tabla = await new ServicioFarmacia(db).ObservatorioPreciosAsync(config.Ruc,
                string.IsNullOrWhiteSpace(config.NombreComercial) ? config.RazonSocial : config.NombreComercial);
            // Columns are rebuilt on each load because their titles, types and alignment come from
            // the returned report.
            grid.Columns.Clear();
            for (var i = 0; i < tabla.Columnas.Count; i++)
            {
                // Binding path "[i]" indexes into each row's string array. Text columns get 120,
                // except column 1, which gets 0; other types get 100.
                Piezas.Columna(grid, tabla.Columnas[i].Titulo, $"[{i}]",
                    tabla.Columnas[i].Tipo == TipoDato.Texto ? (i == 1 ? 0 : 120) : 100,
                    derecha: tabla.Columnas[i].Derecha);
            }
            // Each row becomes an array of strings formatted by tabla.Formatear for its column
            // index, and the "[i]" paths read from these arrays.
            grid.ItemsSource = tabla.Filas.Select(f =>
                f.Select((v, i) => tabla.Formatear(v, i)).ToArray()).ToList();
            resumen.Text = $"{tabla.Filas.Count} producto(s) con código DIGEMID. Registre el código en F3 Productos (sección Farmacia) para incluirlos.";
        });
    }

    /// <summary>
    /// arriba docks at the top and the footer (optional action bar plus grey note) docks at the
    /// bottom. centro is added last so it fills the space between them. PanelAlternativas passes a
    /// null abajo, so its footer holds only the note.
    /// </summary>
    private static DockPanel Armar(UIElement arriba, UIElement centro, UIElement? abajo, string nota)
    {
        var raiz = new DockPanel();
        DockPanel.SetDock(arriba, Dock.Top);
        raiz.Children.Add(arriba);
        var pie = new StackPanel();
        if (abajo is not null)
        {
            pie.Children.Add(abajo);
        }
        pie.Children.Add(new TextBlock
        {
            Text = nota, Foreground = Ui.Recurso("TintaSuave"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0)
        });
        // The footer must be added before centro, because the last child added is the one that
        // fills the remaining space.
        DockPanel.SetDock(pie, Dock.Bottom);
        raiz.Children.Add(pie);
        raiz.Children.Add(centro);
        return raiz;
    }
}
