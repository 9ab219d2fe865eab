using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;

namespace PuntoVenta.Data.Servicios;

/// <summary>Un producto cuyo stock no coincidía con la suma de su kardex.</summary>
public sealed record StockCorregido(long ProductoId, string Codigo, string Nombre, decimal Anterior, decimal Correcto);

/// <summary>
/// Inventario: agregar y ajustar existencias (cada una deja su movimiento en el kardex),
/// productos bajos, reporte de inventario, movimientos y recálculo del stock desde el kardex.
/// </summary>
public sealed class ServicioInventario(PuntoVentaDbContext db)
{
    /// <summary>Fija la existencia al valor contado; la diferencia queda en el kardex. Devuelve el stock nuevo.</summary>
    public async Task<decimal> AjustarAsync(long productoId, decimal nuevaExistencia, string nota, long usuarioId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(nota)) throw new InvalidOperationException("Escriba el motivo del ajuste.");
        if (nuevaExistencia < 0 || decimal.Round(nuevaExistencia, 3) != nuevaExistencia)
            throw new InvalidOperationException("La cantidad contada debe ser cero o mayor (hasta 3 decimales).");

        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var p = await ProductoConStockAsync(productoId, nuevaExistencia, ct);
        var diferencia = nuevaExistencia - p.Stock;
        if (diferencia == 0) return p.Stock;

