// STAND-IN for SUNAT's web services, for tests and local runs only: SUNAT's servers can't be
// reached from here. It is NOT SUNAT and its answers have no tax validity.
// One HttpListener on 127.0.0.1 serves
//  - the SOAP billService that ClienteSunat calls (any path): sendBill, sendSummary, getStatus;
//  - the REST API for dispatch guides (GRE) that ClienteGre calls: OAuth2 token, send, ticket
//    query, and the consultation page whose URL goes into the guide's CDR.
// It works from what it is sent, with no canned answers: it unzips the document, checks the zip
// and XML names against the issuer RUC, type, series and number inside the XML, checks the XML
// signature with the certificate in KeyInfo, and answers a zipped CDR (ApplicationResponse) for
// that document: code 0 when accepted, else the code and a description naming the failed check.
// As SUNAT does, faults in the package itself (codes below 2000) come back as SOAP faults (GRE:
// an error without CDR); rejections (2000-3999) come back inside the CDR.
// Start: dotnet run --project stubs/SunatStandIn -- --urls http://127.0.0.1:PORT (Program.cs);
// tests start it in-process with ServidorSunat.Iniciar(url).
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;

namespace SunatStandIn;

public sealed class ServidorSunat : IDisposable
{
    private const string NsCac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private const string NsCbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private const string NsExt = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";
    private const string NsAr = "urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2";
    private const string RucSunat = "20131312955";

    private readonly HttpListener _http = new();
    private readonly CancellationTokenSource _fin = new();
    // Ticket → CDR-level result of a summary, void or guide; token → RUC of the GRE session;
    // hashqr → text of the guide's consultation page.
    private readonly ConcurrentDictionary<string, Resultado> _tickets = new();
    private readonly ConcurrentDictionary<string, string> _tokens = new();
    private readonly ConcurrentDictionary<string, string> _consultas = new();
    private long _ultimoTicket = DateTime.UtcNow.Ticks / 10_000;

    public string UrlBase { get; }

    /// <summary>Documents checked, with their result, in arrival order (for whoever runs it).</summary>
    public ConcurrentQueue<string> Bitacora { get; } = new();
    private readonly bool _eco;

    private ServidorSunat(string urlBase, bool eco) => (UrlBase, _eco) = (urlBase, eco);

    /// <summary>Starts listening on url (http://127.0.0.1:PORT); with eco, each result is also printed.</summary>
    public static ServidorSunat Iniciar(string url, bool eco = false)
    {
        var s = new ServidorSunat(url.TrimEnd('/'), eco);
        s._http.Prefixes.Add(s.UrlBase + "/");
        s._http.Start();
        _ = Task.Run(s.EscucharAsync);
        return s;
    }

    public void Dispose()
    {
        _fin.Cancel();
        _http.Close();
    }

    private async Task EscucharAsync()
    {
        while (!_fin.IsCancellationRequested)
        {
            HttpListenerContext c;
            try { c = await _http.GetContextAsync(); }
            catch (Exception) when (_fin.IsCancellationRequested || !_http.IsListening) { return; }
            catch (HttpListenerException) { continue; }
            _ = Task.Run(() => AtenderAsync(c));
        }
    }

