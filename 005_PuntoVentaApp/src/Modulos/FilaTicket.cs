namespace PuntoVenta.App.Modulos;

/// <summary>Fila del ticket, con cada campo ya como texto.</summary>
public sealed record FilaTicket(string Codigo, string Descripcion, string Precio,
                                string Cantidad, string Importe, string Existencia);
