/*
 * REST client for dispatch guides that obtains an OAuth2 password-grant token, caches it in
 * instance fields and renews it a minute before expiry. It sends the zipped signed XML as base64
 * in JSON together with the zip's SHA-256, and later polls the returned ticket for the CDR. Each
 * HTTP call goes through LlamarAsync, which turns HTTP errors, network failures and invalid JSON
 * into a RespuestaSunat instead of throwing.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text.Json;

namespace PuntoVenta.Sunat;

/// <summary>
/// Usuario joins Ruc and UsuarioSol with no separator, and that value is sent as the OAuth
/// username.
/// </summary>
public sealed record CredencialesGre(string Ruc, string UsuarioSol, string ClaveSol, string ClientId, string ClientSecret)
{
    public string Usuario => Ruc + UsuarioSol;
}

/// <summary>
/// Cliente REST de la guía de remisión electrónica: token OAuth2 (client id, secreto y usuario
/// SOL), envío del XML firmado en zip y consulta del ticket.
/// urlSeguridad acepta la URL completa del token (…/clientessol/{id}/oauth2/token/) o la base
/// (…/v1); urlApi acepta la base con o sin /v1.
/// </summary>
public sealed class ClienteGre(HttpClient http, CredencialesGre credenciales, string urlSeguridad, string urlApi)
    : IClienteGre
{
    /// <summary>
    /// Shared by every call on this instance; a null token or a passed _tokenVence makes
    /// LlamarAsync request a new one first.
    /// </summary>
    private string? _token;
    private DateTime _tokenVence;

    private string UrlToken
    {
        get
        {
            var url = urlSeguridad.Trim().TrimEnd('/');
            if (url.Contains("/oauth2/token", StringComparison.OrdinalIgnoreCase)) return url + "/";
            return ConV1(url) + "/clientessol/" + Uri.EscapeDataString(credenciales.ClientId) + "/oauth2/token/";
        }
    }

    /// <summary>
    /// Ends in a slash so that an escaped file name, or "envios/" plus a ticket, can be appended.
    /// </summary>
    private string UrlComprobantes => ConV1(urlApi.Trim().TrimEnd('/')) + "/contribuyente/gem/comprobantes/";

    private static string ConV1(string url) =>
        url.EndsWith("/v1", StringComparison.OrdinalIgnoreCase) ? url : url + "/v1";

    public async Task<RespuestaSunat> EnviarAsync(string nombreArchivo, string xmlFirmado, CancellationToken ct = default)
    {
        // The same zip bytes are both base64-encoded and hashed, so hashZip always matches the
        // content that is sent.
        var zip = ClienteSunat.Empaquetar(nombreArchivo, xmlFirmado);
        var cuerpo = JsonSerializer.Serialize(new
        {
            archivo = new
            {
                nomArchivo = NombreArchivoSunat.Zip(nombreArchivo),
                arcGreZip = Convert.ToBase64String(zip),
                hashZip = Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant()
            }
        });
        // The interpreter runs only on a success status; error statuses go to Error.
        return await LlamarAsync(HttpMethod.Post, UrlComprobantes + Uri.EscapeDataString(nombreArchivo),
            new StringContent(cuerpo, System.Text.Encoding.UTF8, "application/json"), json =>
            {
                var ticket = Texto(json, "numTicket");
                // Sin ticket no hay nada que consultar después: se reintenta el envío.
                return string.IsNullOrWhiteSpace(ticket)
                    ? new RespuestaSunat(ResultadoEnvio.Reintentar, null, "SUNAT no devolvió ticket.")
                    : new RespuestaSunat(ResultadoEnvio.EnProceso, null, "Guía recibida, ticket " + ticket, Ticket: ticket);
            }, ct);
    }

    public Task<RespuestaSunat> ConsultarAsync(string ticket, CancellationToken ct = default)
        => LlamarAsync(HttpMethod.Get, UrlComprobantes + "envios/" + Uri.EscapeDataString(ticket), null, json =>
        {
            var codigo = Texto(json, "codRespuesta");
            // Keeping the ticket in the response lets the caller poll again later.
            if (codigo == "98")
                return new RespuestaSunat(ResultadoEnvio.EnProceso, "98", "SUNAT aún procesa la guía.", Ticket: ticket);
            // A present CDR decides the result through LeerCdr, whatever codRespuesta holds.
            var cdr = Texto(json, "arcCdr");
            if (!string.IsNullOrWhiteSpace(cdr))
                return ClienteSunat.LeerCdr(Convert.FromBase64String(cdr));
            // Sin constancia: el error que acompaña la respuesta decide el resultado.
            var error = json.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.Object ? e : default;
            var numero = error.ValueKind == JsonValueKind.Object ? Texto(error, "numError") ?? "" : "";
            var descripcion = error.ValueKind == JsonValueKind.Object ? Texto(error, "desError") : null;
            return new RespuestaSunat(ClienteSunat.ClasificarExcepcion(numero), numero,
                descripcion ?? "SUNAT no devolvió constancia (código " + codigo + ").");
        }, ct);

    private async Task<RespuestaSunat> LlamarAsync(HttpMethod metodo, string url, HttpContent? contenido,
        Func<JsonElement, RespuestaSunat> interpretar, CancellationToken ct)
    {
        try
        {
            if (_token is null || DateTime.UtcNow >= _tokenVence)
            {
                // A failed token request is returned as is and no request is sent.
                var fallo = await PedirTokenAsync(ct);
                if (fallo is not null) return fallo;
            }
            using var solicitud = new HttpRequestMessage(metodo, url) { Content = contenido };
            solicitud.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            using var r = await http.SendAsync(solicitud, ct);
            var texto = await r.Content.ReadAsStringAsync(ct);
            // The raw body is passed on so that Error can pull out the code and message.
            if (!r.IsSuccessStatusCode) return Error(r.StatusCode, texto, "SUNAT rechazó la solicitud");
            using var json = JsonDocument.Parse(texto);
            return interpretar(json.RootElement);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            return new RespuestaSunat(ResultadoEnvio.Reintentar, null, "Sin conexión con SUNAT: " + e.Message);
        }
        catch (JsonException)
        {
            return new RespuestaSunat(ResultadoEnvio.Reintentar, null, "SUNAT respondió sin JSON válido. Se reintentará.");
        }
    }

    // Devuelve null si obtuvo el token; si no, la respuesta con el fallo.
    private async Task<RespuestaSunat?> PedirTokenAsync(CancellationToken ct)
    {
        using var formulario = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["scope"] = "https://api-cpe.sunat.gob.pe",
            ["client_id"] = credenciales.ClientId,
            ["client_secret"] = credenciales.ClientSecret,
            ["username"] = credenciales.Usuario,
            ["password"] = credenciales.ClaveSol
        });
        using var r = await http.PostAsync(UrlToken, formulario, ct);
        var texto = await r.Content.ReadAsStringAsync(ct);
        if (!r.IsSuccessStatusCode) return Error(r.StatusCode, texto, "No se obtuvo el token de SUNAT");
        using var json = JsonDocument.Parse(texto);
        // A blank token is stored but _tokenVence is left at its already-passed value, so the next
        // call asks for a token again.
        _token = Texto(json.RootElement, "access_token");
        if (string.IsNullOrWhiteSpace(_token))
            return new RespuestaSunat(ResultadoEnvio.Reintentar, null, "SUNAT no devolvió el token.");
        // Se renueva un minuto antes de que venza.
        var segundos = json.RootElement.TryGetProperty("expires_in", out var v) && v.TryGetInt32(out var s) ? s : 3600;
        // expires_in 3600 gives 3540 s of use; expires_in 30 gives 0, so every call fetches a new
        // token. A missing or non-integer value counts as 3600.
        _tokenVence = DateTime.UtcNow.AddSeconds(Math.Max(segundos - 60, 0));
        return null;
    }

    /// <summary>
    /// Un error del servidor (5xx, 408, 429) se reintenta; los demás se clasifican por el código
    /// que trae la respuesta (cod / error), como los de SOAP.
    /// </summary>
    private static RespuestaSunat Error(HttpStatusCode estado, string texto, string prefijo)
    {
        string? codigo = null, mensaje = null;
        try
        {
            using var json = JsonDocument.Parse(texto);
            var raiz = json.RootElement;
            if (raiz.ValueKind == JsonValueKind.Object)
            {
                codigo = Texto(raiz, "cod");
                // msg is preferred, then error_description, then error.
                mensaje = Texto(raiz, "msg") ?? Texto(raiz, "error_description") ?? Texto(raiz, "error");
                // The first entry of errors overrides the top-level cod and msg only where it has
                // them.
                if (raiz.TryGetProperty("errors", out var lista) && lista.ValueKind == JsonValueKind.Array
                    && lista.GetArrayLength() > 0 && lista[0].ValueKind == JsonValueKind.Object)
                {
                    codigo = Texto(lista[0], "cod") ?? codigo;
                    mensaje = Texto(lista[0], "msg") ?? mensaje;
                }
            }
        }
        catch (JsonException) { }

        var n = (int)estado;
        // HTTP 503 gives Reintentar whatever the code; 400 without cod gives ErrorContenido; 401
        // with a cod is classified by ClasificarExcepcion.
        var resultado = n >= 500 || n is 408 or 429 ? ResultadoEnvio.Reintentar
            : codigo is null ? ResultadoEnvio.ErrorContenido
            : ClienteSunat.ClasificarExcepcion(codigo);
        return new RespuestaSunat(resultado, codigo, $"{prefijo} (HTTP {n}): {mensaje ?? texto}".Trim());
    }

    /// <summary>
    /// Numbers come back as raw text, so a numeric codRespuesta 98 still equals "98"; missing
    /// properties and any other kinds give null.
    /// </summary>
    private static string? Texto(JsonElement objeto, string nombre) =>
        objeto.TryGetProperty(nombre, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Number => v.GetRawText(),
                _ => null
            }
            : null;
}
