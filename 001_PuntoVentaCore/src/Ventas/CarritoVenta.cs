using System.Linq;
using PuntoVenta.Core.Tributos;

namespace PuntoVenta.Core.Ventas;

/// <summary>
/// Carrito de una venta en curso.
///
/// El orden del cálculo importa:
///   1) Cada producto se calcula por su cuenta — IGV y bolsas de cada una.
///   2) Recién después, sobre el total, vienen el descuento general y la detracción.
/// Por eso los descuentos están descompuestos en base e impuestos
/// (CalculadoraTributaria), y por eso este carrito solo habla en porcentajes:
/// el descuento se puede cambiar en cualquier momento y siempre se recalcula
/// bien, sin historial de estados que se desincronice.
/// Puro y testeable: no sabe nada de la base de datos ni de MAUI.
/// </summary>
public sealed class CarritoVenta
{
    private readonly CalculadoraTributaria _calculadora;
    private readonly List<LineaCarrito> _lineas = new();

    public CarritoVenta(CalculadoraTributaria calculadora)
    {
        _calculadora = calculadora;
    }

    public IReadOnlyList<LineaCarrito> Lineas => _lineas;

    public ClienteVenta? Cliente { get; set; }

    /// <summary>Cotización a la que se importó esta venta (si es que se importó).</summary>
    public long? CotizacionId { get; set; }

    /// <summary>Tipo de comprobante de la venta; por defecto "03".</summary>
    public string TipoComprobante { get; set; } = "03";

    /// <summary>Comanda de mesa/barra a la que se importó esta venta
    /// (null si fue venta libre).</summary>
    public long? ComandaId { get; set; }

    // ---------------------------------------------------------------
    // Documento relacionado: lo que aparece en la caja
    // azul del PDF. Si la venta nace de una nota/cotización/orden de
    // servicio (o de una comanda), el documento lo lleva ese documento; si
    // no, el usuario lo elige en el cobro. Todo opcional.
    // ---------------------------------------------------------------

    /// <summary>Tipo de documento relacionado a la venta
    /// (nota/cotizacion/orden/comanda), o null.</summary>
    public string? VinculoTipo { get; set; }

    /// <summary>Id del documento relacionado a la venta, o null.</summary>
    public long? VinculoId { get; set; }

    /// <summary>Texto libre que complementa la caja azul (máx 15 chars en el
    /// PDF: "Ord Nro.:", "Trabajador:", "Placa:", "Kilometraje:"), o null.</summary>
    public string? Referencia { get; set; }

    // ---------------------------------------------------------------
    // Detracción global: un solo código SUNAT y una tasa
    // para TODA la venta — nunca por producto. Aquí llega ya resuelta: a mano
    // en el cobro, o tomada del producto sujeto cuando el carrito entra a
    // facturar. Se calcula recién al final, sobre el total ya con descuento y
    // con IGV y bolsas por separado.
    // ---------------------------------------------------------------

    /// <summary>Código del catálogo 54 SUNAT (bienes, servicios o mixto), o null=sin detracción.</summary>
    public string? DetraccionCodigo { get; set; }

    /// <summary>Tasa en % del código 54; 0 = sin detracción.</summary>
    public decimal DetraccionPorcentaje { get; set; }

    /// <summary>La operación lleva detracción (código + tasa).</summary>
    public bool TieneDetraccion => !string.IsNullOrEmpty(DetraccionCodigo) && DetraccionPorcentaje > 0;

    public bool EstaVacio => _lineas.Count == 0;

    /// <summary>
    /// El código y la tasa de detracción que valen para la venta ENTERA: el del COBRO
    /// (el banner) manda; si no, el del producto sujeto de mayor importe (el mismo
    /// criterio que la factura). null si la venta no lleva detracción.
    /// </summary>
    public (string Codigo, decimal Porcentaje)? DetraccionEfectiva()
    {
        if (TieneDetraccion) return (DetraccionCodigo!, DetraccionPorcentaje);

        // Only lines whose product is marked as subject and carries both a code and a positive
        // rate compete. OrderByDescending is stable, so on equal Importe the earlier line wins.
        var sujeta = _lineas
            .Where(l => l.Producto.SujetoDetraccion
                        && !string.IsNullOrEmpty(l.Producto.DetraccionCodigo)
                        && l.Producto.DetraccionTasa > 0)
            .OrderByDescending(l => l.Importe)
            .FirstOrDefault();
        return sujeta is null ? null : (sujeta.Producto.DetraccionCodigo!, sujeta.Producto.DetraccionTasa);
    }

