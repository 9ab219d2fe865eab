using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Texto;
using PuntoVenta.Core.Ventas;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Cotizaciones y pedidos: documentos de venta que no mueven stock ni caja ni
/// comprobantes. Guardar = snapshot del ticket; cargar = convertir en venta;
/// vencimiento y anulación.
/// </summary>
public sealed class ServicioCotizaciones(PuntoVentaDbContext db)
{
    /// <summary>
    /// Guarda el ticket como cotización o pedido. Si el ticket vino de cargar una
    /// cotización, sobrescribe ese mismo número (ediciones sin inflar el talonario);
    /// si no, le asigna el siguiente. El carrito queda enlazado al documento.
    /// </summary>
    public async Task<Cotizacion> GuardarAsync(CarritoVenta carrito, DatosCotizacion datos,
                                               long usuarioId, CancellationToken ct = default)
    {
        if (carrito.EstaVacio)
        {
            throw new InvalidOperationException("El ticket no tiene productos.");
        }
        if (datos.Tipo is not ("cotizacion" or "pedido"))
        {
            throw new ArgumentOutOfRangeException(nameof(datos), "Tipo de documento no válido.");
        }
        var ahora = ConfiguracionRegional.AhoraLima();
        // A validity date of today is accepted; only earlier dates are rejected. With no date
        // given, the quote has no expiry.
        if (datos.Tipo == "cotizacion" && datos.ValidaHasta is { } desde
            && desde < DateOnly.FromDateTime(ahora))
        {
            throw new InvalidOperationException("La fecha de validez no puede ser anterior a hoy.");
        }
        if (datos.Tipo == "pedido" && datos.FechaEntrega is null)
        {
            throw new InvalidOperationException("Indique la fecha de entrega del pedido.");
        }

        await using var tx = await db.Database.BeginTransactionAsync(ct);

        Cotizacion? doc = null;
        // An edit keeps its number only when the linked document is still open and of the same
        // type; otherwise a new document with a new number is created, and the old one is left as
        // it was.
        if (carrito.CotizacionId is { } idExistente)
        {
            doc = await db.Cotizaciones.Include(x => x.Detalles)
                .FirstOrDefaultAsync(x => x.Id == idExistente, ct);
            // Solo se sobrescribe si sigue abierta y es del mismo tipo.
            if (doc is not null && (doc.Estado != "abierta" || doc.Tipo != datos.Tipo))
            {
                doc = null;
            }
        }

        if (doc is null)
        {
            doc = new Cotizacion
            {
                Tipo = datos.Tipo,
                Fecha = ahora,
                UsuarioId = usuarioId,
                CreadoPor = usuarioId,
            };
            // Next number is per type, so cotizaciones and pedidos each have their own sequence
            // starting at 1; this read and the insert run inside the same transaction.
            doc.Numero = (await db.Cotizaciones.Where(x => x.Tipo == datos.Tipo)
                             .MaxAsync(x => (long?)x.Numero, ct) ?? 0) + 1;
            db.Cotizaciones.Add(doc);
        }
        else
        {
            // Existing detail rows are deleted and rebuilt from the cart, so detail ids change on
            // every save and the line order follows the cart.
            db.CotizacionDetalles.RemoveRange(doc.Detalles);
            doc.Detalles = [];
        }

        var cliente = carrito.Cliente;
        doc.ValidaHasta = datos.Tipo == "cotizacion" ? datos.ValidaHasta : null;
        doc.FechaEntrega = datos.Tipo == "pedido" ? datos.FechaEntrega : null;
        // Only a saved customer (Id > 0) is linked by id; an ad hoc customer keeps just the copied
        // name, document and address.
        doc.ClienteId = cliente is { Id: > 0 } ? cliente.Id : null;
        // Siempre string: sin cliente seleccionado se guarda "0".
        doc.ClienteTipoDoc = cliente?.TipoDoc ?? "0";
        doc.ClienteNumDoc = cliente?.NumDoc;
        doc.ClienteNombre = cliente?.Nombre;
        doc.ClienteDireccion = cliente?.Direccion;
        // El teléfono del pedido gana al del cliente (el de contacto puede ser
        // otro); sin uno propio, el del cliente marcado.
        doc.ClienteTelefono = !string.IsNullOrWhiteSpace(datos.Telefono)
            ? datos.Telefono.Trim()
            : cliente?.Telefono;
        doc.TipoComprobante = carrito.TipoComprobante;
        doc.Nota = string.IsNullOrWhiteSpace(datos.Nota) ? null : datos.Nota.Trim();
        doc.Total = carrito.Totales.Total;
        doc.Detalles = carrito.Lineas.Select(l => new CotizacionDetalle
        {
            ProductoId = l.Producto.Id,
            Descripcion = l.Producto.Nombre,
            UnidadMedida = l.Producto.UnidadMedida,
            Cantidad = l.Cantidad,
            PrecioUnitario = l.PrecioUnitario,
            Importe = l.Importe,
            CreadoPor = usuarioId,
        }).ToList();

        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // The cart is linked only after commit, so a failed save leaves the cart unlinked.
        carrito.CotizacionId = doc.Id;
        carrito.Referencia = doc.NumeroTexto;
        return doc;
    }

