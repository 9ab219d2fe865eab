/*
 * Sends a sale receipt PDF and a text message over WhatsApp through the provider chosen in the
 * shared ConfiguracionSistema. EnviarAsync first normalizes the phone with Normalizar. If the
 * provider is walink or no token is set, it returns a wa.me link for the user to open by hand.
 * Otherwise it calls Meta (upload the PDF, then send a message that references it), UltraMsg or
 * Evolution (one JSON POST with the PDF in base64), all under a 30-second limit. Every provider
 * path ends in EnviarJsonAsync, which turns the HTTP reply into a ResultadoWhatsApp, using ErrorDe
 * for readable error text.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Enviado is true only when a provider accepted the message; UrlAbrir is set only in the wa.me
/// fallback, where Enviado stays false.
/// </summary>
public sealed record ResultadoWhatsApp(bool Enviado, string Mensaje, string? UrlAbrir = null);

/// <summary>Envía por WhatsApp el comprobante (PDF + mensaje). Proveedores: gratis con walink,
/// o Meta / UltraMsg / Evolution usando un token propio.</summary>
public sealed class ServicioWhatsApp
{
    private readonly HttpClient _http;
    private readonly ConfiguracionSistema _cfg;

    public const string Walink = "walink", Meta = "meta", UltraMsg = "ultramsg", Evolution = "evolution";

    /// <summary>Nombre visible de cada proveedor, para la pantalla de Configuración.</summary>
    public static readonly (string Clave, string Nombre)[] Proveedores =
    [
        (Walink, "Gratis: abrir WhatsApp (wa.me) y adjuntar el PDF"),
        (Meta, "WhatsApp Cloud API (Meta)"),
        (UltraMsg, "UltraMsg"),
        (Evolution, "Evolution API"),
    ];

    public ServicioWhatsApp(HttpClient http, ConfiguracionSistema cfg)
    {
        _http = http;
        _cfg = cfg;
    }

    /// <summary>Solo dígitos; si queda un celular peruano de 9 dígitos se le añade el código de país.</summary>
    public string Normalizar(string telefono)
    {
        // Keeps ASCII digits only, e.g. "+51 987 654 321" becomes "51987654321".
        var numero = new string(telefono.Where(char.IsAsciiDigit).ToArray());
        var codigoPais = new string(_cfg.WhatsAppCodigoPais.Where(char.IsAsciiDigit).ToArray());
        // Drops an international "00" prefix, so "0051987654321" becomes "51987654321".
        if (numero.StartsWith("00", StringComparison.Ordinal)) numero = numero[2..];
        // Only a number of exactly 9 digits gets the country code, e.g. "987654321" with code
        // "+51" gives "51987654321"; with an empty code it stays at 9 digits.
        if (numero.Length == 9 && codigoPais.Length > 0) numero = codigoPais + numero;
        return numero;
    }

    public string ArmarMensaje(string? cliente, string documento, string numero, string total)
    {
        // Uses NombreComercial and falls back to RazonSocial when it is blank.
        var empresa = string.IsNullOrWhiteSpace(_cfg.NombreComercial) ? _cfg.RazonSocial : _cfg.NombreComercial;
        // Placeholders are matched case-insensitively, so "{Cliente}" also matches; a blank client
        // name becomes "estimado cliente".
        return _cfg.WhatsAppMensaje
            .Replace("{cliente}", string.IsNullOrWhiteSpace(cliente) ? "estimado cliente" : cliente, StringComparison.OrdinalIgnoreCase)
            .Replace("{empresa}", empresa, StringComparison.OrdinalIgnoreCase)
            .Replace("{documento}", documento, StringComparison.OrdinalIgnoreCase)
            .Replace("{numero}", numero, StringComparison.OrdinalIgnoreCase)
            .Replace("{total}", total, StringComparison.OrdinalIgnoreCase);
    }

    public async Task<ResultadoWhatsApp> EnviarAsync(string telefono, string mensaje, byte[] pdf, string nombrePdf, CancellationToken ct = default)
    {
        var numero = Normalizar(telefono);
        // Requires 11 digits, a 9-digit number plus a country code of at least 2 digits; a 9-digit
        // number left without a code fails here.
        if (numero.Length < 11)
            return new ResultadoWhatsApp(false, "Escriba un celular válido (9 dígitos en Perú).");

        // Walink, o falta el token: se adjunta el PDF a mano y se le da enviar.
        if (_cfg.WhatsAppProveedor == Walink || string.IsNullOrWhiteSpace(_cfg.WhatsAppToken))
            return new ResultadoWhatsApp(false,
                "Se abrirá WhatsApp: adjunte el PDF que quedó seleccionado en la carpeta.",
                $"https://wa.me/{numero}?text=" + Uri.EscapeDataString(mensaje));

        try
        {
            // The linked source cancels when the caller cancels or after 30 seconds, whichever
            // comes first; the timeout shows up as a TaskCanceledException that is caught below.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            // UltraMsg gets the number with a leading "+", Evolution and Meta get plain digits; an
            // unknown provider returns a failure without any network call.
            return _cfg.WhatsAppProveedor switch
            {
                Meta => await EnviarMetaAsync(numero, mensaje, pdf, nombrePdf, timeout.Token),
                UltraMsg =>
                    await EnviarJsonAsync($"{UrlBase("https://api.ultramsg.com")}/{_cfg.WhatsAppInstancia}/messages/document",
                        new
                        {
                            token = _cfg.WhatsAppToken,
                            to = "+" + numero,
                            filename = nombrePdf,
                            document = Convert.ToBase64String(pdf),
                            caption = mensaje,
                        }, null, timeout.Token),
                Evolution =>
                    await EnviarJsonAsync($"{UrlBase("")}/message/sendMedia/{_cfg.WhatsAppInstancia}",
                        new
                        {
                            number = numero,
                            mediatype = "document",
                            mimetype = "application/pdf",
                            fileName = nombrePdf,
                            media = Convert.ToBase64String(pdf),
                            caption = mensaje,
                        }, ("apikey", _cfg.WhatsAppToken), timeout.Token),
                _ => new ResultadoWhatsApp(false, "Proveedor de WhatsApp no reconocido. Revise Configuración."),
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Only network, cancellation and JSON errors become a failure result, including a
            // cancellation by the caller; any other exception propagates.
            return new ResultadoWhatsApp(false, "No se pudo enviar por WhatsApp (sin internet o servicio no disponible): " + ex.Message);
        }
    }

    /// <summary>
    /// A configured base URL overrides the default, and trailing slashes are trimmed so appended
    /// paths join with a single "/". Evolution passes an empty default, so its host comes only from
    /// configuration.
    /// </summary>
    private string UrlBase(string porDefecto)
        => (string.IsNullOrWhiteSpace(_cfg.WhatsAppUrlBase) ? porDefecto : _cfg.WhatsAppUrlBase).TrimEnd('/');

    private async Task<ResultadoWhatsApp> EnviarMetaAsync(string numero, string mensaje, byte[] pdf, string nombrePdf, CancellationToken ct)
    {
        // Both the "/media" upload and the "/messages" send are appended to this version and
        // phone-number path.
        var baseUrl = $"{UrlBase("https://graph.facebook.com")}/{_cfg.WhatsAppVersionMeta}/{_cfg.WhatsAppPhoneNumberId}";

        // 1) El PDF se sube antes de mandarlo a un número.
        using var subida = new MultipartFormDataContent
        {
            { new StringContent("whatsapp"), "messaging_product" },
            { new StringContent("application/pdf"), "type" },
        };
        var archivo = new ByteArrayContent(pdf);
        archivo.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/pdf");
        subida.Add(archivo, "file", nombrePdf);

        using var pedidoMedia = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/media") { Content = subida };
        pedidoMedia.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _cfg.WhatsAppToken);
        // The body is read before the status check so a rejection can report Meta's error text.
        using var respMedia = await _http.SendAsync(pedidoMedia, ct);
        var textoMedia = await respMedia.Content.ReadAsStringAsync(ct);
        if (!respMedia.IsSuccessStatusCode)
            return new ResultadoWhatsApp(false, "Meta rechazó el PDF: " + ErrorDe(textoMedia));
        // The send step refers to the uploaded PDF by this id instead of sending the bytes again.
        var mediaId = JsonDocument.Parse(textoMedia).RootElement.GetProperty("id").GetString();

        // 2) Enviar el PDF como documento, con el mensaje de la boleta.
        return await EnviarJsonAsync(baseUrl + "/messages", new
        {
            messaging_product = "whatsapp",
            to = numero,
            type = "document",
            document = new { id = mediaId, filename = nombrePdf, caption = mensaje },
        }, ("Authorization", "Bearer " + _cfg.WhatsAppToken), ct);
    }

    private async Task<ResultadoWhatsApp> EnviarJsonAsync(string url, object cuerpo, (string Nombre, string Valor)? cabecera, CancellationToken ct)
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(cuerpo) };
        if (cabecera is { } h)
        {
            // The Authorization value is parsed into scheme and token, e.g. "Bearer abc"; other
            // names such as "apikey" are added as raw headers.
            if (h.Nombre == "Authorization")
                pedido.Headers.Authorization = System.Net.Http.Headers.AuthenticationHeaderValue.Parse(h.Valor);
            else
                pedido.Headers.Add(h.Nombre, h.Valor);
        }

        using var respuesta = await _http.SendAsync(pedido, ct);
        var texto = await respuesta.Content.ReadAsStringAsync(ct);
        // A 2xx reply still counts as rejected if its body contains a quoted "error" key anywhere,
        // in any letter case.
        if (!respuesta.IsSuccessStatusCode || texto.Contains("\"error\"", StringComparison.OrdinalIgnoreCase))
            return new ResultadoWhatsApp(false, "WhatsApp no aceptó el envío: " + ErrorDe(texto));

        return new ResultadoWhatsApp(true, "Comprobante enviado por WhatsApp.");
    }

    private static string ErrorDe(string json)
    {
        try
        {
            // An "error" object with a "message" gives that string, and an "error" of any other
            // kind gives its raw JSON text.
            var raiz = JsonDocument.Parse(json).RootElement;
            if (raiz.TryGetProperty("error", out var error))
                return error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var msg)
                    ? msg.GetString() ?? json
                    : error.ToString();
        }
        catch (JsonException) { }
        // With no "error" property, or a body that is not JSON, the first 300 characters of the
        // raw reply are returned.
        return json.Length > 300 ? json[..300] : json;
    }
}
