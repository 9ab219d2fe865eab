/*
 * Bundles a ProductoVenta with a decimal Factor into one record that compares by value.
 */
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Ventas;

namespace PuntoVenta.Data.Servicios;

public sealed record ProductoEncontrado(ProductoVenta Producto, decimal Factor);
