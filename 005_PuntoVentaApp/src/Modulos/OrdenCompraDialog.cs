/*
 * Builds and shows a modal WPF window for creating or editing a purchase order to a supplier. The
 * supplier list is loaded first through its own short-lived context, and each later action
 * (product lookup, suggestions, save) opens a fresh context that is disposed when it finishes.
 * Lines live in an ObservableCollection of Fila records bound to the grid, and every handler that
 * changes that collection recomputes the total. Product entry is a keyboard chain: Enter in the
 * code box, then Enter in quantity, then Enter in cost adds the line and returns focus to the code
 * box.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Alta/edición de la orden de compra a proveedor.
/// </summary>
internal static class OrdenCompraDialog
{
    /// <summary>
    /// Returns guardado after ShowDialog ends, so closing with Escape or the window button, or a
    /// failed save, yields false. When existente is given, its values prefill the header, note and
    /// lines, and its Id is passed to the service on save.
    /// </summary>
    public static async Task<bool> MostrarAsync(Window owner, OrdenCompra? existente)
    {
        List<Proveedor> proveedores;
        await using (var db = Sesion.NuevoContexto())
            proveedores = await new ServicioCompras(db, Sesion.Configuracion).ProveedoresAsync("");

        var f = Piezas.Ventana(owner,
            existente is null ? "Nueva orden de compra" : $"Editar {existente.NumeroTexto}", 980, 700);

        var raiz = new DockPanel { Margin = new Thickness(16) };

        var hoy = ConfiguracionRegional.AhoraLima().Date;
        var proveedor = new ComboBox
        {
            ItemsSource = proveedores, DisplayMemberPath = nameof(Proveedor.RazonSocial),
            IsEditable = true, IsTextSearchEnabled = true, FontSize = 15, Width = 360,
            SelectedItem = proveedores.FirstOrDefault(p =>
                p.Id == existente?.ProveedorId)!
        };
        var fecha = new DatePicker
        {
            SelectedDate = (existente?.Fecha ?? DateOnly.FromDateTime(hoy)).ToDateTime(TimeOnly.MinValue),
            Width = 140
        };
        // A delivery date stored on the order wins; otherwise it defaults to three days after
        // today's Lima date.
        var entrega = new DatePicker
        {
            SelectedDate = (existente?.FechaEntrega?.ToDateTime(TimeOnly.MinValue))
                           ?? hoy.AddDays(3),
            Width = 140
        };
        var condicion = new TextBox { FontSize = 15, Width = 160, Text = existente?.CondicionPago ?? "" };

        // Same as Celda below except for the bottom margin, which spaces the header fields when
        // the WrapPanel wraps.
        static void Campo(WrapPanel p, string etiqueta, UIElement control)
        {
            var por = new StackPanel { Margin = new Thickness(0, 0, 12, 6) };
            por.Children.Add(Ui.Etiqueta(etiqueta));
            por.Children.Add(control);
            p.Children.Add(por);
        }

        var cabecera = new WrapPanel();
        Campo(cabecera, "Proveedor *", proveedor);
        Campo(cabecera, "Fecha", fecha);
        Campo(cabecera, "Entrega", entrega);
        Campo(cabecera, "Condición de pago", condicion);
        DockPanel.SetDock(cabecera, Dock.Top);
        raiz.Children.Add(cabecera);

        var codigo = new TextBox { FontSize = 17, Width = 260 };
        var cantidad = new TextBox { FontSize = 17, Width = 100 };
        var costo = new TextBox { FontSize = 17, Width = 110 };
        var descripcion = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center, Width = 260, TextTrimming = TextTrimming.CharacterEllipsis
        };

        static void Celda(WrapPanel p, string etiqueta, UIElement control)
        {
            var por = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
            por.Children.Add(Ui.Etiqueta(etiqueta));
            por.Children.Add(control);
            p.Children.Add(por);
        }

        var sugerir = new Button { Content = "Sugerir productos bajo el mínimo", VerticalAlignment = VerticalAlignment.Bottom };

        var captura = new WrapPanel { Margin = new Thickness(0, 6, 0, 6) };
        Celda(captura, "Código o nombre (Enter)", codigo);
        Celda(captura, "Producto", descripcion);
        Celda(captura, "Cantidad (unidades)", cantidad);
        Celda(captura, "Costo unit. con IGV", costo);
        captura.Children.Add(sugerir);
        DockPanel.SetDock(captura, Dock.Top);
        raiz.Children.Add(captura);

        // Stored detail lines are ordered by Id so the grid shows them in the order they were
        // saved.
        var filas = new ObservableCollection<Fila>(
            (existente?.Detalles ?? []).OrderBy(d => d.Id).Select(d => new Fila(d.ProductoId, d.Descripcion, d.Cantidad, d.CostoUnitario)));

        var grid = Piezas.Tabla(34, 13.5);
        grid.ItemsSource = filas;
        Piezas.Columna(grid, "Producto", nameof(Fila.Nombre), 0, null, false, false);
        Piezas.Columna(grid, "Cantidad", nameof(Fila.CantidadTexto), 100, null, true, false);
        Piezas.Columna(grid, "Costo", nameof(Fila.CostoTexto), 100, null, true, false);
        // Only Importe is numeric with a format string; the quantity and cost columns bind to text
        // properties that Fila preformats.
        Piezas.Columna(grid, "Importe", nameof(Fila.Importe), 110, "#,##0.00", true, true);

        var total = new TextBlock { FontSize = 24, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right };
        void ActualizarTotal() => total.Text = "Total " + ConfiguracionRegional.FormatearMonto(filas.Sum(f => f.Importe));

        var nota = new TextBox { FontSize = 14, Text = existente?.Nota ?? "" };
        var error = Ui.CajaMensaje(out var errorTexto);

        var guardar = new Button { Content = "Guardar orden (F12)", Style = (Style)Application.Current.FindResource("Primario"), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };

        var pie = new StackPanel();
        pie.Children.Add(total);
        pie.Children.Add(Ui.Etiqueta("Nota para el proveedor"));
        pie.Children.Add(nota);
        pie.Children.Add(error);
        pie.Children.Add(Ui.Pista("Supr quita la línea seleccionada · F12 guardar · Esc cancelar"));
        pie.Children.Add(guardar);
        DockPanel.SetDock(pie, Dock.Bottom);
        raiz.Children.Add(pie);
        // The grid is added last so the DockPanel's last-child fill gives it the space left
        // between header and footer.
        raiz.Children.Add(grid);

        f.Content = raiz;

        // Holds the product found by the code box until the cost Enter adds it; it is cleared
        // after adding, so another cost Enter without a new lookup does nothing.
        ProductoVenta? actual = null;

        codigo.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;

            await using var ctx = Sesion.NuevoContexto();
            var busqueda = await new ServicioProductos(ctx).BuscarPorCodigoAsync(codigo.Text);
            // An exact code match wins; otherwise the search dialog opens seeded with the trimmed
            // text. If neither gives a product, actual becomes null and the other boxes keep their
            // text.
            actual = busqueda?.Producto ?? BuscarProductoDialog.Mostrar(f, codigo.Text.Trim());
            if (actual is null) return;

            descripcion.Text = actual.Nombre;
            cantidad.Text = "1";
            // Average cost is rounded to two decimals and written with the invariant culture, so
            // 3.456 shows as "3.46". With no positive average the box is left empty.
            costo.Text = actual.CostoPromedio is > 0 ? Math.Round(actual.CostoPromedio!.Value, 2).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "";
            cantidad.Focus();
            cantidad.SelectAll();
        };

        cantidad.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            costo.Focus();
            costo.SelectAll();
        };

        costo.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || actual is null) return;
            e.Handled = true;

            // Quantity must be strictly positive, while a cost of zero is accepted.
            if (!Numeros.TryLeer(cantidad.Text, out var q) || q <= 0 ||
                !Numeros.TryLeer(costo.Text, out var c) || c < 0)
            {
                Ui.MostrarError(error, errorTexto, "Cantidad o costo no válidos.");
                return;
            }

            // Entering a product already listed replaces its line instead of adding a second one;
            // the new line goes to the end of the grid.
            var previo = filas.FirstOrDefault(f => f.ProductoId == actual.Id);
            if (previo is not null)
                filas.Remove(previo);
            filas.Add(new Fila(actual.Id, actual.Nombre, q, c));

            actual = null;
            codigo.Clear();
            cantidad.Clear();
            costo.Clear();
            descripcion.Text = "";
            ActualizarTotal();
            codigo.Focus();
        };

        sugerir.Click += async (_, _) =>
        {
            await using var ctx = Sesion.NuevoContexto();
            var sugerencias = await new ServicioOrdenesCompra(ctx).SugerirAsync();
            // Suggestions for products already in the list are skipped, so quantities typed by the
            // user are kept. The message below appears only when the service returned nothing, not
            // when every suggestion was already present.
            foreach (var s in sugerencias.Where(s => filas.All(f => f.ProductoId != s.ProductoId)))
                filas.Add(new Fila(s.ProductoId, s.Nombre, s.Sugerido, s.Costo));

            ActualizarTotal();
            if (sugerencias.Count == 0)
                Ui.MostrarError(error, errorTexto, "No hay productos bajo su stock mínimo.");
        };

        bool guardado = false;
        // guardando blocks re-entry while a save is awaited, so repeated F12 presses or clicks
        // don't start parallel saves.
        bool guardando = false;

        async Task GuardarAsync()
        {
            if (guardando) return;
            guardando = true;
            await using var ctx = Sesion.NuevoContexto();
            try
            {
                var servicio = new ServicioOrdenesCompra(ctx);
                var lineas = filas.Select(f => new LineaOrdenIngresada(f.ProductoId, f.Cantidad, f.Costo)).ToList();
                var proveedorId = (proveedor.SelectedItem as Proveedor)?.Id;
                DateOnly? fechaEntrega = entrega.SelectedDate.HasValue ? DateOnly.FromDateTime(entrega.SelectedDate.Value) : null;

                // A missing supplier throws inside the try, so it is shown in the same message box
                // as errors from the service. A cleared order date falls back to the current Lima
                // date.
                await servicio.GuardarAsync(existente?.Id, proveedorId ?? throw new InvalidOperationException("Elija el proveedor."),
                    DateOnly.FromDateTime(fecha.SelectedDate ?? ConfiguracionRegional.AhoraLima()),
                    fechaEntrega, condicion.Text.Trim(), nota.Text.Trim(), lineas, Sesion.Usuario!.Id);

                // Set before Close so MostrarAsync returns true once ShowDialog ends.
                guardado = true;
                f.Close();
            }
            catch (Exception ex)
            {
                Ui.MostrarError(error, errorTexto, ex.Message);
            }
            finally
            {
                // Reset in finally so the user can retry after a failed save.
                guardando = false;
            }
        }

        guardar.Click += async (_, _) => await GuardarAsync();

        // Handled on the window's preview event, so F12 and Escape act before whichever box has
        // focus sees them.
        f.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.F12) { e.Handled = true; await GuardarAsync(); return; }
            if (e.Key == Key.Escape) { e.Handled = true; f.Close(); return; }
            // Delete only removes the selected line while the code box is empty and the note and
            // payment-condition boxes lack focus. Otherwise Delete is left to edit the text.
            if (e.Key == Key.Delete && grid.SelectedItem is Fila fila && codigo.Text.Length == 0
                && !nota.IsKeyboardFocusWithin && !condicion.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                filas.Remove(fila);
                ActualizarTotal();
            }
        };

        // Computes the total once on load so prefilled lines from an existing order are counted.
        f.Loaded += (_, _) => { ActualizarTotal(); proveedor.Focus(); };
        f.ShowDialog();
        return guardado;
    }

    /// <summary>
    /// Importe rounds each line to two decimals with .NET's default midpoint-to-even rule: 3 ×
    /// 1.255 = 3.765 gives 3.76. The total sums these rounded amounts.
    /// </summary>
    private sealed record Fila(long ProductoId, string Nombre, decimal Cantidad, decimal Costo)
    {
        public string CantidadTexto => Numeros.Cantidad(Cantidad);
        public string CostoTexto => Numeros.Monto(Costo);
        public decimal Importe => Math.Round(Cantidad * Costo, 2);
    }
}
