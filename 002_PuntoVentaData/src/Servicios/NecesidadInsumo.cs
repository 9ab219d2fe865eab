using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Data;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Una línea de necesidad de materia prima para surtir un lote de producción
/// (o varios), tras descontar el stock actual.
/// </summary>
public sealed record NecesidadInsumo(
    long ProductoId,
    string Nombre,
    decimal Necesario,
    decimal Stock,
    decimal CostoUnitario)
{
    /// <summary>Cuánto falta: lo necesario menos lo que ya hay, sin negativos.</summary>
    public decimal Falta => Math.Max(0m, Necesario - Stock);

    /// <summary>Importe del insumo para lo necesario, a costo actual.</summary>
    public decimal Importe => Math.Round(Necesario * CostoUnitario, 2);
}
