/*
 * Builds a one-line test invoice from the system configuration, signs its UBL XML with the given
 * certificate, and submits it through an IClienteSunat, such as the one ClienteBeta returns.
 * EnviarFacturaAsync checks the configured RUC first. It then calls FacturaDePrueba with Lima's
 * current time, signs the generated XML and sends it. It returns the file name, the signature hash
 * and SUNAT's response together.
 */
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using PuntoVenta.Core;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Tributos;
using PuntoVenta.Core.Texto;
using PuntoVenta.Sunat;

namespace PuntoVenta.Data.Servicios;

public sealed record ResultadoPruebaSunat(
    string NombreArchivo,
    string Hash,
    RespuestaSunat Respuesta);

public static class ServicioPruebaSunat
{
    public static DocumentoCpe FacturaDePrueba(ConfiguracionSistema cfg, DateTime ahora)
    {
        var calculadora = new CalculadoraTributaria(cfg.Parametros);
        // One line: price 1.18, quantity 1, affectation code "10", and zero for the last argument.
        // Its computed amounts feed both the totals and the LineaCpe below.
        var linea = calculadora.CalcularLinea(1.18m, 1m, "10", 0m);
        var totales = calculadora.CalcularTotales(
            new[] { linea }, 0);

        var emisor = new EmisorCpe(
            cfg.Ruc, cfg.RazonSocial, cfg.NombreComercial, cfg.Direccion,
            cfg.Ubigeo, cfg.Departamento, cfg.Provincia, cfg.Distrito,
            cfg.Urbanizacion, cfg.CodigoEstablecimiento);

        var cliente = new ClienteCpe(
            "6", "20131312955",
            "SUPERINTENDENCIA NACIONAL DE ADUANAS Y DE ADMINISTRACION TRIBUTARIA - SUNAT",
            "AV. GARCILASO DE LA VEGA 1472 LIMA");

        // The number comes from month, day, hour and minute. For example, 5 March at 14:07 gives
        // "03051407", which parses to 3051407. Two tests in the same minute, or a year apart, get
        // the same number.
        long correlativo = long.Parse(
            ahora.ToString("MMddHHmm",
                System.Globalization.CultureInfo.InvariantCulture));

        var documento = new DocumentoCpe(
            emisor, "01", "F999", correlativo, ahora, cliente,
            new[] { new LineaCpe(
                1, "PRUEBA", "PRODUCTO DE PRUEBA (AMBIENTE BETA)",
                "NIU", linea.Cantidad, linea.PrecioVenta, linea.ValorUnitario,
                linea.ValorVenta, linea.Igv, linea.AfectacionIgv, 0) },
            totales.SubtotalGravado, totales.SubtotalExonerado,
            totales.SubtotalInafecto, totales.Igv, totales.Icbper,
            totales.Total, cfg.TasaIgv, cfg.IcbperPorBolsa,
            ImporteEnLetras.Convertir(totales.Total, "SOLES"));

        return documento;
    }

    public static IClienteSunat ClienteBeta(HttpClient http, string ruc,
        string usuarioBeta, string claveBeta, string urlEnvioPersonalizada = "")
    {
        // Both values are required before any client is built. The user name is trimmed; the
        // password is passed as given.
        if (string.IsNullOrWhiteSpace(usuarioBeta)
            || string.IsNullOrWhiteSpace(claveBeta))
            throw new InvalidOperationException(
                "Escriba el usuario y la clave de prueba de SUNAT BETA.");

        // The custom sending URL (an OSE), when configured, replaces the BETA address.
        return new ClienteSunat(http,
            string.IsNullOrWhiteSpace(urlEnvioPersonalizada)
                ? "https://e-beta.sunat.gob.pe/ol-ti-itcpfegem-beta/billService"
                : urlEnvioPersonalizada.Trim(),
            new CredencialesSunat(ruc, usuarioBeta.Trim(), claveBeta));
    }

    public static async Task<ResultadoPruebaSunat> EnviarFacturaAsync(
        IClienteSunat clienteBeta, ConfiguracionSistema cfg,
        X509Certificate2 certificado, CancellationToken ct = default)
    {
        // The RUC is checked before anything is built or signed, so an invalid one never reaches
        // the service.
        if (!ValidadorDocumento.EsRucValido(cfg.Ruc))
            throw new InvalidOperationException(
                "Configure un RUC válido en la pestaña Empresa.");

        var documento = FacturaDePrueba(cfg, ConfiguracionRegional.AhoraLima());
        var xml = FirmadorXml.Firmar(
            GeneradorXmlUbl.Comprobante(documento), certificado);

        var r = await clienteBeta.EnviarComprobanteAsync(
            documento.NombreArchivo, xml.Xml, ct);

        // The hash comes from the signer's output, not from SUNAT's reply.
        return new ResultadoPruebaSunat(
            documento.NombreArchivo, xml.Hash, r);
    }
}
