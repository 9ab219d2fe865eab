/*
 * Loads and saves carriers, drivers and vehicles through the injected database context. The list
 * methods read without change tracking, hide inactive rows unless asked, and sort for display.
 * Each GuardarAsync overload follows the same steps: it normalizes the entity's fields in place,
 * validates them, and checks that no other row has the same key. It then adds the entity (Id 0) or
 * updates it and saves, returning a rejection message or null.
 */
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Sunat;

namespace PuntoVenta.Data.Servicios;

public sealed class ServicioTransporte
{
    private readonly PuntoVentaDbContext db;

    public ServicioTransporte(PuntoVentaDbContext db) => this.db = db;

    /// <summary>
    /// Blank or whitespace-only input becomes null; anything else is trimmed and upper-cased, so "
    /// abc " becomes "ABC".
    /// </summary>
    private static string? Limpio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim().ToUpperInvariant();

    /// <summary>
    /// Passing incluirInactivos as true turns the Activo condition into always-true, so every row
    /// is returned.
    /// </summary>
    public Task<List<Transportista>> TransportistasAsync(bool incluirInactivos = false, CancellationToken ct = default) =>
        db.Transportistas.AsNoTracking()
          .Where(t => incluirInactivos || t.Activo)
          .OrderBy(t => t.RazonSocial)
          .ToListAsync(ct);

    public Task<List<Conductor>> ConductoresAsync(bool incluirInactivos = false, CancellationToken ct = default) =>
        db.Conductores.AsNoTracking()
          .Where(c => incluirInactivos || c.Activo)
          .OrderBy(c => c.Apellidos)
          .ThenBy(c => c.Nombres)
          .ToListAsync(ct);

    public Task<List<Vehiculo>> VehiculosAsync(bool incluirInactivos = false, CancellationToken ct = default) =>
        db.Vehiculos.AsNoTracking()
          .Where(v => incluirInactivos || v.Activo)
          .OrderBy(v => v.Placa)
          .ToListAsync(ct);

    /// <summary>Devuelve el motivo del rechazo, o null si se guardó.</summary>
    public async Task<string?> GuardarAsync(Transportista t, CancellationToken ct = default)
    {
        // Normalizing before validating means the checks and the duplicate query see the stored
        // form. The caller's object keeps these changes even when the save is rejected.
        t.Ruc = t.Ruc.Trim();
        t.RazonSocial = t.RazonSocial.Trim().ToUpperInvariant();
        t.RegistroMtc = Limpio(t.RegistroMtc);
        if (!ValidadorDocumento.EsRucValido(t.Ruc))
            return "El RUC del transportista no es válido.";
        if (t.RazonSocial.Length == 0)
            return "Escriba la razón social.";
        // Excluding the row's own Id keeps an edit that leaves the RUC unchanged from counting as
        // a duplicate of itself.
        if (await db.Transportistas.AnyAsync(x => x.Id != t.Id && x.Ruc == t.Ruc, ct))
            return "Ya existe un transportista con ese RUC.";
        if (t.Id == 0)
            db.Transportistas.Add(t);
        else
            db.Transportistas.Update(t);
        await db.SaveChangesAsync(ct);
        return null;
    }

    public async Task<string?> GuardarAsync(Conductor c, CancellationToken ct = default)
    {
        c.NumDoc = c.NumDoc.Trim().ToUpperInvariant();
        c.Nombres = c.Nombres.Trim().ToUpperInvariant();
        c.Apellidos = c.Apellidos.Trim().ToUpperInvariant();
        c.Licencia = c.Licencia.Trim().ToUpperInvariant();
        // The phone number is trimmed but not upper-cased, and a blank one is stored as null.
        c.Telefono = string.IsNullOrWhiteSpace(c.Telefono) ? null : c.Telefono.Trim();
        var errDoc = ValidadorDocumento.Validar(c.TipoDoc, c.NumDoc);
        if (errDoc is not null)
            return errDoc;
        if (c.Nombres.Length == 0 || c.Apellidos.Length == 0)
            return "Escriba nombres y apellidos del conductor.";
        // The length is measured after trimming, so "Q12345678" (9 characters) passes.
        if (c.Licencia.Length < 9 || c.Licencia.Length > 10)
            return "La licencia de conducir tiene de 9 a 10 caracteres.";
        // Uniqueness covers the document type and number together, so the same number under a
        // different type is accepted.
        if (await db.Conductores.AnyAsync(x => x.Id != c.Id && x.TipoDoc == c.TipoDoc && x.NumDoc == c.NumDoc, ct))
            return "Ya existe un conductor con ese documento.";
        if (c.Id == 0)
            db.Conductores.Add(c);
        else
            db.Conductores.Update(c);
        await db.SaveChangesAsync(ct);
        return null;
    }

    public async Task<string?> GuardarAsync(Vehiculo v, CancellationToken ct = default)
    {
        // Both plates go through GeneradorXmlUbl.Placa first, so the length limits below apply to
        // its result.
        v.Placa = GeneradorXmlUbl.Placa(v.Placa);
        v.PlacaSecundaria = string.IsNullOrWhiteSpace(v.PlacaSecundaria) ? null : GeneradorXmlUbl.Placa(v.PlacaSecundaria);
        v.Marca = Limpio(v.Marca);
        v.Modelo = Limpio(v.Modelo);
        v.Tuc = Limpio(v.Tuc);
        if (v.Placa.Length < 5 || v.Placa.Length > 8)
            return "La placa no es válida.";
        if (v.PlacaSecundaria is not null && v.PlacaSecundaria.Length < 5)
            return "La placa secundaria no es válida.";
        // The TUC is optional and is length-checked only when present.
        if (v.Tuc is not null && (v.Tuc.Length < 10 || v.Tuc.Length > 15))
            return "El TUC / certificado de habilitación tiene de 10 a 15 caracteres.";
        if (await db.Vehiculos.AnyAsync(x => x.Id != v.Id && x.Placa == v.Placa, ct))
            return "Ya existe un vehículo con esa placa.";
        if (v.Id == 0)
            db.Vehiculos.Add(v);
        else
            db.Vehiculos.Update(v);
        await db.SaveChangesAsync(ct);
        return null;
    }
}