    /// <summary>
    /// Bolsas ICBPER (plásticas) pedidas en esta compra: su impuesto NO se calcula
    /// por el total —se suma aparte— aunque la venta lleve IGV, y el que entrega
    /// el vuelto debe preguntar cuántas se llevó el cliente.
    /// </summary>
    public int CantidadBolsas => (int)_lineas
        .Where(l => l.Producto.EsBolsaIcbper)
        .Sum(l => l.Cantidad);

    /// <summary>Totales completos de la venta en curso.</summary>
    public TotalesComprobante Totales =>
        _calculadora.CalcularTotales(_lineas.Select(l => l.Calculo).ToList(), CantidadBolsas);

    /// <summary>
    /// Artículos que pasan por caja como productos...
    /// (se excluye la línea de bolsas, que el cajero pregunta a parte).
    /// </summary>
    public decimal Articulos => _lineas
        .Where(l => !l.Producto.EsBolsaIcbper)
        .Sum(l => l.Producto.EsPesable ? 1 : l.Cantidad); // cada pesable cuenta como 1 producto

    /// <summary>
    /// Agrega un producto. Si ya está en la venta, junta la cantidad en la misma línea.
    /// Devuelve el índice de la línea que creció — o la que nació.
    /// Los pesables, los 'varios' y los items con número de serie NUNCA se agrupan:
    /// cada entrada es su propia línea.
    /// </summary>
    public int Agregar(ProductoVenta producto, decimal cantidad)
    {
        if (producto.SerieId is not null)
        {
            // Un mismo item no existe dos veces en una venta: no se puede vender lo mismo.
            if (_lineas.Any(l => l.Producto.SerieId == producto.SerieId))
                throw new ArgumentOutOfRangeException(nameof(producto), "Esa serie ya está en la venta.");
            // Whatever quantity was passed, a serial item always enters as 1.
            cantidad = 1;
        }
        else if (!producto.EsPesable && !producto.EsVarios)
        {
            // A line only merges when Id, Nombre and PresentacionId all match. The same Id with
            // another presentation or name gets its own line.
            var existente = _lineas.FindIndex(l =>
                l.Producto.Id == producto.Id
                && l.Producto.Nombre == producto.Nombre
                && l.Producto.PresentacionId == producto.PresentacionId);
            if (existente >= 0)
            {
                // Merging goes through CambiarCantidad, so the line keeps its manual wholesale
                // flag and its discount, and the wholesale threshold is checked again. Example: 3
                // in the cart plus 2 reaches a CantidadMayoreo of 5 and switches to the wholesale
                // price.
                CambiarCantidad(existente, _lineas[existente].Cantidad + cantidad);
                return existente;
            }
        }

        // A new line starts with no manual wholesale flag and no discount. A general discount set
        // earlier is not applied to it.
        var nueva = new LineaCarrito(producto, Calcular(producto, cantidad, false, 0));
        _lineas.Add(nueva);
        return _lineas.Count - 1;
    }

    /// <summary>
    /// Ítem 'varios': agrega una línea propia sobre el producto maestro de tipo 'varios',
    /// con la descripción (en mayúsculas) y el precio que se tecleen.
    /// </summary>
    public int AgregarVarios(ProductoVenta varios, string descripcion, decimal precio,
                             decimal cantidad = 1m)
    {
        if (!varios.EsVarios)
            throw new ArgumentException("El producto no es de tipo 'varios'.", nameof(varios));
        if (string.IsNullOrWhiteSpace(descripcion))
            throw new ArgumentOutOfRangeException(nameof(descripcion), "Escriba la descripción del artículo.");
        if (precio <= 0)
            throw new ArgumentOutOfRangeException(nameof(precio), "El precio debe ser mayor a cero.");

        // The with expression builds a modified copy for this line, leaving the master untouched.
        // Only the ends of the description are trimmed.
        var efectivo = varios with
        {
            Nombre = descripcion.Trim().ToUpperInvariant(),
            PrecioVenta = precio,
            // Un precio libre no hereda la ventaja de mayoreo del maestro:
            // quien teclea 1,200.00 espera pagar eso.
            PrecioMayoreo = null,
            CantidadMayoreo = null,
        };
        // A miscellaneous item never merges, even with another line of the same description.
        _lineas.Add(new LineaCarrito(efectivo, Calcular(efectivo, cantidad, false, 0)));
        return _lineas.Count - 1;
    }

