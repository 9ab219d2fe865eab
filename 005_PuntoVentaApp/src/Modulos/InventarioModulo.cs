/*
 * Builds the inventory screen: a header band, an action bar, a subtitle and a content area that
 * swaps among five panels, plus a command that recalculates stock. Each panel comes from a factory
 * that returns its title, a freshly built control tree and an optional refresh callback.
 * MostrarAsync installs these and keeps the callback so that AlMostrarAsync can rerun it when the
 * module is shown again. Alt+1 to Alt+5 reach the same factories through TeclaAsync. Every
 * database action opens its own short-lived context from Sesion, passes it to ServicioProductos or
 * ServicioInventario, and writes the result back into the panel's controls.
 */
using Microsoft.EntityFrameworkCore;

using PuntoVenta.App;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;
using PuntoVenta.Hardware;

namespace PuntoVenta.App.Modulos;

/// <summary>
///     Inventario: agregar y ajustar existencias, productos bajos en inventario, reporte de inventario y de
///     movimientos (kardex), y recálculo del stock desde el kardex.
/// </summary>
public sealed class InventarioModulo : System.Windows.Controls.UserControl, IModulo
{
    private const string ColorModulo = "#155C7A";
    private readonly System.Windows.Controls.ContentControl _contenido = new() { Margin = new System.Windows.Thickness(14, 6, 14, 14) };
    private readonly System.Windows.Controls.TextBlock _subtitulo = new()
    {
        FontSize = 16,
        FontWeight = System.Windows.FontWeights.SemiBold,
        Foreground = Ui.Recurso("TintaSecundaria"),
        Margin = new System.Windows.Thickness(14, 4, 14, 0)
    };
    /// <summary>
    /// Refresh callback of the panel on display. Once any panel has been shown this is never null,
    /// so re-showing the module refreshes the current panel instead of rebuilding the first one.
    /// </summary>
    private System.Func<System.Threading.Tasks.Task>? _alMostrar;


    /// <summary>
    /// Docks the band, the action bar and the subtitle to the top in that order. The content
    /// control is added last without a dock setting, so it fills the remaining space.
    /// </summary>
    public InventarioModulo()
    {
        var raiz = new System.Windows.Controls.DockPanel();

        var banda = Piezas.Banda("INVENTARIO", ColorModulo, out _);
        System.Windows.Controls.DockPanel.SetDock(banda, System.Windows.Controls.Dock.Top);
        raiz.Children.Add(banda);

        var acciones = Piezas.BarraAcciones(
            Piezas.Accion("\uE710", "Agregar a inventario", async (_, _) => await MostrarAsync(PanelAgregar), "ALT+1"),
            Piezas.Accion("\uE70F", "Ajustes", async (_, _) => await MostrarAsync(PanelAjuste), "ALT+2"),
            Piezas.Accion("\uE7BA", "Productos bajos en inventario", async (_, _) => await MostrarAsync(PanelBajos), "ALT+3"),
            Piezas.Accion("\uE8FD", "Reporte de inventario", async (_, _) => await MostrarAsync(PanelReporte), "ALT+4"),
            Piezas.Accion("\uE823", "Reporte de movimientos", async (_, _) => await MostrarAsync(PanelMovimientos), "ALT+5"),
            Piezas.Accion("\uE72C", "Recalcular stock desde kardex", async (_, _) => await RecalcularAsync()));
        System.Windows.Controls.DockPanel.SetDock(acciones, System.Windows.Controls.Dock.Top);
        raiz.Children.Add(acciones);

        System.Windows.Controls.DockPanel.SetDock(_subtitulo, System.Windows.Controls.Dock.Top);
        raiz.Children.Add(_subtitulo);

        raiz.Children.Add(_contenido);
        Content = raiz;
    }


    public string Titulo => "Inventario";



    /// <summary>
    /// Window hosting this control, used as the owner of the product search dialog and the message
    /// boxes.
    /// </summary>
    private System.Windows.Window Dueño => System.Windows.Window.GetWindow(this);


    /// <inheritdoc />
    public async System.Threading.Tasks.Task AlMostrarAsync()
    {
        // On the first display nothing has been chosen yet, so the module opens on the add-stock
        // panel.
        if (_alMostrar is null)
        {
            await MostrarAsync(PanelAgregar);
        }
        else
        {
            await _alMostrar();
        }
    }


