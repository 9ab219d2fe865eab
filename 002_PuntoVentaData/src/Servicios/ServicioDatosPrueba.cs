/*
 * Seeds a demo catalogue of categories and products from the static Rubros table, and wipes
 * products or inventory movements with raw SQL. CrearProductosAsync walks each rubro, creates its
 * category when needed and passes each missing product to ServicioProductos.GuardarAsync with a
 * computed opening stock. The two cleanup methods first refuse when sales or purchases exist. They
 * then pass an ordered list of statements to EjecutarConKardexBorrableAsync, which lifts the
 * kardex delete trigger and foreign-key checks on the context's own connection and restores them
 * afterwards. Each path that writes clears the change tracker so tracked entities do not outlive
 * the rows changed beneath them.
 */
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Carga de datos de prueba para entender el sistema: un catálogo de productos
/// representativo de un bodegón peruano (abarrotes, ferretería, farmacia, chifa,
/// electrodomésticos, limpieza). Además, borrado de movimientos para volver a empezar.
/// No es un servicio transaccional: trata cada alta como operación independiente.
/// </summary>
public sealed class ServicioDatosPrueba
{
    /// <summary>
    /// Shared with the ServicioProductos built in CrearProductosAsync, so both use the same
    /// connection and change tracker.
    /// </summary>
    private readonly PuntoVentaDbContext _db;

    /// <summary>
    /// Prefijo and a product's position in Productos build its internal code, PrecioBase seeds its
    /// price, and ControlaStock decides barcode, opening stock and minimum stock.
    /// </summary>
    private record Rubro(string Nombre, string Prefijo, decimal PrecioBase, bool ControlaStock, string[] Productos);

