/*
 * Checks how the SOAP reply parser maps CDRs, SOAP faults and non-SOAP pages to a result and a
 * code. Cdr zips a minimal ApplicationResponse, Cdr64 embeds it as base64 in a sendBillResponse
 * envelope, and Respuestas feeds these replies to the theory. Cdr is internal so that the guide
 * client tests can reuse it for their status reply.
 */
using System.Net;
using PuntoVenta.Sunat;
using Xunit;

namespace PuntoVenta.Tests.Sunat;

public class ClienteSunatTests
{
    /// <summary>
    /// A non-empty nota adds a cbc:Note, which turns an accepted code 0 into Observado in the cases
    /// below.
    /// </summary>
    internal static byte[] Cdr(string codigo, string nota = "")
    {
        var xml = $"""
            <ar:ApplicationResponse xmlns:ar="urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2" xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2" xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2">{(nota == "" ? "" : $"<cbc:Note>{nota}</cbc:Note>")}<cac:DocumentResponse><cac:Response><cbc:ResponseCode>{codigo}</cbc:ResponseCode><cbc:Description>Resultado {codigo}</cbc:Description></cac:Response></cac:DocumentResponse></ar:ApplicationResponse>
            """;
        return ClienteSunat.Empaquetar("R-20123456789-01-F001-15", xml);
    }

    private static string Sobre(string cuerpo) =>
        $"<soap-env:Envelope xmlns:soap-env=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap-env:Body>{cuerpo}</soap-env:Body></soap-env:Envelope>";

    private static string Cdr64(string codigo, string nota = "") =>
        Sobre($"<br:sendBillResponse xmlns:br=\"http://service.sunat.gob.pe\"><applicationResponse>{Convert.ToBase64String(Cdr(codigo, nota))}</applicationResponse></br:sendBillResponse>");

    /// <summary>
    /// A fault code keeps the digits after the dot, leading zero included, so Server.0109 gives
    /// 0109. In these cases the Client fault maps to Rechazado and the Server fault to Reintentar.
    /// </summary>
    public static TheoryData<string, ResultadoEnvio, string> Respuestas => new()
    {
        { Cdr64("0"), ResultadoEnvio.Aceptado, "0" },
        { Cdr64("2017"), ResultadoEnvio.Rechazado, "2017" },
        { Cdr64("0", "4252 - El dato ingresado como atributo no corresponde"), ResultadoEnvio.Observado, "0" },
        { Sobre("<soap-env:Fault><faultcode>soap-env:Client.2335</faultcode><faultstring>El documento electronico ingresado ha sido alterado</faultstring></soap-env:Fault>"), ResultadoEnvio.Rechazado, "2335" },
        { Sobre("<soap-env:Fault><faultcode>soap-env:Server.0109</faultcode><faultstring>El sistema no puede responder su solicitud</faultstring></soap-env:Fault>"), ResultadoEnvio.Reintentar, "0109" },
    };

    [Theory]
    [MemberData(nameof(Respuestas))]
    public void InterpretaCdrYFallos(string respuesta, ResultadoEnvio esperado, string codigo)
    {
        var r = ClienteSunat.InterpretarRespuesta("sendBill", HttpStatusCode.OK, respuesta);
        Assert.Equal(esperado, r.Resultado);
        Assert.Equal(codigo, r.Codigo);
        // A CDR zip comes back exactly when the reply carried applicationResponse, so faults
        // return none.
        Assert.Equal(respuesta.Contains("applicationResponse"), r.CdrZip is not null);
    }

    [Fact]
    public void UnaPaginaHtmlSeReintentaConElEstadoHttp()
    {
        // When there is no SOAP body, the HTTP status becomes the code: BadGateway is 502.
        var r = ClienteSunat.InterpretarRespuesta("sendBill", HttpStatusCode.BadGateway, "<html><body>502</body>");
        Assert.Equal(ResultadoEnvio.Reintentar, r.Resultado);
        Assert.Equal("502", r.Codigo);
    }
}
