/*
 * Defines the Entity Framework Core context for a SQLite point-of-sale database. CrearOpciones
 * builds the connection options. OnModelCreating registers every concrete EntidadBase subclass by
 * reflection, then adds indexes and relationships and forces Restrict on all foreign keys. It then
 * rewrites table, column and index names to snake_case and attaches scaled converters to decimals.
 * SellarFechas runs inside both SaveChanges overrides, so every save stamps creation and update
 * times on tracked EntidadBase entries before EF writes them, and SnakeCase is the one naming
 * routine behind the table, column and index conventions.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;

namespace PuntoVenta.Data;

/// <summary>
/// All configuration lives in OnModelCreating and the save overrides; there is no OnConfiguring, so
/// the provider and interceptors come only from the options given to the constructor.
/// </summary>
public class PuntoVentaDbContext : DbContext
{
    /// <summary>
    /// Pass options from CrearOpciones, or built the same way, so that SQLite and the open-time
    /// interceptor are both set on the context.
    /// </summary>
    public PuntoVentaDbContext(DbContextOptions<PuntoVentaDbContext> options) : base(options) { }

    // Un DbSet por cada entidad persistente (catálogos, transaccional y secundarias).
    public DbSet<Categoria> Categorias => Set<Categoria>();
    /// <summary>
    /// Each set is an expression-bodied property that calls Set&lt;T&gt;() on every access, so
    /// nothing is cached on the context; the model itself comes from reflection in OnModelCreating,
    /// and the sets only give typed access.
    /// </summary>
    public DbSet<Producto> Productos => Set<Producto>();
    public DbSet<ProductoCodigo> ProductoCodigos => Set<ProductoCodigo>();
    public DbSet<Lote> Lotes => Set<Lote>();
    public DbSet<Venta> Ventas => Set<Venta>();
    public DbSet<VentaDetalle> VentaDetalles => Set<VentaDetalle>();
    public DbSet<Pago> Pagos => Set<Pago>();
    public DbSet<Comprobante> Comprobantes => Set<Comprobante>();
    public DbSet<Correlativo> Correlativos => Set<Correlativo>();
    public DbSet<CajaSesion> CajaSesiones => Set<CajaSesion>();
    public DbSet<MovimientoCaja> MovimientosCaja => Set<MovimientoCaja>();
    public DbSet<Gasto> Gastos => Set<Gasto>();
    public DbSet<Proveedor> Proveedores => Set<Proveedor>();
    public DbSet<Compra> Compras => Set<Compra>();
    public DbSet<CompraDetalle> CompraDetalles => Set<CompraDetalle>();
    public DbSet<Kardex> Kardex => Set<Kardex>();
    public DbSet<Cliente> Clientes => Set<Cliente>();
    public DbSet<CreditoMovimiento> CreditoMovimientos => Set<CreditoMovimiento>();
    public DbSet<Usuario> Usuarios => Set<Usuario>();
    public DbSet<Configuracion> Configuraciones => Set<Configuracion>();
    public DbSet<Auditoria> Auditorias => Set<Auditoria>();
    public DbSet<UsuarioPermiso> UsuarioPermisos => Set<UsuarioPermiso>();
    public DbSet<ComprobanteDetalle> ComprobanteDetalles => Set<ComprobanteDetalle>();
    public DbSet<PagoCompra> PagosCompra => Set<PagoCompra>();
    public DbSet<ResumenSunat> ResumenesSunat => Set<ResumenSunat>();
    public DbSet<ResumenSunatDetalle> ResumenSunatDetalles => Set<ResumenSunatDetalle>();
    public DbSet<Cotizacion> Cotizaciones => Set<Cotizacion>();
    public DbSet<VentaDetalleLote> VentaDetalleLotes => Set<VentaDetalleLote>();
    public DbSet<GuiaRemision> GuiasRemision => Set<GuiaRemision>();
    public DbSet<ComprobanteRetencion> ComprobantesRetencion => Set<ComprobanteRetencion>();
    public DbSet<GuiaRemisionDetalle> GuiaRemisionDetalles => Set<GuiaRemisionDetalle>();
    public DbSet<CotizacionDetalle> CotizacionDetalles => Set<CotizacionDetalle>();
    public DbSet<CuentaFinanciera> CuentasFinancieras => Set<CuentaFinanciera>();
    public DbSet<MovimientoFinanciero> MovimientosFinancieros => Set<MovimientoFinanciero>();

    // Restaurante.
    public DbSet<MesaRestaurante> MesasRestaurante => Set<MesaRestaurante>();
    public DbSet<Comanda> Comandas => Set<Comanda>();
    public DbSet<ComandaDetalle> ComandaDetalles => Set<ComandaDetalle>();
    public DbSet<ReglaComision> ReglasComision => Set<ReglaComision>();
    public DbSet<LiquidacionComision> LiquidacionesComision => Set<LiquidacionComision>();
    public DbSet<CuentaContable> CuentasContables => Set<CuentaContable>();
    public DbSet<AsientoManual> AsientosManuales => Set<AsientoManual>();
    public DbSet<AsientoManualLinea> AsientoManualLineas => Set<AsientoManualLinea>();
    public DbSet<Receta> Recetas => Set<Receta>();
    public DbSet<RecetaInsumo> RecetaInsumos => Set<RecetaInsumo>();
    public DbSet<OrdenProduccion> OrdenesProduccion => Set<OrdenProduccion>();
    public DbSet<Expediente> Expedientes => Set<Expediente>();
    public DbSet<ExpedienteMovimiento> ExpedienteMovimientos => Set<ExpedienteMovimiento>();
    public DbSet<Habitacion> Habitaciones => Set<Habitacion>();
    public DbSet<Estadia> Estadias => Set<Estadia>();
    public DbSet<EstadiaConsumo> EstadiaConsumos => Set<EstadiaConsumo>();
    public DbSet<PlanSuscripcion> PlanesSuscripcion => Set<PlanSuscripcion>();
    public DbSet<Suscripcion> Suscripciones => Set<Suscripcion>();
    public DbSet<SuscripcionCobro> SuscripcionCobros => Set<SuscripcionCobro>();
    public DbSet<ProductoPresentacion> ProductoPresentaciones => Set<ProductoPresentacion>();
    public DbSet<OrdenCompra> OrdenesCompra => Set<OrdenCompra>();
    public DbSet<OrdenCompraDetalle> OrdenCompraDetalles => Set<OrdenCompraDetalle>();
    public DbSet<OrdenServicio> OrdenesServicio => Set<OrdenServicio>();
    public DbSet<KitComponente> KitComponentes => Set<KitComponente>();
    public DbSet<Almacen> Almacenes => Set<Almacen>();
    public DbSet<StockAlmacen> StocksAlmacen => Set<StockAlmacen>();
    public DbSet<Traslado> Traslados => Set<Traslado>();
    public DbSet<TrasladoDetalle> TrasladoDetalles => Set<TrasladoDetalle>();
    public DbSet<MovimientoAlmacen> MovimientosAlmacen => Set<MovimientoAlmacen>();
    public DbSet<ProductoSerie> ProductoSeries => Set<ProductoSerie>();
    public DbSet<DevolucionProveedor> DevolucionesProveedor => Set<DevolucionProveedor>();
    public DbSet<DevolucionProveedorDetalle> DevolucionProveedorDetalles => Set<DevolucionProveedorDetalle>();
    public DbSet<TipoCliente> TiposCliente => Set<TipoCliente>();
    public DbSet<SolicitudCotizacionCompra> SolicitudesCotizacion => Set<SolicitudCotizacionCompra>();
    public DbSet<SolicitudCotizacionDetalle> SolicitudCotizacionDetalles => Set<SolicitudCotizacionDetalle>();
    public DbSet<OfertaProveedor> OfertasProveedor => Set<OfertaProveedor>();
    public DbSet<OfertaProveedorDetalle> OfertaProveedorDetalles => Set<OfertaProveedorDetalle>();
    public DbSet<ActivoFijo> ActivosFijos => Set<ActivoFijo>();
    public DbSet<PrestamoBancario> PrestamosBancarios => Set<PrestamoBancario>();
    public DbSet<CuotaPrestamo> CuotasPrestamo => Set<CuotaPrestamo>();
    public DbSet<Transportista> Transportistas => Set<Transportista>();
    public DbSet<Conductor> Conductores => Set<Conductor>();
    public DbSet<Vehiculo> Vehiculos => Set<Vehiculo>();
    public DbSet<OportunidadVenta> Oportunidades => Set<OportunidadVenta>();
    public DbSet<ActividadOportunidad> ActividadesOportunidad => Set<ActividadOportunidad>();
    public DbSet<Contrato> Contratos => Set<Contrato>();
    public DbSet<Maquina> Maquinas => Set<Maquina>();
    public DbSet<Operario> Operarios => Set<Operario>();
    public DbSet<EmbalajeProduccion> Embalajes => Set<EmbalajeProduccion>();
    public DbSet<TipoTramite> TiposTramite => Set<TipoTramite>();
    public DbSet<ListaPrecio> ListasPrecio => Set<ListaPrecio>();
    public DbSet<ListaPrecioItem> ListaPrecioItems => Set<ListaPrecioItem>();
    public DbSet<OrdenServicioDetalle> OrdenServicioDetalles => Set<OrdenServicioDetalle>();
    public DbSet<OrdenServicioEvento> OrdenServicioEventos => Set<OrdenServicioEvento>();
    public DbSet<CatalogoDigemid> CatalogoDigemid => Set<CatalogoDigemid>();
    public DbSet<MovimientoPuntos> MovimientosPuntos => Set<MovimientoPuntos>();
    public DbSet<MovimientoMonedero> MovimientosMonedero => Set<MovimientoMonedero>();
    public DbSet<TarjetaRegalo> TarjetasRegalo => Set<TarjetaRegalo>();
    public DbSet<PromocionDescuento> PromocionesDescuento => Set<PromocionDescuento>();
    public DbSet<ReglaBono> ReglasBono => Set<ReglaBono>();
    public DbSet<LiquidacionBono> LiquidacionesBono => Set<LiquidacionBono>();

    /// <param name="rutaBaseDatos">
    /// RUTA COMPLETA del archivo .db (ej. "C:\...\puntoventa.db"). Cada llamante
    /// debe pasar una ruta absoluta y de su propiedad.
    /// </param>
    public static DbContextOptions<PuntoVentaDbContext> CrearOpciones(string rutaBaseDatos)
    {
        // A fresh builder per call, so each options object gets its own interceptor instance and
        // nothing is shared between databases opened at different paths.
        var ob = new DbContextOptionsBuilder<PuntoVentaDbContext>();
        // The path goes unchanged to ConexionSqlite.CadenaConexion to form the SQLite connection
        // string; no check on the path is made here.
        ob.UseSqlite(ConexionSqlite.CadenaConexion(rutaBaseDatos));
        ob.AddInterceptors(new ConexionSqlite.PragmasAlAbrir());
        return ob.Options;
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Registra como entidades solo las clases reales que hereden de EntidadBase
        // (filtra el EntidadBase en sí y cualquier tipo abstracto intermedio).
        var tiposEntidad = typeof(EntidadBase).Assembly.GetTypes()
            .Where(t => t != null && t.IsClass && !t.IsAbstract && t.IsSubclassOf(typeof(EntidadBase)));
        // Registering by reflection turns a new concrete subclass of EntidadBase in the same
        // assembly into a table even without a DbSet, while subclasses in other assemblies are not
        // picked up; IsSubclassOf also matches indirect subclasses, so classes below an abstract
        // intermediate are included.
        foreach (var tipo in tiposEntidad)
            modelBuilder.Entity(tipo);

        // Producto is configured in several separate Entity<Producto> calls in this method; EF
        // merges them into one entity type, so the indexes and relationships from every call apply
        // together.
        modelBuilder.Entity<Producto>(e =>
        {
            // SQLite treats NULLs as distinct in a unique index, so if this column allows null,
            // several products without a barcode do not collide.
            e.HasIndex(p => p.CodigoBarras).IsUnique();
            e.HasIndex(p => p.CodigoInterno);
            e.HasIndex(p => p.NombreNormalizado);
            e.HasIndex(p => p.CategoriaId);
            // These lengths are model metadata; SQLite does not enforce declared text lengths on
            // its own.
            e.Property(p => p.Nombre).HasMaxLength(200);
            e.Property(p => p.UnidadMedida).HasMaxLength(3);
            e.Property(p => p.AfectacionIgv).HasMaxLength(2);
        });
        // Alternative codes are unique across all products, so a scanned code matches at most one
        // ProductoCodigo row.
        modelBuilder.Entity<ProductoCodigo>()
            .HasIndex(c => c.Codigo).IsUnique();
        modelBuilder.Entity<Lote>(e =>
        {
            // ProductoId first and Vencimiento second serves one product's lots filtered or
            // ordered by expiry; the single-column Vencimiento index below covers expiry across
            // all products.
            e.HasIndex(l => new { l.ProductoId, l.Vencimiento });
            // Un mismo número de lote no puede repetirse dentro del mismo producto.
            e.HasIndex(l => new { l.ProductoId, l.Numero }).IsUnique();
            e.HasIndex(l => l.Vencimiento);
        });
        // Index on the link to VentaDetalle, so the lots consumed by one sale line are found
        // without a scan.
        modelBuilder.Entity<VentaDetalleLote>().HasIndex(v => v.VentaDetalleId);
        modelBuilder.Entity<ComprobanteRetencion>(e =>
        {
            // Tipo, Serie and Correlativo together identify a retention document; a second row
            // with the same triple makes SaveChanges fail.
            e.HasIndex(r => new { r.Tipo, r.Serie, r.Correlativo }).IsUnique();
            // El worker SUNAT consulta "pendientes vencidos": estado + próximo intento.
            e.HasIndex(r => new { r.EstadoSunat, r.ProximoIntentoEn });
            e.HasMany(r => r.Detalles).WithOne(d => d.ComprobanteRetencion)
                .HasForeignKey(d => d.ComprobanteRetencionId);
        });
        modelBuilder.Entity<Comprobante>()
            .HasIndex(c => c.EstadoAnulacion);
        modelBuilder.Entity<CuentaFinanciera>()
            .HasIndex(c => c.Nombre).IsUnique();
        modelBuilder.Entity<MovimientoFinanciero>(e =>
        {
            e.HasIndex(m => new { m.CuentaId, m.Fecha });
            // TransferenciaId is not unique, so several movements may share one id and can be
            // fetched together through this index.
            e.HasIndex(m => m.TransferenciaId);
        });
        modelBuilder.Entity<MesaRestaurante>().HasIndex(m => m.Nombre).IsUnique();
        modelBuilder.Entity<Comanda>(e =>
        {
            // Comanda numbers are unique; a duplicate Numero makes the save fail with a constraint
            // error.
            e.HasIndex(c => c.Numero).IsUnique();
            // Estado comes first, so this index serves filters on state alone or on state plus
            // table, but not on MesaId alone.
            e.HasIndex(c => new { c.Estado, c.MesaId });
            e.HasMany(c => c.Detalles).WithOne(d => d.Comanda)
                .HasForeignKey(d => d.ComandaId);
        });
        // Cocina KDS: listar por estado y antigüedad para la pantalla de cocina.
        modelBuilder.Entity<ComandaDetalle>()
            .HasIndex(d => new { d.Estado, d.EnviadoEn });
        modelBuilder.Entity<CuentaContable>()
            .HasIndex(c => c.Codigo).IsUnique();
        modelBuilder.Entity<Receta>()
            .HasMany(r => r.Insumos).WithOne(i => i.Receta)
            .HasForeignKey(i => i.RecetaId);
        modelBuilder.Entity<OrdenProduccion>(e =>
        {
            e.HasIndex(o => o.Numero).IsUnique();
            e.HasMany(o => o.Insumos).WithOne(i => i.OrdenProduccion)
                .HasForeignKey(i => i.OrdenProduccionId);
        });
        modelBuilder.Entity<Expediente>(e =>
        {
            // Numero is unique only within a year: the pair (Anio, Numero) is unique, so number 1
            // may appear once in each year.
            e.HasIndex(x => new { x.Anio, x.Numero }).IsUnique();
            e.HasIndex(x => new { x.Estado, x.AreaActual });
            e.HasMany(x => x.Movimientos).WithOne(m => m.Expediente)
                .HasForeignKey(m => m.ExpedienteId);
        });
        modelBuilder.Entity<Habitacion>()
            .HasIndex(h => h.Numero).IsUnique();
        // Links each ProductoPresentacion to its Producto through ProductoId, with Presentaciones
        // as the collection on the product.
        modelBuilder.Entity<Producto>()
            .HasMany(p => p.Presentaciones).WithOne(x => x.Producto)
            .HasForeignKey(x => x.ProductoId);
        // Not unique: the same barcode may sit on several presentations, so a lookup by barcode
        // can return more than one row.
        modelBuilder.Entity<ProductoPresentacion>()
            .HasIndex(x => x.CodigoBarras);
        modelBuilder.Entity<OrdenCompra>(e =>
        {
            e.HasIndex(x => x.Numero).IsUnique();
            e.HasIndex(x => new { x.Estado, x.Fecha });
            e.HasMany(x => x.Detalles).WithOne(d => d.OrdenCompra)
                .HasForeignKey(d => d.OrdenCompraId);
        });
        modelBuilder.Entity<KitComponente>(e =>
        {
            // A kit and its parts are both Producto rows. KitId points at the kit and ComponenteId
            // at the part, so each of the two foreign keys to the same table needs its own
            // HasOne/HasForeignKey pair.
            e.HasOne(k => k.Kit).WithMany(p => p.Componentes)
                .HasForeignKey(k => k.KitId);
            // WithMany() without an argument leaves Producto with no navigation back to the kits
            // that use it as a component.
            e.HasOne(k => k.Componente).WithMany()
                .HasForeignKey(k => k.ComponenteId)
                .OnDelete(DeleteBehavior.Restrict);   // no borrar componentes usados en kits
        });
        modelBuilder.Entity<ListaPrecio>(e =>
        {
            e.HasIndex(l => l.Nombre).IsUnique();
            e.HasMany(l => l.Items).WithOne(i => i.ListaPrecio)
                .HasForeignKey(i => i.ListaPrecioId);
        });
        // A product may appear at most once per price list; a second item for the same pair fails
        // on save.
        modelBuilder.Entity<ListaPrecioItem>()
            .HasIndex(i => new { i.ListaPrecioId, i.ProductoId }).IsUnique();
        // Autocompletado de marca/laboratorio en altas y edición de productos.
        modelBuilder.Entity<Producto>().HasIndex(p => p.Marca);
        // Almacenes físicos y stock paralelo por almacén.
        modelBuilder.Entity<Almacen>().HasIndex(a => a.Nombre).IsUnique();
        // One stock row per warehouse and product pair; adjusting stock has to update the existing
        // row, since inserting another fails.
        modelBuilder.Entity<StockAlmacen>()
            .HasIndex(s => new { s.AlmacenId, s.ProductoId }).IsUnique();
        modelBuilder.Entity<Traslado>(e =>
        {
            e.HasIndex(t => t.Numero).IsUnique();
            // Origen and Destino both reference Almacen, so each relationship is bound to its own
            // navigation and key; WithMany() leaves Almacen without collections of transfers.
            e.HasOne(t => t.Origen).WithMany()
                .HasForeignKey(t => t.OrigenId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(t => t.Destino).WithMany()
                .HasForeignKey(t => t.DestinoId).OnDelete(DeleteBehavior.Restrict);
            e.HasMany(t => t.Detalles).WithOne(d => d.Traslado)
                .HasForeignKey(d => d.TrasladoId);
        });
        modelBuilder.Entity<MovimientoAlmacen>(e =>
        {
            // Kardex: correlativo legible único + consultas por fecha.
            e.HasIndex(m => m.Numero).IsUnique();
            e.HasIndex(m => m.Fecha);
            e.HasOne(m => m.Almacen).WithMany()
                .HasForeignKey(m => m.AlmacenId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(m => m.Producto).WithMany()
                .HasForeignKey(m => m.ProductoId).OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<ProductoSerie>(e =>
        {
            // Serial numbers are unique per product. The single-column Numero index below supports
            // searching a serial without knowing the product, and the VentaId index finds the
            // serials of one sale.
            e.HasIndex(s => new { s.ProductoId, s.Numero }).IsUnique();
            e.HasIndex(s => s.Numero);
            e.HasIndex(s => s.VentaId);
        });
        modelBuilder.Entity<DevolucionProveedor>(e =>
        {
            e.HasIndex(d => d.Numero).IsUnique();
            e.HasOne(d => d.Compra).WithMany()
                .HasForeignKey(d => d.CompraId).OnDelete(DeleteBehavior.Restrict);
            e.HasMany(d => d.Detalles).WithOne(x => x.DevolucionProveedor)
                .HasForeignKey(x => x.DevolucionProveedorId);
        });
        modelBuilder.Entity<TipoCliente>().HasIndex(t => t.Nombre).IsUnique();
        modelBuilder.Entity<SolicitudCotizacionCompra>(e =>
        {
            e.HasIndex(s => s.Numero).IsUnique();
            e.HasOne(s => s.OrdenCompra).WithMany()
                .HasForeignKey(s => s.OrdenCompraId).OnDelete(DeleteBehavior.Restrict);
            e.HasMany(s => s.Detalles).WithOne(d => d.Solicitud)
                .HasForeignKey(d => d.SolicitudId);
            e.HasMany(s => s.Ofertas).WithOne(o => o.Solicitud)
                .HasForeignKey(o => o.SolicitudId);
        });
        modelBuilder.Entity<OfertaProveedor>(e =>
        {
            // A supplier can hold only one offer per solicitation; a second offer from the same
            // supplier is rejected on save.
            e.HasIndex(o => new { o.SolicitudId, o.ProveedorId }).IsUnique();
            e.HasMany(o => o.Detalles).WithOne(d => d.Oferta)
                .HasForeignKey(d => d.OfertaId);
        });
        modelBuilder.Entity<OfertaProveedorDetalle>(e =>
        {
            // HasOne with only a type and no navigation creates the foreign key from each offer
            // line to its solicitation line without adding navigation properties to either class.
            e.HasOne<SolicitudCotizacionDetalle>().WithMany()
                .HasForeignKey(d => d.SolicitudDetalleId).OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<ActivoFijo>().HasIndex(a => a.Codigo).IsUnique();
        modelBuilder.Entity<PrestamoBancario>(e =>
        {
            e.HasOne(p => p.Cuenta).WithMany()
                .HasForeignKey(p => p.CuentaId).OnDelete(DeleteBehavior.Restrict);
            e.HasMany(p => p.Cuotas).WithOne(c => c.Prestamo)
                .HasForeignKey(c => c.PrestamoId);
        });
        // Quota numbers repeat across loans but are unique inside one loan.
        modelBuilder.Entity<CuotaPrestamo>()
            .HasIndex(c => new { c.PrestamoId, c.Numero }).IsUnique();
        modelBuilder.Entity<Transportista>().HasIndex(t => t.Ruc).IsUnique();
        // Uniqueness covers document type plus number, so the same number under another document
        // type is accepted.
        modelBuilder.Entity<Conductor>()
            .HasIndex(c => new { c.TipoDoc, c.NumDoc }).IsUnique();
        modelBuilder.Entity<Vehiculo>().HasIndex(v => v.Placa).IsUnique();
        modelBuilder.Entity<OportunidadVenta>(e =>
        {
            e.HasIndex(o => o.Numero).IsUnique();
            e.HasIndex(o => o.Etapa);
            e.HasOne(o => o.Cliente).WithMany()
                .HasForeignKey(o => o.ClienteId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(o => o.Responsable).WithMany()
                .HasForeignKey(o => o.ResponsableId).OnDelete(DeleteBehavior.Restrict);
            e.HasMany(o => o.Actividades).WithOne(a => a.Oportunidad)
                .HasForeignKey(a => a.OportunidadId);
        });
        modelBuilder.Entity<Maquina>().HasIndex(m => m.Nombre).IsUnique();
        modelBuilder.Entity<TipoTramite>().HasIndex(t => t.Nombre).IsUnique();
        modelBuilder.Entity<OrdenProduccion>()
            .HasOne(o => o.Maquina).WithMany()
            .HasForeignKey(o => o.MaquinaId).OnDelete(DeleteBehavior.SetNull);
        modelBuilder.Entity<OrdenProduccion>()
            .HasOne(o => o.Operario).WithMany()
            .HasForeignKey(o => o.OperarioId).OnDelete(DeleteBehavior.SetNull);
        modelBuilder.Entity<EmbalajeProduccion>()
            .HasOne(e => e.Operario).WithMany()
            .HasForeignKey(e => e.OperarioId).OnDelete(DeleteBehavior.SetNull);
        modelBuilder.Entity<Contrato>(e =>
        {
            e.HasIndex(c => c.Numero).IsUnique();
            e.HasOne(c => c.Cliente).WithMany()
                .HasForeignKey(c => c.ClienteId).OnDelete(DeleteBehavior.SetNull);
        });
        modelBuilder.Entity<Cliente>()
            .HasOne(c => c.TipoCliente).WithMany()
            .HasForeignKey(c => c.TipoClienteId).OnDelete(DeleteBehavior.SetNull);
        modelBuilder.Entity<OrdenServicio>(e =>
        {
            e.HasIndex(x => x.Numero).IsUnique();
            e.HasIndex(x => x.Estado);
            e.HasMany(x => x.Detalles).WithOne(d => d.OrdenServicio)
                .HasForeignKey(d => d.OrdenServicioId);
            e.HasMany(x => x.Eventos).WithOne(d => d.OrdenServicio)
                .HasForeignKey(d => d.OrdenServicioId);
        });
        modelBuilder.Entity<CatalogoDigemid>(e =>
        {
            e.HasIndex(x => x.Codigo);
            e.HasIndex(x => x.NombreComercial);
        });
        // Two calls on the same entity create two distinct indexes: (ClienteId, Fecha) for a
        // client's history by date, and VentaId for the movements of one sale; MovimientoMonedero
        // below repeats the same pair.
        modelBuilder.Entity<MovimientoPuntos>()
            .HasIndex(x => new { x.ClienteId, x.Fecha });
        modelBuilder.Entity<MovimientoPuntos>()
            .HasIndex(x => x.VentaId);
        modelBuilder.Entity<MovimientoMonedero>()
            .HasIndex(x => new { x.ClienteId, x.Fecha });
        modelBuilder.Entity<MovimientoMonedero>()
            .HasIndex(x => x.VentaId);
        modelBuilder.Entity<TarjetaRegalo>()
            .HasIndex(x => x.Codigo).IsUnique();
        modelBuilder.Entity<Estadia>(e =>
        {
            e.HasIndex(x => x.Numero).IsUnique();
            e.HasIndex(x => new { x.HabitacionId, x.Estado });
            e.HasMany(x => x.Consumos).WithOne(c => c.Estadia)
                .HasForeignKey(c => c.EstadiaId);
        });
        modelBuilder.Entity<Suscripcion>(e =>
        {
            // Estado first and ProximoCobro second lets subscriptions be filtered by state and
            // then read in due-date order.
            e.HasIndex(x => new { x.Estado, x.ProximoCobro });
            e.HasMany(x => x.Cobros).WithOne(c => c.Suscripcion)
                .HasForeignKey(c => c.SuscripcionId);
        });
        modelBuilder.Entity<LiquidacionComision>()
            .HasIndex(l => new { l.UsuarioId, l.Desde });
        modelBuilder.Entity<AsientoManual>(e =>
        {
            e.HasIndex(a => a.Fecha);
            e.HasMany(a => a.Lineas).WithOne(l => l.AsientoManual)
                .HasForeignKey(l => l.AsientoManualId);
        });
        modelBuilder.Entity<GuiaRemision>(e =>
        {
            // Guides keep their own (Serie, Correlativo) uniqueness, separate from the (Tipo,
            // Serie, Correlativo) index on Comprobante.
            e.HasIndex(g => new { g.Serie, g.Correlativo }).IsUnique();
            e.HasIndex(g => new { g.EstadoSunat, g.ProximoIntentoEn });
            e.HasIndex(g => g.FechaEmision);
            e.HasMany(g => g.Detalles).WithOne(d => d.GuiaRemision)
                .HasForeignKey(d => d.GuiaRemisionId);
        });
        modelBuilder.Entity<Producto>()
            .HasIndex(p => p.CodigoDigemid);
        modelBuilder.Entity<Venta>(e =>
        {
            // NumeroInterno is unique per sale; the other three indexes back filters by date, cash
            // session and client.
            e.HasIndex(v => v.NumeroInterno).IsUnique();
            e.HasIndex(v => v.FechaHora);
            e.HasIndex(v => v.CajaSesionId);
            e.HasIndex(v => v.ClienteId);
        });
        modelBuilder.Entity<VentaDetalle>()
            .HasIndex(d => d.ProductoId);
        modelBuilder.Entity<Comprobante>(e =>
        {
            // This second Comprobante configuration adds to the earlier one, so the
            // EstadoAnulacion index stays alongside these.
            e.HasIndex(c => new { c.Tipo, c.Serie, c.Correlativo }).IsUnique();
            e.HasIndex(c => c.VentaId);
            // El worker SUNAT consulta "pendientes vencidos": estado + próximo intento.
            e.HasIndex(c => new { c.EstadoSunat, c.ProximoIntentoEn });
            // Comprobante de referencia de NC/ND (Catálogo SUNAT 09): autojoin.
            e.HasOne<Comprobante>().WithMany()
                .HasForeignKey(c => c.ComprobanteReferenciaId)
                .OnDelete(DeleteBehavior.Restrict);
            // The self-reference above has no navigation, so a note stores only
            // ComprobanteReferenciaId; this index finds the notes that point at one document.
            e.HasIndex(c => c.ComprobanteReferenciaId);
            e.HasMany(c => c.Detalles).WithOne(d => d.Comprobante)
                .HasForeignKey(d => d.ComprobanteId);
        });
        // Exactly one counter row per (Tipo, Serie); two inserts of the same series cannot both
        // succeed.
        modelBuilder.Entity<Correlativo>()
            .HasIndex(c => new { c.Tipo, c.Serie }).IsUnique();
        modelBuilder.Entity<CajaSesion>()
            .HasIndex(c => new { c.Estado, c.UsuarioId });
        modelBuilder.Entity<MovimientoCaja>()
            .HasIndex(m => m.CajaSesionId);
        modelBuilder.Entity<Gasto>()
            .HasIndex(g => g.CajaSesionId);
        modelBuilder.Entity<Proveedor>()
            .HasIndex(p => p.Ruc).IsUnique();
        modelBuilder.Entity<Compra>(e =>
        {
            // Purchases are unique per supplier, document type, series and number, so the same
            // series and number from two suppliers are both allowed, while a repeat from the same
            // supplier is rejected.
            e.HasIndex(c => new { c.ProveedorId, c.TipoComprobante, c.Serie, c.Numero }).IsUnique();
            e.HasIndex(c => c.Fecha);
            e.HasIndex(c => c.EstadoPago);
        });
        modelBuilder.Entity<PagoCompra>()
            .HasIndex(p => p.CompraId);
        modelBuilder.Entity<Gasto>()
            .HasIndex(g => g.Fecha);
        // ProductoId first and Id second, so the rows of one product come out of this index in Id
        // order.
        modelBuilder.Entity<Kardex>()
            .HasIndex(k => new { k.ProductoId, k.Id });
        modelBuilder.Entity<Cliente>()
            .HasIndex(c => new { c.TipoDoc, c.NumDoc }).IsUnique();
        modelBuilder.Entity<CreditoMovimiento>()
            .HasIndex(c => c.ClienteId);
        modelBuilder.Entity<Usuario>(e =>
        {
            // The explicit name is set before AplicarConvenciones runs, and because it now differs
            // from the property name, the snake_case pass leaves it as "usuario".
            e.Property(u => u.NombreUsuario).HasColumnName("usuario");
            e.HasIndex(u => u.NombreUsuario).IsUnique();
        });
        modelBuilder.Entity<Configuracion>()
            .HasIndex(c => c.Clave).IsUnique();
        modelBuilder.Entity<Auditoria>()
            .HasIndex(a => new { a.Tabla, a.RegistroId });
        // A permission can be granted once per user; granting it again fails on save.
        modelBuilder.Entity<UsuarioPermiso>()
            .HasIndex(p => new { p.UsuarioId, p.Permiso }).IsUnique();
        // Resúmenes SUNAT: el índice único por archivo es una red extra
        // (el correlativo lo garantiza igual).
        modelBuilder.Entity<ResumenSunat>(e =>
        {
            e.HasIndex(r => r.NombreArchivo).IsUnique();
            e.HasIndex(r => new { r.Tipo, r.FechaGeneracion, r.Correlativo }).IsUnique();
            // El worker SUNAT consulta "pendientes vencidos": estado + próximo intento.
            e.HasIndex(r => new { r.EstadoSunat, r.ProximoIntentoEn });
        });
        modelBuilder.Entity<ResumenSunatDetalle>()
            .HasIndex(d => d.ComprobanteId);
        modelBuilder.Entity<Cotizacion>(e =>
        {
            // Numbers are unique per Tipo, so two types may reuse the same Numero.
            e.HasIndex(c => new { c.Tipo, c.Numero }).IsUnique();
            e.HasIndex(c => new { c.Estado, c.Fecha });
            e.HasIndex(c => c.VentaId);
            e.HasMany(c => c.Detalles).WithOne(d => d.Cotizacion)
                .HasForeignKey(d => d.CotizacionId);
        });

        // NUNCA borrar registros: toda relación de FK usa Restrict (falla antes de
        // dejar un registro huérfano), incluso las configuradas arriba con otro
        // comportamiento. Las anulaciones son tipadas (Notas de Crédito), nunca
        // `delete` manual de filas de ventas/compras.
        foreach (var fk in modelBuilder.Model.GetEntityTypes().SelectMany(t => t.GetForeignKeys()))
            fk.DeleteBehavior = DeleteBehavior.Restrict;

        // Must run last: it reads column names to tell explicit ones apart, and it builds index
        // names from the final column names.
        AplicarConvenciones(modelBuilder);
    }

    /// <summary>
    /// Normaliza nombres: tablas y columnas en snake_case (LineExtension→line_extension,
    /// IdTributoIgv→id_tributo_igv, CreadoEn→creado_en). Corre después de configurar
    /// el modelo para no pisar columnas con nombre explícito (.HasColumnName).
    /// Índices con nombre ix_tabla_columnas. Decimales: escala fija para persistencia exacta.
    /// </summary>
    private static void AplicarConvenciones(ModelBuilder modelBuilder)
    {
        // Covers every entity type in the model, including those registered only through
        // reflection.
        foreach (var entidad in modelBuilder.Model.GetEntityTypes())
        {
            // Table names come from the CLR class name, not from the DbSet property:
            // VentaDetalleLote becomes venta_detalle_lote, although its set is called
            // VentaDetalleLotes.
            entidad.SetTableName(SnakeCase(entidad.ClrType.Name));
            foreach (var prop in entidad.GetProperties())
            {
                // The column name still equals the property name only when no HasColumnName was
                // applied; for example, CajaSesionId becomes caja_sesion_id.
                if (prop.GetColumnName() == prop.Name)
                    prop.SetColumnName(SnakeCase(prop.Name));
                // Todo decimal debe declarar su escala con [Decimales(n)] y se persiste
                // con ConvertidorDecimalEscalado. Sin atributo => falla al construir el modelo.
                var tipoProp = Nullable.GetUnderlyingType(prop.ClrType) ?? prop.ClrType;
                // decimal? is unwrapped to decimal for this check, so nullable decimals need the
                // attribute too.
                if (tipoProp == typeof(decimal))
                {
                    // PropertyInfo is null for a property with no CLR member, such as a shadow
                    // property; such a decimal finds no attribute and also throws.
                    var atributo = prop.PropertyInfo?.GetCustomAttribute<DecimalesAttribute>()
                        ?? throw new InvalidOperationException(
                            $"{entidad.ClrType.Name}.{prop.Name}: toda columna decimal debe declarar [Decimales(n)].");
                    // The original ClrType, nullable or not, is passed so the converter is built
                    // for the property's exact type.
                    prop.SetValueConverter(
                        ConvertidorDecimalEscalado.Crear(atributo.Cantidad, prop.ClrType));
                }
            }
            // Runs after every property of this entity has been renamed, so index names use
            // snake_case columns. Comprobante's (Tipo, Serie, Correlativo) index becomes
            // ix_comprobante_tipo_serie_correlativo, and Usuario's index becomes
            // ix_usuario_usuario.
            foreach (var idx in entidad.GetIndexes())
                idx.SetDatabaseName("ix_" + entidad.GetTableName() + "_"
                    + string.Join("_", idx.Properties.Select(p => p.GetColumnName())));
        }
    }

    /// <summary>Sella CreadoEn/ActualizadoEn en hora de Lima al guardar.</summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // Stamping runs before base.SaveChanges so the timestamps go into the same INSERT or
        // UPDATE; the parameterless SaveChanges of DbContext calls this overload, so it is covered
        // too.
        SellarFechas();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    /// <summary>Sella CreadoEn/ActualizadoEn en hora de Lima al guardar.</summary>
    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess,
        CancellationToken cancellationToken = default)
    {
        // Same order as the synchronous path; SellarFechas is synchronous and finishes before the
        // asynchronous save begins.
        SellarFechas();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    private void SellarFechas()
    {
        // One timestamp for the whole save, so every entity written in the same call gets the same
        // value.
        var ahora = PuntoVenta.Core.Peru.ConfiguracionRegional.AhoraLima();
        // Entries runs change detection when auto-detect is on, so entities edited without an
        // explicit Update are already Modified here; Deleted and Unchanged entries are left
        // untouched.
        foreach (var e in ChangeTracker.Entries<EntidadBase>())
        {
            if (e.State == EntityState.Added)
            {
                // Respeta CreadoEn si el llamador ya fijó uno; así una entidad
                // importada conserva su fecha. Solo se sobreescribe si el valor
                // es default — el único que nadie asignaría a propósito.
                if (e.Entity.CreadoEn == default)
                    e.Entity.CreadoEn = ahora;
                // ActualizadoEn copies CreadoEn rather than ahora, so a new row starts with equal
                // creation and update times, including an imported row with its own CreadoEn.
                e.Entity.ActualizadoEn = e.Entity.CreadoEn;
            }
            else if (e.State == EntityState.Modified)
            {
                // This runs on every modification, and any ActualizadoEn set by the caller is
                // overwritten. CreadoEn keeps its stored value, even when Update marked it modified.
                e.Entity.ActualizadoEn = ahora;
                e.Property(x => x.CreadoEn).IsModified = false;
            }
        }
    }

    internal static string SnakeCase(string nombre)
    {
        // The extra capacity is only a starting size for a few inserted underscores; the builder
        // grows if more are needed.
        var sb = new System.Text.StringBuilder(nombre.Length + 8);
        for (int i = 0; i < nombre.Length; i++)
        {
            var c = nombre[i];
            // char.IsUpper also matches non-ASCII capitals such as Ñ, which are lowered the same
            // way; digits and existing underscores take the else branch unchanged.
            if (char.IsUpper(c))
            {
                // An underscore goes before a capital that follows a lowercase letter (CreadoEn →
                // creado_en) or precedes one, which splits a run of capitals before its last
                // letter: SUNATResumen → sunat_resumen. The first character never gets one, and a
                // capital after a digit gets one only when a lowercase letter follows: Item2B →
                // item2b.
                if (i > 0 && (char.IsLower(nombre[i - 1])
                    || (i + 1 < nombre.Length && char.IsLower(nombre[i + 1]))))
                    sb.Append('_');
                sb.Append(char.ToLowerInvariant(c));
            }
            else
            {
                sb.Append(c);
            }
        }
        // Empty input returns an empty string; a null name throws at nombre.Length.
        return sb.ToString();
    }
}