    /// <inheritdoc />
    public async System.Threading.Tasks.Task<bool> TeclaAsync(System.Windows.Input.Key tecla, System.Windows.Input.ModifierKeys mod)
    {
        // Only Alt combinations are handled here. Returning false leaves every other key to the
        // caller.
        if (!mod.HasFlag(System.Windows.Input.ModifierKeys.Alt))
        {
            return false;
        }
        // The cast on the default arm gives the switch expression a nullable delegate type. The
        // method-group arms convert to it, and unmapped keys yield null. The recalculation action
        // has no key here.
        var destino = tecla switch
        {
            System.Windows.Input.Key.D1 or System.Windows.Input.Key.NumPad1 => PanelAgregar,
            System.Windows.Input.Key.D2 or System.Windows.Input.Key.NumPad2 => PanelAjuste,
            System.Windows.Input.Key.D3 or System.Windows.Input.Key.NumPad3 => PanelBajos,
            System.Windows.Input.Key.D4 or System.Windows.Input.Key.NumPad4 => PanelReporte,
            System.Windows.Input.Key.D5 or System.Windows.Input.Key.NumPad5 => PanelMovimientos,
            _ => (System.Func<(string Titulo, System.Windows.UIElement Contenido, System.Func<System.Threading.Tasks.Task>? AlMostrar)>?)null
        };
        if (destino is null)
        {
            return false;
        }
        await MostrarAsync(destino);
        return true;
    }


    /// <summary>
    /// Each call builds a new control tree, so switching panels discards whatever was typed in the
    /// previous one.
    /// </summary>
    private async System.Threading.Tasks.Task MostrarAsync(System.Func<(string Titulo, System.Windows.UIElement Contenido, System.Func<System.Threading.Tasks.Task>? AlMostrar)> crear)
    {
        var (titulo, contenido, alMostrar) = crear();
        _subtitulo.Text = titulo;
        _contenido.Content = contenido;
        // A missing callback is stored as a no-op rather than null. Otherwise AlMostrarAsync would
        // treat the module as never shown and jump back to the add-stock panel.
        _alMostrar = alMostrar ?? (() => System.Threading.Tasks.Task.CompletedTask);
        if (alMostrar is not null)
        {
            await alMostrar();
        }
    }


    // ---------- Movimiento sencillo de un producto (agregar / ajustar) ----------
    private (string Titulo, System.Windows.UIElement Contenido, System.Func<System.Threading.Tasks.Task>? AlMostrar) PanelAgregar()
    {
        return PanelMovimientoProducto(false);
    }


    private (string Titulo, System.Windows.UIElement Contenido, System.Func<System.Threading.Tasks.Task>? AlMostrar) PanelAjuste()
    {
        return PanelMovimientoProducto(true);
    }


    /// <summary>
    /// Shared form for both movements. With ajuste false, the quantity is added and an optional
    /// unit cost is accepted. With ajuste true, the quantity is the counted stock, there is no cost
    /// row, and the note label becomes the reason. The selected product lives in a local that
    /// BuscarAsync sets and GuardarAsync consumes.
    /// </summary>
    private (string Titulo, System.Windows.UIElement Contenido, System.Func<System.Threading.Tasks.Task>? AlMostrar) PanelMovimientoProducto(bool ajuste)
    {
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(250) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());

