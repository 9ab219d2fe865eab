/*
 * Manages point-of-sale customers through an EF Core context: looking them up by document,
 * creating or updating them from the quick sale form or the full record form, soft deactivation,
 * and the credit ("fiado") account. A customer is identified by the pair of document type and
 * number. The number is trimmed and uppercased before document lookups and saves, so that it
 * matches the stored values. The credit debt is kept in SaldoActual on the customer. AbonarAsync
 * lowers it and appends a CreditoMovimiento holding the resulting balance, and EstadoCuentaAsync
 * reads those movements back in Id order together with receipt numbers. AVenta maps an entity to
 * the ClienteVenta shape that a sale uses.
 */
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Ventas;

namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Un movimiento del estado de cuenta del cliente (compra al fiado o abono), con el saldo resultante.
/// </summary>
public sealed record MovimientoCuenta(
    DateTime Fecha, string Tipo, string Detalle, decimal Cargo, decimal Abono, decimal Saldo);

public sealed class ServicioClientes
{
    /// <summary>
    /// Every method works on this single context, so changes tracked in one call are saved by that
    /// call's SaveChangesAsync.
    /// </summary>
    private readonly PuntoVentaDbContext _db;
    public ServicioClientes(PuntoVentaDbContext db) { _db = db; }

    /// <summary>Cargar el cliente al escribir su documento (y precargar su lista de precios).</summary>
    public async Task<ClienteVenta?> BuscarPorDocumentoAsync(string tipoDoc, string numDoc,
        CancellationToken ct = default)
    {
        // The same normalization is used when saving, so " 20abc " is looked up as "20ABC".
        // Inactive customers are filtered out and come back as null, the same as an unknown
        // document.
        numDoc = numDoc.Trim().ToUpperInvariant();
        var c = await _db.Clientes.AsNoTracking().FirstOrDefaultAsync(
            x => x.TipoDoc == tipoDoc && x.NumDoc == numDoc && x.Activo, ct);
        return c is null ? null : AVenta(c);
    }

    /// <summary>Crear o actualizar un cliente (los datos vienen de la consulta a RENIEC/SUNAT).</summary>
    public async Task<(ClienteVenta? Cliente, string? Error)> GuardarAsync(string tipoDoc, string numDoc,
        string nombre, string? direccion, long usuarioId, string? telefono = null,
        CancellationToken ct = default)
    {
        numDoc = numDoc.Trim().ToUpperInvariant();
        nombre = nombre.Trim();
        var error = ValidadorDocumento.Validar(tipoDoc, numDoc);
        if (error is not null) return (null, error);
        if (nombre.Length == 0) return (null, "Escriba el nombre o la razón social.");

        // This lookup ignores Activo. Saving the document of a deactivated customer therefore
        // overwrites and reactivates that row instead of inserting a second one.
        var cliente = await _db.Clientes.FirstOrDefaultAsync(x => x.TipoDoc == tipoDoc && x.NumDoc == numDoc, ct);
        if (cliente is null)
        {
            cliente = new Cliente { TipoDoc = tipoDoc, NumDoc = numDoc, CreadoPor = usuarioId };
            _db.Clientes.Add(cliente);
        }
        cliente.NombreRazonSocial = nombre;
        cliente.Direccion = string.IsNullOrWhiteSpace(direccion) ? null : direccion.Trim();
        // A null telefono leaves the stored phone as it is, while a blank one clears it.
        if (telefono is not null) cliente.Telefono = string.IsNullOrWhiteSpace(telefono) ? null : telefono.Trim();
        cliente.Activo = true;
        await _db.SaveChangesAsync(ct);
        return (AVenta(cliente), null);
    }

    /// <summary>Guarda el celular que puso el cliente en su propio autoservicio del pedido.</summary>
    public async Task ActualizarTelefonoAsync(long clienteId, string telefono,
        CancellationToken ct = default)
    {
        // An unknown id returns without saving anything, and the phone is only trimmed.
        var c = await _db.Clientes.FirstOrDefaultAsync(x => x.Id == clienteId, ct);
        if (c is null) return;
        c.Telefono = telefono.Trim();
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Busca por nombre o por documento (las StartsWith casan con los índices únicos).</summary>
    public async Task<List<Cliente>> ListarAsync(string? texto, CancellationToken ct = default)
    {
        var q = _db.Clientes.AsNoTracking().Where(c => c.Activo);
        // Uppercasing both the search text and the name makes the name match ignore case, so "per"
        // finds "JUAN PEREZ". The document only matches as a prefix.
        var t = (texto ?? "").Trim().ToUpperInvariant();
        if (t.Length > 0)
            q = q.Where(c => c.NumDoc.StartsWith(t) || c.NombreRazonSocial.ToUpper().Contains(t));
        // At most 500 rows are returned, sorted by name.
        return await q.OrderBy(c => c.NombreRazonSocial).Take(500).ToListAsync(ct);
    }

    public Task<Cliente?> ObtenerAsync(long id, CancellationToken ct = default) =>
        _db.Clientes.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id, ct);

