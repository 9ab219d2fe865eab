/*
 * Holds one dish in the kitchen queue as an immutable record, and works out its waiting minutes
 * and display state from the stored fields.
 */
namespace PuntoVenta.Data.Servicios;

using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;

/// <summary>Un plato de la cola de cocina.</summary>
public sealed record PlatoCocina(
    long DetalleId,
    long ComandaId,
    string Lugar,
    string Comanda,
    decimal Cantidad,
    string Descripcion,
    string? Nota,
    string Estado,
    DateTime EnviadoEn,
    int Ronda)
{
    /// <summary>
    /// Whole minutes since EnviadoEn, cut toward zero by the cast (for example, 2.9 gives 2). It is
    /// recomputed on every read from AhoraLima().
    /// </summary>
    public int Minutos => (int)(ConfiguracionRegional.AhoraLima() - EnviadoEn).TotalMinutes;
    public string EstadoTexto => EstadoPlato.Nombre(Estado);
}
