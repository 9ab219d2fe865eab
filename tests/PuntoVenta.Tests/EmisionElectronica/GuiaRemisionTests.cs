/*
 * Takes a guía de remisión from draft to an accepted CDR against the GRE endpoints of a
 * ServidorSunat server, reusing EmisionElectronicaTests.PrepararAsync and LiberarAsync for the
 * server, database and certificate. The draft is registered, one queue run sends it and leaves it
 * Enviado, and ProcesarUnaAsync then checks that ticket. The guía must end accepted with a query
 * URL that the server itself answers.
 */
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;
using SunatStandIn;
using Xunit;

namespace PuntoVenta.Tests.EmisionElectronica;

/// <summary>A guía de remisión through ServicioGuiasRemision and ClienteGre against the GRE API of the stand-in.</summary>
public sealed class GuiaRemisionTests : IAsyncLifetime
{
    private readonly string _carpeta = Path.Combine(Path.GetTempPath(), "gre-" + Guid.NewGuid().ToString("N"));
    private readonly HttpClient _http = new();
    private ServidorSunat _sunat = null!;
    private PuntoVentaDbContext _db = null!;
    private ConfiguracionSistema _cfg = null!;

    public async Task InitializeAsync() => (_sunat, _db, _cfg) = await EmisionElectronicaTests.PrepararAsync(_carpeta);

    public Task DisposeAsync() => EmisionElectronicaTests.LiberarAsync(_sunat, _db, _carpeta);

    [Fact]
    public async Task Una_guia_emitida_queda_aceptada_con_la_url_de_consulta_del_cdr()
    {
        // The security and API URLs both point at the server's base address, and these settings
        // are changed only in memory.
        _cfg.GreUrlSeguridad = _sunat.UrlBase;
        _cfg.GreUrlApi = _sunat.UrlBase;
        var servicio = new ServicioGuiasRemision(_db, _cfg);
        var borrador = servicio.NuevoBorrador();
        borrador.DestinatarioNumDoc = "20131312955";
        borrador.DestinatarioNombre = "SUNAT";
        borrador.PesoBrutoKg = 2.5m;
        borrador.LlegadaUbigeo = "150131";
        borrador.LlegadaDireccion = "AV. GARCILASO DE LA VEGA 1472";
        borrador.VehiculoM1oL = true;
        // The single line has no product id, just code, description, unit and 2 units.
        borrador.Lineas = [new LineaBorradorGuia(null, "CUA01", "CUADERNO", "NIU", 2)];
        var admin = await _db.Usuarios.FirstAsync(u => u.NombreUsuario == "admin");
        var guia = await servicio.RegistrarAsync(borrador, admin.Id);

        using var certificado = new ServicioEmisionElectronica(_db, _cfg).CargarCertificado();
        var cliente = servicio.CrearCliente(_http);
        // The queue sends it and keeps the ticket; "Enviar ahora" then checks that ticket.
        await servicio.ProcesarAsync(cliente, certificado);
        Assert.Equal(EstadoSunat.Enviado, guia.EstadoSunat);
        await servicio.ProcesarUnaAsync(guia, cliente, certificado);

        Assert.Equal((EstadoSunat.Aceptado, "0"), (guia.EstadoSunat, guia.CodigoRespuesta));
        // The query URL must start with the server's base address, and fetching it must return
        // content that names the guía's number, T001-1.
        Assert.StartsWith(_sunat.UrlBase + "/v1/contribuyente/gre/comprobantes/descargaqr?hashqr=", guia.UrlConsulta);
        Assert.Contains("T001-1", await _http.GetStringAsync(guia.UrlConsulta));
    }
}
