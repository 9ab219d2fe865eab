/*
 * Drives the guide client against an in-process HttpMessageHandler that answers like the token,
 * upload and status endpoints and logs every request. On the happy path the client gets a token
 * once, posts the zipped guide, and then polls the ticket until a CDR arrives. The logged calls
 * pin down the exact URLs and show that the bearer token is reused. A refused token request must
 * stop the client before any upload.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using PuntoVenta.Sunat;
using Xunit;

namespace PuntoVenta.Tests.Sunat;

public class ClienteGreTests
{
    /// <summary>
    /// Logs each request as "METHOD path Authorization", then hands the reply to responder along
    /// with the body it has already read.
    /// </summary>
    private sealed class Sunat(Func<HttpRequestMessage, string, (HttpStatusCode, string)> responder) : HttpMessageHandler
    {
        public List<string> Llamadas { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken ct)
        {
            // The body is read here because responder decides its answer from the body text.
            var cuerpo = pedido.Content is null ? "" : await pedido.Content.ReadAsStringAsync(ct);
            Llamadas.Add($"{pedido.Method} {pedido.RequestUri!.AbsolutePath} {pedido.Headers.Authorization}");
            var (estado, texto) = responder(pedido, cuerpo);
            return new HttpResponseMessage(estado) { Content = new StringContent(texto, Encoding.UTF8, "application/json") };
        }
    }

    private static (HttpStatusCode, string) Responder(HttpRequestMessage p, string cuerpo)
    {
        var ruta = p.RequestUri!.AbsolutePath;
        // Only the first two credential fields joined as username=20123456789MODDATOS earn a
        // token; any other user gets invalid_grant.
        if (ruta.EndsWith("/oauth2/token/"))
            return cuerpo.Contains("username=20123456789MODDATOS")
                ? (HttpStatusCode.OK, """{"access_token":"TK","expires_in":3600}""")
                : (HttpStatusCode.BadRequest, """{"error":"invalid_grant"}""");
        if (p.Method == HttpMethod.Post)
        {
            // The upload is accepted only when archivo.nomArchivo is the document name followed by
            // .zip.
            var archivo = JsonDocument.Parse(cuerpo).RootElement.GetProperty("archivo");
            return archivo.GetProperty("nomArchivo").GetString() == "20123456789-09-T001-7.zip"
                ? (HttpStatusCode.OK, """{"numTicket":"T-123"}""")
                : (HttpStatusCode.BadRequest, """{"cod":"400","msg":"archivo"}""");
        }
        // Any GET is a status poll. Ticket T-123 returns code 0 with a base64 CDR, and any other
        // ticket returns 98, which the client reports as still in process.
        var cdr = Convert.ToBase64String(ClienteSunatTests.Cdr("0"));
        return (HttpStatusCode.OK, ruta.EndsWith("/T-123") ? $$"""{"codRespuesta":"0","arcCdr":"{{cdr}}"}""" : """{"codRespuesta":"98"}""");
    }

    private static CredencialesGre Credenciales(string usuario = "MODDATOS") => new("20123456789", usuario, "moddatos", "ID", "SECRETO");

    /// <summary>
    /// Both security URL forms (the full token URL or the bare base) and both API forms (with or
    /// without /v1) must lead to the same endpoints listed in the expected log.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1/v1/clientessol/ID/oauth2/token", "http://127.0.0.1")]
    [InlineData("http://127.0.0.1/v1", "http://127.0.0.1/v1")]
    public async Task EnviaLaGuiaYConsultaSuTicket(string urlSeguridad, string urlApi)
    {
        var sunat = new Sunat(Responder);
        var cliente = new ClienteGre(new HttpClient(sunat), Credenciales(), urlSeguridad, urlApi);

        var envio = await cliente.EnviarAsync("20123456789-09-T001-7", "<DespatchAdvice/>");
        Assert.Equal(ResultadoEnvio.EnProceso, envio.Resultado);
        Assert.Equal("T-123", envio.Ticket);

        Assert.Equal(ResultadoEnvio.EnProceso, (await cliente.ConsultarAsync("T-999")).Resultado);
        var final = await cliente.ConsultarAsync("T-123");
        Assert.Equal(ResultadoEnvio.Aceptado, final.Resultado);
        Assert.NotNull(final.CdrZip);

        // There is one token call, with an empty Authorization header (hence the trailing space),
        // and every later call carries Bearer TK.
        Assert.Equal(
        [
            "POST /v1/clientessol/ID/oauth2/token/ ",
            "POST /v1/contribuyente/gem/comprobantes/20123456789-09-T001-7 Bearer TK",
            "GET /v1/contribuyente/gem/comprobantes/envios/T-999 Bearer TK",
            "GET /v1/contribuyente/gem/comprobantes/envios/T-123 Bearer TK"
        ], sunat.Llamadas);
    }

    [Fact]
    public async Task SinTokenNoSeEnviaNada()
    {
        var sunat = new Sunat(Responder);
        // User OTRO makes the token request fail.
        var cliente = new ClienteGre(new HttpClient(sunat), Credenciales("OTRO"), "http://127.0.0.1/v1", "http://127.0.0.1");

        var r = await cliente.EnviarAsync("20123456789-09-T001-7", "<DespatchAdvice/>");

        Assert.Equal(ResultadoEnvio.ErrorContenido, r.Resultado);
        Assert.Null(r.Ticket);
        // The only logged call is the token request, so no upload was attempted.
        Assert.Single(sunat.Llamadas);
    }
}
