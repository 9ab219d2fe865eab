namespace PuntoVenta.Sunat;

// Cliente para los servicios de guía de remisión electrónica de SUNAT.
public interface IClienteGre
{
    /// <summary>
    /// Sending returns a response that may carry a ticket for ConsultarAsync.
    /// </summary>
    Task<RespuestaSunat> EnviarAsync(string nombreArchivo, string xmlFirmado, CancellationToken ct = default);
    Task<RespuestaSunat> ConsultarAsync(string ticket, CancellationToken ct = default);
}
