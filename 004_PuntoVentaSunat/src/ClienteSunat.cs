/*
 * Sends documents to a SUNAT SOAP service and turns its replies into RespuestaSunat results.
 * Cuerpo zips a bill or summary and encodes it as base64. LlamarAsync wraps that body in a SOAP
 * envelope carrying the SOL user and password, then posts it. Ticket queries send only the ticket.
 * InterpretarRespuesta checks for a SOAP fault first, then reads a summary ticket, a status result
 * or an applicationResponse. LeerCdr classifies the zipped constancy by its response code, and
 * ClasificarExcepcion maps numeric fault codes to retry, rejection, observation or content error.
 */
using System.IO.Compression;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;
using PuntoVenta.Core;

namespace PuntoVenta.Sunat;

public sealed class ClienteSunat(HttpClient http, string urlServicio, CredencialesSunat credenciales)
    : IClienteSunat
{
    /// <summary>
    /// Used for single documents; the reply is expected to carry the CDR zip in
    /// applicationResponse.
    /// </summary>
    public Task<RespuestaSunat> EnviarComprobanteAsync(
        string nombreArchivo,
        string xml,
        CancellationToken ct = default)
        => LlamarAsync("sendBill", Cuerpo("sendBill", nombreArchivo, xml), ct);

    /// <summary>
    /// A summary is answered with a ticket rather than a CDR; that ticket is later passed to
    /// ConsultarTicketAsync.
    /// </summary>
    public Task<RespuestaSunat> EnviarResumenAsync(
        string nombreArchivo,
        string xml,
        CancellationToken ct = default)
        => LlamarAsync("sendSummary", Cuerpo("sendSummary", nombreArchivo, xml), ct);

    /// <summary>
    /// The ticket is XML-escaped and sent as plain text, without zipping.
    /// </summary>
    public Task<RespuestaSunat> ConsultarTicketAsync(string ticket, CancellationToken ct = default)
        => LlamarAsync("getStatus", $"<ser:getStatus><ticket>{SecurityElement.Escape(ticket)}</ticket></ser:getStatus>", ct);

    /// <summary>
    /// Builds the body element for sendBill or sendSummary: the zip name is derived from
    /// nombreArchivo and the content is the zipped XML encoded as base64.
    /// </summary>
    private static string Cuerpo(string metodo, string nombreArchivo, string xml)
    {
        var zip = Empaquetar(nombreArchivo, xml);
        return $"<ser:{metodo}><fileName>{NombreArchivoSunat.Zip(nombreArchivo)}</fileName><contentFile>{Convert.ToBase64String(zip)}</contentFile></ser:{metodo}>";
    }

    public static byte[] Empaquetar(string nombreArchivo, string xml)
    {
        using var salida = new MemoryStream();
        // leaveOpen is true so that disposing the archive at the end of this block writes the
        // zip's central directory into salida while salida stays usable; reading salida inside the
        // block would give an incomplete zip.
        using (var zip = new ZipArchive(salida, ZipArchiveMode.Create, true))
        {
            using var entrada = zip.CreateEntry(NombreArchivoSunat.Xml(nombreArchivo), CompressionLevel.Optimal).Open();
            // UTF-8 without a byte order mark, so the entry begins directly with the XML text.
            var bytes = new UTF8Encoding(false).GetBytes(xml);
            entrada.Write(bytes, 0, bytes.Length);
        }
        return salida.ToArray();
    }

    private async Task<RespuestaSunat> LlamarAsync(string metodo, string cuerpo, CancellationToken ct)
    {
        // Credentials are XML-escaped, with the login formed from Ruc plus UsuarioSol; cuerpo goes
        // in unescaped, so it must already be well-formed XML.
        var sobre =
            $"""
            <soapenv:Envelope xmlns:soapenv="http://schemas.xmlsoap.org/soap/envelope/" xmlns:ser="http://service.sunat.gob.pe" xmlns:wsse="http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"><soapenv:Header><wsse:Security><wsse:UsernameToken><wsse:Username>{SecurityElement.Escape(credenciales.Usuario)}</wsse:Username><wsse:Password>{SecurityElement.Escape(credenciales.ClaveSol)}</wsse:Password></wsse:UsernameToken></wsse:Security></soapenv:Header><soapenv:Body>{cuerpo}</soapenv:Body></soapenv:Envelope>
            """;
        HttpStatusCode estado;
        string respuesta;
        try
        {
            using var solicitud = new HttpRequestMessage(HttpMethod.Post, urlServicio)
            {
                Content = new StringContent(sobre, Encoding.UTF8, "text/xml")
            };
            // The SOAPAction header is urn plus the operation name, e.g. urn:sendBill.
            solicitud.Headers.Add("SOAPAction", "urn:" + metodo);
            using var r = await http.SendAsync(solicitud, ct);
            estado = r.StatusCode;
            respuesta = await r.Content.ReadAsStringAsync(ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            // Transport failures and timeouts become Reintentar with no code;
            // TaskCanceledException also covers cancellation through ct, and other exceptions
            // propagate.
            return new RespuestaSunat(ResultadoEnvio.Reintentar, null,
                "Sin conexión con SUNAT: " + e.Message);
        }
        // The HTTP status is not checked here, so a fault body sent with an error status is still
        // parsed.
        return InterpretarRespuesta(metodo, estado, respuesta);
    }

    public static RespuestaSunat InterpretarRespuesta(string metodo, HttpStatusCode estado, string respuesta)
    {
        XmlDocument doc;
        try
        {
            doc = new XmlDocument();
            doc.LoadXml(respuesta);
        }
        catch (XmlException)
        {
            // A body that is not XML, such as an HTML error page, is retried, with the HTTP status
            // as the code.
            return new RespuestaSunat(ResultadoEnvio.Reintentar, ((int)estado).ToString(),
                $"SUNAT respondió HTTP {(int)estado} sin XML válido. Se reintentará.");
        }

        var fallo = doc.GetElementsByTagName("faultstring").Item(0);
        if (fallo is not null)
        {
            // Takes the first four-digit run from faultcode, else from faultstring. For example,
            // faultcode soap-env:Client.0151 gives 0151, which ClasificarExcepcion maps to
            // ErrorContenido; no digits gives an empty code and therefore Reintentar.
            var codigo = ExtraerCodigo(doc.GetElementsByTagName("faultcode").Item(0)?.InnerText ?? "")
                         ?? ExtraerCodigo(fallo.InnerText) ?? "";
            // The first message element, if present, is appended to the fault text.
            var detalle = doc.GetElementsByTagName("message").Item(0)?.InnerText;
            var mensaje = string.IsNullOrWhiteSpace(detalle) ? fallo.InnerText : fallo.InnerText + " " + detalle;
            return new RespuestaSunat(ClasificarExcepcion(codigo), codigo, mensaje.Trim());
        }

        if (metodo == "sendSummary")
        {
            var ticket = doc.GetElementsByTagName("ticket").Item(0)?.InnerText;
            return string.IsNullOrWhiteSpace(ticket)
                ? new RespuestaSunat(ResultadoEnvio.Reintentar, null, "SUNAT no devolvió ticket.")
                : new RespuestaSunat(ResultadoEnvio.TicketRecibido, null, "Resumen recibido, ticket " + ticket, Ticket: ticket);
        }

        if (metodo == "getStatus")
        {
            var codigo = doc.GetElementsByTagName("statusCode").Item(0)?.InnerText;
            var contenido = doc.GetElementsByTagName("content").Item(0)?.InnerText;
            // Code 98 is reported as EnProceso so that the ticket can be queried again.
            if (codigo == "98")
                return new RespuestaSunat(ResultadoEnvio.EnProceso, "98", "SUNAT aún procesa el resumen.");
            // Without content the status code alone decides the result; a missing code becomes
            // empty and therefore Reintentar.
            return string.IsNullOrWhiteSpace(contenido)
                ? new RespuestaSunat(ClasificarExcepcion(codigo ?? ""), codigo, "SUNAT no devolvió constancia (código " + codigo + ").")
                : LeerCdr(Convert.FromBase64String(contenido));
        }

        // Any other method, sendBill in this class, expects the CDR zip base64-encoded in
        // applicationResponse.
        var respuestaBase64 = doc.GetElementsByTagName("applicationResponse").Item(0)?.InnerText;
        return string.IsNullOrWhiteSpace(respuestaBase64)
            ? new RespuestaSunat(ResultadoEnvio.Reintentar, null, "SUNAT no devolvió la constancia (CDR). Se reintentará.")
            : LeerCdr(Convert.FromBase64String(respuestaBase64));
    }

    public static RespuestaSunat LeerCdr(byte[] zipCdr)
    {
        using var zip = new ZipArchive(new MemoryStream(zipCdr), ZipArchiveMode.Read);
        // Takes the first entry whose name ends in .xml, ignoring case, and throws
        // InvalidDataException if there is none.
        var entrada = zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                      ?? throw new InvalidDataException("El CDR no contiene XML.");
        var cdr = new XmlDocument();
        using (var flujo = entrada.Open()) cdr.Load(flujo);

        var respuesta = cdr.GetElementsByTagName("Response", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2").Item(0);
        var codigo = (respuesta as XmlElement)?.GetElementsByTagName("ResponseCode", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2").Item(0)?.InnerText?.Trim() ?? "";
        var descripcion = (respuesta as XmlElement)?.GetElementsByTagName("Description", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2").Item(0)?.InnerText?.Trim() ?? "";
        // Notes are collected from the whole CDR document, not only from Response, and blank ones
        // are dropped.
        var observaciones = cdr.GetElementsByTagName("Note", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2")
            .Cast<XmlNode>().Select(n => n.InnerText.Trim()).Where(n => n.Length > 0).ToList();

        // Examples: code 0 with no notes is Aceptado, 0 with a note is Observado, 4001 is
        // Observado, 2335 is Rechazado, and 150 or a non-numeric code is ErrorContenido.
        var resultado = int.TryParse(codigo, out var cod) switch
        {
            false => ResultadoEnvio.ErrorContenido,
            _ when cod == 0 => observaciones.Count > 0 ? ResultadoEnvio.Observado : ResultadoEnvio.Aceptado,
            _ when cod >= 4000 => ResultadoEnvio.Observado,
            _ when cod >= 2000 => ResultadoEnvio.Rechazado,
            _ => ResultadoEnvio.ErrorContenido
        };
        // The raw CDR zip is returned with the result alongside the parsed code, description and
        // notes.
        return new RespuestaSunat(resultado, codigo, descripcion, zipCdr) { Observaciones = observaciones };
    }

    public static ResultadoEnvio ClasificarExcepcion(string codigo)
    {
        // Empty or non-numeric codes are treated as retryable.
        if (!int.TryParse(codigo, out var n)) return ResultadoEnvio.Reintentar;
        // Arms are tested in order: 2000–3999 is Rechazado, 4000 and up is Observado, 100, 109 and
        // 120–149 are Reintentar, and anything else (e.g. 0150, parsed as 150) is ErrorContenido.
        return n switch
        {
            >= 2000 and < 4000 => ResultadoEnvio.Rechazado,
            >= 4000 => ResultadoEnvio.Observado,
            100 or 109 or >= 120 and <= 149 => ResultadoEnvio.Reintentar,
            _ => ResultadoEnvio.ErrorContenido
        };
    }

    private static string? ExtraerCodigo(string texto)
    {
        // Only the first four-digit run is taken, so a longer number yields its first four digits.
        var m = System.Text.RegularExpressions.Regex.Match(texto, @"(\d{4})");
        return m.Success ? m.Groups[1].Value : null;
    }
}
