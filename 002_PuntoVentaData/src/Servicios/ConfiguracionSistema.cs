using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Tributos;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Datos de la empresa y parámetros de operación. Se guardan en la tabla
/// <c>configuracion</c> como pares clave‑valor.
///
/// <para><b>Seguridad.</b> Las claves SOL y el certificado PFX se
/// cifran con DPAPI (ámbito de equipo) antes de persistir; el resto de la
/// configuración se guarda en claro porque no es sensible.</para>
/// </summary>
public sealed class ConfiguracionSistema
{
    /// <summary>
    /// These property names are encrypted on save, decrypted on load and masked in the audit trail.
    /// A plain value already in the table still loads after its name is added here, because
    /// Descifrar returns unprefixed text as is.
    /// </summary>
    private static readonly HashSet<string> Secretos = new(StringComparer.Ordinal)
    {
        nameof(ClaveSol), nameof(ClaveCertificado), nameof(WhatsAppToken),
        nameof(ConsultaToken), nameof(ConsultaRespaldoToken), nameof(GreClientSecret)
    };

    /// <summary>Agente de retención y de percepción (apagados por defecto).</summary>
    public bool AgenteRetencion { get; set; }
    public bool AgentePercepcion { get; set; }

    /// <summary>Encendido de verticales (apagados por defecto).</summary>
    public bool ModoFarmacia { get; set; }
    public bool ModoRestaurante { get; set; }

    /// <summary>Gate de puntos (apagado por defecto).</summary>
    public bool PuntosActivo { get; set; }

    /// <summary>Programa de fidelización. Default apagado.</summary>
    public bool ModoFidelizacion { get; set; }

    public bool ModoHotel { get; set; }
    public bool ModoProduccion { get; set; }
    public bool ModoSuscripciones { get; set; }
    public bool ModoTramite { get; set; }
    public bool ModoServicioTecnico { get; set; }

    /// <summary>Facturación electrónica; apagada por defecto.</summary>
    public bool FacturacionElectronicaActiva { get; set; }

    /// <summary>
    /// Every writable property is stored as its own row, keyed by Clave(property name). These
    /// initializers are the values a key keeps when it has no row. Renaming a property changes its
    /// key, so the old row is no longer read.
    /// </summary>
    public string Ruc { get; set; } = "20000000001";
    public string RazonSocial { get; set; } = "MI BODEGA";
    public string NombreComercial { get; set; } = "";
    public string Direccion { get; set; } = "";
    public string Ubigeo { get; set; } = "150101";
    public string Departamento { get; set; } = "LIMA";
    public string Provincia { get; set; } = "LIMA";
    public string Distrito { get; set; } = "LIMA";
    public string Urbanizacion { get; set; } = "";
    public string CodigoEstablecimiento { get; set; } = "0000";
    public string Telefono { get; set; } = "";
    public string Email { get; set; } = "";
    public string RutaLogo { get; set; } = "";
    public string MensajeTicket { get; set; } = "Gracias por su compra";

    /// <summary>Cuenta del Banco de la Nación para detracciones.</summary>
    public string CuentaDetraccion { get; set; } = "";
    /// <summary>Código de medio de pago de detracción (001 = depósito).</summary>
    public string MedioPagoDetraccion { get; set; } = "001";
    /// <summary>Monto total (con IGV) desde el cual la detracción es obligatoria (500/700/1000).</summary>
    public decimal UmbralDetraccion { get; set; } = 700;

    /// <summary>Tasa del IGV, configurable por si el Congreso la cambia. NO se hardcodea.</summary>
    public decimal TasaIgv { get; set; } = 0.18m;
    /// <summary>Monto del ICBPER por bolsa plástica.</summary>
    public decimal IcbperPorBolsa { get; set; } = 0.50m;

    /// <summary>Series de comprobantes de 4 posiciones.</summary>
    public string SerieBoleta { get; set; } = "B001";
    public string SerieFactura { get; set; } = "F001";
    public string SerieNotaVenta { get; set; } = "NV01";
    public string SerieNotaCreditoBoleta { get; set; } = "BC01";
    public string SerieNotaCreditoFactura { get; set; } = "FC01";