    public void CambiarCantidad(int indice, decimal cantidad)
    {
        var linea = _lineas[indice];
        if (linea.Producto.SerieId is not null && cantidad != 1)
            throw new ArgumentOutOfRangeException(nameof(cantidad),
                "Un producto con número de serie se vende de uno en uno: agregue otra serie.");
        // The line's manual wholesale flag and discount are reapplied at the new quantity.
        linea.Calculo = Calcular(linea.Producto, cantidad, linea.MayoreoManual, linea.DescuentoPorcentaje);
    }

    public bool Incrementar(int indice, int delta)
    {
        var linea = _lineas[indice];
        // Weighed products move in steps of 0.1; for example 0.35 minus one step is 0.25.
        var paso = linea.Producto.EsPesable ? 0.1m : 1m;
        var nueva = linea.Cantidad + paso * delta;
        // The removal check runs before the serial check, so decrementing a serial item (quantity
        // 1) removes it. Removing shifts the indices of later lines.
        if (nueva <= 0)
        {
            _lineas.RemoveAt(indice);
            return false;
        }
        if (linea.Producto.SerieId is not null) return true; // item único: no crece
        CambiarCantidad(indice, nueva);
        return true;
    }

    // ---------------------------------------------------------------
    // Precio / tipo manual
    // ---------------------------------------------------------------

    /// <summary>
    /// Alterna el tipo de precio de la línea: por mayoreo ↔ menudeo. Devuelve
    /// false si el producto no tiene precio de mayoreo (no hay nada que alternar).
    /// </summary>
    public bool AlternarMayoreo(int indice)
    {
        var linea = _lineas[indice];
        if (linea.Producto.PrecioMayoreo is not > 0) return false;
        // If the price is currently retail, this forces wholesale without the minimum quantity.
        linea.MayoreoManual = !linea.EnMayoreo; // EnMayoreo aquí es el precio vigente
        linea.Calculo = Calcular(linea.Producto, linea.Cantidad, linea.MayoreoManual,
            linea.DescuentoPorcentaje);
        return true;
    }

    // ---------------------------------------------------------------
    // Descuentos — todos computan algo de SU línea
    // ---------------------------------------------------------------

    /// <summary>Lo que cuesta una línea antes de cualquier descuento (redondeo 2).</summary>
    public decimal ImporteBruto(int indice)
    {
        var l = _lineas[indice];
        // Example: 2.50 × 1.5 = 3.75.
        return Redondeo.Monto(l.Calculo.PrecioVenta * l.Calculo.Cantidad);
    }

    /// <summary>
    /// Descuento en PORCENTAJE sobre una línea (idempotente para el mismo determinado
    /// producto). Las BOLSAS ICBPER no son descontables — por línea ni
    /// general—: pedirlo para ellas es un error.
    /// </summary>
    public void DescontarLineaPorcentaje(int indice, decimal porcentaje)
    {
        var linea = _lineas[indice];
        if (linea.Producto.EsBolsaIcbper)
            throw new InvalidOperationException("La bolsa plástica no admite descuento.");
        if (porcentaje is < 0 or > 100)
            throw new ArgumentOutOfRangeException(nameof(porcentaje), "El descuento debe estar entre 0 % y 100 %.");
        // The percentage is stored and replaces any earlier one. This is what CambiarCantidad and
        // AlternarMayoreo reuse when they recompute.
        linea.DescuentoPorcentaje = porcentaje;
        linea.Calculo = Calcular(linea.Producto, linea.Cantidad, linea.MayoreoManual, porcentaje);
    }