    public async Task<List<Cotizacion>> ListarAsync(string? tipo, string? estado, string? texto,
                                                     DateOnly desde, DateOnly hasta,
                                                     CancellationToken ct = default)
    {
        var d = desde.ToDateTime(TimeOnly.MinValue);
        // Upper bound is exclusive at midnight after "hasta", so the whole last day is included:
        // desde=hasta=1 Mar covers 1 Mar 00:00 up to, but not including, 2 Mar 00:00.
        var h = hasta.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var q = db.Cotizaciones.AsNoTracking().Include(c => c.Usuario)
                  .Where(c => c.Fecha >= d && c.Fecha < h);
        if (tipo is not null)
        {
            q = q.Where(c => c.Tipo == tipo);
        }
        if (estado is not null)
        {
            q = q.Where(c => c.Estado == estado);
        }
        // Acotado por rango y con tope de filas: un rango largo no debe
        // materializar miles de cotizaciones.
        const int tope = 1000;
        var lista = await q.OrderByDescending(c => c.Id).Take(tope).ToListAsync(ct);
        if (string.IsNullOrWhiteSpace(texto))
        {
            return lista;
        }
        // The text filter runs in memory after the row cap, so it only searches the newest 1000
        // documents in range; an older match beyond the cap is not returned.
        var buscado = TextoBusqueda.Normalizar(texto);
        return lista.Where(c => TextoBusqueda
            .Normalizar($"{c.NumeroTexto} {c.ClienteNombre} {c.ClienteNumDoc} {c.ClienteTelefono} {c.Nota}")
            .Contains(buscado)).ToList();
    }

    /// <summary>Pedidos abiertos con fecha de entrega vencida (hasta la fecha dada).</summary>
    public Task<List<Cotizacion>> PedidosPorEntregarAsync(DateOnly hasta, CancellationToken ct = default)
    {
        // Includes every delivery date up to the end of "hasta", including overdue ones from
        // earlier days; earliest first.
        var limite = hasta.AddDays(1).ToDateTime(TimeOnly.MinValue);
        return db.Cotizaciones.AsNoTracking()
                 .Where(c => c.Tipo == "pedido"
                             && c.Estado == "abierta"
                             && c.FechaEntrega < limite)
                 .OrderBy(c => c.FechaEntrega)
                 .ToListAsync(ct);
    }

    /// <summary>
    /// Throws if the id does not exist.
    /// </summary>
    public Task<Cotizacion> ObtenerAsync(long id, CancellationToken ct = default) =>
        db.Cotizaciones.AsNoTracking().Include(c => c.Detalles).Include(c => c.Usuario)
          .FirstAsync(c => c.Id == id, ct);