    /// <summary>Si no hay conexión a internet, emitir nota de venta en vez de bloquear.</summary>
    public bool PermitirNotaVenta { get; set; } = true;
    /// <summary>Comprobante por defecto del punto de venta (suele ser Nota de Venta).</summary>
    public string ComprobantePorDefecto { get; set; } = "NV";

    /// <summary>Serie de Nota de Débito a boleta.</summary>
    public string SerieNotaDebitoBoleta { get; set; } = "BD01";
    /// <summary>Serie de Nota de Débito a factura.</summary>
    public string SerieNotaDebitoFactura { get; set; } = "FD01";
    /// <summary>Serie del Comprobante de Retención (R + 3 dígitos).</summary>
    public string SerieRetencion { get; set; } = "R001";
    /// <summary>Serie del Comprobante de Percepción (P + 3 dígitos).</summary>
    public string SeriePercepcion { get; set; } = "P001";
    /// <summary>Catálogo 21 de la SUNAT: 01 = tasa fija 1%, 02 = tasa especial 0.5%, 03 = tasa especial 2%.</summary>
    public string RegimenPercepcion { get; set; } = "01";

    /// <summary>Días de aviso antes de que venza un producto.</summary>
    public int DiasAlertaVencimiento { get; set; } = 90;

    /// <summary>Cuentas del plan contable usadas para generar los asientos
    /// automáticos.</summary>
    public string CtaCaja { get; set; } = "1011";          // Efectivo y equivalentes
    public string CtaBancos { get; set; } = "1041";        // Cuentas corrientes
    public string CtaClientes { get; set; } = "1212";      // Clientes
    public string CtaIgv { get; set; } = "40111";          // IGV — cuentas propias
    public string CtaIcbper { get; set; } = "40189";       // IGV — otros
    public string CtaVentas { get; set; } = "70111";       // Ventas de mercadería
    public string CtaProveedores { get; set; } = "4212";   // Facturas por pagar
    public string CtaCompras { get; set; } = "6011";       // Compras
    public string CtaInventario { get; set; } = "20111";   // Mercaderías
    public string CtaVariacion { get; set; } = "6111";     // Variación de inventarios
    public string CtaCostoVentas { get; set; } = "69111";  // Costo de ventas
    public string CtaOtrosIngresos { get; set; } = "7599"; // Otros ingresos de gestión
    public string CtaOtrosEgresos { get; set; } = "6599";  // Otros gastos de gestión
    public string CtaFondosCaja { get; set; } = "1041";    // Fondos fijos

    /// <summary>Un punto por cada S/ 10 comprados.</summary>
    public decimal SolesPorPunto { get; set; } = 10;
    /// <summary>Un punto vale S/ 0.10 al canjear (descuento = puntos × 0.10).</summary>
    public decimal ValorPuntoCanje { get; set; } = 0.10m;
    /// <summary>Mínimo de puntos para canjear.</summary>
    public int PuntosMinimoCanje { get; set; } = 100;
    /// <summary>Bono que gana el vendedor por cada punto generado (0 = sin bono).</summary>
    public decimal ValorPuntoVendedor { get; set; } = 0.10m;

    /// <summary>Áreas de mesa de partes, separadas por coma.</summary>
    public string AreasTramite { get; set; } = "Mesa de partes, Gerencia, Administración, Contabilidad, Ventas, Logística";

    // ----- SUNAT -----
    /// <summary>"beta" o "produccion".</summary>
    public string AmbienteSunat { get; set; } = "beta";
    /// <summary>Usuario secundario SOL (MODDATOS = la beta SUNAT).</summary>
    public string UsuarioSol { get; set; } = "MODDATOS";
    /// <summary>SECRETO: cifrado con DPAPI al guardar.</summary>
    public string ClaveSol { get; set; } = "MODDATOS";
    /// <summary>Ruta del certificado digital (.pfx).</summary>
    public string RutaCertificado { get; set; } = "";
    /// <summary>SECRETO: cifrado con DPAPI al guardar.</summary>
    public string ClaveCertificado { get; set; } = "";
    /// <summary>URL de envío personalizada para QPSE, Nubefact u OSE (vacía = SUNAT).</summary>
    public string UrlEnvioPersonalizada { get; set; } = "";
    /// <summary>Serie de Guías de Remisión Electrónica del remitente (T + 3 dígitos).</summary>
    public string SerieGuiaRemision { get; set; } = "T001";
    /// <summary>Serie de la Guía de Transportista (V + 3 dígitos).</summary>
    public string SerieGuiaTransportista { get; set; } = "V001";
    /// <summary>Registro MTC del transportista.</summary>
    public string RegistroMtc { get; set; } = "MTC-00000001";