    /// <summary>Descuento en MONTO sobre el IMPORTE de la línea (= % de la línea).</summary>
    public void DescontarLineaMonto(int indice, decimal montoConIgv)
    {
        if (montoConIgv < 0) throw new ArgumentOutOfRangeException(nameof(montoConIgv), "El descuento no puede ser negativo.");
        var bruto = ImporteBruto(indice);
        if (montoConIgv > bruto) throw new InvalidOperationException("El descuento no puede superar el importe de la línea.");
        // The amount becomes a percentage, so the discount survives later changes of quantity or
        // price type. Example: 5.00 off a 20.00 gross is 25 %. The zero check avoids the
        // DivideByZeroException that decimal division would throw.
        DescontarLineaPorcentaje(indice, bruto == 0 ? 0 : montoConIgv / bruto * 100);
    }

    /// <summary>Quita el descuento de una línea.</summary>
    public void QuitarDescuentoLinea(int indice) => DescontarLineaPorcentaje(indice, 0);

    /// <summary>Descuento GENERAL en porcentaje: la misma tasa a cada línea que pueda descontarse.</summary>
    public void DescontarTotalPorcentaje(decimal porcentaje)
    {
        if (porcentaje is < 0 or > 100)
            throw new ArgumentOutOfRangeException(nameof(porcentaje), "El descuento debe estar entre 0 % y 100 %.");
        // Bag lines are skipped here, so the call does not throw. Per-line discounts on the other
        // lines are overwritten with this rate.
        for (var i = 0; i < _lineas.Count; i++)
            if (!_lineas[i].Producto.EsBolsaIcbper) DescontarLineaPorcentaje(i, porcentaje);
    }

    /// <summary>
    /// Descuento GENERAL en monto: se reparte entre las líneas en proporción a su
    /// importe y cuadra EXACTO — la de mayor importe absorbe la diferencia del redondeo para
    /// no quedar corta ni descubierta. Las bolsas ICBPER no participan.
    /// </summary>
    public void DescontarTotalMonto(decimal montoConIgv)
    {
        if (montoConIgv < 0) throw new ArgumentOutOfRangeException(nameof(montoConIgv), "El descuento no puede ser negativo.");
        var descontables = Enumerable.Range(0, _lineas.Count).Where(i => !_lineas[i].Producto.EsBolsaIcbper).ToList();
        if (descontables.Count == 0) throw new InvalidOperationException("No hay productos que descontar.");
        // Bag lines are left out of the base, so they receive no share of the amount.
        var totalBruto = descontables.Sum(ImporteBruto);
        if (montoConIgv > totalBruto) throw new InvalidOperationException("El descuento no puede superar el total de la venta.");
        // Here the amount can only be 0, because of the check above. Returning avoids a division
        // by zero.
        if (totalBruto == 0) return;

        // Pasada 1: repartir proporcional, SIN tocar la línea de mayor importe.
        // Pasada 2: esa línea cuadra exacta con lo que quede (nunca negativo).
        var mayor = descontables.OrderByDescending(ImporteBruto).First();
        decimal repartido = 0;
        foreach (var i in descontables.Where(i => i != mayor))
        {
            // Math.Min stops the running sum from ever passing the requested amount, so the
            // remainder left for the largest line is never negative. Example: 1.00 over three
            // lines of 3.00 gives 0.33 to each of the other two lines and 0.34 to the largest.
            var monto = Math.Min(Redondeo.Monto(montoConIgv * ImporteBruto(i) / totalBruto), montoConIgv - repartido);
            DescontarLineaMonto(i, monto);
            repartido += monto;
        }
        // The remainder is capped at that line's gross so DescontarLineaMonto does not throw.
        // Every discountable line's previous discount is replaced, not added to.
        DescontarLineaMonto(mayor, Math.Min(montoConIgv - repartido, ImporteBruto(mayor)));
    }

    /// <summary>¿Hay algún descuento en la venta? (los tres métodos, cualquier monto).</summary>
    public bool TieneDescuento => _lineas.Any(l => l.DescuentoPorcentaje > 0);

    /// <summary>
    /// Later lines shift down by one, so indices held by the caller go stale.
    /// </summary>
    public void Quitar(int indice) => _lineas.RemoveAt(indice);

