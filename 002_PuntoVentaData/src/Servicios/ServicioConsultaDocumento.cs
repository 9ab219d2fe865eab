using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using PuntoVenta.Core.Peru;

namespace PuntoVenta.Data.Servicios;

/// <summary>Resultado de consultar un documento.</summary>
public sealed record DatosDocumento(
    string TipoDoc, string Numero, string Nombre, string Direccion,
    string? Estado, string? Condicion, string? Ubigeo)
{
    /// <summary>Aviso para el operador cuando el RUC no está activo o no es habido: se puede
    /// facturar igual, pero conviene saberlo antes de emitir.</summary>
    public string? Advertencia
    {
        get
        {
            // Only RUCs get a warning. "Not active" is reported ahead of "not located", and a
            // missing state or condition gives no warning.
            if (TipoDoc != "6") return null; // 6 = RUC
            if (Estado is not null && !Estado.Equals("ACTIVO", StringComparison.OrdinalIgnoreCase))
                return $"Atención: el RUC figura como {Estado} en SUNAT.";
            if (Condicion is not null && !Condicion.Equals("HABIDO", StringComparison.OrdinalIgnoreCase))
                return $"Atención: el contribuyente figura como {Condicion} en SUNAT.";
            return null;
        }
    }
}

/// <summary>Resultado de una consulta: los datos o un mensaje de error.</summary>
public sealed record ResultadoConsulta(DatosDocumento? Datos, string? Error);

/// <summary>
/// Consulta los datos de un DNI o RUC por internet (RENIEC / SUNAT) usando un proveedor
/// comercial: <c>apiperu.dev</c> o <c>decolecta</c> (apis.net.pe). Ambos devuelven las mismas
/// claves en castellano (<c>nombre_completo</c>, <c>direccion_completa</c>, <c>estado</c>,
/// <c>condicion</c>, <c>ubigeo_sunat</c>), con la respuesta envuelta en <c>data</c>. El token
/// sale en cada envío a su servidor.
/// <para>
/// En el caso de <c>apiperu.dev</c> la dirección de la configuración es la de la API, no la del
/// sitio: la consulta va a <c>POST &lt;Url&gt;/dni</c> con <c>{ "dni": "…" }</c>.
/// </para></summary>
public sealed class ServicioConsultaDocumento(HttpClient http, ConfiguracionSistema cfg)
{
    /// <summary>Proveedores soportados.</summary>
    public static readonly (string Valor, string Nombre)[] Proveedores =
    [
        (ApiPeru, "apiperu.dev (POST)"),
        (Decolecta, "decolecta / apis.net.pe (GET)"),
    ];

    public const string ApiPeru = "apiperu";
    public const string Decolecta = "decolecta";

    private IEnumerable<Servicio> Servicios()
    {
        // The primary service needs only a token and a URL. With no provider set it is treated as
        // apiperu, since anything other than Decolecta gets the POST shape.
        if (!string.IsNullOrWhiteSpace(cfg.ConsultaToken) && !string.IsNullOrWhiteSpace(cfg.ConsultaUrlBase))
            yield return new Servicio(cfg.ConsultaProveedor, cfg.ConsultaUrlBase, cfg.ConsultaToken);
        // The backup needs all three values, including the provider name.
        if (!string.IsNullOrWhiteSpace(cfg.ConsultaRespaldoProveedor)
            && !string.IsNullOrWhiteSpace(cfg.ConsultaRespaldoToken)
            && !string.IsNullOrWhiteSpace(cfg.ConsultaRespaldoUrlBase))
            yield return new Servicio(cfg.ConsultaRespaldoProveedor, cfg.ConsultaRespaldoUrlBase, cfg.ConsultaRespaldoToken);
    }

    /// <summary>Hay un proveedor disponible (el principal configurado, o uno de respaldo).</summary>
    public bool Configurado => Servicios().Any();

    public async Task<ResultadoConsulta> ConsultarAsync(string numero, CancellationToken ct = default)
    {
        numero = numero.Trim();
        var tipo = ValidadorDocumento.DeducirTipo(numero);
        if (tipo is null)
            return new ResultadoConsulta(null, "Escriba un DNI de 8 dígitos o un RUC de 11.");
        if (ValidadorDocumento.Validar(tipo, numero) is { } error)
            return new ResultadoConsulta(null, error);

        if (!Configurado)
            return new ResultadoConsulta(null,
                "La consulta en línea no está configurada (Configuración → Consultas). Registre el nombre a mano.");

        ResultadoConsulta? ultimo = null;
        foreach (var servicio in Servicios())
        {
            var r = await ConsultarEnAsync(servicio, tipo, numero, ct);
            // The null-forgiving operator holds because ConsultarEnAsync always sets Error
            // whenever Datos is null. A "not found" from the first service is final, so the backup
            // is tried only after technical failures.
            if (r.Datos is not null || r.Error!.StartsWith("No se encontraron"))
                return r; // encontrado, o un "no existe" que no hace falta repetir en el otro
            ultimo = r;  // falla técnica (caída, clave vencida…): probar el respaldo
        }
        // Not null here: Configurado guaranteed at least one service, so the loop set ultimo at
        // least once.
        return ultimo!;
    }