        ProductoVenta? producto = null;
        var codigo = new System.Windows.Controls.TextBox { FontSize = 20, Width = 420, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        var descripcion = new System.Windows.Controls.TextBlock { FontSize = 18, Text = "—", FontWeight = System.Windows.FontWeights.SemiBold };
        var actual = new System.Windows.Controls.TextBlock { FontSize = 18, Text = "0" };
        var cantidad = new System.Windows.Controls.TextBox { FontSize = 22, Width = 200, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right };
        var costo = new System.Windows.Controls.TextBox { FontSize = 18, Width = 200, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right };
        var nota = new System.Windows.Controls.TextBox { FontSize = 16, Width = 420, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        var mensaje = new System.Windows.Controls.TextBlock { FontSize = 15, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 12, 0, 0) };

        // Each call appends one Auto-height row, with the label right-aligned in the 250-pixel
        // first column and the control in the second. It also overrides the margin of any
        // FrameworkElement passed in.
        void Fila(string etiqueta, System.Windows.UIElement control)
        {
            var fila = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            var lbl = new System.Windows.Controls.TextBlock { Text = etiqueta, FontSize = 17, FontWeight = System.Windows.FontWeights.Bold, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 8, 12, 8), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            System.Windows.Controls.Grid.SetRow(lbl, fila);
            System.Windows.Controls.Grid.SetRow(control, fila);
            System.Windows.Controls.Grid.SetColumn(control, 1);
            if (control is System.Windows.FrameworkElement fe)
            {
                fe.Margin = new System.Windows.Thickness(0, 6, 0, 6);
            }
            grid.Children.Add(lbl);
            grid.Children.Add(control);
        }
        Fila("Código del producto", codigo);
        Fila("Descripción", descripcion);
        Fila("Cantidad actual", actual);
        Fila(ajuste ? "Cantidad contada" : "Cantidad a agregar", cantidad);
        // The cost row is added only when adding stock, so in adjust mode the grid has one row
        // fewer.
        if (!ajuste)
        {
            Fila("Costo unitario (opcional)", costo);
        }
        Fila(ajuste ? "Motivo *" : "Nota (factura, proveedor)", nota);

        var btn = Piezas.Accion(ajuste ? "\uE70F" : "\uE710", ajuste ? "Ajustar inventario" : "Agregar cantidad a inventario", async (_, _) => await GuardarAsync(), "F12");
        btn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        // A left margin of 250 matches the width of the label column, so the button lines up under
        // the input controls.
        btn.Margin = new System.Windows.Thickness(250, 10, 0, 0);

        // Tries an exact code lookup first. The search dialog opens only when that fails and the
        // trimmed text is not blank; blank text with no match goes straight to "no encontrado".
        async System.Threading.Tasks.Task BuscarAsync()
        {
            await using var db = Sesion.NuevoContexto();
            var servicio = new ServicioProductos(db);
            var encontrado = await servicio.BuscarPorCodigoAsync(codigo.Text);
            // Si el código no es exacto, se abre el buscador de productos.
            producto = encontrado?.Producto;
            if (producto is null && codigo.Text.Trim().Length > 0)
            {
                producto = BuscarProductoDialog.Mostrar(Dueño, codigo.Text.Trim());
            }
            if (producto is null)
            {
                descripcion.Text = "— no encontrado —";
                actual.Text = "0";
                return;
            }
            // Products that do not track stock show their name with a note and a dash for the
            // current quantity. The code box is not rewritten, and focus does not move.
            if (!producto.ControlaStock)
            {
                descripcion.Text = $"{producto.Nombre} (no utiliza inventario)";
                actual.Text = "—";
                return;
            }
            descripcion.Text = producto.Nombre;
            actual.Text = Numeros.Cantidad(producto.Stock);
            // Replaces what was typed (possibly a partial name handed to the dialog) with the
            // product's real code. Focus then moves to the quantity with its text selected, so it
            // can be overwritten.
            codigo.Text = producto.Codigo;
            cantidad.Focus();
            cantidad.SelectAll();
        }

        // Checks run in order: permission, selected product, a readable quantity, then the
        // optional cost. The first one that fails writes its message and returns before anything
        // is saved.
        async System.Threading.Tasks.Task GuardarAsync()
        {
            mensaje.Foreground = Ui.Recurso("Alerta");
            if (!Sesion.Puede("productos_editar"))
            {
                mensaje.Text = "Su usuario no puede modificar el inventario.";
                return;
            }
            if (producto is null)
            {
                mensaje.Text = "Primero escriba el código y presione Enter.";
                codigo.Focus();
                return;
            }
            // In adjust mode the value is the absolute counted stock. When adding, it is the
            // increment. For example, current 10 with input 4 ends at 14 when adding, or at 4 when
            // adjusting.
            if (!Numeros.TryLeer(cantidad.Text, out var valor))
            {
                mensaje.Text = "Escriba la cantidad.";
                cantidad.Focus();
                return;
            }
            // A blank cost box, or any cost in adjust mode, passes null. A non-blank box must
            // parse as a number or the save stops.
            decimal? costoUnitario = null;
            if (!ajuste && !string.IsNullOrWhiteSpace(costo.Text))
            {
                if (!Numeros.TryLeer(costo.Text, out var c))
                {
                    mensaje.Text = "El costo debe ser un número.";
                    costo.Focus();
                    return;
                }
                costoUnitario = c;
            }
            // The product is cleared before the save, so the next save requires a new lookup.
            // This stops a repeated Enter or F12 from applying the same movement twice; a failed
            // save gives it back.
            var seleccionado = producto;
            producto = null;
            try
            {
                await using var db = Sesion.NuevoContexto();
                var servicio = new ServicioInventario(db);
                // The existing comment's "no repeated movement" rule relies on this line reading
                // seleccionado rather than producto, which is already null. The value returned is
                // the stock after the movement and is shown in the success message.
                var existencia = ajuste
                    ? await servicio.AjustarAsync(seleccionado.Id, valor, nota.Text, Sesion.Usuario!.Id)
                    : await servicio.AgregarAsync(seleccionado.Id, valor, costoUnitario, nota.Text, Sesion.Usuario!.Id);
                mensaje.Foreground = Ui.Recurso("Acento");
                mensaje.Text = $"{seleccionado.Nombre}: existencia ahora {Numeros.Cantidad(existencia)}.";
                // After success the form is cleared for the next product. producto is already
                // null, so a new lookup is required.
                codigo.Clear(); cantidad.Clear(); costo.Clear(); nota.Clear();
                descripcion.Text = "—"; actual.Text = "0";
                codigo.Focus();
            }
            catch (System.InvalidOperationException ex)
            {
                // ??= only restores the previous product when nothing else was selected meanwhile.
                // A lookup completed during the save keeps its newer product.
                producto ??= seleccionado;
                mensaje.Text = ex.Message;
            }
        }

        codigo.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; await BuscarAsync(); } };
        // In adjust mode there is no cost box, so Enter on the quantity skips straight to the
        // reason field.
        cantidad.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; (ajuste ? nota : costo).Focus(); } };
        costo.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; nota.Focus(); } };
        // Enter on the last field saves, giving keyboard flow code → quantity → (cost) → note →
        // save.
        nota.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; await GuardarAsync(); } };

        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(grid);
        panel.Children.Add(btn);
        panel.Children.Add(mensaje);
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = ajuste ? "El ajuste fija la existencia al valor contado. La diferencia queda en el kardex y en auditoría (escriba \"merma\" en el motivo si fue pérdida)." : "Si escribe el costo, se recalcula el costo promedio ponderado del producto.", Foreground = Ui.Recurso("TintaSuave"), Margin = new System.Windows.Thickness(0, 10, 0, 0), TextWrapping = System.Windows.TextWrapping.Wrap });
        // PreviewKeyDown on the whole panel catches F12 from any of its fields, matching the
        // shortcut shown on the button.
        panel.PreviewKeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.F12) { e.Handled = true; await GuardarAsync(); } };

        // The focus call is queued at Input priority instead of run directly, because the panel
        // has just been placed into the content control when this callback runs.
        async System.Threading.Tasks.Task Inicio()
        {
            await Dispatcher.BeginInvoke(() => codigo.Focus(), System.Windows.Threading.DispatcherPriority.Input);
        }
        return (ajuste ? "AJUSTAR INVENTARIO" : "AGREGAR INVENTARIO", panel, Inicio);
    }


    // ---------- Productos bajos en inventario ----------
    private (string Titulo, System.Windows.UIElement Contenido, System.Func<System.Threading.Tasks.Task>? AlMostrar) PanelBajos()
    {
        // Same column layout as the inventory report. The panel has no filter, and each display
        // reloads the list.
        var grid = TablaInventario();
        var total = new System.Windows.Controls.TextBlock { FontSize = 15, Margin = new System.Windows.Thickness(0, 0, 0, 8) };
        var raiz = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(total, System.Windows.Controls.Dock.Top);
        raiz.Children.Add(total);
        raiz.Children.Add(grid);

        async System.Threading.Tasks.Task Recargar()
        {
            await using var db = Sesion.NuevoContexto();
            var filas = await new ServicioInventario(db).BajosAsync();
            grid.ItemsSource = filas;
            // The count reflects the rows returned. The wording about the minimum describes the
            // list to the user; the selection itself happens in BajosAsync.
            total.Text = $"{filas.Count} producto(s) con existencia igual o menor al mínimo.";
        }
        return ("PRODUCTOS BAJOS EN INVENTARIO", raiz, Recargar);
    }


    // ---------- Reporte de inventario ----------
    private (string Titulo, System.Windows.UIElement Contenido, System.Func<System.Threading.Tasks.Task>? AlMostrar) PanelReporte()
    {
        var grid = TablaInventario();
        var busqueda = new System.Windows.Controls.TextBox { FontSize = 15, Width = 320 };
        var totales = new System.Windows.Controls.TextBlock { FontSize = 15, FontWeight = System.Windows.FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(16, 0, 0, 0) };
        var barra = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
        barra.Children.Add(new System.Windows.Controls.TextBlock { Text = "Buscar: ", VerticalAlignment = System.Windows.VerticalAlignment.Center });
        barra.Children.Add(busqueda);
        barra.Children.Add(totales);
        var raiz = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(barra, System.Windows.Controls.Dock.Top);
        raiz.Children.Add(barra);
        raiz.Children.Add(grid);

        async System.Threading.Tasks.Task Recargar()
        {
            await using var db = Sesion.NuevoContexto();
            var filas = await new ServicioInventario(db).ReporteAsync(busqueda.Text);
            grid.ItemsSource = filas;
            // Both totals are summed over the rows shown, so a search filter also narrows the
            // inventory value at cost and at sale price.
            totales.Text = $"{filas.Count} producto(s) · Inventario al costo {ConfiguracionRegional.FormatearMonto(filas.Sum(f => f.ValorCosto))} · a precio de venta {ConfiguracionRegional.FormatearMonto(filas.Sum(f => f.ValorVenta))}";
        }
        // Debounces the search box: every keystroke restarts a 250 ms timer, and only its tick
        // reloads. Typing "arroz" quickly therefore causes one query, not five.
        var temporizador = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(250) };
        // The timer is stopped before reloading so it fires once per pause in typing rather than
        // every 250 ms.
        temporizador.Tick += async (_, _) => { temporizador.Stop(); await Recargar(); };
        busqueda.TextChanged += (_, _) => { temporizador.Stop(); temporizador.Start(); };
        return ("REPORTE DE INVENTARIO", raiz, Recargar);
    }


    // ---------- Reporte de movimientos (kardex) ----------
    private (string Titulo, System.Windows.UIElement Contenido, System.Func<System.Threading.Tasks.Task>? AlMostrar) PanelMovimientos()
    {
        // Dates are taken in Lima time, and the default range runs from seven days ago through
        // today.
        var hoy = ConfiguracionRegional.AhoraLima().Date;
        var codigo = new System.Windows.Controls.TextBox { FontSize = 15, Width = 220 };
        var desde = new System.Windows.Controls.DatePicker { SelectedDate = hoy.AddDays(-7), Width = 140 };
        var hasta = new System.Windows.Controls.DatePicker { SelectedDate = hoy, Width = 140 };
        var info = new System.Windows.Controls.TextBlock { Margin = new System.Windows.Thickness(12, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = Ui.Recurso("TintaSuave") };
        var grid = Piezas.Tabla();
        Piezas.Columna(grid, "Fecha", "Fecha", 140, "dd/MM/yyyy HH:mm");
        Piezas.Columna(grid, "Producto", "Producto");
        Piezas.Columna(grid, "Tipo", "Tipo", 100);
        // Signed format: 5 shows as "+5", -2.5 as "-2.5" and 0 as "0", so the grid shows whether
        // each movement increased or decreased stock.
        Piezas.Columna(grid, "Cantidad", "Cantidad", 100, "+0.###;-0.###;0", derecha: true);
        Piezas.Columna(grid, "Existencia", "Saldo", 100, "0.###", derecha: true);
        Piezas.Columna(grid, "Referencia", "Referencia", 220);
        Piezas.Columna(grid, "Usuario", "Usuario", 100);
        var barra = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
        barra.Children.Add(new System.Windows.Controls.TextBlock { Text = "Código (vacío = todos): ", VerticalAlignment = System.Windows.VerticalAlignment.Center });
        barra.Children.Add(codigo);
        barra.Children.Add(new System.Windows.Controls.TextBlock { Text = "  Desde ", VerticalAlignment = System.Windows.VerticalAlignment.Center });
        barra.Children.Add(desde);
        barra.Children.Add(new System.Windows.Controls.TextBlock { Text = "  hasta ", VerticalAlignment = System.Windows.VerticalAlignment.Center });
        barra.Children.Add(hasta);
        var btnConsultar = Piezas.Accion("\uE721", "Consultar", async (_, _) => await Consultar());
        btnConsultar.Margin = new System.Windows.Thickness(10, 0, 0, 0);
        barra.Children.Add(btnConsultar);
        barra.Children.Add(info);
        var raiz = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(barra, System.Windows.Controls.Dock.Top);
        raiz.Children.Add(barra);
        raiz.Children.Add(grid);

        async System.Threading.Tasks.Task Consultar()
        {
            await using var db = Sesion.NuevoContexto();
            var servicio = new ServicioInventario(db);
            // With a blank code, productoId stays null and movements of all products are
            // requested. A code that does not resolve clears the grid and stops instead.
            long? productoId = null;
            if (codigo.Text.Trim().Length > 0)
            {
                var prod = await new ServicioProductos(db).BuscarPorCodigoAsync(codigo.Text);
                if (prod is null)
                {
                    info.Text = "Código no encontrado.";
                    grid.ItemsSource = null;
                    return;
                }
                productoId = prod.Producto.Id;
            }
            // A missing date falls back to today. The upper bound is the day after "hasta", so a
            // range of the 1st to the 7th reaches up to midnight at the start of the 8th and takes
            // in movements on the 7th.
            var filas = await servicio.MovimientosAsync(productoId, (desde.SelectedDate ?? hoy).Date, (hasta.SelectedDate ?? hoy).Date.AddDays(1));
            grid.ItemsSource = filas;
            // A result of exactly 2000 rows is taken as the ceiling, and the user is asked to
            // narrow the range.
            info.Text = $"{filas.Count} movimiento(s){(filas.Count == 2000 ? " (máximo, reduzca el rango)" : "")}";
        }
        codigo.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; await Consultar(); } };
        return ("REPORTE DE MOVIMIENTOS (KARDEX)", raiz, Consultar);
    }


    /// <summary>
    /// Shared by the low-stock and report panels. The property names in the third argument (Codigo,
    /// Stock, StockMinimo, ValorCosto, ValorVenta, among others) must exist on the rows that
    /// BajosAsync and ReporteAsync return.
    /// </summary>
    private static System.Windows.Controls.DataGrid TablaInventario()
    {
        var grid = Piezas.Tabla();
        Piezas.Columna(grid, "Código", "Codigo", 140);
        Piezas.Columna(grid, "Producto", "Nombre");
        Piezas.Columna(grid, "Departamento", "Departamento", 140);
        Piezas.Columna(grid, "Existencia", "Stock", 100, "0.###", derecha: true);
        Piezas.Columna(grid, "Mínimo", "StockMinimo", 90, "0.###", derecha: true);
        Piezas.Columna(grid, "Costo", "Costo", 90, "#,##0.00", derecha: true);
        Piezas.Columna(grid, "Valor al costo", "ValorCosto", 120, "#,##0.00", derecha: true);
        Piezas.Columna(grid, "Valor a venta", "ValorVenta", 120, "#,##0.00", derecha: true);
        return grid;
    }


    /// <summary>
    /// Restricted to the config_sistema permission, unlike the movements, which need
    /// productos_editar. The service returns the products whose stock it changed, with old and new
    /// quantities.
    /// </summary>
    internal async System.Threading.Tasks.Task RecalcularAsync()
    {
        if (!Sesion.Puede("config_sistema"))
        {
            System.Windows.MessageBox.Show(Dueño, "Solo un administrador puede recalcular el stock.", Titulo);
            return;
        }
        await using var db = Sesion.NuevoContexto();
        var corregidos = await new ServicioInventario(db).RecalcularStockAsync(Sesion.Usuario!.Id);
        // An empty list reports that everything matched. Otherwise at most 20 lines of "code: old
        // → new" are shown, so with 35 corrections only the first 20 are listed.
        System.Windows.MessageBox.Show(Dueño, corregidos.Count == 0 ? "El stock de todos los productos coincide con su kardex." : "Se corrigieron:\n" + string.Join("\n", corregidos.Take(20).Select(d => $"{d.Codigo}: {Numeros.Cantidad(d.Anterior)} → {Numeros.Cantidad(d.Correcto)}")), "Recalcular stock", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

}
