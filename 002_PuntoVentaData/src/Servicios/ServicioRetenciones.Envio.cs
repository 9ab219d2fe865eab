using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Sunat;

namespace PuntoVenta.Data.Servicios;

public sealed partial class ServicioRetenciones
{
    /// <summary>
    /// Firma y envía (sendBill) hasta 20 comprobantes de retención o percepción pendientes cuyo
    /// próximo intento ya llegó, y guarda cada respuesta. Vacío si no hubo nada que enviar.
    /// </summary>
    public async Task<string> ProcesarAsync(IClienteSunat cliente, X509Certificate2 certificado, CancellationToken ct = default)
    {
        var ahora = ConfiguracionRegional.AhoraLima();
        // Pending documents with no next-attempt time are sent now. They go in batches of 20,
        // lowest Id first.
        var lote = await _db.ComprobantesRetencion
            .Include(r => r.Detalles)
            .Where(r => r.EstadoSunat == EstadoSunat.Pendiente
                && (r.ProximoIntentoEn == null || r.ProximoIntentoEn <= ahora))
            .OrderBy(r => r.Id)
            .Take(20)
            .ToListAsync(ct);

        var hechos = new List<string>();
        foreach (var r in lote)
        {
            // Cancellation is checked between documents, not in the middle of one.
            ct.ThrowIfCancellationRequested();
            await EnviarAsync(r, cliente, certificado, ct);
            hechos.Add($"{r.NombreTipo} {r.Serie}-{r.Correlativo}: {EstadoSunat.Nombre(r.EstadoSunat)}");
        }
        return string.Join(" · ", hechos);
    }

    private async Task EnviarAsync(ComprobanteRetencion r, IClienteSunat cliente, X509Certificate2 certificado, CancellationToken ct)
    {
        try
        {
            // XML signed on an earlier attempt is reused, so retries send the same hash.
            if (r.XmlFirmado is null)
            {
                var firmado = FirmadorXml.Firmar(Xml(r), certificado);
                r.XmlFirmado = firmado.Xml;
                r.Hash = firmado.Hash;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Un fallo local (certificado, datos) queda como error, sin reintento automático.
            r.EstadoSunat = EstadoSunat.Error;
            r.MensajeRespuesta = "No se pudo generar o firmar el XML: " + ex.Message;
            r.ProximoIntentoEn = null;
            await _db.SaveChangesAsync(ct);
            return;
        }

        // Send exceptions are not caught here. They stop the batch, and Intentos stays unchanged.
        var respuesta = await cliente.EnviarComprobanteAsync(
            NombreArchivoSunat.Comprobante(_cfg.Ruc, r.Tipo, r.Serie, r.Correlativo), r.XmlFirmado, ct);
        // Intentos counts only sends that got a response.
        r.Intentos++;
        r.EnviadoEn = ConfiguracionRegional.AhoraLima();
        // An earlier CDR is kept when this response brings none.
        if (respuesta.CdrZip is not null) r.Cdr = respuesta.CdrZip;
        r.CodigoRespuesta = respuesta.Codigo;
        r.MensajeRespuesta = ServicioEmisionElectronica.Mensaje(respuesta);
        r.EstadoSunat = ServicioEmisionElectronica.Estado(respuesta.Resultado, false);
        r.ProximoIntentoEn = ServicioEmisionElectronica.Proximo(r.EstadoSunat, respuesta.Resultado, r.Intentos);
        await _db.SaveChangesAsync(ct);
    }
}