    /// <summary>Client ID de la API de guías.</summary>
    public string GreClientId { get; set; } = "TEST-CLIENT-ID-001";
    /// <summary>SECRETO: cifrado con DPAPI al guardar.</summary>
    public string GreClientSecret { get; set; } = "TEST-CLIENT-SECRET-001";
    public string GreUrlSeguridad { get; set; } = "https://api-seguridad.sunat.gob.pe/v1/clientessol/TEST-CLIENT-ID-001/oauth2/token/";
    public string GreUrlApi { get; set; } = "https://api-cpe.sunat.gob.pe";

    // ----- Impresión -----
    /// <summary>"vista" (mostrar primero) o "directa" (imprimir de una vez).</summary>
    public string ModoImpresion { get; set; } = "vista";
    /// <summary>Impresora de tickets; vacío = la predeterminada de Windows.</summary>
    public string Impresora { get; set; } = "";
    /// <summary>48 columnas para térmicas de 80 mm, 32 para 58 mm.</summary>
    public int ColumnasTicket { get; set; } = Core.Ventas.GeneradorTicket.Columnas80mm;
    /// <summary>Formato del PDF que se envía por WhatsApp o email: "ticket" o "a4".</summary>
    public string FormatoPdfEnvio { get; set; } = "ticket";

    /// <summary>Imprime el ticket apenas se registra la venta.</summary>
    public bool ImprimirAlCobrar { get; set; } = true;
    /// <summary>Dispara el cajón portamonedas apenas se registra una venta en efectivo.</summary>
    public bool AbrirCajonAlCobrar { get; set; } = true;
    /// <summary>Cuántas copias imprime cada ticket.</summary>
    public int CopiasTicket { get; set; } = 1;

    // ----- Envío de comprobantes por WhatsApp -----
    /// <summary>API elegida para enviar los comprobantes (por defecto <c>walink</c>).</summary>
    public string WhatsAppProveedor { get; set; } = "walink";
    /// <summary>Código de país del celular cuando el número no trae prefijo (51 = Perú).</summary>
    public string WhatsAppCodigoPais { get; set; } = "51";
    /// <summary>SECRETO: cifrado con DPAPI. Token para CloudAPI (Meta).</summary>
    public string WhatsAppToken { get; set; } = "";
    /// <summary>ID del número de WhatsApp Business (CloudAPI de Meta).</summary>
    public string WhatsAppPhoneNumberId { get; set; } = "";
    /// <summary>ID de la instancia para servicios como EvolutionAPI.</summary>
    public string WhatsAppInstancia { get; set; } = "";
    /// <summary>Dirección del proveedor elegido (si es propio).</summary>
    public string WhatsAppUrlBase { get; set; } = "";
    public string WhatsAppVersionMeta { get; set; } = "v21.0";
    /// <summary>Plantilla del mensaje; {cliente}, {empresa}, {total}, {documento} y {numero} se reemplazan.</summary>
    public string WhatsAppMensaje { get; set; } =
        "Hola {cliente}, gracias por su compra en {empresa}. Le enviamos su {documento} {numero} por {total}.";

    // ----- Consulta de RUC y DNI (apiperu.dev) -----
    /// <summary>Base URL del proveedor.</summary>
    public string ConsultaUrlBase { get; set; } = "https://apiperu.dev/api";
    /// <summary>SECRETO: cifrado con DPAPI.</summary>
    public string ConsultaToken { get; set; } = "YOUR_CONSULTA_TOKEN";
    /// <summary>Proveedor de la consulta (por defecto <c>apiperu</c>).</summary>
    public string ConsultaProveedor { get; set; } = "apiperu";
    /// <summary>Proveedor de respaldo de la consulta.</summary>
    public string ConsultaRespaldoProveedor { get; set; } = "";
    public string ConsultaRespaldoUrlBase { get; set; } = "https://api.decolecta.com/v1";
    /// <summary>SECRETO: cifrado con DPAPI.</summary>
    public string ConsultaRespaldoToken { get; set; } = "";