    /// <summary>
    /// Deja esta venta con la bolsa cruzada (o sin ella):
    /// 0 quita la línea de bolsa, 1+ fija la cantidad. Devuelve el índice de la
    /// línea de bolsa, o -1 si la venta no llevará ninguna. La unidad queda
    /// fijada aquí: una sola línea de ICBPER, así la declara la factura.
    /// </summary>
    public int FijarBolsas(ProductoVenta bolsa, int cantidad)
    {
        if (!bolsa.EsBolsaIcbper)
            throw new ArgumentException("El producto no está marcado como bolsa plástica (ICBPER).", nameof(bolsa));
        if (cantidad is < 0 or > 999)
            throw new ArgumentOutOfRangeException(nameof(cantidad), "Cantidad de bolsas entre 0 y 999.");
        // Every bag line is removed, including any added through Agregar. The new bag line always
        // goes last.
        _lineas.RemoveAll(l => l.Producto.EsBolsaIcbper);
        if (cantidad == 0) return -1;
        _lineas.Add(new LineaCarrito(bolsa, Calcular(bolsa, cantidad, false, 0)));
        return _lineas.Count - 1;
    }

    public void Vaciar()
    {
        _lineas.Clear();
        Cliente = null;
        CotizacionId = null;
        ComandaId = null;
        VinculoTipo = null;
        VinculoId = null;
        Referencia = null;
        DetraccionCodigo = null;
        DetraccionPorcentaje = 0;
        // Back to the same default as the property initializer; _calculadora is kept.
        TipoComprobante = "03";
    }

    /// <summary>Copia independiente de la venta. Útil para COBRAR sobre la copia:
    /// si el cobro falla, el carrito original intacto permite reintentar sin rehacer nada.
    /// El marcador de mayoreo viaja con la copia.</summary>
    public CarritoVenta Clonar()
    {
        // The copy gets its own LineaCarrito objects. Every mutation here replaces Calculo on a
        // line, so changes made on the copy do not reach the original lines.
        var copia = new CarritoVenta(_calculadora) { TipoComprobante = TipoComprobante, Cliente = Cliente, CotizacionId = CotizacionId, ComandaId = ComandaId, VinculoTipo = VinculoTipo, VinculoId = VinculoId, Referencia = Referencia, DetraccionCodigo = DetraccionCodigo, DetraccionPorcentaje = DetraccionPorcentaje };
        foreach (var l in _lineas) copia._lineas.Add(new LineaCarrito(l.Producto, l.Calculo) { MayoreoManual = l.MayoreoManual, DescuentoPorcentaje = l.DescuentoPorcentaje });
        return copia;
    }

    /// <summary>Solo los pesables se pueden vender en cantidades fraccionarias.</summary>
    private Tributos.LineaCalculada Calcular(ProductoVenta producto, decimal cantidad,
        bool mayoreoManual, decimal descuentoPorcentaje)
    {
        // Example: 2.5 units of a non-weighed product throw, while 2.0 passes.
        if (!producto.EsPesable && cantidad != decimal.Truncate(cantidad))
            throw new ArgumentOutOfRangeException(nameof(cantidad), "Este producto se vende por unidades enteras.");

        // Automático (mayoreoManual == false): se aplica el precio por mayoreo
        // cuando el producto tiene precio de mayoreo Y la cantidad vendida alcanza la
        // cantidad mínima de mayoreo — es el comportamiento de siempre.
        //
        // Alternado a mano (mayoreoManual == true, botón PRECIO/TIPO): se aplica
        // el precio por mayoreo sin exigir la cantidad mínima. El botón sigue
        // requiriendo que el producto tenga precio de mayoreo (> 0) — si no
        // lo tiene, no hay nada que alternar y se ignora.
        var enMayoreo = producto.PrecioMayoreo is > 0
            && (mayoreoManual || producto.CantidadMayoreo is > 0 && cantidad >= producto.CantidadMayoreo.Value);
        // The null-forgiving operator holds because enMayoreo already requires PrecioMayoreo > 0.
        var precio = enMayoreo ? producto.PrecioMayoreo!.Value : producto.PrecioVenta;

        return _calculadora.CalcularLinea(precio, cantidad, producto.AfectacionIgv, descuentoPorcentaje);
    }
}
