/*
 * Drives the inventory, advanced inventory, accounting, presale, kit, subscription and backup
 * services the way their modules call them, on a freshly seeded SQLite file. InitializeAsync
 * creates the shared context, seeds it and keeps the admin's id, which every call then uses as the
 * acting user; DisposeAsync disposes the context, clears the pools and deletes the folder.
 * ProductoAsync and VenderAsync are the common setup: the first inserts a product and can stock
 * it, and the second sells one unit in the admin's open cash session. Several checks read through
 * a fresh Contexto so they see what was saved rather than what db still tracks.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Tributos;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;
using Xunit;

namespace PuntoVenta.Tests.Data;

/// <summary>Inventario, inventario avanzado y contabilidad, como los llaman sus módulos.</summary>
public sealed class ServiciosModulosTests : IAsyncLifetime
{
    private readonly string carpeta = Directory.CreateTempSubdirectory("pv-mod-").FullName;
    /// <summary>
    /// Built with new() rather than loaded from the database, so series, accounts and tax
    /// parameters are whatever this object holds.
    /// </summary>
    private readonly ConfiguracionSistema cfg = new();
    private PuntoVentaDbContext db = null!;
    /// <summary>
    /// The admin's id, set in InitializeAsync after seeding.
    /// </summary>
    private long usuario;

    private PuntoVentaDbContext Contexto() => new(PuntoVentaDbContext.CrearOpciones(Path.Combine(carpeta, "pv.db")));

    public async Task InitializeAsync()
    {
        db = Contexto();
        await InicializadorBaseDatos.PrepararAsync(db, "clave-admin");
        usuario = (await db.Usuarios.SingleAsync(u => u.NombreUsuario == "admin")).Id;
    }

    public async Task DisposeAsync()
    {
        await db.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(carpeta, true);
    }

    private async Task<Producto> ProductoAsync(string codigo, decimal stock = 0, decimal costo = 10m)
    {
        // NombreNormalizado is set by hand to the lower-cased name, and every product sells at
        // 118.
        var p = new Producto { CodigoInterno = codigo, Nombre = "Producto " + codigo, NombreNormalizado = "producto " + codigo.ToLowerInvariant(), PrecioVenta = 118m };
        db.Productos.Add(p);
        await db.SaveChangesAsync();
        // Stock goes in through ServicioInventario so it leaves a movement behind; with the
        // default stock of 0 the product is saved with no movement.
        if (stock > 0) await new ServicioInventario(db).AgregarAsync(p.Id, stock, costo, "inicial", usuario);
        return p;
    }

    private async Task<VentaRegistrada> VenderAsync(ProductoVenta producto, string tipo, string serie)
    {
        // The cart's taxes come from cfg.Parametros, so the sale totals depend on this test's
        // configuration.
        var carrito = new CarritoVenta(new CalculadoraTributaria(cfg.Parametros)) { TipoComprobante = tipo };
        carrito.Agregar(producto, 1);
        var ventas = new ServicioVentas(db);
        var sesion = await ventas.SesionAbiertaAsync(usuario);
        // A single cash payment for exactly the cart total fully pays the sale.
        return await ventas.RegistrarAsync(carrito, [new PagoIngresado(MedioPago.Efectivo, carrito.Totales.Total)], sesion.Id, usuario, serie);
    }

    [Fact]
    public async Task AjusteYAgregado_QuedanEnMovimientos_YElRecalculoCorrigeElStock()
    {
        var p = await ProductoAsync("INV1");
        var inventario = new ServicioInventario(db);

        // Adding 10 at cost 20 gives stock 10. Adjusting to 7 is then expected to log the
        // difference, -3, as a Merma with balance 7, while the first add shows as an Ajuste of
        // +10.
        Assert.Equal(10m, await inventario.AgregarAsync(p.Id, 10, 20m, "factura 123", usuario));
        Assert.Equal(7m, await inventario.AjustarAsync(p.Id, 7, "merma por rotura", usuario));
        var ahora = ConfiguracionRegional.AhoraLima();
        // The window runs from today to tomorrow in Lima time, so it covers both movements just
        // made.
        var movimientos = await inventario.MovimientosAsync(p.Id, ahora.Date, ahora.Date.AddDays(1));
        Assert.Equal([(TipoKardex.Ajuste, 10m, 10m), (TipoKardex.Merma, -3m, 7m)], movimientos.Select(m => (m.Tipo, m.Cantidad, m.Saldo)));
        Assert.Equal("admin", movimientos[0].Usuario);
        // An empty result means no product's stock disagrees with its movements.
        Assert.Empty(await inventario.RecalcularStockAsync(usuario));

        // ExecuteUpdate writes 99 straight to the table and bypasses the tracker, so the
        // recalculation on a fresh context finds 99 and rebuilds 7 from the movements.
        await db.Productos.Where(x => x.Id == p.Id).ExecuteUpdateAsync(s => s.SetProperty(x => x.Stock, 99m));
        var corregidos = await new ServicioInventario(Contexto()).RecalcularStockAsync(usuario);
        Assert.Equal((99m, 7m), (corregidos.Single().Anterior, corregidos.Single().Correcto));
    }

    [Fact]
    public async Task SerieVendida_NoEstaDisponible_YVuelveAlAnularLaVenta()
    {
        var p = await ProductoAsync("CEL", stock: 1);
        var avanzado = new ServicioInventarioAvanzado(db);
        // Of the three inputs only one is expected to register: the empty string is skipped, and
        // the third matches the first once trimmed and compared without case.
        Assert.Equal(1, await avanzado.RegistrarSeriesAsync(p.Id, ["imei-001", "", "IMEI-001 "], null, "", usuario));
        // A serial on another product checks that DisponiblesAsync filters by product.
        await avanzado.RegistrarSeriesAsync((await ProductoAsync("CEL2")).Id, ["IMEI-002"], null, "", usuario);
        // The lookup is expected to trim and ignore case as well.
        var serie = await avanzado.BuscarDisponibleAsync(" imei-001");
        Assert.NotNull(serie);
        Assert.Equal(serie.Id, Assert.Single(await avanzado.DisponiblesAsync(p.Id)).Id);

        // AVenta turns the product into a sale line, and `with` attaches the serial so the sale
        // consumes that unit.
        var venta = await VenderAsync(ServicioProductos.AVenta(p) with { SerieId = serie.Id }, TipoComprobante.NotaVenta, cfg.SerieNotaVenta);
        Assert.Null(await avanzado.BuscarDisponibleAsync("IMEI-001"));
        Assert.Empty(await avanzado.DisponiblesAsync(p.Id));
        var vendida = Assert.Single(await avanzado.SeriesAsync("", EstadoSerie.Vendida));
        // A sold serial reports its sale as series-correlative.
        Assert.Equal($"{venta.Serie}-{venta.Correlativo}", vendida.Venta);

        var ventas = new ServicioVentas(db);
        await ventas.AnularAsync(venta.VentaId, "error", (await ventas.SesionAbiertaAsync(usuario)).Id, usuario);
        // A fresh context confirms that the cancellation freed the serial in the database.
        Assert.NotNull(await new ServicioInventarioAvanzado(Contexto()).BuscarDisponibleAsync("IMEI-001"));
    }

    [Fact]
    public async Task DevolucionAProveedor_BajaElStock()
    {
        var p = await ProductoAsync("DEV", stock: 5, costo: 10m);
        var proveedor = new Proveedor { Ruc = "20100070970", RazonSocial = "DISTRIBUIDORA SAC" };
        db.Proveedores.Add(proveedor);
        await db.SaveChangesAsync();
        var avanzado = new ServicioInventarioAvanzado(db);

        // Returning 2 of 5 units at cost 10 gives a total of 20 and leaves stock at 3; DP-000001
        // is the first number of that sequence.
        var d = await avanzado.DevolverAProveedorAsync(proveedor.Id, null, "dañado", [new LineaDevolucionProveedor(p.Id, 2)], [], usuario);
        // The credit note number is expected to be stored upper-cased.
        await avanzado.RegistrarNotaCreditoProveedorAsync(d.Id, "fc01-9");

        Assert.Equal(("DP-000001", 20m), (d.NumeroTexto, d.Total));
        Assert.Equal(3m, (await Contexto().Productos.SingleAsync(x => x.Id == p.Id)).Stock);
        var hoy = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());
        var listada = Assert.Single(await avanzado.DevolucionesAsync(hoy, hoy));
        Assert.Equal(("FC01-9", "DISTRIBUIDORA SAC", 2m), (listada.NotaCreditoProveedor, listada.Proveedor!.RazonSocial, listada.Detalles.Single().Cantidad));
        // A second return of 4 units, when only 3 remain, must throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            avanzado.DevolverAProveedorAsync(proveedor.Id, null, "dañado", [new LineaDevolucionProveedor(p.Id, 4)], [], usuario));
    }

    [Fact]
    public async Task VentaYCompra_EstanEnElDiario_YElBalanceCuadra()
    {
        var p = await ProductoAsync("CON", stock: 3, costo: 40m);
        var proveedor = new Proveedor { Ruc = "20100070970", RazonSocial = "DISTRIBUIDORA SAC" };
        db.Proveedores.Add(proveedor);
        await db.SaveChangesAsync();
        var hoy = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());
        // Buying 10 at 59 is expected to credit 590 to the suppliers account in the compra entry.
        await new ServicioCompras(db, cfg).RegistrarAsync(proveedor.Id, "01", "F001", "77", hoy,
            [new LineaCompraIngresada(p.Id, 10, 59m)], 0, MedioPago.Efectivo, false, 0, null, usuario);
        // Selling one unit at 118 is expected to credit 100 to the sales account, the amount net
        // of tax, and to debit cost of sales.
        await VenderAsync(ServicioProductos.AVenta(p), TipoComprobante.Boleta, cfg.SerieBoleta);

        var asientos = await new ServicioContabilidad(db, cfg).AsientosAsync(hoy, hoy, false);

        var venta = Assert.Single(asientos, a => a.Origen == ServicioContabilidad.OrigenVentas);
        Assert.Contains(new LineaAsiento(cfg.CtaVentas, 0, 100m) { Nombre = "Ventas - Mercaderías" }, venta.Lineas);
        Assert.Contains(venta.Lineas, l => l.Cuenta == cfg.CtaCostoVentas && l.Debe > 0);
        var compra = Assert.Single(asientos, a => a.Origen == ServicioContabilidad.OrigenCompras);
        Assert.Contains(new LineaAsiento(cfg.CtaProveedores, 0, 590m) { Nombre = "Facturas, boletas y otros comprobantes por pagar - Emitidas" }, compra.Lineas);
        // Each entry must balance, the balance's debit and credit totals must match, and Diario
        // must yield one row per entry line.
        Assert.All(asientos, a => Assert.True(a.Cuadra));
        var balance = ServicioContabilidad.Balance(asientos);
        Assert.Equal(balance.Sum(f => f.Debe), balance.Sum(f => f.Haber));
        Assert.Equal(ServicioContabilidad.Diario(asientos).Count, asientos.Sum(a => a.Lineas.Count));
    }

    [Fact]
    public async Task Preventa_EditarConservaLaCreacion_YRenovarRepiteElPlazo()
    {
        var preventa = new ServicioPreventa(db);
        var o = await preventa.GuardarOportunidadAsync(new OportunidadVenta { Titulo = "Equipos", ClienteNombre = "acme" }, usuario);
        // CreadoEn is read from a fresh context so the later comparison uses the saved value.
        var creada = (await Contexto().Oportunidades.SingleAsync(x => x.Id == o.Id)).CreadoEn;
        // The screen saves an edited copy, which carries no CreadoEn.
        await new ServicioPreventa(Contexto()).GuardarOportunidadAsync(new OportunidadVenta
        {
            Id = o.Id, Numero = o.Numero, Fecha = o.Fecha, ClienteNombre = o.ClienteNombre, Titulo = "Equipos y soporte",
            Etapa = o.Etapa, Probabilidad = o.Probabilidad, ResponsableId = o.ResponsableId, CreadoPor = o.CreadoPor,
        }, usuario);
        // The edited copy carried no CreadoEn, yet the saved row keeps the original one while the
        // title changes.
        var editada = await Contexto().Oportunidades.SingleAsync(x => x.Id == o.Id);
        Assert.Equal(("Equipos y soporte", creada), (editada.Titulo, editada.CreadoEn));

        var c = await preventa.GuardarContratoAsync(new Contrato
        {
            ClienteNombre = "acme", Objeto = "Soporte", FechaFirma = new(2026, 1, 1),
            FechaInicio = new(2026, 1, 1), FechaFin = new(2026, 12, 31), Monto = 100m,
        }, usuario);
        // With both arguments null, the renewal is expected to repeat the same term: start and end
        // each move one year forward.
        await new ServicioPreventa(Contexto()).RenovarAsync(c.Id, null, null);
        var renovado = await Contexto().Contratos.SingleAsync(x => x.Id == c.Id);
        Assert.Equal((new DateOnly(2027, 1, 1), new DateOnly(2027, 12, 31)), (renovado.FechaInicio, renovado.FechaFin));
    }

    [Fact]
    public async Task UnComponenteDeKit_NoSeVuelveKit()
    {
        var catalogo = new ServicioCatalogoAvanzado(db);
        var pieza = await ProductoAsync("PZA");
        // A null result means the kit was saved; otherwise the method returns an error text.
        Assert.Null(await catalogo.GuardarKitAsync((await ProductoAsync("CMB")).Id, [new ComponenteIngresado(pieza.Id, 2)]));

        // PZA is already a component of CMB, so making it a kit of its own is refused with that
        // message.
        Assert.Contains("componente de otro kit",
            await catalogo.GuardarKitAsync(pieza.Id, [new ComponenteIngresado((await ProductoAsync("OTR")).Id, 1)]));
    }

    [Fact]
    public async Task CobroDeSuscripcion_GuardaSuPrecioAunqueLaVentaLleveMas()
    {
        var cliente = new Cliente { NumDoc = "45678912", NombreRazonSocial = "ANA TORRES" };
        var plan = new PlanSuscripcion { Nombre = "MENSUALIDAD", Precio = 50m };
        db.Clientes.Add(cliente);
        db.PlanesSuscripcion.Add(plan);
        await db.SaveChangesAsync();
        var suscripciones = new ServicioSuscripciones(db);
        var s = await suscripciones.SuscribirAsync(cliente.Id, plan.Id, new DateOnly(2026, 7, 1), null, null, null, usuario);
        var carrito = new CarritoVenta(new CalculadoraTributaria(cfg.Parametros)) { TipoComprobante = TipoComprobante.NotaVenta };
        // The subscription charge goes into the cart next to a regular product, so the sale total
        // exceeds the plan price, yet the recorded charge must stay at the plan's 50.
        await suscripciones.CargarEnCarritoAsync(s.Id, carrito);
        carrito.Agregar(ServicioProductos.AVenta(await ProductoAsync("LIB", stock: 1)), 1);

        var ventas = new ServicioVentas(db);
        await ventas.RegistrarAsync(carrito, [new PagoIngresado(MedioPago.Efectivo, carrito.Totales.Total)],
            (await ventas.SesionAbiertaAsync(usuario)).Id, usuario, cfg.SerieNotaVenta);

        Assert.Equal(50m, Assert.Single(await suscripciones.CobrosAsync(s.Id)).Monto);
    }

    [Fact]
    public async Task RestaurarElRespaldoMasViejo_DeUnaCarpetaLlena()
    {
        var ruta = Path.Combine(carpeta, "pv.db");
        var antes = Path.Combine(carpeta, "respaldos", "antes-de-restaurar");
        var elegido = Path.Combine(antes, "puntoventa_20000101_000000.db");
        // Respaldar returns the backup it wrote into the antes-de-restaurar folder, which is
        // renamed to the oldest-looking timestamp.
        File.Move(ServicioRespaldo.Respaldar(ruta, antes), elegido);
        // Copies numbered 01 up to Conservar - 1 fill the folder to Conservar files, all newer by
        // name than the chosen one.
        for (var i = 1; i < ServicioRespaldo.Conservar; i++)
            File.Copy(elegido, Path.Combine(antes, $"puntoventa_20000101_0000{i:00}.db"));
        // NUEVO is added after the backup, so its absence once restored shows that the database
        // file was replaced by the backup's contents.
        await ProductoAsync("NUEVO");

        ServicioRespaldo.Restaurar(elegido, ruta, Path.Combine(carpeta, "respaldos"));

        Assert.False(await Contexto().Productos.AnyAsync(x => x.CodigoInterno == "NUEVO"));
    }

    [Fact]
    public async Task AsientoQueNoCuadra_SeRechaza()
    {
        var contabilidad = new ServicioContabilidad(db, cfg);
        var hoy = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            contabilidad.RegistrarAsientoAsync(hoy, "ajuste", [("6599", 100m, 0m), ("1011", 0m, 90m)], usuario));
        Assert.Contains("no cuadra", ex.Message);
        Assert.False(await db.AsientosManuales.AnyAsync());

        // The balanced 100/100 entry is saved, listed with its AsientoManualId, and gone from the
        // list once annulled.
        var a = await contabilidad.RegistrarAsientoAsync(hoy, "ajuste", [("6599", 100m, 0m), ("1011", 0m, 100m)], usuario);
        Assert.Equal(a.Id, Assert.Single(await contabilidad.AsientosAsync(hoy, hoy, true)).AsientoManualId);
        await contabilidad.AnularAsientoAsync(a.Id);
        Assert.Empty(await contabilidad.AsientosAsync(hoy, hoy, true));
    }
}