    /// <summary>
    /// Cancela una cotización/pedido (sin validar Caja abierta: no es un movimiento
    /// de efectivo). Los vendidos se anulan o devuelven desde Ventas del día.
    /// </summary>
    public async Task AnularAsync(long id, long usuarioId, CancellationToken ct = default)
    {
        // Throws if the id does not exist.
        var doc = await db.Cotizaciones.FirstAsync(x => x.Id == id, ct);
        if (doc.Estado == "vendida")
        {
            throw new InvalidOperationException($"Ya se vendió: anule o devuelva la venta desde Ventas del día.");
        }
        // Cancelling twice is a no-op and writes no second audit row.
        if (doc.Estado == "anulada")
        {
            return;
        }
        doc.Estado = "anulada";
        db.Auditorias.Add(new Auditoria
        {
            Tabla = "cotizacion",
            RegistroId = doc.Id,
            Accion = "anular",
            UsuarioId = usuarioId,
            Fecha = ConfiguracionRegional.AhoraLima(),
            CreadoPor = usuarioId,
        });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Carga un cotización/pedido en el ticket para convertirlo en venta.
    /// Mientras sigue vigente se respetan los precios cotizados; vencida, se usan
    /// los precios de hoy. Devuelve avisos para el cajero: vencimiento, productos
    /// quitados, precios que cambiaron y stock insuficiente.
    /// </summary>
    public async Task<List<string>> CargarEnCarritoAsync(long id, CarritoVenta carrito,
                                                          CancellationToken ct = default)
    {
        // Loading into a non-empty ticket would mix lines and overwrite the cart's customer and
        // document link.
        if (!carrito.EstaVacio)
        {
            throw new InvalidOperationException(
                "Use un ticket vacío para cargar la cotización (F9 pone la venta actual en espera).");
        }

        var doc = await ObtenerAsync(id, ct);
        // Only open documents can be loaded; sold or cancelled ones are rejected with their state
        // in the message.
        if (doc.Estado != "abierta")
        {
            throw new InvalidOperationException(
                $"{TipoCotizacion.Nombre(doc.Tipo)} {doc.NumeroTexto} está {EstadoCotizacion.Nombre(doc.Estado).ToLowerInvariant()}.");
        }

        var avisos = new List<string>();
        var hoy = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());
        // Pedidos never expire here; a cotización with no ValidaHasta stays valid, and one whose
        // ValidaHasta is today is still valid.
        var vigente = doc.Tipo != "pedido"
                        ? doc.ValidaHasta is null || doc.ValidaHasta >= hoy
                        : true;
        if (!vigente)
        {
            avisos.Add($"La cotización venció el {doc.ValidaHasta:dd/MM/yyyy}: se aplican los precios actuales.");
        }

        var ids = doc.Detalles.Select(d => d.ProductoId).Distinct().ToList();
        var productos = await db.Productos.AsNoTracking()
                                .Where(p => ids.Contains(p.Id))
                                .ToDictionaryAsync(p => p.Id, ct);

        // Primero las líneas (orden original) y al final las bolsas ICBPER.
        var bolsaItem = 0;
        ProductoVenta? bolsa = null;
        foreach (var d in doc.Detalles.OrderBy(x => x.Id))
        {
            // A deleted or inactive product is skipped with a warning instead of failing the whole
            // load.
            if (!productos.TryGetValue(d.ProductoId, out var p) || !p.Activo)
            {
                avisos.Add($"\"{d.Descripcion}\" ya no está activo y no se cargó.");
                continue;
            }
            var venta = ServicioProductos.AVenta(p);
            if (venta.EsBolsaIcbper)
            {
                bolsa = venta;
                // Bag quantities are accumulated and set once after the loop, so bags end up last
                // in the ticket; the cast drops any fractional quantity, e.g. 2.5 becomes 2.
                bolsaItem += (int)d.Cantidad;
            }
            else if (venta.EsVarios)
            {
                // Conserva la descripción del ticket y el precio con que se cotizó.
                carrito.AgregarVarios(venta, d.Descripcion, d.PrecioUnitario, d.Cantidad);
            }
            else
            {
                if (vigente)
                {
                    // Documento vigente: se aplica el precio cotizado tal cual.
                    venta = venta with { PrecioVenta = d.PrecioUnitario, PrecioMayoreo = null, CantidadMayoreo = null };
                }
                else if (d.PrecioUnitario != p.PrecioVenta && d.PrecioUnitario != p.PrecioMayoreo)
                {
                    avisos.Add($"{p.Nombre}: cotizado a {ConfiguracionRegional.FormatearMonto(d.PrecioUnitario)}, hoy {ConfiguracionRegional.FormatearMonto(p.PrecioVenta)}.");
                }
                if (p.ControlaStock && p.Stock < d.Cantidad)
                {
                    avisos.Add($"{p.Nombre}: pide {Numeros(d.Cantidad)} y hay {Numeros(p.Stock)} en stock.");
                }
                carrito.Agregar(venta, d.Cantidad);
            }
        }

        if (bolsa is not null && bolsaItem > 0)
        {
            carrito.FijarBolsas(bolsa, bolsaItem);
        }

        // A customer deleted since the save falls back to the stored snapshot, but only when a
        // document number was stored; otherwise the cart's customer is left unchanged.
        var clienteDoc = doc.ClienteId is { } cid
            ? await db.Clientes.AsNoTracking().FirstOrDefaultAsync(x => x.Id == cid, ct)
            : null;
        if (clienteDoc is not null)
        {
            carrito.Cliente = ServicioClientes.AVenta(clienteDoc);
        }
        else if (!string.IsNullOrWhiteSpace(doc.ClienteNumDoc))
        {
            carrito.Cliente = new ClienteVenta(0, doc.ClienteTipoDoc, doc.ClienteNumDoc,
                                               doc.ClienteNombre ?? "", doc.ClienteDireccion)
                              { Telefono = doc.ClienteTelefono };
        }
        carrito.TipoComprobante = doc.TipoComprobante;
        // Linking the cart to the document lets a later save overwrite this same number.
        carrito.CotizacionId = doc.Id;
        carrito.Referencia = doc.NumeroTexto;
        return avisos;
    }