    private async Task AtenderAsync(HttpListenerContext c)
    {
        try
        {
            string cuerpo;
            using (var lector = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                cuerpo = await lector.ReadToEndAsync();
            var ruta = c.Request.Url!.AbsolutePath;
            var (estado, tipo, texto) = c.Request.HttpMethod switch
            {
                "POST" when ruta.Contains("/oauth2/token", StringComparison.OrdinalIgnoreCase) => Token(ruta, cuerpo),
                "POST" when ruta.Contains("/contribuyente/gem/comprobantes/", StringComparison.OrdinalIgnoreCase)
                    => EnviarGuia(c.Request, ruta, cuerpo),
                "GET" when ruta.Contains("/contribuyente/gem/comprobantes/envios/", StringComparison.OrdinalIgnoreCase)
                    => ConsultarGuia(c.Request, ruta),
                "GET" when ruta.EndsWith("/descargaqr", StringComparison.OrdinalIgnoreCase) => PaginaConsulta(c.Request),
                "POST" => Soap(cuerpo),
                _ => (404, "text/plain", "No existe: " + c.Request.HttpMethod + " " + ruta),
            };
            var bytes = new UTF8Encoding(false).GetBytes(texto);
            c.Response.StatusCode = estado;
            c.Response.ContentType = tipo + "; charset=utf-8";
            c.Response.ContentLength64 = bytes.Length;
            await c.Response.OutputStream.WriteAsync(bytes);
        }
        catch (Exception ex)
        {
            try { c.Response.StatusCode = 500; Anotar("Error interno: " + ex.Message); } catch { }
        }
        finally
        {
            try { c.Response.Close(); } catch { }
        }
    }

    // ── Revisión del documento ───────────────────────────────────────────

    /// <summary>The document as named in the file and as read from its XML.</summary>
    private sealed record Documento(string NombreBase, string Ruc, string Tipo, string Serie, string Numero, XmlDocument Xml);

    /// <summary>Outcome: a fault (Documento null, code below 2000) or a CDR for the document.</summary>
    private sealed record Resultado(string Codigo, string Descripcion, Documento? Doc, byte[]? Cdr);

    private static readonly Regex NombreComprobante = new(@"^(\d{11})-(\d{2})-([A-Z0-9]{4})-(\d{1,8})$");
    private static readonly Regex NombreResumen = new(@"^(\d{11})-(RC|RA)-(\d{8})-(\d{1,5})$");

    private enum Via { Comprobante, Resumen, Guia }

    /// <summary>
    /// Unzips and checks one file as sent. Package faults (name, zip, XML, user) give a code below
    /// 2000 and no document; otherwise the names are checked against the XML content and the
    /// signature is verified, and the CDR is built.
    /// </summary>
    private Resultado Revisar(string? nombreZip, string? contenidoBase64, string? rucUsuario, Via via)
    {
        if (nombreZip is null || !nombreZip.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            return Falla("0151", "El nombre del archivo ZIP es incorrecto: debe terminar en .zip.");
        var nombre = nombreZip[..^4];
        var mc = NombreComprobante.Match(nombre);
        var mr = NombreResumen.Match(nombre);
        if (!mc.Success && !mr.Success)
            return Falla("0151", $"El nombre del archivo ZIP es incorrecto: {nombreZip} no sigue RUC-TT-SERIE-NUMERO ni RUC-RC|RA-AAAAMMDD-N.");
        if (via == Via.Comprobante && mr.Success)
            return Falla("0152", "No se puede enviar por sendBill un resumen o comunicación de baja: use sendSummary.");
        if (via == Via.Resumen && mc.Success)
            return Falla("0153", "No se puede enviar por sendSummary un comprobante: use sendBill.");
        var m = mc.Success ? mc : mr;
        var (ruc, tipo, serie, numero) = (m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value);
        if ((via == Via.Guia) != (tipo is "09" or "31"))
            return Falla("0151", via == Via.Guia
                ? $"El tipo {tipo} no es una guía de remisión (09 o 31)."
                : $"Las guías de remisión ({tipo}) se envían por la API REST, no por billService.");
        if (rucUsuario != ruc)
            return Falla("0154", $"El RUC del archivo ({ruc}) no corresponde al RUC del usuario ({rucUsuario}).");

        byte[] zip;
        try { zip = Convert.FromBase64String(contenidoBase64 ?? ""); }
        catch (FormatException) { return Falla("0156", "El archivo ZIP está corrupto: el contenido no es Base64."); }
        if (zip.Length == 0) return Falla("0155", "El archivo ZIP está vacío.");

        byte[] xml;
        try
        {
            using var archivo = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
            if (archivo.Entries.Count == 0) return Falla("0155", "El archivo ZIP está vacío.");
            if (archivo.Entries.Count > 1) return Falla("0157", "El archivo ZIP contiene más de un archivo.");
            var entrada = archivo.Entries[0];
            if (entrada.FullName != nombre + ".xml")
                return Falla("0161", $"El nombre del archivo XML ({entrada.FullName}) no coincide con el nombre del archivo ZIP ({nombreZip}).");
            using var flujo = entrada.Open();
            using var copia = new MemoryStream();
            flujo.CopyTo(copia);
            xml = copia.ToArray();
        }
        catch (InvalidDataException e) { return Falla("0156", "El archivo ZIP está corrupto: " + e.Message); }
        if (xml.Length == 0) return Falla("0160", "El archivo XML está vacío.");

        var doc = new XmlDocument { PreserveWhitespace = true };
        try { doc.Load(new MemoryStream(xml)); }
        catch (XmlException e) { return Falla("0306", "No se puede leer (parsear) el archivo XML: " + e.Message); }

        var d = new Documento(nombre, ruc, tipo, serie, numero, doc);
        var (codigo, descripcion) = RevisarContenido(d);
        if (codigo != "0" && int.Parse(codigo, CultureInfo.InvariantCulture) < 2000)
            return Falla(codigo, descripcion);
        return new Resultado(codigo, descripcion, d, null);
    }

    private void Anotar(string texto)
    {
        Bitacora.Enqueue(texto);
        if (_eco) Console.WriteLine(texto);
    }

    private Resultado Falla(string codigo, string descripcion)
    {
        Anotar($"falla {codigo}: {descripcion}");
        return new Resultado(codigo, descripcion, null, null);
    }

    /// <summary>Names against content, then the signature. Returns "0" and the acceptance text when all pass.</summary>
    private static (string Codigo, string Descripcion) RevisarContenido(Documento d)
    {
        var raiz = d.Xml.DocumentElement!;
        var tipoXml = raiz.LocalName switch
        {
            "Invoice" => Hijo(raiz, NsCbc, "InvoiceTypeCode")?.InnerText.Trim(),
            "CreditNote" => "07",
            "DebitNote" => "08",
            "DespatchAdvice" => Hijo(raiz, NsCbc, "DespatchAdviceTypeCode")?.InnerText.Trim(),
            "Retention" => "20",
            "Perception" => "40",
            "SummaryDocuments" => "RC",
            "VoidedDocuments" => "RA",
            _ => null,
        };
        if (tipoXml is null)
            return ("0306", $"El XML ({raiz.LocalName}) no es un comprobante electrónico reconocido.");
        if (tipoXml != d.Tipo)
            return ("1003", $"El tipo de documento del nombre del archivo ({d.Tipo}) no coincide con el del XML ({tipoXml}).");

        var rucXml = raiz.LocalName switch
        {
            "SummaryDocuments" or "VoidedDocuments" => Ruta(raiz, (NsCac, "AccountingSupplierParty"), (NsCbc, "CustomerAssignedAccountID")),
            "Retention" or "Perception" => Ruta(raiz, (NsCac, "AgentParty"), (NsCac, "PartyIdentification"), (NsCbc, "ID")),
            "DespatchAdvice" => Ruta(raiz, (NsCac, "DespatchSupplierParty"), (NsCac, "Party"), (NsCac, "PartyIdentification"), (NsCbc, "ID")),
            _ => Ruta(raiz, (NsCac, "AccountingSupplierParty"), (NsCac, "Party"), (NsCac, "PartyIdentification"), (NsCbc, "ID")),
        };
        if (rucXml != d.Ruc)
            return ("1034", $"El RUC del nombre del archivo ({d.Ruc}) no coincide con el RUC del emisor en el XML ({rucXml ?? "ninguno"}).");

        // Comprobantes carry SERIE-NUMERO; summaries and voids RC|RA-AAAAMMDD-N.
        var id = Hijo(raiz, NsCbc, "ID")?.InnerText.Trim() ?? "";
        var partes = id.Split('-');
        var (serieXml, numeroXml) = d.Tipo is "RC" or "RA"
            ? (partes.Length == 3 && partes[0] == d.Tipo ? partes[1] : "", partes.Length == 3 ? partes[2] : "")
            : (partes.Length == 2 ? partes[0] : "", partes.Length == 2 ? partes[1] : "");
        if (serieXml != d.Serie)
            return ("1035", $"La serie del nombre del archivo ({d.Serie}) no coincide con la del XML (cbc:ID {id}).");
        if (!long.TryParse(numeroXml, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            || n != long.Parse(d.Numero, CultureInfo.InvariantCulture))
            return ("1036", $"El número del nombre del archivo ({d.Numero}) no coincide con el del XML (cbc:ID {id}).");

        var firma = d.Xml.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).OfType<XmlElement>().FirstOrDefault();
        if (firma is null)
            return ("2085", "El documento no tiene firma digital (ds:Signature).");
        var firmado = new SignedXml(d.Xml);
        try { firmado.LoadXml(firma); }
        catch (CryptographicException e) { return ("2335", "La firma digital no se puede leer: " + e.Message); }
        var certificado = firmado.KeyInfo?.OfType<KeyInfoX509Data>()
            .SelectMany(x => x.Certificates?.OfType<X509Certificate2>() ?? [])
            .FirstOrDefault();
        if (certificado is null)
            return ("2325", "La firma digital no incluye el certificado (ds:KeyInfo/ds:X509Data).");
        bool valida;
        try { valida = firmado.CheckSignature(certificado, verifySignatureOnly: true); }
        catch (CryptographicException) { valida = false; }
        if (!valida)
            return ("2335", "El documento electrónico ha sido alterado: la firma digital no corresponde al contenido.");

        var numeroCompleto = d.Tipo is "RC" or "RA" ? id : $"{d.Serie}-{d.Numero}";
        return ("0", $"{NombreTipo(d.Tipo)} numero {numeroCompleto}, ha sido aceptad{(NombreTipo(d.Tipo).StartsWith("El ") ? "o" : "a")}");
    }

    private static string NombreTipo(string tipo) => tipo switch
    {
        "01" => "La Factura",
        "03" => "La Boleta de Venta",
        "07" => "La Nota de Credito",
        "08" => "La Nota de Debito",
        "09" => "La Guia de Remision Remitente",
        "31" => "La Guia de Remision Transportista",
        "20" => "El Comprobante de Retencion",
        "40" => "El Comprobante de Percepcion",
        "RC" => "El Resumen diario",
        "RA" => "La Comunicacion de baja",
        _ => "El documento",
    };

    private static XmlElement? Hijo(XmlElement padre, string ns, string nombre) =>
        padre.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == nombre && e.NamespaceURI == ns);

    private static string? Ruta(XmlElement raiz, params (string Ns, string Nombre)[] pasos)
    {
        XmlElement? e = raiz;
        foreach (var (ns, nombre) in pasos) e = e is null ? null : Hijo(e, ns, nombre);
        return e?.InnerText.Trim();
    }

    /// <summary>
    /// The CDR: an ApplicationResponse for the document, zipped as R-{name}.zip with R-{name}.xml.
    /// A guide's CDR also carries its consultation URL as a DocumentDescription.
    /// </summary>
    private static byte[] Cdr(Documento d, string codigo, string descripcion, string? urlConsulta)
    {
        // The CDR is built without a signature here; real SUNAT signs its ApplicationResponse.
        var ahora = DateTime.UtcNow.AddHours(-5);
        var x = new XmlDocument();
        x.AppendChild(x.CreateXmlDeclaration("1.0", "UTF-8", null));
        var raiz = x.CreateElement("ar", "ApplicationResponse", NsAr);
        x.AppendChild(raiz);
        raiz.SetAttribute("xmlns:cac", NsCac);
        raiz.SetAttribute("xmlns:cbc", NsCbc);
        raiz.SetAttribute("xmlns:ext", NsExt);
        XmlElement Cac(XmlElement p, string n) => (XmlElement)p.AppendChild(x.CreateElement("cac", n, NsCac))!;
        XmlElement Cbc(XmlElement p, string n, string v)
        {
            var e = (XmlElement)p.AppendChild(x.CreateElement("cbc", n, NsCbc))!;
            e.InnerText = v;
            return e;
        }
        Cbc(raiz, "UBLVersionID", "2.0");
        Cbc(raiz, "CustomizationID", "1.0");
        Cbc(raiz, "ID", ahora.Ticks.ToString(CultureInfo.InvariantCulture));
        Cbc(raiz, "IssueDate", ahora.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        Cbc(raiz, "IssueTime", ahora.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        Cbc(raiz, "ResponseDate", ahora.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        Cbc(raiz, "ResponseTime", ahora.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        Cbc(Cac(Cac(raiz, "SenderParty"), "PartyIdentification"), "ID", RucSunat);
        Cbc(Cac(Cac(raiz, "ReceiverParty"), "PartyIdentification"), "ID", "6-" + d.Ruc);
        var documento = Cac(raiz, "DocumentResponse");
        var respuesta = Cac(documento, "Response");
        var id = Hijo(d.Xml.DocumentElement!, NsCbc, "ID")?.InnerText.Trim() ?? "";
        Cbc(respuesta, "ReferenceID", id);
        Cbc(respuesta, "ResponseCode", codigo);
        Cbc(respuesta, "Description", descripcion);
        var referencia = Cac(documento, "DocumentReference");
        Cbc(referencia, "ID", id);
        var emision = Hijo(d.Xml.DocumentElement!, NsCbc, "IssueDate")?.InnerText.Trim();
        if (emision is not null) Cbc(referencia, "IssueDate", emision);
        Cbc(referencia, "DocumentTypeCode", d.Tipo);
        if (urlConsulta is not null) Cbc(referencia, "DocumentDescription", urlConsulta);
        Cbc(Cac(Cac(documento, "RecipientParty"), "PartyIdentification"), "ID", "6-" + d.Ruc);

        using var salida = new MemoryStream();
        using (var zip = new ZipArchive(salida, ZipArchiveMode.Create, true))
        {
            using var e = zip.CreateEntry("R-" + d.NombreBase + ".xml").Open();
            x.Save(e);
        }
        return salida.ToArray();
    }

    private Resultado ConCdr(Resultado r, string? urlConsulta = null)
    {
        if (r.Doc is null) return r;
        Anotar($"{r.Doc.NombreBase}: {r.Codigo} {r.Descripcion}");
        return r with { Cdr = Cdr(r.Doc, r.Codigo, r.Descripcion, urlConsulta) };
    }

    private string NuevoTicket() => Interlocked.Increment(ref _ultimoTicket).ToString(CultureInfo.InvariantCulture);

    // ── SOAP billService ─────────────────────────────────────────────────

    private (int, string, string) Soap(string cuerpo)
    {
        var sobre = new XmlDocument();
        try { sobre.LoadXml(cuerpo); }
        catch (XmlException) { return FallaSoap("0200", "No se pudo leer el mensaje SOAP."); }
        string? Texto(string nombre) => sobre.GetElementsByTagName("*").OfType<XmlElement>()
            .FirstOrDefault(e => e.LocalName == nombre)?.InnerText.Trim();
        var cuerpoSoap = sobre.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/").OfType<XmlElement>().FirstOrDefault();
        var operacion = cuerpoSoap?.ChildNodes.OfType<XmlElement>().FirstOrDefault()?.LocalName;

        // UsernameToken: RUC (11 digits) + SOL user, with a password.
        var usuario = Texto("Username") ?? "";
        // Any SOL user after an 11-digit RUC passes, with any password that is not empty. Real
        // SUNAT checks the SOL user and password and rejects wrong ones.
        if (usuario.Length <= 11 || !usuario[..11].All(char.IsAsciiDigit) || string.IsNullOrEmpty(Texto("Password")))
            return FallaSoap("0102", "Usuario o contraseña incorrectos: el usuario es RUC + usuario SOL, con su clave.");
        var rucUsuario = usuario[..11];

        switch (operacion)
        {
            case "sendBill":
            {
                var r = ConCdr(Revisar(Texto("fileName"), Texto("contentFile"), rucUsuario, Via.Comprobante));
                return r.Cdr is null
                    ? FallaSoap(r.Codigo, r.Descripcion)
                    : RespuestaSoap($"<br:sendBillResponse xmlns:br=\"http://service.sunat.gob.pe\"><applicationResponse>{Convert.ToBase64String(r.Cdr)}</applicationResponse></br:sendBillResponse>");
            }
            case "sendSummary":
            {
                var r = Revisar(Texto("fileName"), Texto("contentFile"), rucUsuario, Via.Resumen);
                if (r.Doc is null) return FallaSoap(r.Codigo, r.Descripcion);
                // The result is fixed at once, so getStatus only ever answers 0 or 99. Real SUNAT
                // processes summaries later and can answer 98 while one is still in process.
                var ticket = NuevoTicket();
                _tickets[ticket] = ConCdr(r);
                return RespuestaSoap($"<br:sendSummaryResponse xmlns:br=\"http://service.sunat.gob.pe\"><ticket>{ticket}</ticket></br:sendSummaryResponse>");
            }
            case "getStatus":
            {
                var ticket = Texto("ticket") ?? "";
                if (!_tickets.TryGetValue(ticket, out var r) || r.Doc!.Ruc != rucUsuario)
                    return FallaSoap("0127", $"El ticket {ticket} no existe o no le pertenece al usuario.");
                // 0: processed and accepted; 99: processed with errors. The CDR says which.
                return RespuestaSoap($"<br:getStatusResponse xmlns:br=\"http://service.sunat.gob.pe\"><status><content>{Convert.ToBase64String(r.Cdr!)}</content><statusCode>{(r.Codigo == "0" ? "0" : "99")}</statusCode></status></br:getStatusResponse>");
            }
            default:
                return FallaSoap("0200", $"Operación desconocida: {operacion ?? "(ninguna)"}.");
        }
    }

    private static (int, string, string) RespuestaSoap(string cuerpo) => (200, "text/xml",
        $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><soap-env:Envelope xmlns:soap-env=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap-env:Header/><soap-env:Body>{cuerpo}</soap-env:Body></soap-env:Envelope>");

    private static (int, string, string) FallaSoap(string codigo, string mensaje) => (500, "text/xml",
        $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><soap-env:Envelope xmlns:soap-env=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap-env:Body><soap-env:Fault><faultcode>soap-env:Client.{codigo}</faultcode><faultstring>{SecurityElement.Escape(mensaje)}</faultstring></soap-env:Fault></soap-env:Body></soap-env:Envelope>");

    // ── API REST de guías de remisión ────────────────────────────────────

    /// <summary>
    /// OAuth2 password grant at .../clientessol/{client_id}/oauth2/token/: the form's client_id
    /// must match the path, and username is RUC + SOL user.
    /// </summary>
    private (int, string, string) Token(string ruta, string cuerpo)
    {
        var f = System.Web.HttpUtility.ParseQueryString(cuerpo);
        var segmentos = ruta.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var i = Array.FindIndex(segmentos, s => s.Equals("clientessol", StringComparison.OrdinalIgnoreCase));
        var clientePath = i >= 0 && i + 1 < segmentos.Length ? segmentos[i + 1] : null;
        var usuario = f["username"] ?? "";
        // client_id, client_secret and password are only checked for presence and form. Real SUNAT
        // checks them against registered credentials.
        string? error =
            f["grant_type"] != "password" ? "grant_type debe ser password" :
            string.IsNullOrWhiteSpace(f["client_id"]) || string.IsNullOrWhiteSpace(f["client_secret"]) ? "faltan client_id o client_secret" :
            clientePath is not null && clientePath != f["client_id"] ? "el client_id no corresponde a la URL" :
            usuario.Length <= 11 || !usuario[..11].All(char.IsAsciiDigit) || string.IsNullOrEmpty(f["password"]) ? "usuario o clave SOL incorrectos" :
            null;
        if (error is not null)
            return Json(401, new JsonObject { ["error"] = "invalid_client", ["error_description"] = error });
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        // The token is random hex, not a JWT despite token_type. It is kept for the server's whole
        // life and never expires, unlike real SUNAT tokens, which expire after expires_in.
        _tokens[token] = usuario[..11];
        return Json(200, new JsonObject { ["access_token"] = token, ["token_type"] = "JWT", ["expires_in"] = 3600 });
    }

    private string? RucDelToken(HttpListenerRequest q)
    {
        var a = q.Headers["Authorization"] ?? "";
        return a.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && _tokens.TryGetValue(a[7..].Trim(), out var ruc) ? ruc : null;
    }

    /// <summary>
    /// POST .../contribuyente/gem/comprobantes/{nombre} with {"archivo":{"nomArchivo","arcGreZip","hashZip"}}:
    /// checks the hash (SHA-256 of the zip) and the package, then answers a ticket.
    /// </summary>
    private (int, string, string) EnviarGuia(HttpListenerRequest q, string ruta, string cuerpo)
    {
        if (RucDelToken(q) is not { } ruc) return Json(401, new JsonObject { ["cod"] = "401", ["msg"] = "Token inválido o ausente." });
        var nombre = Uri.UnescapeDataString(ruta[(ruta.LastIndexOf('/') + 1)..]);
        string? nomArchivo, zip, hash;
        try
        {
            var archivo = JsonNode.Parse(cuerpo)?["archivo"];
            nomArchivo = archivo?["nomArchivo"]?.GetValue<string>();
            zip = archivo?["arcGreZip"]?.GetValue<string>();
            hash = archivo?["hashZip"]?.GetValue<string>();
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return ErrorGre(422, "0306", "El cuerpo no es el JSON esperado: " + e.Message);
        }
        if (nomArchivo != nombre + ".zip")
            return ErrorGre(422, "0151", $"nomArchivo ({nomArchivo}) no corresponde al nombre de la URL ({nombre}).");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(zip ?? ""); }
        catch (FormatException) { return ErrorGre(422, "0156", "El archivo ZIP está corrupto: el contenido no es Base64."); }
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), hash, StringComparison.OrdinalIgnoreCase))
            return ErrorGre(422, "0156", "hashZip no corresponde al SHA-256 del archivo ZIP.");

        var r = Revisar(nomArchivo, zip, ruc, Via.Guia);
        if (r.Doc is null) return ErrorGre(422, r.Codigo, r.Descripcion);
        string? url = null;
        if (r.Codigo == "0")
        {
            var hashqr = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(r.Doc.NombreBase + "|" + Guid.NewGuid())))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            url = $"{UrlBase}/v1/contribuyente/gre/comprobantes/descargaqr?hashqr={hashqr}";
            _consultas[hashqr] = $"Guía de remisión {r.Doc.Serie}-{r.Doc.Numero} (tipo {r.Doc.Tipo}) del RUC {r.Doc.Ruc}: aceptada.";
        }
        var ticket = Guid.NewGuid().ToString();
        _tickets[ticket] = ConCdr(r, url);
        return Json(200, new JsonObject { ["numTicket"] = ticket, ["fecRecepcion"] = DateTime.UtcNow.AddHours(-5).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) });
    }

