/*
 * Sends single documents or summaries under a given file name and queries a ticket; each call
 * returns a RespuestaSunat and accepts cancellation.
 */
namespace PuntoVenta.Sunat;

// Abstracción del cliente con SUNAT.
public interface IClienteSunat
{
    Task<RespuestaSunat> EnviarComprobanteAsync(string nombreArchivo, string xml, CancellationToken ct = default);
    Task<RespuestaSunat> EnviarResumenAsync(string nombreArchivo, string xml, CancellationToken ct = default);
    Task<RespuestaSunat> ConsultarTicketAsync(string ticket, CancellationToken ct = default);
}
