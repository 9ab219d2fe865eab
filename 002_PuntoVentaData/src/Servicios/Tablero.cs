namespace PuntoVenta.Data.Servicios;

/// <summary>Fila del registro de ventas.</summary>
public sealed record FilaRegistroVenta(
    DateTime Fecha, string TipoCodigo, string Tipo, string Numero,
    string? DocCliente, string? Cliente,
    decimal Gravado, decimal NoGravado, decimal Igv, decimal Icbper, decimal Total,
    string EstadoSunat, string Estado, string Referencia);

/// <summary>
/// El tablero del dueño: los números vivos del negocio de un período.
/// </summary>
public sealed record Tablero(
    decimal VentasBrutas,                          // documentos Completada
    decimal NotasCredito,                          // Nota de crédito
    int Tickets,
    decimal GananciaBruta,                         // total − costo histórico (paquete expandido)
    decimal Gastos,                                // egresos del período (no INGRESO)
    decimal Compras,                               // compras de mercadería del período
    decimal PorCobrar,                             // Pendiente (snapshot, sin período)
    decimal PorPagar,                              // Pendiente a proveedor, saldo
    int StockBajo,
    int SunatPendientes,
    List<VentaDia> PorDia,
    List<ImporteEtiqueta> PorMedio,
    List<ImporteEtiqueta> TopProductos,
    List<ImporteEtiqueta> PorVendedor,
    List<ImporteEtiqueta> PorHora,
    List<ImporteEtiqueta> PorCategoria)
{
    public decimal VentasNetas => VentasBrutas - NotasCredito;

    /// <summary>
    /// Average ticket uses gross sales, not net, so credit notes do not lower it; zero tickets
    /// gives 0 instead of dividing by zero. Example: 1000 over 8 tickets is 125.00.
    /// </summary>
    public decimal TicketPromedio => Tickets == 0 ? 0 : Math.Round(VentasBrutas / Tickets, 2);

    /// <summary>
    /// Estimated profit subtracts expenses only; purchases are not deducted here.
    /// </summary>
    public decimal UtilidadEstimada => GananciaBruta - Gastos;

    /// <summary>Ganancia bruta / ventas netas, en %.</summary>
    public decimal MargenPorcentaje =>
        VentasNetas == 0 ? 0 : Math.Round(GananciaBruta / VentasNetas * 100m, 1);
}
