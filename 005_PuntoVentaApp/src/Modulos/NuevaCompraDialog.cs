/*
 * Builds and runs a modal purchase-entry window. It has a header for the supplier and document, a
 * capture row, a grid of confirmed lines and a payment footer. In the capture row each product is
 * looked up by code and entered with its quantity, its unit cost including tax and, when the
 * product is lot-controlled, its lot and expiry. Local functions share state through closures: the
 * current product, the chosen presentation, the line collection and the saving flags. Enter moves
 * focus from code to quantity to cost (then lot and expiry) and finally adds the line, while the
 * window itself handles F12, Escape and Delete. Saving hands every line and the payment choice to
 * ServicioCompras.RegistrarAsync, and the method reports whether that succeeded once the window
 * closes.
 */
using System.Globalization;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Core.Texto;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

// SE CONSULTA DESPUÉS DE RECIBIR LA MERCADERÍA, para ingresarla con sus precios del comprobante real.
// El costo se ingresa con IGV (como viene en el comprobante).
internal static class NuevaCompraDialog
{
    /// <summary>
    /// Blocks on ShowDialog until the window closes, then returns guardado as an already completed
    /// task. The flag is set only after RegistrarAsync returns without throwing, so closing with
    /// Escape or the title bar yields false. When desdeOrden is given, the title shows its number
    /// and the Loaded handler preloads its lines.
    /// </summary>
    public static Task<bool> MostrarAsync(Window owner, OrdenCompra? desdeOrden = null)
    {
            var v = Piezas.Ventana(owner, desdeOrden == null ? "Nueva compra" : "Recibir " + desdeOrden.NumeroTexto, 1100, 780);
            // El diálogo guarda en BD de verdad y devuelve si se realizó.
            var raiz = new DockPanel { Margin = new Thickness(16) };
            var cabecera = new WrapPanel();
            // Stacks a label above the control and appends the pair to the header WrapPanel, so
            // the fields move to a new row when the window is narrow.
            void EnCabecera(string etiqueta, UIElement control)
            {
                var panel = new StackPanel { Margin = new Thickness(0, 0, 12, 6) };
                panel.Children.Add(Ui.Etiqueta(etiqueta));
                panel.Children.Add(control);
                cabecera.Children.Add(panel);
            }
            // Date part of the Lima clock: the picker's default, and the fallback at save time if
            // the picker is cleared.
            var hoy = ConfiguracionRegional.AhoraLima().Date;
            // Editable with text search so the user can type to jump to a supplier. At save, only
            // a SelectedItem that is a Proveedor counts, so typed text that matches nothing fails
            // validation.
            ComboBox proveedor = new() { DisplayMemberPath = "RazonSocial", IsEditable = true, IsTextSearchEnabled = true, FontSize = 15, Width = 360 };
            var btnNuevoProv = new Button { Content = "+ Proveedor", Margin = new Thickness(6, 0, 0, 0) };
            EnCabecera("Proveedor *", new StackPanel { Orientation = Orientation.Horizontal, Children = { proveedor, btnNuevoProv } });
            // Items are (key, name) tuples. SelectedValuePath makes SelectedValue the key, which
            // is cast to string when saving, so a selection must always exist.
            ComboBox tipo = new() { DisplayMemberPath = "Item2", SelectedValuePath = "Item1", FontSize = 15, Width = 190 };
            foreach (var (clave, nombre) in ServicioCompras.TiposDocumento) tipo.Items.Add(Tuple.Create(clave, nombre));
            tipo.SelectedValue = "01";
            TextBox serie = new() { FontSize = 15, Width = 80, CharacterCasing = CharacterCasing.Upper };
            TextBox numero = new() { FontSize = 15, Width = 120 };
            DatePicker fecha = new() { SelectedDate = hoy, Width = 140 };
            EnCabecera("Documento", tipo);
            EnCabecera("Serie", serie);
            EnCabecera("Número", numero);
            EnCabecera("Fecha", fecha);
            DockPanel.SetDock(cabecera, Dock.Top);
            raiz.Children.Add(cabecera);

            // Captura de líneas
            var codigo = new TextBox { FontSize = 18, Width = 260 };
            TextBlock descripcion = new() { FontSize = 15, VerticalAlignment = VerticalAlignment.Center, Width = 300, TextTrimming = TextTrimming.CharacterEllipsis };
            var cantidad = new TextBox { FontSize = 18, Width = 100, HorizontalContentAlignment = HorizontalAlignment.Right };
            var costo = new TextBox { FontSize = 18, Width = 110, HorizontalContentAlignment = HorizontalAlignment.Right };
            var lote = new TextBox { FontSize = 18, Width = 130, CharacterCasing = CharacterCasing.Upper };
            var vence = new TextBox { FontSize = 18, Width = 120, ToolTip = "dd/mm/aaaa o mm/aaaa" };
            var captura = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
            void EnCaptura(string etiqueta, UIElement control)
            {
                var panel = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
                panel.Children.Add(Ui.Etiqueta(etiqueta));
                panel.Children.Add(control);
                captura.Children.Add(panel);
            }
            EnCaptura("Código del producto (Enter)", codigo);
            EnCaptura("Producto", descripcion);
            EnCaptura("Cantidad", cantidad);
            EnCaptura("Costo unit. con IGV", costo);
            EnCaptura("Lote", lote);
            EnCaptura("Vence (dd/mm/aaaa)", vence);
            // TakeLast(2) picks the panels for the last two EnCaptura calls (Lote and Vence), so
            // MostrarLote toggles exactly those two. Adding a capture field after them would
            // change which panels it hides.
            var panelesLote = captura.Children.OfType<StackPanel>().TakeLast(2).ToList();
            void MostrarLote(bool visible) { foreach (var p in panelesLote) p.Visibility = visible ? Visibility.Visible : Visibility.Collapsed; }
            // The lot fields stay hidden until a lot-controlled product is found.
            MostrarLote(false);
            DockPanel.SetDock(captura, Dock.Top);
            raiz.Children.Add(captura);

            // Loads the whole list with an empty filter in a short-lived context and rebinds the
            // combo. The selection is matched by Id because the list holds freshly loaded
            // instances. A null argument or an Id that is not found leaves nothing selected.
            async Task CargarProveedoresAsync(long? seleccionar = null)
            {
                using var db = Sesion.NuevoContexto();
                var lista = await new ServicioCompras(db, Sesion.Configuracion).ProveedoresAsync("");
                proveedor.ItemsSource = lista;
                if (seleccionar != null)
                    proveedor.SelectedItem = lista.FirstOrDefault(p => p.Id == seleccionar);
            }
            // An observable collection bound to the grid, so adding or removing lines refreshes
            // the grid without rebinding.
            var filas = new ObservableCollection<Fila>();
            var grid = Piezas.Tabla(34, 13.5);
            grid.ItemsSource = filas;
            Piezas.Columna(grid, "Código", nameof(Fila.Codigo), 130);
            Piezas.Columna(grid, "Producto", nameof(Fila.Nombre), 0);
            Piezas.Columna(grid, "Cantidad", nameof(Fila.CantidadTexto), 90, derecha: true);
            Piezas.Columna(grid, "Costo", nameof(Fila.CostoTexto), 100, derecha: true);
            Piezas.Columna(grid, "Importe", nameof(Fila.Importe), 110, "#,##0.00", derecha: true);
            Piezas.Columna(grid, "Margen s/ precio", nameof(Fila.Margen), 120, derecha: true);
            // The lot column is added only in pharmacy mode, although lot validation in Agregar
            // depends on the product's UsaLote.
            if (Sesion.Configuracion.ModoFarmacia) Piezas.Columna(grid, "Lote · vence", nameof(Fila.LoteTexto), 170);


            // Pie: pago y total
            var total = new TextBlock { FontSize = 30, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right };
            RadioButton alContado = new() { Content = "Pagar ahora", IsChecked = true, GroupName = "pago", Margin = new Thickness(0, 0, 14, 0) };
            RadioButton aCredito = new() { Content = "A crédito (cuenta por pagar)", GroupName = "pago" };
            TextBox montoPago = new() { FontSize = 16, Width = 120, HorizontalContentAlignment = HorizontalAlignment.Right };
            ComboBox medio = new() { DisplayMemberPath = "Item2", SelectedValuePath = "Item1", Width = 150, FontSize = 14 };
            foreach (var m in new[] { "efectivo", "transferencia", "yape", "plin", "tarjeta" })
                medio.Items.Add(Tuple.Create(m, GeneradorTicket.NombreMedio(m)));
            medio.SelectedValue = "efectivo";
            CheckBox desdeCaja = new() { Content = "Sale del cajón del turno", IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            var nota = new TextBox { FontSize = 14, Width = 360 };
            var error = Ui.CajaMensaje(out var errorTexto);

            // The product from the last successful lookup, or null between lines. Agregar refuses
            // to add anything while it is null.
            ProductoVenta? actual = null;
            bool guardado = false;
            // Guards GuardarAsync against running twice, for example when the button is clicked
            // again or F12 is pressed while a save is still awaiting.
            bool guardando = false;
            // Costo y cantidad pueden venir por una presentación: se ajusta al unitario de venta
            // y se muestra de qué presentación venía, para que sea evidente en pantalla.
            ProductoPresentacion? presentacion = null;

            // Sums the per-line rounded Importe. When paying now, it overwrites the amount box
            // with that total, so each recalculation discards a manual edit of the amount. It then
            // enables the amount and payment method only for immediate payment.
            void Totalizar()
            {
                var t = filas.Sum(f => f.Importe);
                total.Text = "Total " + ConfiguracionRegional.FormatearMonto(t);
                if (alContado.IsChecked == true) montoPago.Text = t.ToString("0.00", CultureInfo.InvariantCulture);
                montoPago.IsEnabled = medio.IsEnabled = alContado.IsChecked == true;
                // El cajón del turno solo se puede sacar en efectivo, y solo si pagas ahora.
                desdeCaja.IsEnabled = alContado.IsChecked == true && (string?)medio.SelectedValue == "efectivo";
            }

            // Tries an exact code lookup first, then the search dialog seeded with the typed text,
            // and then offers to create the product. Each step runs only if the earlier one found
            // nothing and the text is not blank. If all three fail, the description shows "—" and
            // actual stays null.
            async Task BuscarProductoAsync()
            {
                using var db = Sesion.NuevoContexto();
                var servicio = new ServicioProductos(db);
                var hallado = await servicio.BuscarPorCodigoAsync(codigo.Text);
                actual = hallado?.Producto;
                if (actual == null && codigo.Text.Trim().Length > 0)
                    actual = BuscarProductoDialog.Mostrar(v, codigo.Text.Trim());
                if (actual == null)
                {
                    if (codigo.Text.Trim().Length > 0 && MessageBox.Show(v,
                        "El producto no existe. ¿Crearlo ahora?", "Nueva compra", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        var nuevo = ProductoEditorDialog.Mostrar(v, new Producto
                        {
                            CodigoBarras = codigo.Text.Trim().All(char.IsAsciiDigit) ? codigo.Text.Trim() : null
                        });
                        if (nuevo != null) actual = ServicioProductos.AVenta(nuevo);
                    }
                    if (actual == null) { descripcion.Text = "—"; return; }
                }
                // Si el producto se compra por caja/bolsa/sixpack, lo preguntamos.
                presentacion = null;
                var disponibles = await servicio.PresentacionesAsync(actual.Id);
                // The presentation question is asked only when the product has presentations and
                // the found item carries no PresentacionId of its own.
                if (disponibles.Count > 0 && actual.PresentacionId == null)
                {
                    // Index 0 is a synthetic "Unidad" entry with factor 1. The default selection
                    // is the last presentation, so pressing Enter immediately picks it.
                    var opciones = new List<ProductoPresentacion> { new() { Nombre = "Unidad", Factor = 1 } };
                    opciones.AddRange(disponibles);
                    ComboBox elegir = new()
                    {
                        ItemsSource = opciones.Select(p => $"{p.Nombre} ({p.Factor:0.###} und.)").ToList(),
                        SelectedIndex = opciones.Count - 1,
                        FontSize = 16,
                        Margin = new Thickness(20)
                    };
                    var di = Ui.Ventana(v, "¿En qué presentación la compra?", 380);
                    di.Content = elegir;
                    di.PreviewKeyDown += (_, e) =>
                    {
                        if (e.Key == Key.Enter) { e.Handled = true; di.DialogResult = true; }
                        else if (e.Key == Key.Escape) { e.Handled = true; di.DialogResult = false; }
                    };
                    di.Loaded += (_, _) => elegir.Focus();
                    // Escape, closing the window, or choosing "Unidad" all leave presentacion
                    // null, so the line is taken in units.
                    if (di.ShowDialog() == true && elegir.SelectedIndex > 0)
                        presentacion = opciones[elegir.SelectedIndex];
                }
                descripcion.Text = actual.Nombre + " (precio " + Numeros.Monto(actual.PrecioVenta) + ")" +
                    (presentacion == null ? "" : $" · por {presentacion.Nombre} x{presentacion.Factor:0.###}");
                codigo.Text = actual.Codigo;
                cantidad.Text = "1";
                decimal? promedio = actual.CostoPromedio;
                // The suggested cost is the average unit cost scaled to the presentation, for
                // example an average of 2.50 with a box of 12 suggests 30.00. A missing or zero
                // average leaves the box empty so the user must type it.
                decimal costoAl = promedio != null && promedio.GetValueOrDefault() > 0 ? promedio.Value * (presentacion?.Factor ?? 1) : 0;
                costo.Text = costoAl > 0 ? Math.Round(costoAl, 2).ToString("0.00", CultureInfo.InvariantCulture) : "";
                MostrarLote(actual.UsaLote);
                if (actual.UsaLote) descripcion.Text += " · pide lote";
                cantidad.Focus(); cantidad.SelectAll();
            }

            // Validates in a fixed order: quantity must be positive, whole unless the product is
            // weighed, and cost must be zero or more. Lot-controlled products also need a lot and
            // an expiry that parses and is not before today in Lima. Each failure shows a message,
            // focuses the field and returns without changing any state.
            void Agregar()
            {
                error.Visibility = Visibility.Collapsed;
                if (actual == null) { codigo.Focus(); return; }
                if (!Numeros.TryLeer(cantidad.Text, out var cantidadLeida) || cantidadLeida <= 0)
                {
                    Ui.MostrarError(error, errorTexto, "Cantidad no válida."); cantidad.Focus(); return;
                }
                if (!actual.EsPesable && cantidadLeida != decimal.Truncate(cantidadLeida))
                {
                    Ui.MostrarError(error, errorTexto, "Este producto se compra por unidades enteras."); cantidad.Focus(); return;
                }
                if (!Numeros.TryLeer(costo.Text, out var costoLeido) || costoLeido < 0)
                {
                    Ui.MostrarError(error, errorTexto, "Costo no válido."); costo.Focus(); return;
                }
                string? loteTexto = null;
                DateOnly? vencimiento = null;
                if (actual.UsaLote)
                {
                    if (string.IsNullOrWhiteSpace(lote.Text))
                    {
                        Ui.MostrarError(error, errorTexto, "Este producto se controla por lotes: escriba el lote."); lote.Focus(); return;
                    }
                    vencimiento = FechaVencimiento.Leer(vence.Text);
                    if (vencimiento == null)
                    {
                        Ui.MostrarError(error, errorTexto, "Vencimiento no válido. Ejemplos: 31/12/2027 o 12/2027."); vence.Focus(); return;
                    }
                    if (vencimiento < DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima()))
                    {
                        Ui.MostrarError(error, errorTexto, "La fecha de vencimiento ya pasó: revise el envase."); vence.Focus(); return;
                    }
                    loteTexto = lote.Text.Trim();
                }
                // Si el producto se compra por caja/sixpack, la cantidad va en cajas pero el
                // inventario y el costo son en unidades de venta.
                if (presentacion != null)
                {
                    // Converts presentation quantities to sale units. Two boxes of 12 at 30.00
                    // become 24 units at 2.50. Dividing 10.00 for a box of 3 gives 3.333333 after
                    // the six-decimal rounding, and Importe later rounds 3 × 3.333333 = 9.999999
                    // back to 10.00.
                    cantidadLeida *= presentacion.Factor;
                    costoLeido = Math.Round(costoLeido / presentacion.Factor, 6);
                }
                filas.Add(new Fila(actual, cantidadLeida, costoLeido, loteTexto, vencimiento));
                // Reset so the next line starts in units unless the lookup asks again.
                presentacion = null;
                // Alerta: costo con IGV >= precio de venta = primera venta en pérdida.
                if (costoLeido >= actual.PrecioVenta && actual.PrecioVenta > 0)
                    Ui.MostrarError(error, errorTexto,
                        "Atención: el costo de \"" + actual.Nombre + "\" es mayor o igual a su precio de venta.");
                // Clearing actual means a stray Enter in the cost box can no longer add the same
                // product twice: Agregar just returns focus to the code box.
                actual = null;
                codigo.Clear(); cantidad.Clear(); costo.Clear(); lote.Clear(); vence.Clear();
                descripcion.Text = ""; MostrarLote(false);
                // filas[^1] is the line that was just added.
                grid.ScrollIntoView(filas[^1]);
                Totalizar();
                codigo.Focus();
            }

            // Pie de acciones
            var pie = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            pie.Children.Add(total);
            var fila2 = new WrapPanel();
            fila2.Children.Add(alContado);
            fila2.Children.Add(aCredito);
            fila2.Children.Add(new TextBlock { Text = "    Monto: ", VerticalAlignment = VerticalAlignment.Center });
            fila2.Children.Add(montoPago);
            fila2.Children.Add(new TextBlock { Text = "  Medio: ", VerticalAlignment = VerticalAlignment.Center });
            fila2.Children.Add(medio);
            fila2.Children.Add(desdeCaja);
            pie.Children.Add(fila2);
            var fila3 = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            fila3.Children.Add(new TextBlock { Text = "Nota: ", VerticalAlignment = VerticalAlignment.Center });
            fila3.Children.Add(nota);
            pie.Children.Add(fila3);
            pie.Children.Add(error);
            var barra = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
            barra.Children.Add(new TextBlock
            {
                Text = "Código → Enter → cantidad → Enter → costo → Enter · Supr quita línea · F12 guardar · Esc cancelar",
                Foreground = Ui.Recurso("TintaSuave"),
                VerticalAlignment = VerticalAlignment.Center
            });
            var btnGuardar = new Button { Content = "Guardar compra (F12)", Style = (Style)Application.Current.FindResource("Primario") };
            DockPanel.SetDock(btnGuardar, Dock.Right);
            barra.Children.Add(btnGuardar);
            pie.Children.Add(barra); DockPanel.SetDock(pie, Dock.Bottom); raiz.Children.Add(pie);
            raiz.Children.Add(grid);
            v.Content = raiz;

            // Enter in the code box starts the lookup. The lookup ends by focusing quantity, which
            // continues the keyboard chain.
            codigo.KeyDown += async (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; await BuscarProductoAsync(); } };
            cantidad.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; costo.Focus(); costo.SelectAll(); } };
            // Lot-controlled products continue to the lot and expiry boxes, and Enter in the
            // expiry box adds the line. Other products are added directly from the cost box.
            costo.KeyDown += (_, e) => { if (e.Key != Key.Enter) return; e.Handled = true; if (actual?.UsaLote == true) lote.Focus(); else Agregar(); };
            lote.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; vence.Focus(); } };
            vence.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Agregar(); } };
            // Both radio buttons recalculate on Checked, so switching in either direction
            // refreshes the amount and the enabled state.
            alContado.Checked += (_, _) => Totalizar();
            aCredito.Checked += (_, _) => Totalizar();
            medio.SelectionChanged += (_, _) => Totalizar();
            btnNuevoProv.Click += async (_, _) =>
            {
                var nuevo = ProveedorDialog.Mostrar(v, new Proveedor());
                if (nuevo != null) await CargarProveedoresAsync(nuevo.Id);
            };
            btnGuardar.Click += async (_, _) => await GuardarAsync();
            // Esc pide confirmación si ya hay productos, para no perder el trabajo.
            v.PreviewKeyDown += async (_, e) =>
            {
                // Handled in the window's preview phase so F12, Escape and Delete work whichever
                // control has focus.
                if (e.Key == Key.F12) { e.Handled = true; await GuardarAsync(); return; }
                if (e.Key == Key.Escape && (filas.Count == 0 ||
                    MessageBox.Show(v, "¿Cancelar la compra sin guardar?", v.Title,
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes))
                { e.Handled = true; v.Close(); return; }
                // Delete removes the selected line only while the code box is empty, so pressing
                // Delete while typing a code still edits the text.
                if (e.Key == Key.Delete && grid.SelectedItem is Fila f && codigo.Text.Length == 0)
                { e.Handled = true; filas.Remove(f); Totalizar(); }
            };

            v.Loaded += async (_, _) =>
            {
                // Suppliers load first so the order's supplier can be preselected before its lines
                // are added.
                await CargarProveedoresAsync(desdeOrden?.ProveedorId);
                if (desdeOrden != null)
                {
                    // Precarga de la orden: lo pedido tal cual, a su costo pactado.
                    List<long> ids;
                    Dictionary<long, Producto> productos;
                    using (var db = Sesion.NuevoContexto())
                    {
                        ids = desdeOrden.Detalles.Select(d => d.ProductoId).ToList();
                        // Fetches every product the order references in one query. Order lines
                        // whose product is not found are skipped without a message.
                        productos = await db.Productos.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
                        // Lines follow the order detail Id. Quantity and cost are copied as they
                        // are, with no presentation conversion, and lot-controlled products are
                        // left out because they need a lot and an expiry typed by hand.
                        foreach (var det in desdeOrden.Detalles.OrderBy(x => x.Id))
                            if (productos.TryGetValue(det.ProductoId, out var p) && !p.UsaLote)
                                filas.Add(new Fila(ServicioProductos.AVenta(p), det.Cantidad, det.CostoUnitario));
                        if (desdeOrden.Detalles.Any(d => productos.TryGetValue(d.ProductoId, out var p) && p.UsaLote))
                            Ui.MostrarError(error, errorTexto,
                                "Los productos con lote de la orden no se cargaron: agréguelos con su lote y vencimiento.");
                        nota.Text = "Recepción de " + desdeOrden.NumeroTexto;
                        // Checking credit fires Totalizar through the Checked handler, so the
                        // amount box is not filled with the total.
                        aCredito.IsChecked = true;       // A crédito por defecto: la cuenta por pagar nace sola.
                    }
                }
                Totalizar();
                // With an order, the supplier is already chosen, so focus goes to the document
                // series.
                if (desdeOrden == null) proveedor.Focus();
                else serie.Focus();
            };


            // Requires a selected Proveedor and at least one line. The paid amount is read only
            // when paying now and otherwise stays 0.
            async Task GuardarAsync()
            {
                if (guardando) return;
                error.Visibility = Visibility.Collapsed;
                if (proveedor.SelectedItem is not Proveedor prov) { Ui.MostrarError(error, errorTexto, "Elija el proveedor (o créelo con + Proveedor)."); proveedor.Focus(); return; }
                if (filas.Count == 0) { Ui.MostrarError(error, errorTexto, "Agregue productos a la compra."); codigo.Focus(); return; }
                decimal pagado = 0;
                if (alContado.IsChecked == true && !Numeros.TryLeer(montoPago.Text, out pagado))
                { Ui.MostrarError(error, errorTexto, "Monto de pago no válido."); return; }
                guardando = true;
                try
                {
                    using var db = Sesion.NuevoContexto();
                    var servicio = new ServicioCompras(db, Sesion.Configuracion);
                    await servicio.RegistrarAsync(prov.Id, (string)tipo.SelectedValue!, serie.Text, numero.Text,
                        DateOnly.FromDateTime(fecha.SelectedDate ?? hoy),
                        filas.Select(f => new LineaCompraIngresada(f.Producto.Id, f.Cantidad, f.Costo, f.Lote, f.Vencimiento)).ToList(), pagado,
                        (string?)medio.SelectedValue, desdeCaja.IsChecked == true && desdeCaja.IsEnabled,
                        Sesion.CajaSesionId, nota.Text, Sesion.Usuario.Id,
                        ordenCompraId: desdeOrden?.Id);          // La precarga de la orden: con su número en la compra
                    guardado = true;
                    MessageBox.Show(v, "Compra registrada. El inventario y los costos ya están actualizados.",
                        v.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    v.Close();
                }
                catch (InvalidOperationException ex) { Ui.MostrarError(error, errorTexto, ex.Message); }
                finally { guardando = false; }
            }
            v.ShowDialog();
            return Task.FromResult(guardado);
    }




    // Una línea ya confirmada. Guarda [producto, cantidad, costo unitario, lote y vencimiento].
    private sealed record Fila(ProductoVenta Producto, decimal Cantidad, decimal Costo, string? Lote = null, DateOnly? Vencimiento = null)
    {
        /// <summary>
        /// Empty when the line has no lot. Otherwise it shows the lot and the expiry as
        /// day/month/year.
        /// </summary>
        public string LoteTexto => Lote == null ? "" : $"{Lote} · {Vencimiento:dd/MM/yyyy}";
        public string Codigo => Producto.Codigo;
        public string Nombre => Producto.Nombre;
        public string CantidadTexto => Numeros.Cantidad(Cantidad);
        public string CostoTexto => Numeros.Monto(Costo);
        /// <summary>
        /// Rounded per line to two decimals with decimal's default midpoint-to-even rule: 3 × 4.335
        /// = 13.005 becomes 13.00. The total adds these rounded amounts.
        /// </summary>
        public decimal Importe => Math.Round(Cantidad * Costo, 2);
        /// <summary>
        /// The margin is measured on the sale price, not on cost: a price of 10.00 with a cost of
        /// 7.50 shows 25%. It is blank when either value is zero, which also avoids dividing by
        /// zero.
        /// </summary>
        public string Margen => Producto.PrecioVenta > 0 && Costo > 0
            ? $"{(Producto.PrecioVenta - Costo) / Producto.PrecioVenta * 100m:0.#}%" : "";
    }
}