    /// <summary>
    /// Order matters: a rubro's index feeds its barcodes and a product's index feeds its code,
    /// price and stock, so reordering entries changes the values that codes already stored would
    /// map to.
    /// </summary>
    private static readonly Rubro[] Rubros =
    {
        new("ABARROTES", "ABA", 4.50m, true,
        [
            "Arroz Costeño 750g", "Azúcar rubia 1kg", "Aceite Primor 1L",
            "Fideos Don Vittorio 500g", "Leche Gloria tarro", "Atún Florida",
            "Sal marina 1kg", "Harina Blanca Flor 1kg", "Lentejas 500g",
            "Frijol canario 500g", "Café Altomayo 190g", "Avena Quaker 170g",
            "Galletas Soda Field", "Mermelada Fanny 320g", "Mantequilla Gloria 200g",
            "Quinua 500g", "Arveja partida 500g", "Sémola 500g",
            "Cocoa Winter's", "Gelatina Universal", "Sillao Kikko 160ml",
            "Vinagre blanco 500ml", "Mostaza Libby's", "Mayonesa Alacena 200g",
            "Ketchup Alacena 200g", "Leche Ideal Cremosita", "Chocolate Sublime",
            "Panetón D'Onofrio", "Sardina Campomar", "Durazno en almíbar Aconcagua",
        ]),
        new("FERRETERIA", "FER", 12.00m, true,
        [
            "Martillo 16oz", "Desarmador estrella", "Desarmador plano",
            "Alicate universal", "Llave francesa 10\"", "Cinta aislante 3M",
            "Cinta métrica 5m", "Clavos 2\" (kg)", "Tornillos autorroscantes x100",
            "Foco LED 9W", "Foco LED 12W", "Cable mellizo 14 AWG (m)",
            "Interruptor simple", "Tomacorriente doble", "Enchufe macho",
            "Silicona transparente", "Pegamento Triz", "Cola sintética 1kg",
            "Lija N°100", "Brocha 3\"", "Rodillo 9\"", "Pintura látex blanco 1gal",
            "Candado 40mm", "Bisagra 3\"", "Cerradura de pomo",
            "Manguera 1/2\" (m)", "Teflón", "Llave Stillson 14\"",
            "Disco de corte 4.5\"", "Guantes de cuero",
        ]),
        new("FARMACIA", "FAR", 8.00m, true,
        [
            "Paracetamol 500mg", "Ibuprofeno 400mg", "Amoxicilina 500mg",
            "Naproxeno 550mg", "Aspirina 100mg", "Loratadina 10mg",
            "Omeprazol 20mg", "Metformina 850mg", "Losartán 50mg",
            "Diclofenaco 50mg", "Clorfenamina 4mg", "Dexametasona 4mg",
            "Cetirizina 10mg", "Salbutamol inhalador", "Alcohol 70° 1L",
            "Agua oxigenada 120ml", "Algodón 100g", "Gasa estéril",
            "Venda elástica 4\"", "Curitas x40", "Suero fisiológico 1L",
            "Termómetro digital", "Mascarilla KN95", "Guantes de látex x100",
            "Jeringa 5ml", "Vitamina C 1g", "Complejo B",
            "Protector solar 50 FPS", "Repelente antimosquitos",
            "Ibuprofeno jarabe",
        ]),
        new("CHIFA", "CHI", 18.00m, false,
        [
            "Arroz chaufa de pollo", "Arroz chaufa especial", "Tallarín saltado de pollo",
            "Tallarín saltado especial", "Aeropuerto", "Kam lu wantán",
            "Wantán frito x6", "Pollo chi jau kay", "Pollo con piña",
            "Pollo enrollado", "Sopa wantán", "Sopa fuchifú",
            "Caldo de gallina", "Chancho con tamarindo", "Costillas BBQ",
            "Arroz con pato", "Chijaukay especial", "Min pao x3",
            "Tortilla de verduras", "Verduras saltadas", "Mostrito",
            "Gaseosa personal", "Chicha morada (jarra)", "Limonada (jarra)",
            "Té", "Café pasado", "Porción de arroz blanco",
            "Tallarín en salsa", "Wantán con tamarindo", "Combinado chifa",
        ]),
        new("ELECTRODOMESTICOS", "ELE", 120.00m, true,
        [
            "Licuadora Oster", "Batidora de mano", "Olla arrocera 1.8L",
            "Hervidor eléctrico", "Sandwichera", "Waflera",
            "Plancha a vapor", "Ventilador de pie", "Ventilador de mesa",
            "Aspiradora", "Microondas 20L", "Horno eléctrico 40L",
            "Cafetera", "Extractor de jugos", "Freidora de aire 4L",
            "Tostadora", "Cocina 2 hornillas", "Refrigeradora 200L",
            "Congeladora 100L", "Lavadora 8kg", "Televisor LED 32\"",
            "Televisor LED 43\"", "Parlante Bluetooth", "Audífonos inalámbricos",
            "Radio portátil", "Plancha de cabello", "Secadora de cabello",
            "Afeitadora", "Balanza digital", "Estabilizador 1000VA",
        ]),
        new("LIMPIEZA", "LIM", 6.50m, true,
        [
            "Detergente Bolívar 1kg", "Detergente Ariel 780g", "Lejía Clorox 1L",
            "Lavavajilla Ayudín", "Jabón Bolívar barra", "Suavizante Suavitel 1L",
            "Desinfectante Poett 900ml", "Limpiavidrios", "Cera roja Sapolio",
            "Escoba de cerdas", "Recogedor", "Trapeador",
            "Balde 12L", "Esponja verde", "Paño de microfibra",
            "Guantes de limpieza", "Bolsa de basura 30L x10", "Bolsa de basura jardín x5",
            "Papel higiénico Elite x4", "Papel higiénico Suave x12", "Papel toalla",
            "Ambientador Glade", "Insecticida Sapolio", "Jabón líquido de manos",
            "Alcohol en gel 1L", "Desengrasante", "Limpiatodo pino",
            "Quitasarro", "Cloro granulado", "Betún negro",
        ]),
    };

    public ServicioDatosPrueba(PuntoVentaDbContext db) => _db = db;

    public int TotalRubros => Rubros.Length;
    /// <summary>
    /// Counts the products the seed attempts from these lists, not those present in the database.
    /// </summary>
    public int TotalProductos => Rubros.Sum(r => r.Productos.Length);

