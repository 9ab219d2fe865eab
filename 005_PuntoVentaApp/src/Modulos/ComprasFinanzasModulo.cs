/*
 * This module is a WPF screen with three views: supplier quotation requests, fixed assets with
 * their depreciation, and bank loans with their repayment schedules. Construir registers the
 * views, and each view loads its data through a fresh context from Sesion.NuevoContexto and
 * ServicioComprasFinanzasAvanzado. Each view then rebuilds the shared _grid, its footer actions
 * and the Tabla_ export table. Create, edit and pay actions open a Ficha dialog whose save
 * callback checks the input, throws InvalidOperationException with a readable message when
 * something is wrong, and then calls the service. When the dialog reports success, Vista reloads
 * the active view, so the grid shows what the service saved.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Reportes;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Compras avanzadas y finanzas: cotizaciones a proveedores con comparativo y adjudicación a orden de compra,
/// activos fijos con su depreciación y créditos bancarios con su cronograma.
/// </summary>
public sealed class ComprasFinanzasModulo : ModuloPeriodo
{
    /// <summary>
    /// Holds the grid of whichever view was built last. The selection-based actions read its
    /// SelectedItem and pattern-match it to their own row type, so a row from another view never
    /// matches and the action quietly does nothing.
    /// </summary>
    private DataGrid? _grid;

    public override string Titulo => "Compras y finanzas";

    public ComprasFinanzasModulo()
    {
        // Each tuple pairs an icon glyph and a caption with the loader method. The same method
        // references are passed to EsVista to work out which view is active.
        Construir("COTIZACIONES DE PROVEEDORES, ACTIVOS FIJOS Y CRÉDITOS",
            ("\uE8A5", "Solicitar cotización", SolicitudesAsync),
            ("\uE8F1", "Activos fijos", ActivosAsync),
            ("\uE8C7", "Crédito bancario", PrestamosAsync));
    }

    /// <summary>
    /// Insert with no modifier opens the "new" dialog of the active view and reports the key as
    /// handled. Any other key, or Insert in a view not listed here, falls through to the base
    /// class.
    /// </summary>
    public override async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
    {
        if (mod == ModifierKeys.None && tecla == Key.Insert)
        {
            if (EsVista(SolicitudesAsync)) { await NuevaSolicitudAsync(); return true; }
            if (EsVista(ActivosAsync)) { await EditarActivoAsync(null); return true; }
            if (EsVista(PrestamosAsync)) { await NuevoPrestamoAsync(); return true; }
        }
        return await base.TeclaAsync(tecla, mod);
    }

    /// <summary>
    /// The note is docked on top and the body is added last. Because a DockPanel's LastChildFill
    /// defaults to true, the body fills all the space left below the note.
    /// </summary>
    private static DockPanel ConNota(string nota, UIElement cuerpo)
    {
        var panel = new DockPanel();
        var aviso = new TextBlock { Text = nota, Foreground = Ui.Recurso("TintaSuave"), Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(aviso, Dock.Top);
        panel.Children.Add(aviso);
        panel.Children.Add(cuerpo);
        return panel;
    }

    /// <summary>
    /// Wraps an action so that an InvalidOperationException from the service is shown as a warning
    /// instead of escaping. The view is reloaded whether the action succeeded or failed. Any other
    /// exception type propagates and skips the reload.
    /// </summary>
    private async Task Intentar(Func<Task> accion)
    {
        try { await accion(); }
        catch (InvalidOperationException ex) { MessageBox.Show(Dueño, ex.Message, Titulo, MessageBoxButton.OK, MessageBoxImage.Warning); }
        await Vista();
    }

    // ----------------------------------------------------------------- cotizaciones a proveedores

    private sealed record FilaSolicitud(SolicitudCotizacionCompra S)
    {
        public string Numero => S.NumeroTexto;
        public DateTime Fecha => S.Fecha.ToDateTime(TimeOnly.MinValue);
        public string Limite => S.FechaLimite?.ToString("dd/MM/yyyy") ?? "";
        /// <summary>
        /// Lists each requested line as quantity and description, with up to three decimals and no
        /// trailing zeros, separated by commas.
        /// </summary>
        public string Productos => string.Join(", ", S.Detalles.Select(d => $"{d.Cantidad:0.###} {d.Descripcion}"));
        /// <summary>
        /// Shows one entry per offer with the supplier name and total, and a star on the offer
        /// marked Elegida. If the Proveedor navigation is not loaded, the name part comes out
        /// empty.
        /// </summary>
        public string Ofertas => S.Ofertas.Count == 0 ? "sin ofertas"
            : string.Join(" · ", S.Ofertas.Select(o => $"{o.Proveedor?.RazonSocial} S/ {o.Total:#,##0.00}" + (o.Elegida ? " ★" : "")));
        public string Estado => EstadoSolicitudCotizacion.Nombre(S.Estado);
        public string Orden => S.OrdenCompra?.NumeroTexto ?? "";
    }

    /// <summary>Una fila editable por producto de la solicitud con la cantidad a pedir.</summary>
    private sealed class FilaCantidad
    {
        public long ProductoId { get; init; }
        public string Nombre { get; init; } = "";
        /// <summary>
        /// Kept as a string so the grid accepts whatever the user types. It is only parsed when the
        /// dialog saves.
        /// </summary>
        public string Cantidad { get; set; } = "1";
    }

    /// <summary>
    /// Loads the requests dated between Desde and Hasta and wraps each one in a FilaSolicitud for
    /// display. It then builds the grid, the footer actions and the matching export table.
    /// </summary>
    private async Task SolicitudesAsync()
    {
        Subtitulo.Text = "Solicitudes de cotización a proveedores";
        MostrarFechas();

        await using var db = Sesion.NuevoContexto();
        var servicio = new ServicioComprasFinanzasAvanzado(db);
        var solicitudes = (await servicio.SolicitudesAsync(Desde, Hasta)).Select(s => new FilaSolicitud(s)).ToList();

        _grid = Piezas.Tabla(30, 13.5);
        Piezas.Columna(_grid, "Número", "Numero", 100);
        Piezas.Columna(_grid, "Fecha", "Fecha", 95, "dd/MM/yyyy");
        Piezas.Columna(_grid, "Límite", "Limite", 95);
        Piezas.Columna(_grid, "Productos", "Productos", 0);
        Piezas.Columna(_grid, "Ofertas recibidas", "Ofertas", 300);
        Piezas.Columna(_grid, "Estado", "Estado", 100);
        Piezas.Columna(_grid, "Orden", "Orden", 95);
        _grid.ItemsSource = solicitudes;
        // A double-click on a row opens the comparison for the selected request, the same as the
        // "Comparar y adjudicar" action.
        _grid.MouseDoubleClick += async (_, _) => await CompararAsync();

        Contenido.Content = ConPie(
            ConNota("Pida precios a varios proveedores (imprima o envíe la solicitud en PDF), registre lo que responde cada uno, compare y convierta la mejor oferta en orden de compra.", _grid),
            Piezas.Accion("\uE710", "Nueva solicitud", async (_, _) => await NuevaSolicitudAsync(), "INS", true),
            Piezas.Accion("\uE749", "PDF para proveedores", async (_, _) => await PdfSolicitudAsync()),
            Piezas.Accion("\uE896", "Registrar oferta", async (_, _) => await RegistrarOfertaAsync()),
            Piezas.Accion("\uE9D2", "Comparar y adjudicar", async (_, _) => await CompararAsync()),
            Piezas.Accion("\uE74D", "Anular", async (_, _) => await AnularSolicitudAsync()));

        // The export table repeats the grid's columns. The date is written as dd/MM/yyyy text so
        // the exported file shows it exactly as the grid does.
        Tabla_ = new(
            "Solicitudes de cotización",
            Periodo,
            new List<ColumnaReporte>
            {
                new("Número", TipoDato.Texto), new("Fecha", TipoDato.Texto), new("Límite", TipoDato.Texto),
                new("Productos", TipoDato.Texto, 2.5), new("Ofertas", TipoDato.Texto, 2),
                new("Estado", TipoDato.Texto), new("Orden", TipoDato.Texto)
            });
        foreach (var f in solicitudes)
            Tabla_.Agregar(f.Numero, f.Fecha.ToString("dd/MM/yyyy"), f.Limite, f.Productos, f.Ofertas, f.Estado, f.Orden);
    }

    /// <summary>
    /// Returns null when nothing is selected or when the grid belongs to another view. Every
    /// quotation action checks for that null first.
    /// </summary>
    private FilaSolicitud? SolicitudSeleccionada => _grid?.SelectedItem as FilaSolicitud;

    /// <summary>
    /// Needs the "productos_editar" permission. Without it the user only sees a message and no
    /// dialog opens.
    /// </summary>
    private async Task NuevaSolicitudAsync()
    {
        if (!Sesion.Puede("productos_editar"))
        {
            MessageBox.Show(Dueño, "Su usuario no puede registrar compras.", Titulo);
            return;
        }

        var ficha = new Ficha(Dueño, "Nueva solicitud de cotización", 640, "Guardar (F12)");
        var limite = ficha.Fecha("Responder hasta (opcional)", DateTime.Today.AddDays(3));
        var nota = ficha.Texto("Nota para los proveedores (marca, presentación, lugar de entrega)");

        ficha.Panel.Children.Add(Ui.Etiqueta("Productos a cotizar"));
        var filas = new ObservableCollection<FilaCantidad>();
        var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, ItemsSource = filas, Height = 220, RowHeight = 30, FontSize = 14, HeadersVisibility = DataGridHeadersVisibility.Column };
        grid.Columns.Add(new DataGridTextColumn { Header = "Producto", Binding = new System.Windows.Data.Binding("Nombre"), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Cantidad", Binding = new System.Windows.Data.Binding("Cantidad"), Width = 110 });
        ficha.Panel.Children.Add(grid);

        // Opens the product search. Cancelling, or picking a product already in the list, adds
        // nothing, so each product appears at most once and starts with quantity "1".
        void AgregarProducto()
        {
            var p = BuscarProductoDialog.Mostrar(ficha.Ventana, "");
            if (p is null || filas.Any(x => x.ProductoId == p.Id)) return;
            filas.Add(new FilaCantidad { ProductoId = p.Id, Nombre = p.Nombre });
        }

        var boton = new Button { Content = "+ Agregar producto (F2)", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        boton.Click += (_, _) => AgregarProducto();
        // The handler sits on the window's PreviewKeyDown, so F2 works even while focus is inside
        // the grid. Setting Handled keeps the key from also reaching the focused control.
        ficha.Ventana.PreviewKeyDown += (_, e) => { if (e.Key == Key.F2) { e.Handled = true; AgregarProducto(); } };
        ficha.Panel.Children.Add(boton);

        // If the dialog is closed without saving, the method returns and the view is not reloaded.
        if (!ficha.Mostrar(async () =>
        {
            var items = filas.Select(x =>
            {
                // decimal.TryParse uses the current culture. When the text does not parse, c stays
                // 0 and the line is still sent with that quantity.
                decimal.TryParse(x.Cantidad, out var c);
                return new LineaSolicitudIngresada(x.ProductoId, c);
            }).ToList();
            await using var db = Sesion.NuevoContexto();
            // The request date comes from ConfiguracionRegional.AhoraLima rather than the
            // machine's local clock. The deadline is sent as null when no date is selected.
            await new ServicioComprasFinanzasAvanzado(db).CrearSolicitudAsync(
                DateOnly.FromDateTime(Core.Peru.ConfiguracionRegional.AhoraLima()),
                limite.SelectedDate is { } l ? DateOnly.FromDateTime(l) : null, nota.Text, items, Sesion.Usuario.Id);
            return true;
        }, nota))
            return;
        await Vista();
    }

    /// <summary>
    /// Loads the full request again by id instead of using the grid row's copy. It then exports it
    /// as a PDF only (excel: false), headed with the company name and RUC from the configuration.
    /// </summary>
    private async Task PdfSolicitudAsync()
    {
        var fila = SolicitudSeleccionada;
        if (fila is null) return;
        await using var db = Sesion.NuevoContexto();
        var s = await new ServicioComprasFinanzasAvanzado(db).SolicitudAsync(fila.S.Id);
        await Exportador.GuardarAsync(
            Dueño,
            ServicioComprasFinanzasAvanzado.TablaSolicitud(s, Sesion.Configuracion.RazonSocial + " · RUC " + Sesion.Configuracion.Ruc), excel: false);
    }

    /// <summary>Registra la cotización que mandó un proveedor: el precio de cada producto de la solicitud.</summary>
    private sealed class FilaPrecio
    {
        public long DetalleId { get; init; }
        public string Producto { get; init; } = "";
        public decimal Cantidad { get; init; }
        public string Precio { get; set; } = "";
    }

    /// <summary>
    /// Offers can be recorded only while the request's state is "abierta". In any other state the
    /// user gets a message and no dialog opens.
    /// </summary>
    private async Task RegistrarOfertaAsync()
    {
        var fila = SolicitudSeleccionada;
        if (fila is null) return;
        if (fila.S.Estado != "abierta")
        {
            MessageBox.Show(Dueño, "La solicitud ya no está abierta.", Titulo);
            return;
        }

        List<Proveedor> proveedores;
        SolicitudCotizacionCompra s;
        // The suppliers and the full request are read in one short-lived context, which is
        // disposed before the dialog opens. The dialog then works on these in-memory objects.
        await using (var db = Sesion.NuevoContexto())
        {
            proveedores = await new ServicioCompras(db, Sesion.Configuracion).ProveedoresAsync("");
            s = await new ServicioComprasFinanzasAvanzado(db).SolicitudAsync(fila.S.Id);
        }
        // Without at least one supplier, an offer cannot be attributed to anyone, so the user is
        // sent to register suppliers first.
        if (proveedores.Count == 0)
        {
            MessageBox.Show(Dueño, "Primero registre proveedores en Compras → Proveedores.", Titulo);
            return;
        }

        var ficha = new Ficha(Dueño, $"Oferta del proveedor · {s.NumeroTexto}", 640, "Guardar (F12)");
        var proveedor = ficha.Lista("Proveedor", proveedores, "RazonSocial", null, true);
        ficha.Panel.Children.Add(Ui.Etiqueta("Precio unitario con IGV de cada producto (vacío = no lo cotizó)"));
        // One row per request line, ordered by detail id, with an empty price. An empty price
        // means that supplier did not quote the product.
        var filas = new ObservableCollection<FilaPrecio>(s.Detalles.OrderBy(d => d.Id)
            .Select(d => new FilaPrecio { DetalleId = d.Id, Producto = d.Descripcion, Cantidad = d.Cantidad }));
        var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, ItemsSource = filas, Height = 220, RowHeight = 30, FontSize = 14, HeadersVisibility = DataGridHeadersVisibility.Column };
        grid.Columns.Add(new DataGridTextColumn { Header = "Producto", Binding = new System.Windows.Data.Binding("Producto"), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Cantidad", Binding = new System.Windows.Data.Binding("Cantidad") { StringFormat = "#,##0.###" }, IsReadOnly = true, Width = 90 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Precio unit.", Binding = new System.Windows.Data.Binding("Precio"), Width = 110 });
        ficha.Panel.Children.Add(grid);

        // Al elegir un proveedor que ya ofertó en esta solicitud se cargan los precios de esa oferta.
        ((Selector)proveedor).SelectionChanged += (_, _) =>
        {
            if (((Selector)proveedor).SelectedItem is not Proveedor p) return;
            var ofertaAnterior = s.Ofertas.FirstOrDefault(o => o.ProveedorId == p.Id);
            if (ofertaAnterior is null) return;
            foreach (var f in filas)
            {
                var anterior = ofertaAnterior.Detalles.FirstOrDefault(d => d.SolicitudDetalleId == f.DetalleId)?.CostoUnitario;
                // Previous prices above zero are shown with between two and six decimals. A zero
                // or missing price becomes empty, so re-saving the offer still treats that line as
                // not quoted.
                f.Precio = anterior is > 0 ? anterior.Value.ToString("0.00####") : "";
            }
            // FilaPrecio raises no change notifications, so the grid is refreshed by hand to show
            // the prices just loaded.
            grid.Items.Refresh();
        };

        var dias = ficha.Texto("Días de entrega", "0", ancho: 120);
        var condicion = ficha.Texto("Condición de pago (contado, crédito 30 días…)");
        var nota = ficha.Texto("Nota");

        if (!ficha.Mostrar(async () =>
        {
            // Commits any cell still being edited, so that a price typed but not yet confirmed is
            // copied into its FilaPrecio before the rows are read.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            if (proveedor.SelectedItem is not Proveedor prov) throw new InvalidOperationException("Elija el proveedor de la lista.");
            // Delivery days must be a whole number. Empty or decimal text is rejected with a
            // message.
            if (!int.TryParse(dias.Text.Trim(), out var dEntrega)) throw new InvalidOperationException("Días de entrega no válidos.");
            // Maps detail id to unit price, and blank rows are skipped. For example, prices
            // "12.5", "" and "3" on details 1, 2 and 3 give {1: 12.5, 3: 3}, so only two lines are
            // sent as quoted.
            var precios = new Dictionary<long, decimal>();
            foreach (var f in filas)
            {
                if (string.IsNullOrWhiteSpace(f.Precio)) continue;
                if (!Numeros.TryLeer(f.Precio, out var p))
                    throw new InvalidOperationException($"\"{f.Producto}\": precio no válido.");
                precios[f.DetalleId] = p;
            }
            await using var db = Sesion.NuevoContexto();
            await new ServicioComprasFinanzasAvanzado(db).RegistrarOfertaAsync(
                s.Id, prov.Id, precios, dEntrega, condicion.Text, nota.Text, Sesion.Usuario.Id);
            return true;
        }, proveedor))
            return;
        await Vista();
    }

    /// <summary>
    /// Reloads the selected request with its offers. Without any offer there is nothing to compare,
    /// so the user only gets a message.
    /// </summary>
    private async Task CompararAsync()
    {
        var fila = SolicitudSeleccionada;
        if (fila is null) return;
        SolicitudCotizacionCompra s;
        await using (var db = Sesion.NuevoContexto())
            s = await new ServicioComprasFinanzasAvanzado(db).SolicitudAsync(fila.S.Id);
        if (s.Ofertas.Count == 0)
        {
            MessageBox.Show(Dueño, "Todavía no registró ofertas de proveedores para esta solicitud.", Titulo);
            return;
        }

        // Comparar returns one entry per product. Each entry holds the price offered by every
        // offer id and the id of the cheapest offer for that product.
        var comparativo = ServicioComprasFinanzasAvanzado.Comparar(s);
        // Offers are ordered by total, ascending. The cheapest total therefore becomes the first
        // supplier column and the first item in the award list, where it is preselected below.
        var ofertas = s.Ofertas.OrderBy(o => o.Total).ToList();

        // The columns are product, quantity, and then one text column per offer, in the same order
        // as the sorted offers. The cells below are built in that same order.
        var columnas = new List<ColumnaReporte> { new("Producto", TipoDato.Texto, 2), new("Cantidad", TipoDato.Numero, 1) };
        columnas.AddRange(ofertas.Select(o => new ColumnaReporte(o.Proveedor?.RazonSocial ?? "", TipoDato.Texto, 1)));
        var tabla = new TablaReporte($"Comparativo {s.NumeroTexto}", "★ = precio más bajo del producto", columnas);
        foreach (var fp in comparativo)
        {
            var celdas = new List<object> { fp.Producto, fp.Cantidad };
            celdas.AddRange(ofertas.Select(o =>
            {
                // The dictionary indexer requires every offer id to be a key in PrecioPorOferta
                // for every product row.
                var precio = fp.PrecioPorOferta[o.Id];
                // A price of zero or less shows a dash, meaning the product was not quoted. The
                // cheapest offer for the product gets a star after its price.
                return precio > 0 ? $"{precio:#,##0.00}" + (fp.MejorOfertaId == o.Id ? " ★" : "") : "—";
            }));
            tabla.Agregar(celdas.ToArray());
        }
        // Totals row: the quantity column has nothing to sum, so it holds null. The null-forgiving
        // operator only satisfies the non-nullable List<object>.
        var totales = new List<object> { "TOTAL", null! };
        totales.AddRange(ofertas.Select(o => (object)$"S/ {o.Total:#,##0.00}"));
        tabla.Totales = totales.ToArray();
        // The delivery and payment terms of each offer are added as one more ordinary data row
        // after the products, not as a totals row.
        var plazos = new List<object> { "Entrega / pago", null! };
        plazos.AddRange(ofertas.Select(o => $"{o.DiasEntrega} días" + (o.CondicionPago is null ? "" : " · " + o.CondicionPago)));
        tabla.Agregar(plazos.ToArray());

        var ficha = new Ficha(Dueño, $"Comparar ofertas · {s.NumeroTexto}", 900, "Adjudicar y crear orden de compra (F12)");
        {
            var grid = Piezas.Tabla(30, 13.5);
            // Each column binds by index ("[i]") into the object[] rows. Numeric columns are 80
            // wide, the first text column 240 and the rest 150.
            for (var i = 0; i < tabla.Columnas.Count; i++)
                Piezas.Columna(grid, tabla.Columnas[i].Titulo, $"[{i}]",
                    tabla.Columnas[i].Tipo == TipoDato.Numero ? 80 : i > 0 ? 150 : 240,
                    tabla.Columnas[i].Tipo == TipoDato.Numero ? "#,##0.###" : null,
                    i > 0);
            // Las filas de Totales son object[] y el binding por índice se resuelve sobre la fila
            // tal cual, así que se mezclan con las de datos en la misma lista sin convertir nada.
            var mezcladas = tabla.Filas.Select(f => (object)f).Concat(new object[] { tabla.Totales! }).ToList();
            grid.ItemsSource = mezcladas;
            grid.Height = 300;
            ficha.Panel.Children.Add(grid);
        }
        // Each option carries the offer id, which is what the award needs. The visible text
        // repeats the supplier, the total and the delivery days.
        var elegida = ficha.Lista("Oferta a adjudicar",
            ofertas.Select(o => new Opcion(o.Id, $"{o.Proveedor?.RazonSocial} · S/ {o.Total:#,##0.00} · {o.DiasEntrega} días")).ToList(),
            "Texto", null, false);
        ((Selector)elegida).SelectedIndex = 0;
        // A request that is no longer open can still be viewed, but the accept button is disabled
        // and shows the request's state instead.
        if (s.Estado != "abierta")
        {
            ficha.Aceptar.IsEnabled = false;
            ficha.Aceptar.Content = $"Solicitud {EstadoSolicitudCotizacion.Nombre(s.Estado).ToLowerInvariant()}";
        }

        if (ficha.Mostrar(async () =>
        {
            // Checked again inside the callback, so a closed request returns success without
            // awarding anything.
            if (s.Estado != "abierta")
                return true;
            if (elegida.SelectedItem is not Opcion opcion) throw new InvalidOperationException("Elija la oferta.");
            long ofertaId = opcion.Id;
            await using var db = Sesion.NuevoContexto();
            // AdjudicarAsync turns the chosen offer into a purchase order and returns it. Its
            // number and total are shown before the dialog closes.
            var oc = await new ServicioComprasFinanzasAvanzado(db)
                .AdjudicarAsync(s.Id, ofertaId, Sesion.Usuario.Id);
            MessageBox.Show(ficha.Ventana,
                $"Se creó la orden de compra {oc.NumeroTexto} por S/ {oc.Total:#,##0.00}. Revísela y envíela en Compras → Órdenes de compra.",
                Titulo, MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }))
            await Vista();
    }

    /// <summary>
    /// Asks for confirmation first. The service call then runs through Intentar, so a refusal
    /// raised as InvalidOperationException appears as a warning and the list is reloaded either
    /// way.
    /// </summary>
    private async Task AnularSolicitudAsync()
    {
        var fila = SolicitudSeleccionada;
        if (fila is null) return;
        if (MessageBox.Show(Dueño, $"¿Anular la solicitud {fila.Numero}?",
                Titulo, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        await Intentar(async () =>
        {
            await using var db = Sesion.NuevoContexto();
            await new ServicioComprasFinanzasAvanzado(db).AnularSolicitudAsync(fila.S.Id);
        });
    }

    // --------------------------------------------------------------------- activos fijos

    private sealed record FilaActivo(FilaActivoFijo F)
    {
        public string Codigo => F.Activo.Codigo;
        /// <summary>
        /// Brand and model are appended only when Marca is set, and Modelo is appended as is after
        /// it. The serial number is added separately when present.
        /// </summary>
        public string Descripcion => F.Activo.Descripcion
            + (F.Activo.Marca is null ? "" : " · " + F.Activo.Marca + " " + F.Activo.Modelo)
            + (F.Activo.Serie is null ? "" : " · S/N " + F.Activo.Serie);
        public string Categoria => F.Activo.Categoria;
        public DateTime Adquisicion => F.Activo.FechaAdquisicion.ToDateTime(TimeOnly.MinValue);
        public decimal Costo => F.Activo.Costo;
        public string Tasa => $"{F.Activo.TasaDepreciacion:0.##} %";
        public int Meses => F.MesesDepreciados;
        public decimal Ejercicio => F.DepreciacionEjercicio;
        public decimal Acumulada => F.DepreciacionAcumulada;
        public decimal Neto => F.ValorNeto;
        /// <summary>
        /// A retired asset also shows its retirement date next to its state name.
        /// </summary>
        public string Estado => EstadoActivoFijo.Nombre(F.Activo.Estado)
            + (F.Activo.FechaBaja is { } baja ? $" {baja:dd/MM/yyyy}" : "");
        /// <summary>
        /// Joins location and responsible person, leaving out whichever is null.
        /// </summary>
        public string Ubicacion => string.Join(" · ", new[] { F.Activo.Ubicacion, F.Activo.Responsable }.Where(x => x is not null));
    }

    /// <summary>
    /// Depreciation is computed up to Hasta, the end of the selected period, and Desde plays no
    /// part in this call.
    /// </summary>
    private async Task ActivosAsync()
    {
        Subtitulo.Text = "Activos fijos (depreciación al cierre del periodo)";
        MostrarFechas();

        await using var db = Sesion.NuevoContexto();
        var servicio = new ServicioComprasFinanzasAvanzado(db);
        var activos = (await servicio.ActivosAsync(Hasta, true)).Select(x => new FilaActivo(x)).ToList();

        _grid = Piezas.Tabla(30, 13.5);
        Piezas.Columna(_grid, "Código", "Codigo", 70);
        Piezas.Columna(_grid, "Descripción", "Descripcion", 0);
        Piezas.Columna(_grid, "Categoría", "Categoria", 140);
        Piezas.Columna(_grid, "Adquisición", "Adquisicion", 95, "dd/MM/yyyy");
        Piezas.Columna(_grid, "Costo", "Costo", 95, "#,##0.00", true);
        Piezas.Columna(_grid, "Tasa", "Tasa", 55, null, true);
        Piezas.Columna(_grid, "Meses", "Meses", 55, null, true);
        Piezas.Columna(_grid, "Dep. ejerc.", "Ejercicio", 90, "#,##0.00", true);
        Piezas.Columna(_grid, "Dep. acum.", "Acumulada", 90, "#,##0.00", true);
        Piezas.Columna(_grid, "Valor neto", "Neto", 100, "#,##0.00", true, true);
        Piezas.Columna(_grid, "Estado", "Estado", 80);
        _grid.ItemsSource = activos;
        // Double-clicking an asset row opens its editor, the same as the "Editar" action.
        _grid.MouseDoubleClick += async (_, _) => { if (_grid.SelectedItem is FilaActivo f) await EditarActivoAsync(f.F.Activo); };

        Contenido.Content = ConPie(
            ConNota($"Depreciación lineal mensual desde el mes siguiente al inicio de uso, con las tasas máximas del Reglamento de la Ley del Impuesto a la Renta. Corte: {Hasta:dd/MM/yyyy} (fecha \"hasta\"). Costo sin IGV.", _grid),
            Piezas.Accion("\uE710", "Comprar / registrar activo", async (_, _) => await EditarActivoAsync(null), "INS", true),
            Piezas.Accion("\uE70F", "Editar", async (_, _) => { if (_grid.SelectedItem is FilaActivo f) await EditarActivoAsync(f.F.Activo); }),
            Piezas.Accion("\uE74D", "Dar de baja", async (_, _) => await BajaActivoAsync()));

        Tabla_ = new(
            "Registro de activos fijos",
            $"Depreciación al {Hasta:dd/MM/yyyy}",
            new List<ColumnaReporte>
            {
                new("Código", TipoDato.Texto), new("Descripción", TipoDato.Texto, 2), new("Categoría", TipoDato.Texto, 1.5),
                new("Adquisición", TipoDato.Texto), new("Costo", TipoDato.Moneda), new("Tasa", TipoDato.Texto),
                new("Meses", TipoDato.Entero), new("Dep. ejercicio", TipoDato.Moneda), new("Dep. acumulada", TipoDato.Moneda),
                new("Valor neto", TipoDato.Moneda), new("Estado", TipoDato.Texto)
            });
        foreach (var f in activos)
            Tabla_.Agregar(f.Codigo, f.Descripcion, f.Categoria, f.Adquisicion.ToString("dd/MM/yyyy"), f.Costo,
                f.Tasa, f.Meses, f.Ejercicio, f.Acumulada, f.Neto, f.Estado);
        // Totals row: cost, year depreciation, accumulated depreciation and net value are summed
        // over the listed assets. Every other column is null. The array has eleven entries to line
        // up with the eleven columns.
        Tabla_.Totales = new object?[]
        {
            "TOTAL", null, null, null, activos.Sum(x => x.Costo), null, null,
            activos.Sum(x => x.Ejercicio), activos.Sum(x => x.Acumulada), activos.Sum(x => x.Neto), null
        };
    }

    /// <summary>Una opción de la lista desplegable: el texto que enseña y el dato que guarda.</summary>
    private sealed record Opcion(long Id, string Texto);

    /// <summary>Una categoría de activo fijo con su tasa máxima y el texto que muestra la lista.</summary>
    private sealed record OpcionCategoria(string Nombre, decimal Tasa, string Texto);

    /// <summary>
    /// Opens the asset editor. A null argument means a new purchase, and an existing asset is
    /// edited in place. Needs the "productos_editar" permission.
    /// </summary>
    private async Task EditarActivoAsync(ActivoFijo? existente)
    {
        if (!Sesion.Puede("productos_editar"))
        {
            MessageBox.Show(Dueño, "Su usuario no puede registrar activos.", Titulo);
            return;
        }

        // Accounts and suppliers are read before the dialog opens, because both lists are needed
        // to build it.
        List<CuentaFinanciera> cuentas;
        List<Proveedor> proveedores;
        await using (var db = Sesion.NuevoContexto())
        {
            cuentas = await new ServicioFinanzas(db).CuentasAsync();
            proveedores = await new ServicioCompras(db, Sesion.Configuracion).ProveedoresAsync("");
        }

        // A new asset starts dated today, in the last category of CategoriaActivoFijo.Todas, with
        // a 10 % rate. The user can change all of these.
        var activo = existente ?? new ActivoFijo
        {
            FechaAdquisicion = DateOnly.FromDateTime(DateTime.Today),
            FechaInicioUso = DateOnly.FromDateTime(DateTime.Today),
            Categoria = CategoriaActivoFijo.Todas[^1].Categoria,
            TasaDepreciacion = 10
        };
        var ficha = new Ficha(Dueño, existente is null ? "Registrar activo fijo" : $"{activo.Codigo} · {activo.Descripcion}", 620, "Guardar (F12)");
        var descripcion = ficha.Texto("Descripción *", activo.Descripcion);
        // La lista entra con la categoría del activo (o la última si es nuevo); la tasa queda editable.
        var categorias = CategoriaActivoFijo.Todas.Select(c =>
            new OpcionCategoria(c.Categoria, c.TasaAnual, $"{c.Categoria} (máx. {c.TasaAnual:0.##} %)")).ToList();
        // Preselects the category whose name matches the asset's. If none matches, nothing is
        // selected and the category saves as an empty string.
        var categoria = ficha.Lista("Categoría", categorias, "Texto",
            categorias.FirstOrDefault(c => c.Nombre == activo.Categoria), false);
        var tasa = ficha.Texto("Tasa de depreciación anual (%)", activo.TasaDepreciacion.ToString("0.##"), ancho: 120);
        ((Selector)categoria).SelectionChanged += (_, _) =>
        {
            // Picking a category overwrites the rate with that category's maximum. The user can
            // type a lower rate afterwards.
            if (((Selector)categoria).SelectedItem is OpcionCategoria c) tasa.Text = c.Tasa.ToString("0.##");
        };
        var marca = ficha.Texto("Marca", activo.Marca);
        var modelo = ficha.Texto("Modelo", activo.Modelo);
        var serie = ficha.Texto("N° de serie / placa", activo.Serie);
        var adquisicion = ficha.Fecha("Fecha de adquisición", activo.FechaAdquisicion.ToDateTime(TimeOnly.MinValue));
        var inicio = ficha.Fecha("Inicio de uso (deprecia desde el mes siguiente)", activo.FechaInicioUso.ToDateTime(TimeOnly.MinValue));
        // A new asset starts with an empty cost, so the user has to enter one before saving.
        var costo = ficha.Texto("Costo de adquisición SIN IGV (S/)", existente is null ? "" : activo.Costo.ToString("0.00"), ancho: 160);
        var proveedor = ficha.Lista("Proveedor", proveedores, "RazonSocial", proveedores.FirstOrDefault(p => p.Id == activo.ProveedorId), true);
        var comprobante = ficha.Texto("Comprobante (serie-número)", activo.Comprobante);
        var ubicacion = ficha.Texto("Ubicación", activo.Ubicacion);
        var responsable = ficha.Texto("Responsable", activo.Responsable);

        // Pagado desde una cuenta: registra el gasto en Finanzas. Solo al comprar; en una edición
        // el dinero ya se movió y no debe pagarse dos veces.
        ComboBox? cuenta = null;
        TextBox? pagado = null;
        // The payment section appears only for a new asset, and only when at least one financial
        // account exists.
        if (existente is null && cuentas.Count > 0)
        {
            ficha.Panel.Children.Add(Ui.Titulo("Pago (opcional)"));
            // A first entry with Id 0 is inserted and selected by default. Choosing it means no
            // payment is registered in Finanzas.
            var sinRegistrar = new List<CuentaFinanciera>
                { new() { Id = 0, Nombre = "(no registrar pago en Finanzas)" } };
            sinRegistrar.AddRange(cuentas);
            cuenta = ficha.Lista("Pagado desde la cuenta", sinRegistrar, "Nombre", sinRegistrar[0], false);
            pagado = ficha.Texto("Monto pagado CON IGV (S/)", "", ancho: 160);
            // Recalculates the amount paid including IGV each time the cost changes. For example,
            // a cost of 1000 with TasaIgv 0.18 gives 1180.00. Any amount the user typed is
            // replaced on the next change to the cost.
            costo.TextChanged += (_, _) =>
            {
                if (Numeros.TryLeer(costo.Text, out var sin))
                    pagado.Text = Math.Round(sin * (1 + Sesion.Configuracion.TasaIgv), 2).ToString("0.00");
            };
        }

        if (ficha.Mostrar(async () =>
        {
            if (!Numeros.TryLeer(costo.Text, out var sinIgv)) throw new InvalidOperationException("Costo no válido.");
            if (!Numeros.TryLeer(tasa.Text, out var tasaDep)) throw new InvalidOperationException("Tasa no válida.");
            // A fresh entity is built from the form. Id, code, creator, state, retirement data and
            // MovimientoFinancieroId are copied from the asset being edited so that saving does
            // not reset them.
            var registro = new ActivoFijo
            {
                Id = activo.Id, Codigo = activo.Codigo, CreadoPor = activo.CreadoPor,
                Estado = activo.Estado, FechaBaja = activo.FechaBaja, MotivoBaja = activo.MotivoBaja,
                MovimientoFinancieroId = activo.MovimientoFinancieroId,
                Descripcion = descripcion.Text, Categoria = ((OpcionCategoria?)((Selector)categoria).SelectedItem)?.Nombre ?? "", TasaDepreciacion = tasaDep,
                Marca = marca.Text, Modelo = modelo.Text, Serie = serie.Text,
                FechaAdquisicion = DateOnly.FromDateTime(adquisicion.SelectedDate ?? DateTime.Today),
                FechaInicioUso = DateOnly.FromDateTime(inicio.SelectedDate ?? DateTime.Today),
                Costo = sinIgv,
                ProveedorId = ((Proveedor?)((Selector)proveedor).SelectedItem)?.Id,
                Comprobante = comprobante.Text, Ubicacion = ubicacion.Text, Responsable = responsable.Text
            };
            // The amount paid is required only when a real account (Id > 0) is chosen. Otherwise
            // it stays 0 and no account id is sent.
            var cta = ((Selector?)cuenta)?.SelectedItem as CuentaFinanciera;
            long? ctaId = cta is { Id: > 0 } ? cta.Id : null;
            var pagadoConIgv = 0m;
            if (ctaId is not null && (pagado is null || !Numeros.TryLeer(pagado.Text, out pagadoConIgv)))
                throw new InvalidOperationException("Monto pagado no válido.");
            await using var db = Sesion.NuevoContexto();
            // GuardarActivoAsync returns a message string or null. A message is raised as
            // InvalidOperationException so the dialog reports it like any other validation error.
            var problema = await new ServicioComprasFinanzasAvanzado(db)
                .GuardarActivoAsync(registro, ctaId, pagadoConIgv, Sesion.Usuario.Id);
            if (problema is not null) throw new InvalidOperationException(problema);
            return true;
        }, descripcion))
            await Vista();
    }

    /// <summary>
    /// Needs an asset row selected in the grid. The date and reason are passed to the service
    /// unchanged, with today as the default date.
    /// </summary>
    private async Task BajaActivoAsync()
    {
        if (_grid?.SelectedItem is not FilaActivo x) return;
        var ficha = new Ficha(Dueño, $"Dar de baja · {x.Codigo}", 460, "Dar de baja (F12)");
        var fecha = ficha.Fecha("Fecha de baja", DateTime.Today);
        var motivo = ficha.Texto("Motivo * (venta, robo, siniestro, obsolescencia)");
        if (ficha.Mostrar(async () =>
        {
            await using var db = Sesion.NuevoContexto();
            await new ServicioComprasFinanzasAvanzado(db).DarDeBajaAsync(
                x.F.Activo.Id, DateOnly.FromDateTime(fecha.SelectedDate ?? DateTime.Today), motivo.Text);
            return true;
        }, motivo))
            await Vista();
    }

    // ---------------------------------------------------------- crédito bancario + cronograma

    private sealed record FilaPrestamo(PrestamoBancario P)
    {
        /// <summary>
        /// Shows the lender's name, followed by the credit number when one was entered.
        /// </summary>
        public string Entidad => P.Entidad + (P.NumeroCredito is null ? "" : " N° " + P.NumeroCredito);
        public string Cuenta => P.Cuenta?.Nombre ?? "";
        public DateTime Desembolso => P.FechaDesembolso.ToDateTime(TimeOnly.MinValue);
        public decimal Monto => P.Monto;
        public string Tea => $"{P.Tea:0.##} %";
        /// <summary>
        /// Shown as the count of paid instalments over the number of instalments the loan was
        /// agreed with.
        /// </summary>
        public string Cuotas => $"{P.Cuotas.Count(c => c.Pagada)} / {P.NumeroCuotas}";
        /// <summary>
        /// Picks the unpaid instalment with the lowest number. It is empty when every instalment is
        /// paid.
        /// </summary>
        public string Proxima => P.Cuotas.Where(c => !c.Pagada).OrderBy(c => c.Numero).FirstOrDefault() is { } c
            ? $"{c.Vencimiento:dd/MM/yyyy} · S/ {c.Cuota:#,##0.00}"
            : "";
        /// <summary>
        /// Original amount minus the capital of the paid instalments. For example, 10000 with two
        /// paid instalments of 800 and 812 capital leaves 8388.
        /// </summary>
        public decimal SaldoCapital => P.Monto - P.Cuotas.Where(c => c.Pagada).Sum(c => c.Capital);
        public decimal InteresTotal => P.Cuotas.Sum(c => c.Interes);
        /// <summary>
        /// Adds an overdue flag when any unpaid instalment fell due before today.
        /// </summary>
        public string Estado => EstadoPrestamo.Nombre(P.Estado)
            + (P.Cuotas.Any(c => !c.Pagada && c.Vencimiento < DateOnly.FromDateTime(DateTime.Today)) ? " · CUOTA VENCIDA" : "");
    }

    /// <summary>
    /// Hides the period filter: every loan is listed whatever dates are selected, and the export is
    /// headed with today's date.
    /// </summary>
    private async Task PrestamosAsync()
    {
        Subtitulo.Text = "Créditos bancarios";
        OcultarFechas();

        await using var db = Sesion.NuevoContexto();
        var prestamos = (await new ServicioComprasFinanzasAvanzado(db).PrestamosAsync()).Select(p => new FilaPrestamo(p)).ToList();
        _grid = Piezas.Tabla(30, 13.5);
        Piezas.Columna(_grid, "Entidad", "Entidad", 0);
        Piezas.Columna(_grid, "Cuenta", "Cuenta", 130);
        Piezas.Columna(_grid, "Desembolso", "Desembolso", 95, "dd/MM/yyyy");
        Piezas.Columna(_grid, "Monto", "Monto", 100, "#,##0.00", true);
        Piezas.Columna(_grid, "TEA", "Tea", 70, null, true);
        Piezas.Columna(_grid, "Cuotas pagadas", "Cuotas", 110, null, true);
        Piezas.Columna(_grid, "Próxima cuota", "Proxima", 170);
        Piezas.Columna(_grid, "Saldo capital", "SaldoCapital", 110, "#,##0.00", true, true);
        Piezas.Columna(_grid, "Estado", "Estado", 160);
        _grid.ItemsSource = prestamos;
        // A double-click on a loan opens its schedule, the same as the "Cronograma y pago de
        // cuotas" action.
        _grid.MouseDoubleClick += async (_, _) => await CronogramaAsync();

        Contenido.Content = ConPie(
            ConNota("El desembolso entra como ingreso en la cuenta elegida y cada cuota pagada sale como egreso: los saldos de Finanzas se actualizan solos. Cronograma por método francés (cuota fija) con la TEA del contrato; si su banco usa otro cronograma, ajuste las cuotas con el suyo a la vista.", _grid),
            Piezas.Accion("\uE710", "Nuevo crédito", async (_, _) => await NuevoPrestamoAsync(), "INS", true),
            Piezas.Accion("\uE8FD", "Cronograma y pago de cuotas", async (_, _) => await CronogramaAsync(), "ENTER"));

        Tabla_ = new(
            "Créditos bancarios",
            DateTime.Now.ToString("dd/MM/yyyy"),
            new List<ColumnaReporte>
            {
                new("Entidad", TipoDato.Texto, 1.5), new("Cuenta", TipoDato.Texto), new("Desembolso", TipoDato.Texto),
                new("Monto", TipoDato.Moneda), new("TEA", TipoDato.Texto), new("Cuotas", TipoDato.Texto),
                new("Próxima cuota", TipoDato.Texto, 1.3), new("Saldo capital", TipoDato.Moneda), new("Estado", TipoDato.Texto)
            });
        foreach (var f in prestamos)
            Tabla_.Agregar(f.Entidad, f.Cuenta, f.Desembolso.ToString("dd/MM/yyyy"), f.Monto, f.Tea,
                f.Cuotas, f.Proxima, f.SaldoCapital, f.Estado);
    }

    private async Task NuevoPrestamoAsync()
    {
        // Without the "reportes_ver" permission the action returns silently, with no message.
        if (!Sesion.Puede("reportes_ver")) return;
        List<CuentaFinanciera> cuentas;
        await using (var db = Sesion.NuevoContexto())
            cuentas = await new ServicioFinanzas(db).CuentasAsync();
        // A loan must be tied to an account, so the user is sent to create one first.
        if (cuentas.Count == 0)
        {
            MessageBox.Show(Dueño, "Primero cree la cuenta bancaria en Finanzas → Bancos y cuentas.", Titulo);
            return;
        }

        var ficha = new Ficha(Dueño, "Nuevo crédito bancario", 560, "Guardar (F12)");
        // The lender comes from the BancosPeru list, but the value saved is the control's Text.
        var entidad = ficha.Lista("Banco o entidad", PuntoVenta.Core.Entidades.BancosPeru.Todos, "", null, true);
        var numero = ficha.Texto("N° de crédito / contrato");
        // Preselects the first account of type "banco", or the first account if there is none of
        // that type.
        var cuenta = ficha.Lista("Cuenta donde se depositó", cuentas, "Nombre", cuentas.FirstOrDefault(c => c.Tipo == "banco") ?? cuentas[0], false);
        var monto = ficha.Texto("Monto desembolsado (S/)", "", ancho: 160);
        var tea = ficha.Texto("TEA (% anual)", "", ancho: 120);
        var cuotas = ficha.Texto("Número de cuotas mensuales", "12", ancho: 120);
        var desembolso = ficha.Fecha("Fecha de desembolso", DateTime.Today);
        var primera = ficha.Fecha("Vencimiento de la primera cuota", DateTime.Today.AddMonths(1));
        var cargo = ficha.Texto("Seguro de desgravamen / cargos por cuota (S/)", "0", ancho: 120);
        var descripcion = ficha.Texto("Destino del crédito (capital de trabajo, compra de local…)");
        var registrar = new CheckBox { Content = "Registrar el desembolso como ingreso en la cuenta", IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
        ficha.Panel.Children.Add(registrar);

        var vista = new TextBlock { Margin = new Thickness(0, 8, 0, 0), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        ficha.Panel.Children.Add(vista);

        // Recomputes the preview only when amount, TEA, number of instalments and charge all
        // parse, and clears it otherwise. A message from Cronograma appears in place of the
        // figures.
        void ActualizarVista()
        {
            try
            {
                if (!Numeros.TryLeer(monto.Text, out var m) || !Numeros.TryLeer(tea.Text, out var t)
                    || !int.TryParse(cuotas.Text.Trim(), out var n) || !Numeros.TryLeer(cargo.Text, out var c))
                {
                    vista.Text = "";
                    return;
                }

                // The schedule preview starts from the first due date, not the disbursement date.
                // The first row's instalment is shown as the approximate payment.
                var tabla = ServicioComprasFinanzasAvanzado.Cronograma(m, t, n,
                    DateOnly.FromDateTime(primera.SelectedDate ?? DateTime.Today), c);
                vista.Text = $"Cuota aproximada S/ {tabla[0].Cuota:#,##0.00} · intereses totales S/ {tabla.Sum(x => x.Interes):#,##0.00} · total a pagar S/ {tabla.Sum(x => x.Cuota):#,##0.00}";
            }
            catch (InvalidOperationException ex)
            {
                vista.Text = ex.Message;
            }
        }
        // Only edits to these four text boxes refresh the preview. Changing the first due date
        // leaves it as it was until one of them changes.
        foreach (var t in new[] { monto, tea, cuotas, cargo })
            t.TextChanged += (_, _) => ActualizarVista();

        if (ficha.Mostrar(async () =>
        {
            // Repeats the preview's parsing, but here each invalid field stops the save with its
            // own message.
            if (!Numeros.TryLeer(monto.Text, out var m)) throw new InvalidOperationException("Monto no válido.");
            if (!Numeros.TryLeer(tea.Text, out var t)) throw new InvalidOperationException("TEA no válida.");
            if (!int.TryParse(cuotas.Text.Trim(), out var n)) throw new InvalidOperationException("Número de cuotas no válido.");
            if (!Numeros.TryLeer(cargo.Text, out var c)) throw new InvalidOperationException("Cargo no válido.");
            await using var db = Sesion.NuevoContexto();
            // The account cast cannot meet a null selection, because the list always starts with
            // one account selected and cuentas is known to be non-empty. The checkbox decides
            // whether the disbursement is also booked as income.
            await new ServicioComprasFinanzasAvanzado(db).RegistrarPrestamoAsync(new PrestamoBancario
            {
                Entidad = entidad.Text, NumeroCredito = numero.Text, CuentaId = ((CuentaFinanciera)cuenta.SelectedItem!).Id,
                Monto = m, Tea = t, NumeroCuotas = n,
                FechaDesembolso = DateOnly.FromDateTime(desembolso.SelectedDate ?? DateTime.Today),
                PrimerVencimiento = DateOnly.FromDateTime(primera.SelectedDate ?? DateTime.Today.AddMonths(1)),
                CargoFijoCuota = c, Descripcion = descripcion.Text,
            }, registrarDesembolso: registrar.IsChecked == true, Sesion.Usuario.Id);
            return true;
        }, entidad))
            await Vista();
    }

    private sealed record FilaCuota(CuotaPrestamo C)
    {
        public int Numero => C.Numero;
        public DateTime Vencimiento => C.Vencimiento.ToDateTime(TimeOnly.MinValue);
        public decimal Capital => C.Capital;
        public decimal Interes => C.Interes;
        public decimal Cargos => C.Cargos;
        public decimal Cuota => C.Cuota;
        public decimal Saldo => C.SaldoCapital;
        /// <summary>
        /// A payment date means the instalment was paid on that date. Without one it shows VENCIDA
        /// when its due date is before today, and Pendiente otherwise.
        /// </summary>
        public string Pago => C.FechaPago is { } pago
            ? $"Pagada {pago:dd/MM/yyyy}"
            : C.Vencimiento < DateOnly.FromDateTime(DateTime.Today) ? "VENCIDA" : "Pendiente";
    }

    /// <summary>
    /// Cronograma del crédito: cuota por cuota con capital, interés, cargos y saldo, y el pago de la
    /// cuota seleccionada desde la cuenta elegida.
    /// </summary>
    private async Task CronogramaAsync()
    {
        // Needs a loan row selected. Accounts are loaded so the user can choose which one pays the
        // instalment.
        if (_grid?.SelectedItem is not FilaPrestamo fila) return;

        List<CuentaFinanciera> cuentas;
        await using (var db = Sesion.NuevoContexto())
            cuentas = await new ServicioFinanzas(db).CuentasAsync();
        var ficha = new Ficha(Dueño, $"Cronograma · {fila.Entidad}", 860, "Pagar cuota seleccionada (F12)");

        var grid = Piezas.Tabla(28, 13.5);
        Piezas.Columna(grid, "N°", "Numero", 50, null, true);
        Piezas.Columna(grid, "Vence", "Vencimiento", 100, "dd/MM/yyyy");
        Piezas.Columna(grid, "Capital", "Capital", 100, "#,##0.00", true);
        Piezas.Columna(grid, "Interés", "Interes", 90, "#,##0.00", true);
        Piezas.Columna(grid, "Cargos", "Cargos", 80, "#,##0.00", true);
        Piezas.Columna(grid, "Cuota", "Cuota", 100, "#,##0.00", true, true);
        Piezas.Columna(grid, "Saldo", "Saldo", 100, "#,##0.00", true);
        Piezas.Columna(grid, "Estado", "Pago", 0);
        // Instalments are shown in number order, and the first unpaid one is preselected as the
        // instalment to pay.
        var filas = fila.P.Cuotas.OrderBy(c => c.Numero).Select(c => new FilaCuota(c)).ToList();
        grid.ItemsSource = filas;
        grid.Height = 320;
        grid.SelectedItem = filas.FirstOrDefault(c => !c.C.Pagada);
        ficha.Panel.Children.Add(grid);

        // Defaults to the loan's own account, or to the first account when that one is not in the
        // list.
        var cuenta = ficha.Lista("Pagar desde la cuenta", cuentas, "Nombre", cuentas.FirstOrDefault(c => c.Id == fila.P.CuentaId) ?? cuentas.FirstOrDefault(), false);
        var fecha = ficha.Fecha("Fecha de pago", DateTime.Today);
        var referencia = ficha.Texto("N° de operación");
        // A loan in state "cancelado" can be viewed, but its pay button is disabled.
        if (fila.P.Estado == "cancelado")
        {
            ficha.Aceptar.IsEnabled = false;
            ficha.Aceptar.Content = "Crédito cancelado";
        }

        if (ficha.Mostrar(async () =>
        {
            // With no instalment selected, or an already paid one, the dialog closes as a success
            // without paying, and the view is still reloaded.
            if (grid.SelectedItem is not FilaCuota c || c.C.Pagada) return true;
            await using var db = Sesion.NuevoContexto();
            // PagarCuotaAsync pays the chosen instalment from the selected account on the given
            // date, with the operation number as its reference.
            await new ServicioComprasFinanzasAvanzado(db).PagarCuotaAsync(
                c.C.Id, ((CuentaFinanciera)cuenta.SelectedItem!).Id,
                DateOnly.FromDateTime(fecha.SelectedDate ?? DateTime.Today), referencia.Text, Sesion.Usuario.Id);
            return true;
        }))
            await Vista();
    }
}