    /// <summary>Crea o actualiza los datos completos de un cliente (incluido el límite de crédito).</summary>
    public async Task<string?> GuardarFichaAsync(Cliente datos, long usuarioId, CancellationToken ct = default)
    {
        datos.NumDoc = datos.NumDoc.Trim().ToUpperInvariant();
        datos.NombreRazonSocial = datos.NombreRazonSocial.Trim().ToUpperInvariant();
        // Type "0" skips document validation. An empty number gets a generated one, and the
        // duplicate check below still applies to it.
        if (datos.TipoDoc != "0")
        {
            var err = ValidadorDocumento.Validar(datos.TipoDoc, datos.NumDoc);
            if (err is not null) return err;
        }
        else if (datos.NumDoc.Length == 0)
        {
            // Cliente sin documento: genera uno interno para no repetir el mismo número.
            datos.NumDoc = "SD-" + DateTime.Now.Ticks.ToString()[^8..];
        }

        if (datos.NombreRazonSocial.Length == 0) return "Escriba el nombre del cliente.";
        // The rounding comparison rejects more than two decimals. For example, 10.005 rounds to
        // 10.00, differs from the input and is refused, while 10.50 passes.
        if (datos.LimiteCredito < 0 || decimal.Round(datos.LimiteCredito, 2) != datos.LimiteCredito)
            return "El límite de crédito debe ser un monto positivo.";

        // Excluding its own Id lets an update keep its document. Inactive rows count as duplicates
        // too.
        var duplicado = await _db.Clientes.AnyAsync(
            c => c.Id != datos.Id && c.TipoDoc == datos.TipoDoc && c.NumDoc == datos.NumDoc, ct);
        if (duplicado) return "Ya existe un cliente con ese documento.";

        // For an existing Id, FirstAsync throws if that row no longer exists.
        var cliente = datos.Id == 0
            ? new Cliente { CreadoPor = usuarioId }
            : await _db.Clientes.FirstAsync(c => c.Id == datos.Id, ct);

        // The comparison must happen before the new limit is copied onto the entity further down,
        // or the old value would be lost. New customers get no audit entry.
        if (datos.Id != 0 && cliente.LimiteCredito != datos.LimiteCredito)
        {
            _db.Auditorias.Add(new Auditoria
            {
                UsuarioId = usuarioId,
                Accion = "cambio_limite_credito",
                Tabla = "cliente",
                RegistroId = cliente.Id,
                Fecha = ConfiguracionRegional.AhoraLima(),
                ValorAnterior = cliente.LimiteCredito.ToString("0.00"),
                ValorNuevo = datos.LimiteCredito.ToString("0.00"),
            });
        }

        cliente.TipoDoc = datos.TipoDoc;
        cliente.NumDoc = datos.NumDoc;
        cliente.NombreRazonSocial = datos.NombreRazonSocial;
        cliente.Direccion = string.IsNullOrWhiteSpace(datos.Direccion)
            ? null
            : datos.Direccion.Trim().ToUpperInvariant();
        cliente.Telefono = string.IsNullOrWhiteSpace(datos.Telefono) ? null : datos.Telefono.Trim();
        cliente.Email = string.IsNullOrWhiteSpace(datos.Email) ? null : datos.Email.Trim();
        cliente.LimiteCredito = datos.LimiteCredito;
        cliente.TipoClienteId = datos.TipoClienteId;
        cliente.Activo = true;

        if (datos.Id == 0) _db.Clientes.Add(cliente);
        await _db.SaveChangesAsync(ct);
        // Writes the generated key back into the caller's object, so a new record can be reopened
        // as an update.
        datos.Id = cliente.Id;
        return null;
    }