    /// <summary>
    /// Crea las categorías del bodegón y el catálogo de prueba (idempotente:
    /// omite los códigos que ya existen). Stock inicial razonable. Devuelve un
    /// resumen en lenguaje llano.
    /// </summary>
    public async Task<string> CrearProductosAsync(long usuarioId, CancellationToken ct = default)
    {
        // Products are created through GuardarAsync rather than inserted directly, so opening
        // stock goes through that call too.
        var servicio = new ServicioProductos(_db);
        var creados = 0;
        var omitidos = 0;

        for (int r = 0; r < Rubros.Length; r++)
        {
            var rubro = Rubros[r];
            // Matching by exact name lets a re-run reuse the category made earlier instead of
            // adding a duplicate.
            var categoria = await _db.Categorias.FirstOrDefaultAsync(c => c.Nombre == rubro.Nombre, ct);
            if (categoria is null)
            {
                // Orden is the category count before this one is added, e.g. 3 when three
                // categories already exist.
                categoria = new Categoria
                {
                    Nombre = rubro.Nombre,
                    Orden = await _db.Categorias.CountAsync(ct),
                };
                _db.Categorias.Add(categoria);
                // Saved at once so the database assigns categoria.Id before products reference it
                // through CategoriaId.
                await _db.SaveChangesAsync(ct);
            }

            for (int i = 0; i < rubro.Productos.Length; i++)
            {
                // Codes depend only on prefix and position, e.g. ABA-001 for the first ABARROTES
                // item; this is what lets re-runs skip products already created.
                var codigoInterno = $"{rubro.Prefijo}-{i + 1:D3}";
                if (await _db.Productos.AnyAsync(p => p.CodigoInterno == codigoInterno, ct))
                {
                    omitidos++;
                    continue;
                }

                // Price rises by 8% of the base per index and repeats every 15 products: ABARROTES
                // index 14 gives 4.50 × 2.12 = 9.54, and index 15 returns to 4.50.
                var precio = Math.Round(rubro.PrecioBase * (1 + ((i % 15) * 0.08m)), 2);
                // Cost is 68% of price (4.50 gives 3.06). Barcode is 7751000000000 + rubro index ×
                // 1000 + product index, e.g. 7751000002004 for the fifth FARMACIA item; CHIFA,
                // which has no stock control, gets none.
                var p = new Producto
                {
                    Nombre = rubro.Productos[i],
                    CodigoInterno = codigoInterno,
                    CodigoBarras = rubro.ControlaStock
                        ? (7751000000000L + r * 1000 + i).ToString()
                        : null,
                    CategoriaId = categoria.Id,
                    PrecioVenta = precio,
                    CostoPromedio = Math.Round(precio * 0.68m, 2),
                    AfectacionIgv = "10",
                    UnidadMedida = "NIU",
                    ControlaStock = rubro.ControlaStock,
                    StockMinimo = rubro.ControlaStock ? 5 : 0,
                };
                // Opening stock is 15 plus (index × 7) mod 86, so it ranges from 15 to 100: index
                // 0 gives 15, and index 13 gives 15 + 5 = 20.
                var stockInicial = rubro.ControlaStock ? (decimal)(15 + ((i * 7) % 86)) : 0m;

                // An error counts as omitted and the loop continues, so one failing product does
                // not stop the rest.
                var (_, error) = await servicio.GuardarAsync(p, stockInicial, usuarioId, ct);
                if (error is null)
                    creados++;
                else
                    omitidos++;

                // Detaches everything tracked after each product, so entities from this save,
                // including any left by a failed one, are not carried into the next save.
                _db.ChangeTracker.Clear();
            }
        }

        // The message depends on creados alone; omitidos only adds a trailing note when something
        // was also created.
        return creados == 0
            ? "No se creó ningún producto nuevo: los datos de prueba ya estaban cargados."
            : $"Se crearon {creados} productos de prueba en {Rubros.Length} rubros "
              + $"(ABARROTES, FERRETERIA, FARMACIA, CHIFA, ELECTRODOMESTICOS, LIMPIEZA)."
              + (omitidos > 0 ? $" Se omitieron {omitidos} que ya existían." : "");
    }

    /// <summary>
    /// Vacía el catálogo de productos y sus kardex asociados. Lo pedido "quitar los
    /// productos de prueba": solo va si no hay ventas, compras ni cotizaciones (los productos no
    /// se llevan movimientos reales). Reinicia el stock y limpia las categorías sin
    /// productos. Los productos propios (bolsa, varios) no se tocan.
    /// </summary>
    public async Task<string> LimpiarProductosAsync(CancellationToken ct = default)
    {
        // Any sale, purchase or quote blocks the operation, whether or not it involves demo
        // products.
        var usadosEnVenta = await _db.Ventas.AnyAsync(ct) || await _db.Compras.AnyAsync(ct)
            || await _db.Cotizaciones.AnyAsync(ct);
        if (usadosEnVenta)
            return "No se puede: hay ventas, compras o cotizaciones que usan productos. "
                 + "Para un reinicio total use \"Empezar de cero\".";

        // Counted before deleting because the message reports it; system products flagged
        // EsBolsaIcbper or EsVarios are excluded here and in the DELETE below.
        var cuantos = await _db.Productos.CountAsync(p => !p.EsBolsaIcbper && !p.EsVarios, ct);
        if (cuantos == 0)
            return "El catálogo ya estaba vacío (solo quedan los productos de sistema).";

        // Dependent tables are emptied before producto. Stock is then zeroed on the surviving
        // system products, and a category is dropped unless it is named General or still used by a
        // remaining product.
        await EjecutarConKardexBorrableAsync(
        [
            "DELETE FROM venta_detalle_lote",
            "DELETE FROM traslado_detalle",
            "DELETE FROM traslado",
            "DELETE FROM movimiento_almacen",
            "DELETE FROM stock_almacen",
            "DELETE FROM lote",
            "DELETE FROM kardex",
            "DELETE FROM producto_presentacion",
            "DELETE FROM producto_codigo",
            "DELETE FROM producto_serie",
            "DELETE FROM kit_componente",
            "DELETE FROM lista_precio_item",
            "DELETE FROM receta_insumo",
            "DELETE FROM producto WHERE es_bolsa_icbper = 0 AND es_varios = 0",
            "UPDATE producto SET stock = 0",
            "DELETE FROM categoria WHERE nombre <> 'General' "
            + "AND id NOT IN (SELECT categoria_id FROM producto WHERE categoria_id IS NOT NULL)",
        ], ct);
        // The raw SQL bypasses EF, so any tracked products or categories would be stale; clearing
        // makes later queries reload them.
        _db.ChangeTracker.Clear();
        return $"Se eliminaron {cuantos} productos. El catálogo quedó en cero.";
    }

