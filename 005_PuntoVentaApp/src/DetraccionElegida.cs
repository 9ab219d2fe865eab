namespace PuntoVenta.App;

/// <summary>
/// Detracción elegida: Quitar la elimina; si no, código de la operación y su porcentaje.
/// </summary>
internal readonly record struct DetraccionElegida(bool Quitar, string Codigo, decimal Porcentaje);