        var ahora = ConfiguracionRegional.AhoraLima();
        var anterior = p.Stock;
        p.Stock = nuevaExistencia;
        // Una pérdida con "merma" en el motivo se asienta como merma; lo demás es ajuste.
        var tipo = diferencia < 0 && nota.Contains("merma", StringComparison.OrdinalIgnoreCase) ? TipoKardex.Merma : TipoKardex.Ajuste;
        AgregarKardex(p, tipo, diferencia, p.CostoPromedio, nota.Trim(), ahora, usuarioId);
        db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId, Accion = "inventario_ajustado", Tabla = "producto", RegistroId = p.Id,
            ValorAnterior = anterior.ToString("0.###"), ValorNuevo = $"{p.Stock:0.###} ({nota.Trim()})", Fecha = ahora,
        });
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return p.Stock;
    }

    /// <summary>
    /// Suma existencias. Con costo unitario se recalcula el costo promedio ponderado, igual que en una compra.
    /// Devuelve el stock nuevo.
    /// </summary>
    public async Task<decimal> AgregarAsync(long productoId, decimal cantidad, decimal? costoUnitario, string nota, long usuarioId, CancellationToken ct = default)
    {
        if (cantidad <= 0 || decimal.Round(cantidad, 3) != cantidad)
            throw new InvalidOperationException("La cantidad debe ser mayor a cero (hasta 3 decimales).");
        if (costoUnitario is < 0) throw new InvalidOperationException("El costo no puede ser negativo.");

        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var p = await ProductoConStockAsync(productoId, cantidad, ct);
        var ahora = ConfiguracionRegional.AhoraLima();
        var anterior = p.Stock;
        if (costoUnitario is { } costo)
        {
            // Same rule as a purchase: negative stock counts as zero for the average.
            var base0 = Math.Max(0, p.Stock);
            p.CostoPromedio = Math.Round((base0 * p.CostoPromedio + cantidad * costo) / (base0 + cantidad), 6);
        }
        p.Stock += cantidad;
        AgregarKardex(p, TipoKardex.Ajuste, cantidad, costoUnitario ?? p.CostoPromedio,
            string.IsNullOrWhiteSpace(nota) ? "agregado a inventario" : nota.Trim(), ahora, usuarioId);
        db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId, Accion = "inventario_agregado", Tabla = "producto", RegistroId = p.Id,
            ValorAnterior = anterior.ToString("0.###"), ValorNuevo = p.Stock.ToString("0.###"), Fecha = ahora,
        });
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return p.Stock;
    }

    private async Task<Producto> ProductoConStockAsync(long productoId, decimal cantidad, CancellationToken ct)
    {
        var p = await db.Productos.FirstOrDefaultAsync(x => x.Id == productoId, ct)
                ?? throw new InvalidOperationException("El producto no existe.");
        if (!p.ControlaStock || p.EsKit || p.EsVarios) throw new InvalidOperationException($"\"{p.Nombre}\" no lleva inventario.");
        if (!p.EsPesable && cantidad != decimal.Truncate(cantidad))
            throw new InvalidOperationException($"\"{p.Nombre}\" se maneja por unidades enteras.");
        return p;
    }

    private void AgregarKardex(Producto p, string tipo, decimal cantidad, decimal costoUnitario, string referencia, DateTime fecha, long usuarioId) =>
        db.Kardex.Add(new Kardex
        {
            ProductoId = p.Id, Fecha = fecha, Tipo = tipo, Cantidad = cantidad, CostoUnitario = Math.Round(costoUnitario, 6),
            SaldoCantidad = p.Stock, SaldoCosto = Math.Round(p.CostoPromedio * p.Stock, 6),
            ReferenciaTipo = referencia, CreadoPor = usuarioId,
        });

    /// <summary>Productos con mínimo definido y existencia igual o menor a él.</summary>
    public async Task<List<FilaInventario>> BajosAsync(CancellationToken ct = default)
    {
        var productos = await Inventariables()
            .Where(p => p.StockMinimo > 0 && p.Stock <= p.StockMinimo)
            .OrderBy(p => p.Nombre).ToListAsync(ct);
        return productos.Select(Fila).ToList();
    }

    /// <summary>Inventario valorizado; cada palabra buscada debe estar en el nombre o ser el código.</summary>
    public async Task<List<FilaInventario>> ReporteAsync(string? texto, CancellationToken ct = default)
    {
        var q = Inventariables();
        foreach (var palabra in PuntoVenta.Core.Texto.TextoBusqueda.Normalizar(texto)
                     .Split(' ', StringSplitOptions.RemoveEmptyEntries))
            q = q.Where(p => p.NombreNormalizado.Contains(palabra) || p.CodigoBarras == palabra || p.CodigoInterno == palabra);
        var productos = await q.OrderBy(p => p.Nombre).ToListAsync(ct);
        return productos.Select(Fila).ToList();
    }

    private IQueryable<Producto> Inventariables() =>
        db.Productos.AsNoTracking().Include(p => p.Categoria)
          .Where(p => p.Activo && p.ControlaStock && !p.EsVarios && !p.EsKit);

    private static FilaInventario Fila(Producto p) =>
        new(p.Id, p.CodigoBarras ?? p.CodigoInterno ?? "", p.Nombre, p.Categoria?.Nombre ?? "",
            p.Stock, p.StockMinimo, Math.Round(p.CostoPromedio, 2), p.PrecioVenta);

    /// <summary>Movimientos del kardex en [desde, hastaExclusivo), de un producto o de todos; como mucho 2000.</summary>
    public async Task<List<FilaMovimiento>> MovimientosAsync(long? productoId, DateTime desde, DateTime hastaExclusivo, CancellationToken ct = default)
    {
        var q = db.Kardex.AsNoTracking().Include(k => k.Producto).Where(k => k.Fecha >= desde && k.Fecha < hastaExclusivo);
        if (productoId is { } id) q = q.Where(k => k.ProductoId == id);
        var movimientos = await q.OrderBy(k => k.Fecha).ThenBy(k => k.Id).Take(2000).ToListAsync(ct);
        var usuarioIds = movimientos.Where(k => k.CreadoPor != null).Select(k => k.CreadoPor!.Value).Distinct().ToList();
        var usuarios = await db.Usuarios.AsNoTracking().Where(u => usuarioIds.Contains(u.Id))
                               .ToDictionaryAsync(u => u.Id, u => u.NombreUsuario, ct);
        return movimientos.Select(k => new FilaMovimiento(
            k.Fecha, k.Producto?.Nombre ?? "", k.Tipo, k.Cantidad, k.SaldoCantidad,
            Referencia(k),
            k.CreadoPor is { } u ? usuarios.GetValueOrDefault(u, "") : "")).ToList();
    }

    /// <summary>Short kinds ("venta") carry their document id; longer texts already describe it.</summary>
    internal static string? Referencia(Kardex k) =>
        k.ReferenciaTipo is { } r && k.ReferenciaId is { } rid && !r.Contains(' ') && r != "stock_inicial" ? $"{r} #{rid}" : k.ReferenciaTipo;

    /// <summary>
    /// Pone a cada producto con inventario el stock que da la suma de su kardex y devuelve los que cambiaron.
    /// </summary>
    public async Task<List<StockCorregido>> RecalcularStockAsync(long usuarioId, CancellationToken ct = default)
    {
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var sumas = (await db.Kardex.AsNoTracking().Select(k => new { k.ProductoId, k.Cantidad }).ToListAsync(ct))
            .GroupBy(k => k.ProductoId).ToDictionary(g => g.Key, g => g.Sum(k => k.Cantidad));
        var productos = await db.Productos.Where(p => p.ControlaStock && !p.EsVarios && !p.EsKit).ToListAsync(ct);
        var ahora = ConfiguracionRegional.AhoraLima();
        var corregidos = new List<StockCorregido>();
        foreach (var p in productos.OrderBy(p => p.Nombre))
        {
            var correcto = sumas.GetValueOrDefault(p.Id);
            if (correcto == p.Stock) continue;
            corregidos.Add(new StockCorregido(p.Id, p.CodigoBarras ?? p.CodigoInterno ?? "", p.Nombre, p.Stock, correcto));
            db.Auditorias.Add(new Auditoria
            {
                UsuarioId = usuarioId, Accion = "stock_recalculado", Tabla = "producto", RegistroId = p.Id,
                ValorAnterior = p.Stock.ToString("0.###"), ValorNuevo = correcto.ToString("0.###"), Fecha = ahora,
            });
            p.Stock = correcto;
        }
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return corregidos;
    }
}
