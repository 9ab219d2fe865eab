namespace PuntoVenta.Core.Ventas;

/// <summary>
/// Un pago ingresado en la pantalla de cobro: un medio y el monto recibido en él.
/// Yape, Plin, tarjeta y transferencia cobran siempre exacto —no hay comprobante
/// con el que discutir—; el efectivo es el único medio que puede recibir de más y
/// devolver vuelto.
/// </summary>
public sealed record PagoIngresado(string Medio, decimal Monto);

/// <summary>
/// Resultado de evaluar los pagos contra el total.
/// PuedeConfirmar = true significa que no hubo error y que lo recibido cubre
/// el total (lo que sobre, en efectivo, es vuelto).
/// </summary>
public sealed record ResultadoCobro(decimal Total, decimal Pagado, decimal Falta,
    decimal Vuelto, string? Error)
{
    /// <summary>
    /// Falta is 0 both on an exact payment and when there is change. A total of 0 with no payments
    /// can be confirmed.
    /// </summary>
    public bool PuedeConfirmar => Error is null && Falta == 0;
}

/// <summary>
/// Validador de la pantalla de cobro: la confirmación solo se habilita cuando
/// los pagos cubren el total. Los medios digitales no pueden pasar del total;
/// el vuelto sale solo del efectivo.
/// </summary>
public static class CalculadoraCobro
{
    public static readonly decimal[] BilletesPeru = [10, 20, 50, 100, 200];

    public static ResultadoCobro Evaluar(decimal total, IReadOnlyCollection<PagoIngresado> pagos)
    {
        // A negative total throws because it is a caller error. Bad payment amounts come back as
        // an Error, which the screen can show.
        if (total < 0) throw new ArgumentOutOfRangeException(nameof(total));

        if (pagos.Any(p => p.Monto < 0))
            return new ResultadoCobro(total, 0, total, 0, "Los montos no pueden ser negativos.");
        // Example: 10.005 is rejected.
        if (pagos.Any(p => decimal.Round(p.Monto, 2) != p.Monto))
            return new ResultadoCobro(total, 0, total, 0, "Los montos admiten solo 2 decimales.");

        // Any Medio other than exactly "efectivo" (case-sensitive) counts as digital.
        var digitales = pagos.Where(p => p.Medio != "efectivo").Sum(p => p.Monto);
        var efectivo = pagos.Where(p => p.Medio == "efectivo").Sum(p => p.Monto);
        var pagado = digitales + efectivo;

        // Falta is 0 but Error is set, so PuedeConfirmar stays false.
        if (digitales > total)
            return new ResultadoCobro(total, pagado, 0, 0,
                "Yape, Plin, tarjeta y transferencia no pueden pasar del total: no dan vuelto.");

        var falta = Math.Max(0, total - pagado);
        // Digital payments never exceed the total, so change can only come from cash. Example:
        // total 50, Yape 20 and cash 100 give 70 in change.
        var vuelto = Math.Max(0, pagado - total);
        return new ResultadoCobro(total, pagado, falta, vuelto, null);
    }

    /// <summary>
    /// Los pagos tal como se registran en la venta: los medios digitales
    /// agrupados por medio y, al inicio, el efectivo ya neto del vuelto.
    /// </summary>
    public static IReadOnlyList<PagoIngresado> PagosNetos(decimal total, IReadOnlyCollection<PagoIngresado> pagos)
    {
        var res = Evaluar(total, pagos);
        if (!res.PuedeConfirmar)
            throw new InvalidOperationException(res.Error ?? "Falta cobrar.");

        var netos = pagos.Where(p => p.Monto > 0 && p.Medio != "efectivo")
            .GroupBy(p => p.Medio)
            .Select(g => new PagoIngresado(g.Key, g.Sum(p => p.Monto)))
            .ToList();
        // Cash is what the digital payments leave uncovered: 50 − 20 = 30 in the example above.
        // When the digital payments cover the total, no cash entry is recorded.
        var efectivoNeto = total - netos.Sum(p => p.Monto);
        if (efectivoNeto > 0) netos.Insert(0, new PagoIngresado("efectivo", efectivoNeto));
        return netos;
    }
}
