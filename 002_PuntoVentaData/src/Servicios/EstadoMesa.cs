namespace PuntoVenta.Data.Servicios;

using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;

/// <summary>Estado de una mesa: libre o con comanda, con datos para pintarla.</summary>
public sealed record EstadoMesa(MesaRestaurante Mesa, Comanda? Comanda)
{
    /// <summary>
    /// A table is free exactly when it has no comanda, whatever the dish states are.
    /// </summary>
    public bool Libre => Comanda is null;

    /// <summary>Minutos que lleva abierta la mesa; 0 si está libre.</summary>
    public int Minutos => Comanda is null ? 0 : (int)(ConfiguracionRegional.AhoraLima() - Comanda.AbiertaEn).TotalMinutes;

    /// <summary>Pedidos que aún no van a cocina.</summary>
    public int PorEnviar => Comanda?.Detalles.Count(d => d.Estado == EstadoPlato.Pendiente) ?? 0;

    /// <summary>Pedidos que cocina ya marcó como listos.</summary>
    public int Listos => Comanda?.Detalles.Count(d => d.Estado == EstadoPlato.Listo) ?? 0;
}
