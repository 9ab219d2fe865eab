using PuntoVenta.Core.Peru;

namespace PuntoVenta.Core.Ventas;

public sealed record ClienteVenta(long Id, string TipoDoc, string NumDoc, string Nombre, string Direccion)
{
    /// <summary>
    /// Display text built from the document type name, the number and the name, joined by a middle
    /// dot.
    /// </summary>
    public string Texto => $"{ValidadorDocumento.NombreTipo(TipoDoc)} {NumDoc} · {Nombre}";

    /// <summary>Contacto para comprobante por email.</summary>
    public string Telefono { get; init; }
    public string Email { get; init; }

    /// <summary>Límite/Saldo de crédito para ventas a crédito.</summary>
    public decimal LimiteCredito { get; init; }
    /// <summary>
    /// With a balance above the limit, CreditoDisponible is clamped to 0; for example, a limit of
    /// 500 and a balance of 620 gives 0, not −120.
    /// </summary>
    public decimal SaldoActual { get; init; }
    /// <summary>Crédito libre del cliente = límite − saldo actual (nunca negativo).</summary>
    public decimal CreditoDisponible => Math.Max(0m, LimiteCredito - SaldoActual);

    /// <summary>Monedero / fidelización del cliente.</summary>
    public decimal SaldoMonedero { get; init; }
    /// <summary>
    /// Whole points only, kept apart from the decimal wallet balance.
    /// </summary>
    public int Puntos { get; init; }

    /// <summary>Lista de precios asociada al cliente (null si no tiene ninguna asignada).</summary>
    public long? ListaPrecioId { get; init; }
}