    /// <summary>
    /// Borra los movimientos de inventario (kardex, stock, lotes y
    /// traslados entre almacenes) para volver a empezar de cero, dejando el stock en
    /// cero. No se puede si ya hay ventas o compras registradas.
    /// </summary>
    public async Task<string> LimpiarMovimientosAsync(CancellationToken ct = default)
    {
        // Quotes do not block this cleanup, because products and categories stay and only movement
        // tables and stock change.
        var conVentas = await _db.Ventas.AnyAsync(ct) || await _db.Compras.AnyAsync(ct);
        if (conVentas)
            return "No se puede: hay ventas o compras registradas y borrar sus movimientos "
                 + "dejaría el inventario inconsistente. Use \"Empezar de cero\" para un "
                 + "reinicio total.";

        // Stock is zeroed for every product, system ones included, while lots, transfers and
        // kardex rows are removed.
        await EjecutarConKardexBorrableAsync(
        [
            "DELETE FROM venta_detalle_lote",
            "DELETE FROM traslado_detalle",
            "DELETE FROM traslado",
            "DELETE FROM movimiento_almacen",
            "DELETE FROM stock_almacen",
            "DELETE FROM lote",
            "DELETE FROM kardex",
            "UPDATE producto SET stock = 0",
        ], ct);
        // Tracked products would otherwise still hold their old stock values.
        _db.ChangeTracker.Clear();
        return "Se borraron los movimientos de inventario y el stock de todos los "
             + "productos quedó en cero.";
    }

    // El trigger que bloquea el DELETE de kardex se suspende solo para esta limpieza
    // y se repone al terminar, también si una sentencia falla. La conexión es la
    // propia del contexto.
    private async Task EjecutarConKardexBorrableAsync(string[] sentencias, CancellationToken ct)
    {
        // Text used to recreate the trigger in the finally block below; editing it changes the
        // trigger left in place after every cleanup.
        const string TriggerKardexSinDelete =
            "CREATE TRIGGER trg_kardex_sin_delete BEFORE DELETE ON kardex "
            + "BEGIN SELECT RAISE(ABORT, 'La tabla kardex no se borra: registre un movimiento nuevo.'); END;";

        await _db.Database.OpenConnectionAsync(ct);
        try
        {
            // PRAGMA no tiene efecto dentro de una transacción, así que cada sentencia
            // corre por su cuenta: la conexión sigue siendo la misma en todo momento.
            async Task Ejecutar(string sql)
            {
                // Runs on the context's connection without a transaction, so each statement
                // commits by itself, and a failure partway leaves earlier statements applied.
                await using var cmd = _db.Database.GetDbConnection().CreateCommand();
                cmd.CommandText = sql;
                await cmd.ExecuteNonQueryAsync(ct);
            }

            // Lets the deletes run regardless of references still pointing at the emptied tables.
            await Ejecutar("PRAGMA foreign_keys=OFF");
            await Ejecutar("DROP TRIGGER IF EXISTS trg_kardex_sin_delete");
            try
            {
                foreach (var sql in sentencias)
                    await Ejecutar(sql);
            }
            finally
            {
                // Runs even after a failed statement, restoring the trigger and then foreign-key
                // checks before the connection closes.
                await Ejecutar(TriggerKardexSinDelete);
                await Ejecutar("PRAGMA foreign_keys=ON");
            }
        }
        finally
        {
            // Closes the connection opened above whether the statements succeeded or not.
            await _db.Database.CloseConnectionAsync();
        }
    }
}
