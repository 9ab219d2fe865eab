/*
 * Lists the outcomes a submission or ticket query can be classified into.
 */
namespace PuntoVenta.Sunat;

public enum ResultadoEnvio
{
    Aceptado, Observado, Rechazado, ErrorContenido, Reintentar, EnProceso, TicketRecibido
}
