using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Tributos;
using PuntoVenta.Core.Ventas;

namespace PuntoVenta.Data.Servicios;

public sealed class ServicioProductos
{
    /// <summary>Una fila del reporte de ventas por producto: unidades, importe, costo y ganancia.</summary>
    public sealed record VentaProducto(
        string Codigo, string Producto, string Departamento,
        decimal Cantidad, decimal Importe, decimal Costo)
    {
        /// <summary>
        /// Profit is the sale amount minus the cost from the average cost.
        /// </summary>
        public decimal Ganancia => Importe - Costo;
    }

    private readonly PuntoVentaDbContext _db;

    public ServicioProductos(PuntoVentaDbContext db) => _db = db;

    /// <summary>Busca por código de barras exacto; si no encuentra, prueba la presentación y
    /// luego el código alterno. Es lo que dispara el escaneo.</summary>
    public async Task<ProductoEncontrado?> BuscarPorCodigoAsync(string codigo, CancellationToken ct = default)
    {
        codigo = codigo.Trim();
        if (codigo.Length == 0) return null;

        var p = await _db.Productos.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Activo && (x.CodigoBarras == codigo || x.CodigoInterno == codigo), ct);
        // A direct barcode or internal code hit always counts as one unit.
        if (p is not null) return new(AVenta(p), 1m);

        // El código pertenece a una presentación concreta (blíster, caja).
        var pres = await _db.ProductoPresentaciones.AsNoTracking()
            .Include(c => c.Producto)
            .FirstOrDefaultAsync(c => c.CodigoBarras == codigo && c.Producto.Activo, ct);
        if (pres is not null) return new(EnPresentacion(AVenta(pres.Producto), pres), 1m);