    /// <summary>
    /// Whole quantities print without decimals and fractional ones with up to three, e.g. 3 gives
    /// "3" and 1.25 gives "1.25".
    /// </summary>
    private static string Numeros(decimal v) =>
        v.ToString(v == decimal.Truncate(v) ? "0" : "0.###", ConfiguracionRegional.Cultura);

    /// <summary>Ticket del documento (vista previa / reimpresión).</summary>
    public static TicketPartes Ticket(Cotizacion c, DatosEmpresa empresa, int columnas)
    {
        // The customer prints only when a name was stored; a missing document number prints as
        // empty.
        ClienteVenta? cliente = string.IsNullOrWhiteSpace(c.ClienteNombre)
            ? null
            : new ClienteVenta(c.ClienteId ?? 0, c.ClienteTipoDoc, c.ClienteNumDoc ?? "", c.ClienteNombre, c.ClienteDireccion)
              { Telefono = c.ClienteTelefono };
        return GeneradorCotizacion.Partes(new DatosCotizacionTicket(
            empresa, c.Tipo, c.NumeroTexto, c.Fecha, c.Usuario?.Nombre ?? "", cliente,
            c.Detalles.OrderBy(d => d.Id)
               .Select(d => new LineaTicket(d.Cantidad, d.UnidadMedida, d.Descripcion, d.PrecioUnitario, d.Importe))
               .ToList(),
            c.Total, c.ValidaHasta, c.FechaEntrega, c.Nota), columnas);
    }
}