    /// <summary>
    /// Arma la solicitud a un proveedor: la URL (tal como la pusieron en <c>ConsultaUrlBase</c>) y
    /// la del documento a consultar. En <c>apiperu.dev</c> esa URL es la <b>de la API</b>, así que
    /// si no trae un camino también lleva <c>/api</c>; si el operador la dio con un camino se respeta.
    /// </summary>
    public static HttpRequestMessage Solicitud(string proveedor, string urlBase, string token, string tipo, string numero)
    {
        var baseUrl = urlBase.Trim().TrimEnd('/');
        if (proveedor != Decolecta && Uri.TryCreate(baseUrl, UriKind.Absolute, out var direccion)
            && direccion.Host.EndsWith("apiperu.dev", StringComparison.OrdinalIgnoreCase)
            && direccion.AbsolutePath.Trim('/').Length == 0)
            baseUrl += "/api";

        var recurso = tipo == "1" ? "dni" : "ruc"; // 1 = DNI
        // Decolecta takes GET with the number in the query (reniec/dni or sunat/ruc). Every other
        // provider takes POST with a JSON body like {"ruc": "…"}.
        HttpRequestMessage req = proveedor == Decolecta
            ? new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/{(recurso == "dni" ? "reniec" : "sunat")}/{recurso}?numero={numero}")
            : new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/{recurso}") { Content = JsonContent.Create(new Dictionary<string, string> { [recurso] = numero }) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return req;
    }

    private async Task<ResultadoConsulta> ConsultarEnAsync(Servicio servicio, string tipo, string numero, CancellationToken ct)
    {
        using var req = Solicitud(servicio.Proveedor, servicio.UrlBase, servicio.Token, tipo, numero);

        // Timeout propio (12 s) para esta consulta, sin tocar el del HttpClient compartido.
        using var cancelable = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source cancels on either the caller's token or the 12 s limit. The catch
        // below uses ct to tell them apart.
        cancelable.CancelAfter(TimeSpan.FromSeconds(12));
        HttpResponseMessage resp;
        try
        {
            resp = await http.SendAsync(req, cancelable.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new ResultadoConsulta(null, "El servicio de consultas no respondió. Registre el nombre a mano.");
        }
        catch (Exception)
        {
            return new ResultadoConsulta(null, "No se pudo consultar. Registre el nombre a mano.");
        }

        using (resp)
        {
            // The body is read even on error statuses, because some providers put data or a
            // "success" flag there.
            var json = await resp.Content.ReadAsStringAsync(ct);
            DatosDocumento? datos;
            try
            {
                datos = Interpretar(tipo, numero, json);
            }
            catch (JsonException) when (resp.IsSuccessStatusCode)
            {
                return new ResultadoConsulta(null, "No se pudo consultar. Registre el nombre a mano.");
            }
            catch (JsonException)
            {
                datos = null;
            }
            if (datos is not null)
                return new ResultadoConsulta(datos, null);

            // 401/403 point to the token. A success status with no usable name counts as "not
            // found", and that text prefix is what ConsultarAsync checks to stop the fallback.
            return resp.StatusCode == System.Net.HttpStatusCode.Unauthorized || resp.StatusCode == System.Net.HttpStatusCode.Forbidden
                ? new ResultadoConsulta(null, "No se pudo consultar (revise el token). Registre el nombre a mano.")
                : resp.IsSuccessStatusCode
                    ? new ResultadoConsulta(null, $"No se encontraron datos para este {(tipo == "1" ? "DNI" : "RUC")}.")
                    : new ResultadoConsulta(null, "No se pudo consultar. Registre el nombre a mano.");
        }
    }

    /// <summary>Interpreta la respuesta de un proveedor: la directa (<c>{ success, message, data }</c>
    /// envuelta) o ya sin <c>data</c>. null si esta consulta no se resolvió (la API respondió "no
    /// encontrado", por ejemplo, o campos vacíos).</summary>
    public static DatosDocumento? Interpretar(string tipo, string numero, string json)
    {
        // JsonDocument.Parse throws on an empty or non-JSON body. ConsultarEnAsync catches that
        // exception.
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            return null;
        // An explicit "success": false means not resolved, even if "data" is present.
        if (doc.RootElement.TryGetProperty("success", out var ok) && ok.ValueKind == JsonValueKind.False)
            return null;

        // Los proveedores suelen envolver los datos en "data"; algunos los dan en la raíz.
        var datos = doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object
            ? data
            : doc.RootElement;

        string? nombre;
        if (tipo == "1")
        {
            nombre = Campo(datos, "nombre_completo", "nombreCompleto", "full_name");
            // nombres / apellido_paterno / apellido_materno: con algunos planes no sale el completo.
            nombre ??= string.Join(" ",
                new[] { Campo(datos, "apellido_paterno", "apellidoPaterno", "first_last_name"),
                        Campo(datos, "apellido_materno", "apellidoMaterno", "second_last_name"),
                        Campo(datos, "nombres", "first_name") }
                .Where(p => p is not null));
        }
        else
        {
            nombre = Campo(datos, "nombre_o_razon_social", "razon_social", "razonSocial", "nombre");
        }

        if (string.IsNullOrWhiteSpace(nombre))
            return null;

        return new DatosDocumento(
            TipoDoc: tipo,
            Numero: numero,
            Nombre: nombre.ToUpperInvariant(),
            Direccion: Campo(datos, "direccion_completa", "direccion", "domicilio_fiscal")!,
            Estado: Campo(datos, "estado"),
            Condicion: Campo(datos, "condicion"),
            Ubigeo: Campo(datos, "ubigeo_sunat", "ubigeo"));
    }

    /// <summary>
    /// It returns the first key that holds a non-blank string, trimmed. Keys are tried in order, so
    /// earlier aliases win, and non-string values are ignored.
    /// </summary>
    private static string? Campo(JsonElement raiz, params string[] claves)
    {
        foreach (var clave in claves)
            if (raiz.TryGetProperty(clave, out var el) && el.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(el.GetString()))
                return el.GetString()!.Trim();
        return null;
    }

    /// <summary>Un proveedor por el que se puede consultar: su token, su dirección y el tipo de
    /// servicio (decide la forma de la solicitud).</summary>
    private sealed record Servicio(string Proveedor, string UrlBase, string Token);
}