    /// <summary>
    /// GET .../envios/{ticket}: codRespuesta 0 with the CDR when accepted, 99 with the error (and
    /// the CDR for a rejection) otherwise.
    /// </summary>
    private (int, string, string) ConsultarGuia(HttpListenerRequest q, string ruta)
    {
        if (RucDelToken(q) is not { } ruc) return Json(401, new JsonObject { ["cod"] = "401", ["msg"] = "Token inválido o ausente." });
        var ticket = Uri.UnescapeDataString(ruta[(ruta.LastIndexOf('/') + 1)..]);
        if (!_tickets.TryGetValue(ticket, out var r) || r.Doc!.Ruc != ruc)
            return ErrorGre(404, "0127", $"El ticket {ticket} no existe o no le pertenece al usuario.");
        var respuesta = new JsonObject
        {
            ["codRespuesta"] = r.Codigo == "0" ? "0" : "99",
            ["indCdrGenerado"] = "1",
            ["arcCdr"] = Convert.ToBase64String(r.Cdr!),
        };
        if (r.Codigo != "0")
            respuesta["error"] = new JsonObject { ["numError"] = r.Codigo, ["desError"] = r.Descripcion };
        return Json(200, respuesta);
    }

    private (int, string, string) PaginaConsulta(HttpListenerRequest q) =>
        _consultas.TryGetValue(q.QueryString["hashqr"] ?? "", out var texto)
            ? (200, "text/plain", texto)
            : (404, "text/plain", "No se encontró la guía consultada.");

    private (int, string, string) ErrorGre(int estado, string codigo, string mensaje)
    {
        Anotar($"falla {codigo}: {mensaje}");
        return Json(estado, new JsonObject
        {
            ["cod"] = codigo,
            ["msg"] = mensaje,
            ["errors"] = new JsonArray(new JsonObject { ["cod"] = codigo, ["msg"] = mensaje }),
        });
    }

    private static (int, string, string) Json(int estado, JsonObject o) => (estado, "application/json", o.ToJsonString());
}