    /// <summary>Datos fiscales que faltan para poder facturar. Lista vacía
    /// = se puede facturar.</summary>
    public List<string> ValidarFacturacion()
    {
        var p = new List<string>();
        if (!ValidadorDocumento.EsRucValido(Ruc)) p.Add("El RUC de la empresa no es válido.");
        if (string.IsNullOrWhiteSpace(RazonSocial)) p.Add("Falta la razón social.");
        if (string.IsNullOrWhiteSpace(Direccion)) p.Add("Falta la dirección fiscal.");
        if (Ubigeo.Length != 6 || !Ubigeo.All(char.IsAsciiDigit)) p.Add("El ubigeo debe tener 6 dígitos.");
        if (string.IsNullOrWhiteSpace(UsuarioSol)) p.Add("Falta el usuario SOL secundario.");
        if (string.IsNullOrWhiteSpace(ClaveSol)) p.Add("Falta la clave SOL.");
        if (string.IsNullOrWhiteSpace(RutaCertificado) || !File.Exists(RutaCertificado)) p.Add("Falta el certificado digital (.pfx).");
        if (SerieBoleta.Length != 4 || !SerieBoleta.StartsWith('B')) p.Add("La serie de boleta debe tener 4 caracteres y empezar con B.");
        if (SerieFactura.Length != 4 || !SerieFactura.StartsWith('F')) p.Add("La serie de factura debe tener 4 caracteres y empezar con F.");
        return p;
    }

    public bool EsProduccion => AmbienteSunat == "produccion";

    /// <summary>Los parámetros tributarios (tasa del IGV e ICBPER por bolsa),
    /// construidos de una sola vez.</summary>
    public ParametrosTributarios Parametros => new(TasaIgv, IcbperPorBolsa);

    public static async Task<ConfiguracionSistema> CargarAsync(
        PuntoVentaDbContext db, CancellationToken ct = default)
    {
        // ToDictionaryAsync throws if two rows share a Clave, so keys in the table must be unique.
        var filas = await db.Configuraciones.AsNoTracking()
                            .ToDictionaryAsync(c => c.Clave, c => c.Valor, ct);
        var cfg = new ConfiguracionSistema();
        // Only properties with a setter are mapped, so EsProduccion and Parametros are never
        // stored. Only string, decimal, int and bool properties round-trip: anything that is not
        // decimal, int or bool is assigned as raw text.
        foreach (var prop in typeof(ConfiguracionSistema).GetProperties().Where(p => p.CanWrite))
        {
            var clave = Clave(prop.Name);
            if (!filas.TryGetValue(clave, out var texto)) continue;
            // Secrets are decrypted before parsing. One that cannot be decrypted on this machine
            // loads as an empty string.
            if (Secretos.Contains(prop.Name)) texto = Descifrar(texto);
            // Invariant culture, so "0.18" always parses as 0.18 whatever the regional settings.
            // Malformed text throws and stops the whole load. A bool is true only for exactly "1".
            object valor = prop.PropertyType == typeof(decimal) ? decimal.Parse(texto, System.Globalization.CultureInfo.InvariantCulture)
                         : prop.PropertyType == typeof(int) ? int.Parse(texto, System.Globalization.CultureInfo.InvariantCulture)
                         : prop.PropertyType == typeof(bool) ? texto == "1"
                         : texto;
            prop.SetValue(cfg, valor);
        }
        return cfg;
    }