    /// <summary>Quitado de la lista (borrado lógico). Si aún debe, no deja.</summary>
    public async Task<string?> DesactivarAsync(long id, long usuarioId, CancellationToken ct = default)
    {
        // FirstAsync throws for an unknown id. Any positive balance blocks deactivation and
        // returns the message without saving.
        var c = await _db.Clientes.FirstAsync(x => x.Id == id, ct);
        if (c.SaldoActual > 0)
            return "El cliente debe " + ConfiguracionRegional.FormatearMonto(c.SaldoActual)
                + ". Cobre el saldo antes de eliminarlo.";
        c.Activo = false;
        _db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId, Accion = "cliente_desactivado", Tabla = "cliente",
            RegistroId = id, ValorNuevo = c.NombreRazonSocial, Fecha = ConfiguracionRegional.AhoraLima(),
        });
        await _db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>Estado de cuenta: todos los movimientos del cliente, con el saldo corrido.</summary>
    public async Task<List<MovimientoCuenta>> EstadoCuentaAsync(long clienteId, CancellationToken ct = default)
    {
        // Id order is treated as chronological order. The running balance comes from the stored
        // SaldoResultante and is not recomputed here.
        var movimientos = await _db.CreditoMovimientos.AsNoTracking()
            .Where(m => m.ClienteId == clienteId).OrderBy(m => m.Id).ToListAsync(ct);

        var ventas = movimientos.Where(m => m.VentaId is not null).Select(m => m.VentaId!.Value).ToList();
        // One query fetches the receipt numbers for all the referenced sales. The correlativo is
        // padded to 8 digits, so serie F001 with correlativo 123 gives "F001-00000123". Sales
        // without a receipt get an empty Detalle.
        var numeros = await _db.Comprobantes.AsNoTracking()
            .Where(c => ventas.Contains(c.VentaId))
            .ToDictionaryAsync(c => c.VentaId, c => $"{c.Serie}-{c.Correlativo:D8}", ct);

        return movimientos.Select(m => new MovimientoCuenta(
            Fecha: m.Fecha,
            Tipo: m.Tipo == "cargo" ? "Compra al fiado" : "Abono",
            Detalle: m.VentaId is { } v && numeros.TryGetValue(v, out var n) ? n : "",
            Cargo: m.Tipo == "cargo" ? m.Monto : 0,
            Abono: m.Tipo == "abono" ? m.Monto : 0,
            Saldo: m.SaldoResultante)).ToList();
    }

    /// <summary>Abono a la cuenta por fiado. Toda la cadena o nada.</summary>
    public async Task<decimal> AbonarAsync(long clienteId, decimal monto, string medio,
        long cajaSesionId, long usuarioId, CancellationToken ct = default)
    {
        // The amount is validated before the transaction opens, so a bad amount touches nothing.
        if (monto <= 0 || decimal.Round(monto, 2) != monto)
            throw new InvalidOperationException("El abono debe ser mayor a cero y con hasta 2 decimales.");

        // The balance change, the credit movement and the cash movement commit together. If
        // anything throws before CommitAsync, disposing the transaction without a commit rolls it
        // back.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        var c = await _db.Clientes.FirstAsync(x => x.Id == clienteId, ct);
        // Overpaying is refused. With a debt of 50, paying 60 throws, while paying 50 leaves the
        // balance at 0.
        if (monto > c.SaldoActual)
            throw new InvalidOperationException("El abono supera la deuda ("
                + ConfiguracionRegional.FormatearMonto(c.SaldoActual) + ").");
        var ahora = ConfiguracionRegional.AhoraLima();
        // The balance is lowered first so that the movement records the balance after the payment.
        c.SaldoActual -= monto;
        _db.CreditoMovimientos.Add(new CreditoMovimiento
        {
            ClienteId = c.Id, Tipo = "abono", Monto = monto, SaldoResultante = c.SaldoActual,
            Fecha = ahora, UsuarioId = usuarioId, CreadoPor = usuarioId,
        });
        // Only cash payments enter the cash session, and other payment methods change the credit
        // account only.
        if (medio == "efectivo")
            _db.MovimientosCaja.Add(new MovimientoCaja
            { CajaSesionId = cajaSesionId, Tipo = "abono_cliente", Monto = monto,
              UsuarioId = usuarioId, CreadoPor = usuarioId, Concepto = "Abono de " + c.NombreRazonSocial,
              ReferenciaId = c.Id });
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        // Returns the balance remaining after the payment.
        return c.SaldoActual;
    }

    /// <summary>Mayores deudores, para la pantalla "Clientes deben" y para cobrarles.</summary>
    public Task<List<Cliente>> ConSaldoAsync(CancellationToken ct = default) =>
        _db.Clientes.AsNoTracking().Where(c => c.SaldoActual > 0)
            .OrderByDescending(c => c.SaldoActual).ToListAsync(ct);

    /// <summary>Convierte a la forma que usa la venta.</summary>
    public static ClienteVenta AVenta(Cliente c) => new(
        c.Id, c.TipoDoc, c.NumDoc, c.NombreRazonSocial, c.Direccion)
    {
        Telefono = c.Telefono,
        Email = c.Email,
        LimiteCredito = c.LimiteCredito,
        SaldoActual = c.SaldoActual,
        SaldoMonedero = c.SaldoMonedero,
        Puntos = c.Puntos,
        ListaPrecioId = c.ListaPrecioId,
    };
}
