namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Credito and Monedero bring no money into the till: one leaves customer debt, the other spends
/// loaded balance.
/// </summary>
public static class MedioPago
{
    public const string Efectivo = "efectivo";
    public const string Yape = "yape";
    public const string Plin = "plin";
    public const string Tarjeta = "tarjeta";
    public const string Transferencia = "transferencia";
    public const string Credito = "credito";   // fiado: queda como deuda del cliente
    public const string Monedero = "monedero"; // si el cliente tiene saldo cargado
}