    public async Task GuardarAsync(PuntoVentaDbContext db, long usuarioId, CancellationToken ct = default)
    {
        // This query is tracked, so changing fila.Valor below is written by the final
        // SaveChangesAsync.
        var existentes = await db.Configuraciones.ToDictionaryAsync(c => c.Clave, ct);
        var ahora = ConfiguracionRegional.AhoraLima();
        foreach (var prop in typeof(ConfiguracionSistema).GetProperties().Where(p => p.CanWrite))
        {
            var raw = prop.GetValue(this);
            // This writes the same format CargarAsync reads: invariant culture, booleans as "1" or
            // "0", and null as empty text.
            var valor = raw is decimal d ? d.ToString(System.Globalization.CultureInfo.InvariantCulture)
                      : raw is int i ? i.ToString(System.Globalization.CultureInfo.InvariantCulture)
                      : raw is bool b ? (b ? "1" : "0")
                      : raw?.ToString() ?? "";

            var clave = Clave(prop.Name);
            var secreto = Secretos.Contains(prop.Name);

            if (existentes.TryGetValue(clave, out var fila))
            {
                // The decrypted value is compared with the new one. Re-saving an unchanged secret
                // therefore writes nothing and adds no audit entry.
                var actual = secreto ? Descifrar(fila.Valor) : fila.Valor;
                if (actual != valor)
                {
                    fila.Valor = secreto ? Cifrar(valor) : valor;
                    // Each changed key adds one audit row. For a secret, only the key name is
                    // logged, never the old or new value.
                    db.Auditorias.Add(new Auditoria
                    {
                        UsuarioId = usuarioId,
                        Accion = "cambio_configuracion",
                        Tabla = "configuracion",
                        Fecha = ahora,
                        ValorAnterior = secreto ? "(secreto)" : actual,
                        ValorNuevo = secreto ? $"{clave} (secreto)" : $"{clave}={valor}"
                    });
                }
            }
            else
            {
                // A key with no row yet is inserted without an audit entry.
                db.Configuraciones.Add(new Configuracion { Clave = clave, Valor = secreto ? Cifrar(valor) : valor });
            }
        }

        // Crea el correlativo de cada serie si todavía no existe.
        var series = new[]
        {
            ("03", SerieBoleta), ("01", SerieFactura), ("NV", SerieNotaVenta),
            ("07", SerieNotaCreditoBoleta), ("07", SerieNotaCreditoFactura),
            ("09", SerieGuiaRemision), ("31", SerieGuiaTransportista),
            ("08", SerieNotaDebitoBoleta), ("08", SerieNotaDebitoFactura),
            ("20", SerieRetencion), ("40", SeriePercepcion)
        };
        // Credit-note and debit-note series for boleta and factura share one type code and differ
        // only by series. A blank series is skipped. An existing (Tipo, Serie) pair is left as it
        // is, so its counter is never reset here.
        foreach (var (tipo, serie) in series)
        {
            if (string.IsNullOrWhiteSpace(serie)) continue;
            if (await db.Correlativos.AnyAsync(c => c.Tipo == tipo && c.Serie == serie, ct)) continue;
            db.Correlativos.Add(new Core.Entidades.Correlativo { Tipo = tipo, Serie = serie });
        }

        // A single save commits the configuration rows, the audit rows and the new correlatives
        // together.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Keys are derived from property names, so a rename needs its stored rows renamed too.
    /// </summary>
    internal static string Clave(string propiedad) => "cfg." + PuntoVentaDbContext.SnakeCase(propiedad);

    internal static string Cifrar(string texto)
    {
        // Empty text stays empty and unprefixed, so an unset secret passes through Descifrar
        // unchanged.
        if (texto.Length == 0) return "";
        // LocalMachine scope means a database copied to another machine cannot decrypt these
        // values; they then load as empty. Cifrar and Descifrar must use the same Entropia.
        var cifrado = ProtectedData.Protect(Encoding.UTF8.GetBytes(texto), Entropia, DataProtectionScope.LocalMachine);
        return "dpapi:" + Convert.ToBase64String(cifrado);
    }

    internal static string Descifrar(string texto)
    {
        // Text without the prefix is returned as stored, which lets values saved in plain text
        // still load.
        if (!texto.StartsWith("dpapi:", StringComparison.Ordinal)) return texto; // valor antiguo sin cifrar
        try
        {
            // texto[6..] drops the six characters of "dpapi:".
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(texto[6..]),
                Entropia, DataProtectionScope.LocalMachine));
        }
        catch (CryptographicException)
        {
            // A value that cannot be decrypted here yields an empty string instead of throwing, so
            // loading continues. Malformed Base64 raises FormatException, which this catch does
            // not handle.
            return "";
        }
    }

    /// <summary>
    /// Changing these bytes makes every stored secret undecryptable, and all of them then load as
    /// empty.
    /// </summary>
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("PuntoVenta.Configuracion.v1");
}
