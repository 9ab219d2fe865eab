using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Ventas;

namespace PuntoVenta.Data.Servicios;

/// <summary>Kits (combos/packs) y listas de precios con precio por cliente.
/// Kit: un producto compuesto por otros; sus componentes se descuentan del
/// stock al venderlo, anularlo o devolverlo. Lista de precios: tabla de precios
/// alternativa (ej. Mayorista) que toma el cobro en lugar del precio base.</summary>
public sealed class ServicioCatalogoAvanzado
{
    private PuntoVentaDbContext _db;

    public ServicioCatalogoAvanzado(PuntoVentaDbContext db)
    {
        _db = db;
    }

    public Task<List<KitComponente>> ComponentesAsync(long kitId, CancellationToken ct = default) =>
        _db.KitComponentes.AsNoTracking().Include(k => k.Componente).Where(k => k.KitId == kitId)
           .OrderBy(k => k.Id).ToListAsync(ct);

    /// <summary>Define los componentes de un kit (reemplaza los anteriores).
    /// Devuelve null si se guardó, o el motivo por el que no se aceptó.</summary>
    public async Task<string?> GuardarKitAsync(long kitId, IReadOnlyCollection<ComponenteIngresado> componentes,
        CancellationToken ct = default)
    {
        if (componentes.Any(c => c.Cantidad <= 0))
            return "Las cantidades de los componentes deben ser mayores a cero.";
        if (componentes.Any(c => c.ComponenteId == kitId))
            return "Un kit no puede contenerse a sí mismo.";
        if (componentes.GroupBy(c => c.ComponenteId).Any(g => g.Count() > 1))
            return "Hay componentes repetidos.";
        // FirstAsync throws if the kit product does not exist, instead of returning a message.
        var kit = await _db.Productos.Include(p => p.Componentes).FirstAsync(p => p.Id == kitId, ct);
        var ids = componentes.Select(c => c.ComponenteId).ToList();
        var cols = await _db.Productos.AsNoTracking()
            .Where(p => ids.Contains(p.Id)).ToListAsync(ct);
        // Nesting is refused so that exploding a kit is a single level deep.
        if (cols.FirstOrDefault(p => p.EsKit) is { } otroKit)
            return $"\"{otroKit.Nombre}\" ya es un kit: no se admiten kits dentro de kits.";
        if (componentes.Count > 0 && await _db.KitComponentes.AnyAsync(k => k.ComponenteId == kitId, ct))
            return $"\"{kit.Nombre}\" es componente de otro kit: no se admiten kits dentro de kits.";
        if (cols.FirstOrDefault(p => p.EsVarios || p.EsBolsaIcbper) is { } raro)
            return $"\"{raro.Nombre}\" no puede ser componente.";
        if (componentes.Count > 0 && kit.UsaLote)
            return "Un kit no se controla por lotes.";
        // Only checked when components are being set, since the kit's own stock stops being
        // tracked once it is a kit.
        if (componentes.Count > 0 && await _db.Productos.AnyAsync(p => p.Id == kitId && p.Stock != 0 && p.ControlaStock, ct))
            return "El producto tiene stock propio: ajústelo a cero antes de convertirlo en kit " +
                   "(su stock será el de sus componentes).";

        // Old rows are removed explicitly and the collection cleared, so an empty list of
        // components leaves the product as a non-kit with no formula.
        _db.KitComponentes.RemoveRange(kit.Componentes);
        kit.Componentes.Clear();
        foreach (var c in componentes)
            kit.Componentes.Add(new KitComponente { ComponenteId = c.ComponenteId, Cantidad = c.Cantidad });
        // EsKit follows the new formula; clearing the components turns a kit back into a plain
        // product, but ControlaStock stays off.
        kit.EsKit = componentes.Count > 0;
        if (kit.EsKit) kit.ControlaStock = false; // un kit no tiene stock propio
        await _db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>Mueve el stock de los componentes de los kits de las líneas
    /// (venta/anulación/devolución). <paramref name="lineas"/>: productoId→cantidad;
    /// cada kit se explota según su fórmula.</summary>
    internal static async Task MoverComponentesAsync(PuntoVentaDbContext db,
        IEnumerable<(long ProductoId, decimal Cantidad)> lineas, int signo, string tipoKardex,
        string referencia, long referenciaId, long usuarioId, CancellationToken ct)
    {
        var lista = lineas.ToList();
        var ids = lista.Select(l => l.ProductoId).Distinct().ToList();
        var componentes = await db.KitComponentes.Where(k => ids.Contains(k.KitId)).ToListAsync(ct);
        // Lines with no kit components (ordinary products) leave the method without touching the
        // database.
        if (componentes.Count == 0) return;
        var idsComp = componentes.Select(c => c.ComponenteId).Distinct().ToList();
        var productos = await db.Productos.Where(p => idsComp.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);
        var ahora = PuntoVenta.Core.Peru.ConfiguracionRegional.AhoraLima();
        // A product repeated across lines is exploded once per line, so its movements add up line
        // by line.
        foreach (var (productoId, cant) in lista)
        foreach (var kit in componentes.Where(k => k.KitId == productoId))
        {
            // Every component loaded above is keyed here, so a component row whose product is
            // missing would throw rather than be skipped.
            var prod = productos[kit.ComponenteId];
            // Components that do not control stock are neither moved nor recorded in the kardex.
            if (!prod.ControlaStock) continue;
            // Sign times line quantity times per-kit quantity: selling 3 kits of 2 units each with
            // signo -1 moves the component by -6; a void or return passes +1 to put it back.
            var nuevoSigno = signo * (cant * kit.Cantidad);
            prod.Stock += nuevoSigno;
            db.Kardex.Add(new Kardex
            {
                ProductoId = prod.Id, Fecha = ahora, Tipo = tipoKardex,
                Cantidad = nuevoSigno, CostoUnitario = prod.CostoPromedio,
                SaldoCantidad = prod.Stock, SaldoCosto = Math.Round(prod.CostoPromedio * prod.Stock, 6),
                ReferenciaTipo = referencia, ReferenciaId = referenciaId, CreadoPor = usuarioId
            });
        }
    }

    /// <summary>Stock disponible de un kit = mínimo, entre sus componentes que
    /// controlan stock, de (stock del componente / cantidad por kit), en
    /// unidades enteras (las fracciones del resto sobran).</summary>
    public async Task<decimal> StockDisponibleKitAsync(long kitId, CancellationToken ct = default)
    {
        var comps = (await ComponentesAsync(kitId, ct))
            .Where(c => c.Componente.ControlaStock).ToList();
        // Components that do not control stock are ignored; if none remain the kit reports zero.
        if (comps.Count == 0) return 0; // un kit sin nada controlado no se vende a ciegas
        // Negative component stock counts as zero, so the kit never shows negative availability.
        // Example: stock 7 with 2 per kit gives 3.5, floored to 3.
        return Math.Floor(comps.Min(c => Math.Max(0, c.Componente.Stock) / c.Cantidad));
    }

    // ---------- Filtros de catálogo (Marca) ----------

    /// <summary>Marcas usadas: para el filtro del POS.</summary>
    public Task<List<string>> MarcasAsync(CancellationToken ct = default) =>
        _db.Productos.AsNoTracking().Where(p => p.Marca != null && p.Marca != "")
           .Select(p => p.Marca!).Distinct().OrderBy(m => m).ToListAsync(ct);

    // ---------- Listas de precios ----------

    public Task<List<ListaPrecio>> ListasAsync(CancellationToken ct = default) =>
        _db.ListasPrecio.AsNoTracking().Include(l => l.Items).ThenInclude(i => i.Producto)
           .OrderBy(l => l.Nombre).ToListAsync(ct);

    /// <summary>Crea o actualiza una lista con sus precios por producto.</summary>
    public async Task<ListaPrecio> GuardarListaAsync(long? id, string nombre, decimal descuentoGeneral,
        bool activa, IReadOnlyCollection<(long ProductoId, decimal Precio)> precios, CancellationToken ct = default)
    {
        nombre = nombre.Trim();
        if (nombre.Length == 0) throw new InvalidOperationException("Escriba el nombre de la lista.");
        // 100 % is excluded so the general discount can never bring a price to zero.
        if (descuentoGeneral is < 0 or >= 100) throw new InvalidOperationException("El descuento general va de 0 a 99.99 %.");
        if (precios.Any(p => p.Precio <= 0 || decimal.Round(p.Precio, 2) != p.Precio))
            throw new InvalidOperationException("Los precios deben ser mayores a cero con 2 decimales.");
        if (precios.GroupBy(p => p.ProductoId).Any(g => g.Count() > 1))
            throw new InvalidOperationException("Hay productos repetidos en la lista.");
        // Names are compared after trimming; for a new list id 0 stands for no id, so any
        // same-named list blocks it.
        if (await _db.ListasPrecio.AnyAsync(l => l.Id != (id ?? 0) && l.Nombre == nombre, ct))
            throw new InvalidOperationException("Ya existe una lista con ese nombre.");

        ListaPrecio lista;
        if (id is { } existente)
        {
            lista = await _db.ListasPrecio.Include(l => l.Items).FirstAsync(l => l.Id == existente, ct);
            // Items are replaced wholesale; passing no prices empties the list but keeps its
            // general discount.
            _db.ListaPrecioItems.RemoveRange(lista.Items);
            lista.Items.Clear();
        }
        else
        {
            lista = new ListaPrecio();
            _db.ListasPrecio.Add(lista);
        }
        lista.Nombre = nombre;
        lista.DescuentoGeneral = descuentoGeneral;
        lista.Activa = activa;
        foreach (var (prodId, precio) in precios)
            lista.Items.Add(new ListaPrecioItem { ProductoId = prodId, Precio = precio });
        await _db.SaveChangesAsync(ct);
        return lista;
    }

    /// <summary>Asigna (o quita, con null) la lista de precios de un cliente.</summary>
    public async Task AsignarListaAsync(long clienteId, long? listaId, CancellationToken ct = default)
    {
        // FirstAsync throws if the customer does not exist; the list id is not checked here.
        var cli = await _db.Clientes.FirstAsync(x => x.Id == clienteId, ct);
        cli.ListaPrecioId = listaId;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Precio de lista para un producto (sin presentación específica):
    /// el del item de la lista, o el base con descuento general. Null = sin lista
    /// aplicable. Para presentaciones, el factor de la presentación multiplica
    /// este precio en la venta.</summary>
    public async Task<(decimal Precio, string Descripcion)?> PrecioListaAsync(long listaId,
        ProductoVenta producto, CancellationToken ct = default)
    {
        if (producto.EsVarios || producto.EsBolsaIcbper) return null;
        var lista = await _db.ListasPrecio.AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == listaId && l.Activa, ct);
        // Inactive or unknown lists give null, so the sale keeps the base price.
        if (lista is null) return null;
        // Per-product items apply only to the base unit; a presentation falls through to the
        // general discount.
        if (producto.PresentacionId is null)
        {
            var item = await _db.ListaPrecioItems.AsNoTracking()
                .FirstOrDefaultAsync(i => i.ListaPrecioId == listaId && i.ProductoId == producto.Id, ct);
            if (item is not null) return (item.Precio, lista.Nombre);
        }
        if (lista.DescuentoGeneral > 0)
            return (Math.Max(0.01m, Math.Round(producto.PrecioVenta
                    * (100 - lista.DescuentoGeneral) / 100, 2, MidpointRounding.AwayFromZero)), lista.Nombre);
        // With no item and no general discount the list does not apply and the base price stays.
        return null;
    }
}
