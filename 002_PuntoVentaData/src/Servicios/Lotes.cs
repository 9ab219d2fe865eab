using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Movimientos de lotes: el ingreso suma a un lote existente por su número o crea uno
/// nuevo, la venta consume de los lotes vigentes y la devolución regresa lo consumido.
/// </summary>
internal static class Lotes
{
    /// <summary>El número de lote se ingresa en mayúsculas y sin espacios para que sea parejo.</summary>
    public static string Normalizar(string numero) => numero.Trim().ToUpperInvariant();

    /// <summary>
    /// Suma una cantidad a un lote del producto, buscándolo por su número normalizado; si
    /// no existe, lo crea. Las cantidades se toman sin tocarlas: cómo se expresa cada una
    /// y si debe ser positiva es de quien llama.
    /// </summary>
    public static async Task<Lote> IngresarAsync(
        PuntoVentaDbContext db, long productoId, string numero,
        DateOnly vencimiento, decimal cantidad, long usuarioId, CancellationToken ct)
    {
        // Normalizing before any check or lookup makes " ab1 " and "AB1" the same lot; the
        // 40-character limit applies to the trimmed text.
        numero = Normalizar(numero);
        if (numero.Length == 0) throw new InvalidOperationException("Escriba el número de lote.");
        if (numero.Length > 40)
            throw new InvalidOperationException(
                "El número de lote admite hasta 40 caracteres.");

        // Se busca también entre lo agregado y todavía no guardado, o dos líneas con el
        // mismo número crearían dos lotes.
        var lote = db.Lotes.Local.FirstOrDefault(l =>
                       l.ProductoId == productoId && l.Numero == numero)
                   ?? await db.Lotes.FirstOrDefaultAsync(l =>
                       l.ProductoId == productoId && l.Numero == numero, ct);

        if (lote is null)
        {
            lote = new Lote
            {
                ProductoId   = productoId,
                Numero       = numero,
                Vencimiento  = vencimiento,
                CreadoPor    = usuarioId,
            };
            db.Lotes.Add(lote);
        }
        else
        {
            // El número ya existía para el mismo producto: el vencimiento ingresado manda.
            lote.Vencimiento = vencimiento;
        }

        // This adds to the lot's stock without checking the sign, so a negative quantity lowers
        // it.
        lote.Cantidad += cantidad;
        return lote;
    }

    /// <summary>
    /// Baja una cantidad del producto entre sus lotes vigentes con existencias, los de
    /// vencimiento más próximo primero. Cada baja queda registrada en
    /// <see cref="VentaDetalleLote"/> ligada a su línea de venta.
    /// </summary>
    public static async Task ConsumirAsync(PuntoVentaDbContext db, long productoId,
        long ventaDetalleId, decimal cantidad, long usuarioId, CancellationToken ct)
    {
        // Today is taken from Lima time, so a lot that expires today is still consumed, and expiry
        // is compared by date with no time of day.
        var hoy = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());
        var lotes = await db.Lotes
            .Where(l => l.ProductoId == productoId && l.Cantidad > 0 && l.Vencimiento >= hoy)
            .OrderBy(l => l.Vencimiento).ThenBy(l => l.Id)
            .ToListAsync(ct);

        // If the valid lots together hold less than the requested quantity, the loop ends with a
        // positive remainder that is neither recorded nor reported.
        var restante = cantidad;
        foreach (var lote in lotes)
        {
            // Lots are loaded only when their quantity is positive, but the loop still lowers them
            // in memory; both checks keep a lot that is already empty from getting a zero-quantity
            // record.
            if (restante <= 0) break;
            if (lote.Cantidad <= 0) continue;
            var tomar = Math.Min(lote.Cantidad, restante);
            lote.Cantidad -= tomar;
            restante -= tomar;
            db.VentaDetalleLotes.Add(new VentaDetalleLote
            {
                VentaDetalleId = ventaDetalleId,
                LoteId         = lote.Id,
                Cantidad       = tomar,
                CreadoPor      = usuarioId,
            });
        }
    }

    /// <summary>
    /// Regresa a sus lotes lo que una línea consumió, en el mismo orden en que se sacó,
    /// para que la mercadería vuelva al lote de donde salió.
    /// </summary>
    public static async Task DevolverAsync(PuntoVentaDbContext db,
        long ventaDetalleId, decimal cantidad, CancellationToken ct)
    {
        // Ordering by Id returns stock in the same order ConsumirAsync took it, because each
        // movement is added in that order.
        var movimientos = await db.VentaDetalleLotes.Include(v => v.Lote)
            .Where(v => v.VentaDetalleId == ventaDetalleId).OrderBy(v => v.Id).ToListAsync(ct);
        var restante = cantidad;
        foreach (var movimiento in movimientos)
        {
            if (restante <= 0) break;
            // Devuelto counts what has already come back from this movement, so repeated returns
            // for one line never put back more than it took.
            var disponible = movimiento.Cantidad - movimiento.Devuelto;
            if (disponible <= 0) continue;
            var devolver = Math.Min(disponible, restante);
            movimiento.Devuelto    += devolver;
            movimiento.Lote.Cantidad += devolver;
            restante               -= devolver;
        }
    }
}
