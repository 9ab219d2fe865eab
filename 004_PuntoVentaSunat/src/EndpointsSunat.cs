/*
 * Holds fixed service addresses as constants only: beta and production pairs for invoices and for
 * other electronic documents, plus production query services for CDRs and document validity.
 * Callers choose the environment by picking a constant.
 */
namespace PuntoVenta.Sunat;

// Endpoints de los web services oficiales de SUNAT para comprobantes electrónicos
// (SOAP 1.1).
public static class EndpointsSunat
{
    public const string BetaFactura = "https://e-beta.sunat.gob.pe/ol-ti-itcpfegem-beta/billService";
    public const string ProduccionFactura = "https://e-factura.sunat.gob.pe/ol-ti-itcpfegem/billService";

    /// <summary>
    /// Other electronic documents use a different service path from invoices in both environments.
    /// </summary>
    public const string BetaOtrosCpe = "https://e-beta.sunat.gob.pe/ol-ti-itemision-otroscpe-gem-beta/billService";
    public const string ProduccionOtrosCpe = "https://e-factura.sunat.gob.pe/ol-ti-itemision-otroscpe-gem/billService";

    public const string ProduccionConsultaCdr = "https://e-factura.sunat.gob.pe/ol-it-wsconscpegem/billConsultService";
    public const string ProduccionConsultaValidez = "https://e-factura.sunat.gob.pe/ol-it-wsconsvalidcpe/billValidService";
}