        var alt = await _db.ProductoCodigos.AsNoTracking()
            .Include(c => c.Producto)
            .FirstOrDefaultAsync(c => c.Codigo == codigo && c.Producto.Activo, ct);
        // An alternate code stands for a multiple of the product, so its factor comes back as the
        // quantity to add.
        return alt is null ? null : new(AVenta(alt.Producto), alt.Factor);
    }

    public async Task<List<ProductoVenta>> BuscarPorNombreAsync(string texto, int maximo = 50, CancellationToken ct = default)
    {
        var q = _db.Productos.AsNoTracking().Where(p => p.Activo);
        // Each word narrows the query further, so every word must match the name or equal a code
        // exactly. Empty text applies no filter.
        foreach (var palabra in Core.Texto.TextoBusqueda.Normalizar(texto)
                     .Split(' ', StringSplitOptions.RemoveEmptyEntries))
            q = q.Where(p => p.NombreNormalizado.Contains(palabra)
                             || p.CodigoBarras == palabra || p.CodigoInterno == palabra);

        return (await q.OrderBy(p => p.NombreNormalizado).Take(maximo).ToListAsync(ct))
            .Select(AVenta).ToList();
    }

    /// <summary>Lista para los catálogos. <paramref name="incluirInactivos"/> muestra también los
    /// dados de baja, que en un ERP no se borran: el movimiento del kardex apunta a ellos.</summary>
    public async Task<List<Producto>> ListarAsync(string texto, bool incluirInactivos,
        int maximo = 500, CancellationToken ct = default)
    {
        var q = _db.Productos.AsNoTracking().Include(p => p.Categoria).AsQueryable();
        if (!incluirInactivos) q = q.Where(p => p.Activo);
        foreach (var palabra in Core.Texto.TextoBusqueda.Normalizar(texto)
                     .Split(' ', StringSplitOptions.RemoveEmptyEntries))
            q = q.Where(p => p.NombreNormalizado.Contains(palabra)
                             || p.CodigoBarras == palabra || p.CodigoInterno == palabra);

        return await q.OrderBy(p => p.NombreNormalizado).Take(maximo).ToListAsync(ct);
    }

    /// <summary>La primera bolsa plástica activa; su precio puede editarse.</summary>
    public async Task<ProductoVenta?> BolsaAsync(CancellationToken ct = default)
    {
        var p = await _db.Productos.AsNoTracking()
            .Where(x => x.Activo && x.EsBolsaIcbper)
            .OrderBy(x => x.Id)
            .FirstOrDefaultAsync(ct);

        return p is null ? null : AVenta(p);
    }

    public Task<List<Categoria>> CategoriasAsync(CancellationToken ct = default)
        => _db.Categorias.AsNoTracking().OrderBy(c => c.Orden).ThenBy(c => c.Nombre).ToListAsync(ct);

    public Task<Producto?> ObtenerAsync(long id, CancellationToken ct = default)
        => _db.Productos.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, ct);

    /// <summary>
    /// Crea o modifica un producto. El stock NO se escribe a mano en el dato cuando se crea:
    /// nace de un movimiento auditado (stock inicial) para que el kardex cuadre desde el día 1 —
    /// de ahí el parámetro aparte.
    /// </summary>
    public async Task<(Producto? producto, string? error)> GuardarAsync(Producto datos,
        decimal stockInicial, long usuarioId, CancellationToken ct = default)
    {
        // ── validaciones ──
        datos.Nombre = datos.Nombre.Trim();
        datos.CodigoBarras = string.IsNullOrWhiteSpace(datos.CodigoBarras) ? null : datos.CodigoBarras.Trim();
        datos.CodigoInterno = string.IsNullOrWhiteSpace(datos.CodigoInterno) ? null : datos.CodigoInterno.Trim();

        if (datos.Nombre.Length == 0) return (null, "Escriba el nombre del producto.");
        if (datos.Nombre.Length > 200) return (null, "El nombre admite como máximo 200 caracteres.");
        if (datos.PrecioVenta <= 0) return (null, "El precio de venta debe ser mayor a cero.");
        // Rejects amounts with more than two decimals, for example 12.345. Values such as 12.30
        // pass.
        if (decimal.Round(datos.PrecioVenta, 2) != datos.PrecioVenta)
            return (null, "El precio admite solo 2 decimales.");
        if (datos.CostoPromedio < 0) return (null, "El costo no puede ser negativo.");
        // Quantities allow up to three decimals for weighed goods, for example 1.250 kg.
        if (stockInicial < 0 || decimal.Round(stockInicial, 3) != stockInicial)
            return (null, "El stock debe ser positivo y con hasta 3 decimales.");
        if (datos.StockMinimo < 0 || decimal.Round(datos.StockMinimo, 3) != datos.StockMinimo)
            return (null, "El stock mínimo debe ser positivo y con hasta 3 decimales.");
        if (!AfectacionIgv.EsValida(datos.AfectacionIgv)) return (null, "Elija el tipo de IGV.");

        // A zero or negative wholesale price or quantity is stored as "none" rather than rejected.
        if (datos.PrecioMayoreo is <= 0) datos.PrecioMayoreo = null;
        if (datos.PrecioMayoreo is not null &&
            decimal.Round(datos.PrecioMayoreo.Value, 2) != datos.PrecioMayoreo.Value)
            return (null, "El precio de mayoreo admite solo 2 decimales.");

        if (datos.CantidadMayoreo is <= 0) datos.CantidadMayoreo = null;
        if (datos.CantidadMayoreo is not null &&
            decimal.Round(datos.CantidadMayoreo.Value, 3) != datos.CantidadMayoreo.Value)
            return (null, "La cantidad de mayoreo admite hasta 3 decimales.");

        // Farmacia: normaliza antes de validar. El registro sanitario se escribe igual que
        // en DIGEMID (en mayúsculas).
        datos.RegistroSanitario = Normalizar(datos.RegistroSanitario)?.ToUpperInvariant();
        datos.PrincipioActivo = Normalizar(datos.PrincipioActivo);
        datos.Concentracion = Normalizar(datos.Concentracion);
        datos.FormaFarmaceutica = Normalizar(datos.FormaFarmaceutica);
        datos.Laboratorio = Normalizar(datos.Laboratorio);
        datos.CodigoDigemid = Normalizar(datos.CodigoDigemid);
        // Si viene un valor que no está en la lista, vuelve a la regla general.
        if (CondicionVenta.Todas.All(c => c.Item1 != datos.CondicionVenta))
            datos.CondicionVenta = "libre";

        // El lote solo tiene sentido en productos que controlan su propio stock.
        if (datos.UsaLote)
        {
            if (datos.EsVarios || datos.EsBolsaIcbper || !datos.ControlaStock)
                datos.UsaLote = false;
        }

        datos.MedicamentoDigemid = Normalizar(datos.MedicamentoDigemid);
        datos.Marca = Normalizar(datos.Marca)?.ToUpperInvariant();

        // Detracción SUNAT: si el producto está sujeto, el código SPOT y la tasa son obligatorios;
        // si no lo está, se limpian.
        if (!datos.SujetoDetraccion)
        {
            datos.DetraccionCodigo = null;
            datos.DetraccionTasa = 0m;
        }
        else
        {
            datos.DetraccionCodigo = Normalizar(datos.DetraccionCodigo);
            if (string.IsNullOrEmpty(datos.DetraccionCodigo) || datos.DetraccionTasa <= 0)
                return (null, "Indique el código SPOT (catálogo 54) y la tasa de detracción, o desactive la detracción.");
            // The rate is a percentage, for example 12 means 12 %, with two decimals and at most
            // 100.
            if (decimal.Round(datos.DetraccionTasa, 2) != datos.DetraccionTasa ||
                datos.DetraccionTasa > 100m)
                return (null, "La tasa de detracción no es válida (0 a 100, 2 decimales).");
        }

        datos.Presentacion = Normalizar(datos.Presentacion);
        datos.TitularRegistro = Normalizar(datos.TitularRegistro);
        datos.PaisFabricacion = Normalizar(datos.PaisFabricacion);
        datos.PartidaArancelaria = Normalizar(datos.PartidaArancelaria);
        datos.CodigoOppf = Normalizar(datos.CodigoOppf);

        if (datos.SustanciaFiscalizadaMg < 0)
            return (null, "La sustancia fiscalizada por unidad no puede ser negativa.");
        if (datos.RequiereCadenaFrio && datos.TemperaturaMinima.HasValue
            && datos.TemperaturaMaxima.HasValue
            && datos.TemperaturaMinima.Value > datos.TemperaturaMaxima.Value)
            return (null, "La temperatura mínima no puede ser mayor que la máxima.");
        // Temperatures are kept only while cold chain is required, so turning it off erases them.
        if (!datos.RequiereCadenaFrio)
            datos.TemperaturaMinima = datos.TemperaturaMaxima = null;

        // Seguimiento derivado del lote, nunca marca independiente.
        datos.Seguimiento = datos.UsaLote ? "lote" : "cantidad";

        // Códigos ajenos a si mismo: editar uno sin tocar el código no puede "encontrarse" choques.
        if (datos.CodigoBarras is not null &&
            await _db.Productos.AnyAsync(p => p.Id != datos.Id
                && (p.CodigoBarras == datos.CodigoBarras || p.CodigoInterno == datos.CodigoBarras), ct))
            return (null, $"El código {datos.CodigoBarras} ya pertenece a otro producto.");

        // This is the same cross check as for the barcode. The internal code may not equal any
        // other product's barcode or internal code. Excluding its own Id lets an edit keep its
        // codes.
        if (datos.CodigoInterno is not null &&
            await _db.Productos.AnyAsync(p => p.Id != datos.Id
                && (p.CodigoInterno == datos.CodigoInterno || p.CodigoBarras == datos.CodigoInterno), ct))
            return (null, $"El código interno {datos.CodigoInterno} ya pertenece a otro producto.");

        var ahora = ConfiguracionRegional.AhoraLima();

        var tx = await _db.Database.BeginTransactionAsync(ct);
        Producto resultado;
        try
        {
            if (datos.Id == 0)
            {
                var nuevo = datos;
                // El buscador y el escaneo usan NombreNormalizado.
                nuevo.NombreNormalizado = TextoBuscable(nuevo);
                // The stored stock equals the kardex opening balance written below. A product that
                // does not control stock starts at 0 and gets no movement.
                nuevo.Stock = datos.ControlaStock ? stockInicial : 0;   // vía movimiento, ver abajo
                nuevo.CreadoPor = usuarioId;

                // Se guarda el producto para obtener su Id; el movimiento de stock inicial
                // se escribe dentro de la misma transacción.
                _db.Productos.Add(nuevo);
                // This first save assigns the Id that the kardex row and the audit need. It runs
                // inside the open transaction, so a failure before commit leaves no product
                // behind.
                await _db.SaveChangesAsync(ct);   // necesitamos el Id para el kardex

                // Opening stock with value: 10 units at cost 2.5 give SaldoCosto 25.000000.
                if (stockInicial > 0 && nuevo.ControlaStock)
                    _db.Kardex.Add(new Kardex
                    {
                        ProductoId = nuevo.Id, Fecha = ahora, Tipo = "ajuste",
                        Cantidad = stockInicial, CostoUnitario = nuevo.CostoPromedio,
                        SaldoCantidad = stockInicial, SaldoCosto = Math.Round(nuevo.CostoPromedio * stockInicial, 6),
                        ReferenciaTipo = "stock_inicial", ReferenciaId = nuevo.Id, CreadoPor = usuarioId,
                    });

                Auditar(usuarioId, "producto_creado",
                        nuevo.Id, null, nuevo.Nombre, ahora);
                resultado = nuevo;
            }
            else
            {
                // Edición: solo los campos editables. El stock no se toca aquí (movimientos).
                var ex = await _db.Productos.FirstAsync(p => p.Id == datos.Id, ct);
                resultado = ex;

                // The audit reads the old price before it is overwritten below. Moving this after
                // the assignments would record equal values.
                if (ex.PrecioVenta != datos.PrecioVenta)
                    Auditar(usuarioId, "cambio_precio", ex.Id,
                            ex.PrecioVenta.ToString(CultureInfo.InvariantCulture),
                            datos.PrecioVenta.ToString(CultureInfo.InvariantCulture), ahora);
                if (ex.Activo != datos.Activo)
                    Auditar(usuarioId, datos.Activo ? "producto_activado" : "producto_desactivado",
                            ex.Id, null, null, ahora);

                ex.CodigoBarras = datos.CodigoBarras;
                ex.CodigoInterno = datos.CodigoInterno;
                ex.Nombre = datos.Nombre;
                ex.NombreNormalizado = TextoBuscable(datos);
                ex.CategoriaId = datos.CategoriaId;
                ex.UnidadMedida = datos.UnidadMedida;
                ex.AfectacionIgv = datos.AfectacionIgv;
                ex.PrecioVenta = datos.PrecioVenta;
                ex.CostoPromedio = datos.CostoPromedio;
                ex.StockMinimo = datos.StockMinimo;
                ex.EsPesable = datos.EsPesable;
                ex.EsBolsaIcbper = datos.EsBolsaIcbper;
                ex.ControlaStock = datos.ControlaStock;
                ex.PrecioMayoreo = datos.PrecioMayoreo;
                ex.CantidadMayoreo = datos.CantidadMayoreo;
                ex.Activo = datos.Activo;
                ex.UsaLote = datos.UsaLote;
                ex.RegistroSanitario = datos.RegistroSanitario;
                ex.PrincipioActivo = datos.PrincipioActivo;
                ex.Concentracion = datos.Concentracion;
                ex.FormaFarmaceutica = datos.FormaFarmaceutica;
                ex.Laboratorio = datos.Laboratorio;
                ex.CodigoDigemid = datos.CodigoDigemid;
                ex.CondicionVenta = datos.CondicionVenta;
                ex.Marca = datos.Marca;
                ex.SujetoDetraccion = datos.SujetoDetraccion;
                ex.DetraccionCodigo = datos.DetraccionCodigo;
                ex.DetraccionTasa = datos.DetraccionTasa;

                // EsKit no se edita aquí; un kit nunca controla stock ni lote.
                if (ex.EsKit) { ex.ControlaStock = false; ex.UsaLote = false; }

                CopiarFarmacia(datos, ex);
            }

            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return (resultado, null);
        }
        finally
        {
            // If any step throws before commit, disposing the uncommitted transaction rolls it
            // back, including the product already saved to get its Id.
            await tx.DisposeAsync();
        }
    }

    private static void CopiarFarmacia(Producto de, Producto a)
    {
        a.EsMedicamento = de.EsMedicamento;
        a.MedicamentoDigemid = de.MedicamentoDigemid;
        a.VencimientoRegistroSanitario = de.VencimientoRegistroSanitario;
        a.ReportarDigemid = de.ReportarDigemid;
        // An empty incoming value keeps the stored timestamp instead of erasing it.
        a.ActualizadoDigemidEn = de.ActualizadoDigemidEn ?? a.ActualizadoDigemidEn;
        a.Presentacion = de.Presentacion;
        a.EsGenerico = de.EsGenerico;
        a.SustanciaControlada = de.SustanciaControlada;
        a.EsPsicotropico = de.EsPsicotropico;
        a.SustanciaFiscalizadaMg = de.SustanciaFiscalizadaMg;
        a.Seguimiento = de.Seguimiento;
        a.RequiereCadenaFrio = de.RequiereCadenaFrio;
        a.TemperaturaMinima = de.TemperaturaMinima;
        a.TemperaturaMaxima = de.TemperaturaMaxima;
        a.TitularRegistro = de.TitularRegistro;
        a.PaisFabricacion = de.PaisFabricacion;
        a.PartidaArancelaria = de.PartidaArancelaria;
        a.CodigoOppf = de.CodigoOppf;
        a.EmpresaVinculada = de.EmpresaVinculada;
    }

    public Task<List<ProductoPresentacion>> PresentacionesAsync(long productoId, CancellationToken ct = default)
        => _db.ProductoPresentaciones.AsNoTracking().Where(p => p.ProductoId == productoId)
            .OrderBy(p => p.Orden).ThenBy(p => p.Factor).ToListAsync(ct);

    /// <summary>Reemplaza la lista completa de presentaciones del producto.</summary>
    public async Task<string?> GuardarPresentacionesAsync(long productoId,
        IReadOnlyList<ProductoPresentacion> presentaciones, CancellationToken ct = default)
    {
        var p = await _db.Productos.AsNoTracking().FirstAsync(x => x.Id == productoId, ct);

        foreach (var c in presentaciones)
        {
            c.Nombre = c.Nombre.Trim();
            c.CodigoBarras = string.IsNullOrWhiteSpace(c.CodigoBarras) ? null : c.CodigoBarras.Trim();
            if (c.Nombre.Length == 0) return "Cada presentación necesita nombre (Unidad, Blíster, Caja…).";
            if (c.Factor <= 0 || decimal.Round(c.Factor, 3) != c.Factor)
                return $"{c.Nombre}: el factor (unidades que contiene) debe ser mayor a cero.";
            // A product sold by units needs whole pack sizes. A 2.5 factor is allowed only for
            // weighed products.
            if (!p.EsPesable && c.Factor != decimal.Truncate(c.Factor))
                return $"{c.Nombre}: el factor debe ser entero (el producto se vende por unidades).";
            if (c.Precio <= 0 || decimal.Round(c.Precio, 2) != c.Precio)
                return $"{c.Nombre}: el precio debe ser mayor a cero con 2 decimales.";
        }

        // Names are compared ignoring case, so "Caja" and "CAJA" count as repeats.
        if (presentaciones.GroupBy(x => x.Nombre, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
            return "Hay presentaciones con el mismo nombre.";

        var codigos = presentaciones.Where(x => x.CodigoBarras is not null)
            .Select(x => x.CodigoBarras!).ToList();
        if (codigos.Count != codigos.Distinct().Count())
            return "Hay códigos de barras repetidos entre presentaciones.";
        if (codigos.Count > 0)
        {
            // A presentation code may not match any product's barcode or internal code, including
            // this product's own. It may not match any alternate code either. Among presentations,
            // only those of other products count, since this product's are replaced below.
            if (await _db.Productos.AnyAsync(
                    x => codigos.Contains(x.CodigoBarras) || codigos.Contains(x.CodigoInterno), ct)
                || await _db.ProductoCodigos.AnyAsync(x => codigos.Contains(x.Codigo), ct)
                || await _db.ProductoPresentaciones.AnyAsync(
                        x => x.ProductoId != productoId && codigos.Contains(x.CodigoBarras!), ct))
                return "Un código de barras de presentación ya pertenece a otro producto.";
        }

        var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            // The old rows are deleted and the new ones inserted in one transaction. Readers never
            // see the product with half a list.
            var viejas = await _db.ProductoPresentaciones
                .Where(x => x.ProductoId == productoId).ToListAsync(ct);
            _db.ProductoPresentaciones.RemoveRange(viejas);

            var orden = 0;
            // Orden follows the factor, so Orden 0 is the smallest pack, for example Unidad 1,
            // Blíster 10, Caja 100.
            foreach (var c in presentaciones.OrderBy(x => x.Factor))
                _db.ProductoPresentaciones.Add(new ProductoPresentacion
                {
                    ProductoId = productoId, Nombre = c.Nombre, Factor = c.Factor,
                    Precio = c.Precio, CodigoBarras = c.CodigoBarras,
                    UnidadMedida = string.IsNullOrWhiteSpace(c.UnidadMedida) ? "NIU" : c.UnidadMedida,
                    Orden = orden++,
                });

            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return null;
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    /// <summary>El texto buscable único (mismo criterio que al guardar un producto):
    /// nombre + principio activo + laboratorio, normalizado.</summary>
    internal static string TextoBuscable(Producto p) => Core.Texto.TextoBusqueda.Normalizar(string.Join(' ',
        new[] { p.Nombre, p.PrincipioActivo, p.Laboratorio }.Where(s => !string.IsNullOrWhiteSpace(s))));

    /// <summary>Deja trazabilidad de un cambio al catálogo.</summary>
    private void Auditar(long usuarioId, string accion, long registroId, string? anterior, string? nuevo, DateTime fecha)
        => _db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId, Accion = accion, Tabla = "producto",
            RegistroId = registroId, ValorAnterior = anterior, ValorNuevo = nuevo, Fecha = fecha,
        });

    /// <summary>
    /// La vista de venta de una presentación: mismo producto, precio y factor propios.
    /// El nombre indica la presentación para que el cajero sepa qué está vendiendo.
    /// </summary>
    public static ProductoVenta EnPresentacion(ProductoVenta producto, ProductoPresentacion p)
        => producto with
        {
            Nombre = $"{producto.Nombre} ({p.Nombre.ToUpperInvariant()})",
            PrecioVenta = p.Precio,
            PrecioMayoreo = null, CantidadMayoreo = null,
            UnidadMedida = p.UnidadMedida,
            Factor = p.Factor, PresentacionId = p.Id,
        };

    /// <summary>
    /// The shown code is the barcode, or the internal code, or an empty string when both are null.
    /// </summary>
    public static ProductoVenta AVenta(Producto p) => new(
        p.Id, p.CodigoBarras ?? p.CodigoInterno ?? "", p.Nombre, p.UnidadMedida,
        p.AfectacionIgv, p.PrecioVenta, p.EsPesable, p.Stock, p.EsBolsaIcbper)
    {
        PrecioMayoreo = p.PrecioMayoreo, CantidadMayoreo = p.CantidadMayoreo,
        ControlaStock = p.ControlaStock, EsVarios = p.EsVarios, CostoPromedio = p.CostoPromedio,
        UsaLote = p.UsaLote, CondicionVenta = p.CondicionVenta, CategoriaId = p.CategoriaId,
        SujetoDetraccion = p.SujetoDetraccion,
        DetraccionCodigo = p.DetraccionCodigo,
        DetraccionTasa = p.DetraccionTasa,
    };

    /// <summary>El producto "Varios" activo, o null si alguien lo desactivó.</summary>
    public async Task<ProductoVenta?> VariosAsync(CancellationToken ct = default)
    {
        var p = await _db.Productos.AsNoTracking().FirstOrDefaultAsync(x => x.EsVarios && x.Activo, ct);
        return p is null ? null : AVenta(p);
    }

    /// <summary>Retira un producto de uso sin perder su historial (las compras y ventas
    /// ya hechas siguen apuntando a él).</summary>
    public async Task DesactivarAsync(long id, long usuarioId, CancellationToken ct = default)
    {
        var p = await _db.Productos.FirstAsync(x => x.Id == id, ct);
        // The Varios and plastic bag products are looked up by flag elsewhere, so they cannot be
        // deactivated.
        if (p.EsVarios || p.EsBolsaIcbper)
            throw new InvalidOperationException(
                "Este producto lo usa el sistema; puede cambiar su precio pero no eliminarlo.");
        p.Activo = false;
        Auditar(usuarioId, "producto_desactivado", id, null, p.Nombre, ConfiguracionRegional.AhoraLima());
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Alta o cambio de nombre de un departamento. El orden se asigna al final
    /// de la lista para que los nuevos aparezcan los últimos.</summary>
    public async Task<string?> GuardarCategoriaAsync(long id, string nombre, CancellationToken ct = default)
    {
        nombre = nombre.Trim();
        if (nombre.Length == 0) return "Escriba el nombre del departamento.";
        // The name comparison excludes the department itself, so saving an unchanged name is
        // allowed.
        if (await _db.Categorias.AnyAsync(c => c.Id != id && c.Nombre == nombre, ct))
            return "Ya existe un departamento con ese nombre.";

        // A new department gets Orden equal to the current count, which places it after the
        // existing ones.
        var cat = id == 0
            ? new Categoria { Orden = await _db.Categorias.CountAsync(ct) }
            : await _db.Categorias.FirstAsync(c => c.Id == id, ct);
        cat.Nombre = nombre;
        if (id == 0) _db.Categorias.Add(cat);

        await _db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>Solo si no tiene productos.</summary>
    public async Task<string?> EliminarCategoriaAsync(long id, CancellationToken ct = default)
    {
        if (await _db.Productos.AnyAsync(p => p.CategoriaId == id, ct))
            return "El departamento tiene productos. Muévalos a otro antes de eliminarlo.";

        // This deletes directly in the database without loading the row. An Id that is not found
        // deletes nothing and still returns success.
        await _db.Categorias.Where(c => c.Id == id).ExecuteDeleteAsync(ct);
        return null;
    }

    /// <summary>Ventas por producto en un rango de fechas: unidades, importe y ganancia.
    /// Agrupa por el producto y la descripción del detalle.</summary>
    public async Task<List<VentaProducto>> VentasPorPeriodoAsync(
        DateTime desde, DateTime hasta, CancellationToken ct = default)
    {
        // Costo unitario real: Factor × CostoPromedio (un blíster de 10 tiene costo de 10
        // unidades, no del producto suelto). Costo = cantidad vendida × factor × costo/u.
        var filas = await _db.VentaDetalles.AsNoTracking()
            .Where(d => d.Venta.Estado == "completada" && d.Venta.FechaHora >= desde && d.Venta.FechaHora < hasta)
            .Select(d => new
            {
                d.ProductoId,
                d.Descripcion,
                d.Cantidad,
                d.Importe,
                d.Factor,
                d.Producto.CostoPromedio,
                Codigo = d.Producto.CodigoBarras ?? d.Producto.CodigoInterno ?? "",
                Departamento = d.Producto.Categoria != null ? d.Producto.Categoria.Nombre : "",
            })
            .ToListAsync(ct);

        // Grouping also uses the description, so one product sold as unit and as box gives
        // separate rows.
        return filas
            .GroupBy(d => new { d.ProductoId, d.Descripcion })
            .Select(g => new VentaProducto(
                g.First().Codigo ?? "",               // Codigo
                g.Key.Descripcion,                    // Producto
                g.First().Departamento,               // Departamento
                g.Sum(x => x.Cantidad),               // Cantidad
                g.Sum(x => x.Importe),                // Importe
                Math.Round(g.Sum(x => x.Cantidad * x.Factor * x.CostoPromedio), 2))) // Costo real
            .OrderByDescending(v => v.Importe)
            .ToList();
    }

    /// <summary>Lee un CSV simple (separado por coma o punto y coma) con columnas
    /// en orden: Codigo, Producto, PrecioVenta, PrecioCompra, Stock_Actual, Stock_Minimo, Departamento.
    /// La columna Codigo es el código de barras: si ya existe se actualizan sus datos (el stock
    /// no se toca); si no, se crea con el stock declarado como inicial.</summary>
    public async Task<string> ImportarCsvAsync(string ruta, long usuarioId, CancellationToken ct = default)
    {
        var lineas = await File.ReadAllLinesAsync(ruta, ct);
        int creados = 0, actualizados = 0;
        var errores = new List<string>();

        for (int i = 0; i < lineas.Length; i++)
        {
            var linea = lineas[i].Trim();
            // Only the first line can be a header, and only if it contains "nombre" in any case. A
            // data line with that word further down is imported normally.
            if (linea.Length == 0 || (i == 0 && linea.Contains("nombre", StringComparison.OrdinalIgnoreCase)))
                continue;  // cabecera o línea vacía

            // The separator is chosen per line: semicolon if the line has one, otherwise comma.
            // Quoted fields that contain the separator are still split.
            string[] c = linea.Split(linea.Contains(';') ? ';' : ',')
                              .Select(x => x.Trim().Trim('"')).ToArray();
            // Dec is a local function declared further down. It can be called here because it only
            // reads c, which is already assigned. A missing or unparseable price gives 0, so the
            // line is rejected.
            if (c.Length < 3 || string.IsNullOrWhiteSpace(c[1]) || Dec(2) <= 0)
            {
                errores.Add($"línea {i + 1}");
                continue;
            }

            long? catId = null;
            if (c.Length > 6 && c[6].Length > 0)
            {
                var nombreCat = c[6];
                // A department name in the file that is not found is created and saved at once.
                // Later lines with the same name then find it.
                var cat = await _db.Categorias.FirstOrDefaultAsync(x => x.Nombre == nombreCat, ct);
                if (cat is null)
                {
                    cat = new Categoria { Nombre = nombreCat };
                    _db.Categorias.Add(cat);
                    await _db.SaveChangesAsync(ct);
                }
                catId = cat.Id;
            }

            // Gives 0 when column k is absent or does not parse. A comma becomes a dot before
            // parsing, so "12,50" reads as 12.50. That is why decimals work in semicolon files.
            Decimal Dec(int k) => k >= c.Length || !decimal.TryParse(c[k].Replace(',', '.'),
                NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? 0 : d;

            // El código (columna A) es el código de barras con el que el negocio identifica
            // el producto hoy. Si ya existe, es el mismo producto aunque cambie el precio o
            // el nombre: se actualiza, no se duplica.
            var codigo = string.IsNullOrWhiteSpace(c[0]) ? null : c[0];
            // This is loaded untracked on purpose. GuardarAsync sees a nonzero Id and loads its
            // own tracked copy, then copies the fields across. So only editable fields change and
            // Stock is left alone.
            var existente = codigo is null ? null
                : await _db.Productos.AsNoTracking().FirstOrDefaultAsync(p => p.CodigoBarras == codigo, ct);

            var p = existente ?? new Producto { CodigoBarras = codigo };
            p.Nombre = c[1];
            p.PrecioVenta = Math.Round(Dec(2), 2);      // precio de venta (P.Venta)
            p.CostoPromedio = Math.Round(Dec(3), 6);    // precio de compra (P.Compra)
            p.StockMinimo = Math.Round(Dec(5), 3);      // stock mínimo
            p.CategoriaId = catId ?? p.CategoriaId;

            // El Stock_Actual del archivo es el inventario real a la fecha; solo se usa
            // como stock inicial de los productos nuevos.
            var aCompra = Math.Max(0, Dec(4));
            // Only a new product takes the file's stock as opening stock. For an existing product
            // the column is ignored, because its stock only moves through kardex entries.
            var (_, error) = await GuardarAsync(p,
                stockInicial: existente is null ? Math.Round(aCompra, 3) : 0m,
                usuarioId, ct);

            if (error is not null)
                errores.Add($"línea {i + 1}: {error}");
            else if (existente is null) creados++;
            else actualizados++;

            // Se vacía el rastreador entre ítems.
            _db.ChangeTracker.Clear();
        }

        return $"{creados} producto(s) creados, {actualizados} actualizados" +
               (errores.Count == 0 ? "." : $". Con problemas: {string.Join("; ", errores.Take(10))}" +
                                           (errores.Count > 10 ? "…" : ""));
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null, so optional fields never hold empty strings.
    /// </summary>
    private static string? Normalizar(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
