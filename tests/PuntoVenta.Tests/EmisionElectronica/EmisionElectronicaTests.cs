/*
 * Runs the electronic issuance queue against a ServidorSunat server listening on the loopback
 * address. PrepararAsync, also used by GuiaRemisionTests, starts the server on a free port, seeds
 * a database, writes a self-signed PFX and points the loaded settings at the server; LiberarAsync
 * tears these down. VenderAsync registers a two-unit sale and returns its Comprobante tracked by
 * _db, so the tests read the state that ProcesarAsync writes onto that same instance without
 * reloading it. The cases cover an accepted invoice and daily summary, a tampered signed XML, an
 * unreachable server with a retry schedule, cancellation through a comunicación de baja, and a
 * retention voucher.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Tributos;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;
using SunatStandIn;
using Xunit;

namespace PuntoVenta.Tests.EmisionElectronica;

/// <summary>
/// The SUNAT queue (ServicioEmisionElectronica, ServicioRetenciones.ProcesarAsync) against the
/// stand-in in stubs/SunatStandIn, on a database prepared by InicializadorBaseDatos.
/// </summary>
public sealed class EmisionElectronicaTests : IAsyncLifetime
{
    /// <summary>
    /// A GUID gives each test instance its own folder, which PrepararAsync creates.
    /// </summary>
    private readonly string _carpeta = Path.Combine(Path.GetTempPath(), "sunat-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// One HttpClient per instance; the services wrap it through their CrearCliente methods.
    /// </summary>
    private readonly HttpClient _http = new();
    private ServidorSunat _sunat = null!;
    private PuntoVentaDbContext _db = null!;
    private ConfiguracionSistema _cfg = null!;

    public async Task InitializeAsync() => (_sunat, _db, _cfg) = await PrepararAsync(_carpeta);

    public Task DisposeAsync() => LiberarAsync(_sunat, _db, _carpeta);

    /// <summary>
    /// The stand-in on a free 127.0.0.1 port, a database in carpeta prepared by InicializadorBaseDatos,
    /// and its settings with a self-signed test certificate and the send URL pointing at the stand-in.
    /// </summary>
    internal static async Task<(ServidorSunat, PuntoVentaDbContext, ConfiguracionSistema)> PrepararAsync(string carpeta)
    {
        Directory.CreateDirectory(carpeta);
        var url = $"http://127.0.0.1:{PuertoLibre()}";
        var sunat = ServidorSunat.Iniciar(url);
        var db = new PuntoVentaDbContext(PuntoVentaDbContext.CrearOpciones(Path.Combine(carpeta, "pv.db")));
        // Here the admin password passed to the seeder is "admin".
        await InicializadorBaseDatos.PrepararAsync(db, "admin");

        using var rsa = RSA.Create(2048);
        // The certificate is valid from a day ago to a year ahead, so it is already valid when the
        // services load it.
        using var certificado = new CertificateRequest("CN=EMPRESA DE PRUEBA", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        var pfx = Path.Combine(carpeta, "certificado.pfx");
        // The PFX password written here matches ClaveCertificado below.
        await File.WriteAllBytesAsync(pfx, certificado.Export(X509ContentType.Pfx, "clave"));

        // The settings are loaded after seeding and then changed only on this in-memory object,
        // which the tests hand to every service.
        var cfg = await ConfiguracionSistema.CargarAsync(db);
        cfg.Direccion = "AV. LOS INCAS 123";
        cfg.RutaCertificado = pfx;
        cfg.ClaveCertificado = "clave";
        cfg.UrlEnvioPersonalizada = url + "/ol-ti-itcpfegem-beta/billService";
        return (sunat, db, cfg);
    }

    internal static async Task LiberarAsync(ServidorSunat sunat, PuntoVentaDbContext db, string carpeta)
    {
        // The database is disposed and the server stopped before the pools are cleared and the
        // folder deleted, so no open handle is left on the files.
        await db.DisposeAsync();
        sunat.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(carpeta, true);
    }

    internal static int PuertoLibre()
    {
        // Port 0 lets the operating system pick a free port; the listener is stopped once its
        // number is read, leaving the port free for the caller.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return puerto;
    }

    private async Task<Usuario> AdminAsync() => await _db.Usuarios.FirstAsync(u => u.NombreUsuario == "admin");

    /// <summary>Two notebooks at 11.80 sold through ServicioVentas; a factura goes to SUNAT's own RUC.</summary>
    private async Task<Comprobante> VenderAsync(string tipo)
    {
        var producto = new Producto
        {
            CodigoInterno = "CUA01", Nombre = "CUADERNO", NombreNormalizado = "cuaderno",
            PrecioVenta = 11.80m, AfectacionIgv = "10", UnidadMedida = "NIU", ControlaStock = false,
        };
        _db.Productos.Add(producto);
        await _db.SaveChangesAsync();
        var carrito = new CarritoVenta(new CalculadoraTributaria(_cfg.Parametros))
        {
            TipoComprobante = tipo,
            Cliente = tipo == "01" ? new ClienteVenta(0, "6", "20131312955", "SUNAT", "AV. GARCILASO DE LA VEGA 1472") : null,
        };
        // Two units at 11.80 come to 23.60, the cash payment below; only a "01" sale gets a
        // client.
        carrito.Agregar(new ProductoVenta(producto.Id, "CUA01", "CUADERNO", "NIU", "10", 11.80m, false, 0) { ControlaStock = false }, 2);
        var admin = await AdminAsync();
        var ventas = new ServicioVentas(_db);
        var sesion = await ventas.SesionAbiertaAsync(admin.Id);
        var venta = await ventas.RegistrarAsync(carrito, [new PagoIngresado("efectivo", 23.60m)], sesion.Id, admin.Id,
            tipo == "01" ? _cfg.SerieFactura : _cfg.SerieBoleta);
        // The sale is read back through _db, so later processing updates this same tracked object.
        return await _db.Comprobantes.FirstAsync(c => c.Id == venta.ComprobanteId);
    }

    private async Task<string> ProcesarAsync()
    {
        var motor = new ServicioEmisionElectronica(_db, _cfg);
        // The certificate is disposed once the queue run ends.
        using var certificado = motor.CargarCertificado();
        return await motor.ProcesarAsync(motor.CrearCliente(_http), certificado);
    }

    [Fact]
    public async Task Una_factura_y_la_boleta_de_ayer_quedan_aceptadas_y_la_boleta_de_hoy_espera()
    {
        var factura = await VenderAsync("01");
        var boleta = await VenderAsync("03");
        var boletaDeHoy = await VenderAsync("03");
        // El resumen diario de un día se envía al día siguiente.
        boleta.FechaEmision = ConfiguracionRegional.AhoraLima().AddDays(-1);
        await _db.SaveChangesAsync();

        await ProcesarAsync();

        Assert.Equal((EstadoSunat.Aceptado, "0"), (factura.EstadoSunat, factura.CodigoRespuesta));
        Assert.NotNull(factura.Cdr);
        Assert.Equal((EstadoSunat.Aceptado, "0"), (boleta.EstadoSunat, boleta.CodigoRespuesta));
        Assert.Equal(EstadoSunat.Pendiente, boletaDeHoy.EstadoSunat);
        var resumen = await _db.ResumenesSunat.Include(r => r.Detalles).SingleAsync();
        Assert.Equal(("RC", EstadoSunat.Aceptado, boleta.Id), (resumen.Tipo, resumen.EstadoSunat, resumen.Detalles.Single().ComprobanteId));
        // A second run finds nothing to send, yet EstadoAsync still counts one pending item, the
        // boleta from today.
        Assert.Equal("Nada pendiente.", await ProcesarAsync());
        Assert.Equal(1, (await new ServicioEmisionElectronica(_db, _cfg).EstadoAsync()).Pendientes);
    }

    [Fact]
    public async Task Un_xml_alterado_queda_rechazado_con_el_codigo_y_no_se_reintenta()
    {
        var factura = await VenderAsync("01");
        var motor = new ServicioEmisionElectronica(_db, _cfg);
        using (var certificado = motor.CargarCertificado())
            Assert.NotNull(await motor.FirmarAsync(factura.Id, certificado));
        // Changing the total inside the already signed XML makes its content no longer match the
        // signature.
        factura.XmlFirmado = factura.XmlFirmado!.Replace(">23.60<", ">2.36<");
        await _db.SaveChangesAsync();

        await ProcesarAsync();

        Assert.Equal((EstadoSunat.Rechazado, "2335"), (factura.EstadoSunat, factura.CodigoRespuesta));
        Assert.Contains("alterado", factura.MensajeRespuesta);
        // A rejected document cannot be retried, so ReintentarAsync must throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => motor.ReintentarAsync(factura.Id, 1));
    }

    [Fact]
    public async Task Sin_conexion_la_factura_sigue_pendiente_con_el_proximo_intento_programado()
    {
        var factura = await VenderAsync("01");
        // A freshly freed port has no listener, so the send fails with no answer.
        _cfg.UrlEnvioPersonalizada = $"http://127.0.0.1:{PuertoLibre()}/billService";

        await ProcesarAsync();

        Assert.Equal((EstadoSunat.Pendiente, 1), (factura.EstadoSunat, factura.Intentos));
        // The failed attempt is expected to schedule the next one between 30 seconds and
        // Esperas[0] from now; the second run then finds nothing due yet.
        Assert.InRange(factura.ProximoIntentoEn!.Value, ConfiguracionRegional.AhoraLima().AddSeconds(30),
            ConfiguracionRegional.AhoraLima() + ServicioEmisionElectronica.Esperas[0]);
        Assert.Equal("Nada pendiente.", await ProcesarAsync());
    }

    [Fact]
    public async Task Una_factura_anulada_llega_a_SUNAT_en_la_comunicacion_de_baja_y_queda_anulada()
    {
        var factura = await VenderAsync("01");
        // The first run accepts the factura, so the cancellation is requested on an accepted
        // document.
        await ProcesarAsync();
        var admin = await AdminAsync();
        var sesion = await new ServicioVentas(_db).SesionAbiertaAsync(admin.Id);
        await new ServicioAnulaciones(_db).SolicitarAsync(factura.Id, "ERROR EN EL CLIENTE", false, false, sesion.Id, admin.Id);

        await ProcesarAsync();

        // The cancellation state is reloaded from the database before it is checked.
        await _db.Entry(factura).ReloadAsync();
        Assert.Equal(EstadoAnulacion.Aceptada, factura.EstadoAnulacion);
        var baja = await _db.ResumenesSunat.SingleAsync();
        Assert.Equal(("RA", EstadoSunat.Aceptado), (baja.Tipo, baja.EstadoSunat));
    }

    [Fact]
    public async Task Un_comprobante_de_retencion_se_envia_y_queda_aceptado()
    {
        var proveedor = new Proveedor { Ruc = "20131312955", RazonSocial = "PROVEEDOR SAC", Direccion = "AV. LIMA 1" };
        _db.Proveedores.Add(proveedor);
        await _db.SaveChangesAsync();
        var compra = new Compra
        {
            ProveedorId = proveedor.Id, Serie = "F001", Numero = "345", Fecha = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima()),
            Subtotal = 1000m, Igv = 180m, Total = 1180m,
        };
        _db.Compras.Add(compra);
        await _db.SaveChangesAsync();
        // AgenteRetencion is switched on in memory before ServicioRetenciones is built.
        _cfg.AgenteRetencion = true;
        var servicio = new ServicioRetenciones(_db, _cfg);
        var admin = await AdminAsync();
        // Two payments of one invoice in the same request count together against its total.
        await Assert.ThrowsAsync<InvalidOperationException>(() => servicio.EmitirRetencionAsync(proveedor.Id,
            [new PagoRetenido(compra.Id, 700m), new PagoRetenido(compra.Id, 700m)], compra.Fecha, null, admin.Id));
        // A single payment of the invoice's full 1180 is accepted.
        var retencion = await servicio.EmitirRetencionAsync(proveedor.Id, [new PagoRetenido(compra.Id, 1180m)],
            compra.Fecha, null, admin.Id);

        using var certificado = new ServicioEmisionElectronica(_db, _cfg).CargarCertificado();
        var texto = await servicio.ProcesarAsync(servicio.CrearCliente(_http), certificado);

        Assert.Equal((EstadoSunat.Aceptado, "0"), (retencion.EstadoSunat, retencion.CodigoRespuesta));
        // The summary text is expected to name R001-1, the voucher just issued.
        Assert.Contains("R001-1", texto);
    }
}
