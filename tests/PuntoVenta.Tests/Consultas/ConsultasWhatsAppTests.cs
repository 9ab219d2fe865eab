/*
 * Each test runs against a local HTTP server started on the port PuertoLibre returns. The server
 * checks the shared token, answers document lookups and writes each accepted WhatsApp send into a
 * subfolder of a per-instance temp folder. xUnit builds a new instance per test and calls
 * InitializeAsync before the test and DisposeAsync after it, so every test gets its own server,
 * URL and folder. Lookup tests point ServicioConsultaDocumento at that server through
 * ConfiguracionSistema, and WhatsApp tests do the same with ServicioWhatsApp before inspecting the
 * folder.
 */
using Microsoft.AspNetCore.Builder;
using PuntoVenta.Data.Servicios;
using PuntoVenta.Stubs.ConsultasWhatsApp;
using static PuntoVenta.Tests.EmisionElectronica.EmisionElectronicaTests;
using Xunit;

namespace PuntoVenta.Tests.Consultas;

/// <summary>RUC/DNI lookup and WhatsApp sending against the stand-in in stubs/ConsultasWhatsApp.</summary>
public sealed class ConsultasWhatsAppTests : IAsyncLifetime
{
    private const string Token = "token-de-prueba";
    /// <summary>
    /// A GUID-named folder per instance keeps sent files apart between tests, and the short-number
    /// test depends on it starting empty.
    /// </summary>
    private readonly string _carpeta = Path.Combine(Path.GetTempPath(), "wa-" + Guid.NewGuid().ToString("N"));
    private string _url = "";
    private WebApplication? _servidor;

    public async Task InitializeAsync()
    {
        _url = $"http://127.0.0.1:{PuertoLibre()}";
        _servidor = ServidorSimulado.Crear(_url, Token, _carpeta);
        await _servidor.StartAsync();
    }

    public async Task DisposeAsync() => await _servidor!.DisposeAsync();

    /// <summary>
    /// Each call builds a fresh service over the given configuration, so a test can change cfg
    /// between calls and the next lookup sees the change.
    /// </summary>
    private ServicioConsultaDocumento Consulta(ConfiguracionSistema cfg) => new(new HttpClient(), cfg);

    [Fact]
    public async Task Un_RUC_y_un_DNI_se_encuentran_y_un_numero_desconocido_no()
    {
        var cfg = new ConfiguracionSistema { ConsultaUrlBase = _url + "/api", ConsultaToken = Token };
        // The RUC answer also carries warning text, which is exposed through Advertencia next to
        // the name.
        var ruc = await Consulta(cfg).ConsultarAsync("20100070970");
        Assert.Equal("COMERCIAL ANDINA S.A.C.", ruc.Datos!.Nombre);
        Assert.Contains("BAJA DE OFICIO", ruc.Datos.Advertencia);

        var dni = await Consulta(cfg).ConsultarAsync("45678912");
        Assert.Equal("ROSA ELENA QUISPE MAMANI", dni.Datos!.Nombre);

        // An unknown number comes back as a result with no Datos and an error message, not as an
        // exception.
        var nada = await Consulta(cfg).ConsultarAsync("87654321");
        Assert.Null(nada.Datos);
        Assert.StartsWith("No se encontraron", nada.Error);
    }

    [Fact]
    public async Task Un_token_errado_se_informa_y_el_respaldo_responde_tras_una_falla()
    {
        var errado = new ConfiguracionSistema { ConsultaUrlBase = _url + "/api", ConsultaToken = "otro" };
        // No backup is configured here, so the wrong-token error from the primary reaches the
        // caller as the result.
        Assert.Contains("revise el token", (await Consulta(errado).ConsultarAsync("20131312955")).Error);

        // The primary uses a newly picked port on which nothing is started here, so its call fails
        // and the lookup must fall back to the backup provider on the real server.
        var cfg = new ConfiguracionSistema
        {
            ConsultaUrlBase = $"http://127.0.0.1:{PuertoLibre()}/api", ConsultaToken = Token,
            ConsultaRespaldoProveedor = ServicioConsultaDocumento.Decolecta,
            ConsultaRespaldoUrlBase = _url, ConsultaRespaldoToken = Token,
        };
        var r = await Consulta(cfg).ConsultarAsync("20131312955");
        Assert.Equal("150101", r.Datos!.Ubigeo);

        // A provider that answers with an empty body (here a 404) is a failure too.
        cfg.ConsultaUrlBase = _url + "/caido";
        Assert.Equal("150101", (await Consulta(cfg).ConsultarAsync("20131312955")).Datos!.Ubigeo);
    }

    [Fact]
    public async Task Un_PDF_enviado_por_Meta_llega_a_la_carpeta()
    {
        var cfg = new ConfiguracionSistema
        {
            WhatsAppProveedor = ServicioWhatsApp.Meta, WhatsAppToken = Token, WhatsAppUrlBase = _url,
            WhatsAppPhoneNumberId = "1098",
        };
        var wa = new ServicioWhatsApp(new HttpClient(), cfg);
        var pdf = "%PDF-1.4 prueba"u8.ToArray();
        // The spaced nine-digit number must reach the server as 51987654321, with the spaces
        // dropped and 51 put in front, which the check on mensaje.json confirms.
        var r = await wa.EnviarAsync("987 654 321", "Su boleta B001-15", pdf, "B001-15.pdf");

        Assert.True(r.Enviado, r.Mensaje);
        // Exactly one subfolder must appear, holding the attachment under its given file name and
        // the request body as mensaje.json.
        var enviado = Assert.Single(Directory.GetDirectories(_carpeta));
        Assert.Equal(pdf, File.ReadAllBytes(Path.Combine(enviado, "B001-15.pdf")));
        Assert.Contains("51987654321", File.ReadAllText(Path.Combine(enviado, "mensaje.json")));
    }

    [Fact]
    public async Task Un_numero_corto_se_rechaza_sin_enviar_nada()
    {
        var cfg = new ConfiguracionSistema { WhatsAppProveedor = ServicioWhatsApp.Meta, WhatsAppToken = Token, WhatsAppUrlBase = _url };
        // A five-digit number is rejected before any request, so there is no link to open and the
        // server folder stays empty.
        var r = await new ServicioWhatsApp(new HttpClient(), cfg).EnviarAsync("98765", "hola", [1], "x.pdf");
        Assert.False(r.Enviado);
        Assert.Null(r.UrlAbrir);
        Assert.Empty(Directory.GetDirectories(_carpeta));
    }
}
