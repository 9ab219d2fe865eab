using PuntoVenta.Core.Entidades;

namespace PuntoVenta.Data.Servicios;

// Pre-querys del grid: recepcionistas y camareras necesitan saber en
// un vistazo qué cuarto está libre, cuál sale hoy y cuál entra mañana.
// Solo lectura.
public sealed record EstadoRack(
    Habitacion Habitacion,
    Estadia? Actual,
    Estadia? ProximaReserva);

// Saldo pendiente de una estadía: importe de las noches + consumos.
public sealed record PendienteEstadia(
    int Noches,
    decimal ImporteNoches,
    List<EstadiaConsumo> Consumos)
{
    /// <summary>
    /// Sums every consumption's Importe on each read; with no consumptions the total is just
    /// ImporteNoches. The list is not copied, so later changes show up.
    /// </summary>
    public decimal Total =>
        ImporteNoches + Consumos.Sum(c => c.Importe);
}
