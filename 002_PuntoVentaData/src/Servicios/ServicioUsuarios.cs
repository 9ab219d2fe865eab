using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Seguridad;

namespace PuntoVenta.Data.Servicios;

/// <summary>Usuario con sus privilegios ya cargados.</summary>
public sealed record UsuarioConPermisos(Usuario Usuario, HashSet<string> Permisos)
{
    /// <summary>Consulta rápida de un privilegio del usuario.</summary>
    public bool Puede(string permiso) => Permiso.Tiene(Usuario, Permisos, permiso);
}

/// <summary>
/// Usuarios del sistema: alta/baja, clave y rol. Administra los dos niveles de privilegio:
/// el rol y los privilegios guardados por usuario.
/// </summary>
public sealed class ServicioUsuarios
{
    private readonly PuntoVentaDbContext db;

    public ServicioUsuarios(PuntoVentaDbContext db) => this.db = db;

    /// <summary>
    /// BCrypt cost 11 means 2^11 rounds for every hash and verify. Raising it slows down every
    /// login as well as every password change.
    /// </summary>
    private const int CostoBcrypt = 11;

    public const int LongitudMinimaClave = 4;

    public static string CalcularHash(string clave) => BCrypt.Net.BCrypt.HashPassword(clave, CostoBcrypt);

    /// <summary>
    /// Valida la clave. Devuelve el usuario solo si existe, está activo y la clave es correcta.
    /// Todo intento (bien o mal) queda en la auditoría: un ingreso fallido contra un usuario real
    /// es, de lejos, la señal más temprana de un intento de comprometer una cuenta.
    /// </summary>
    public async Task<UsuarioConPermisos?> AutenticarAsync(string nombreUsuario, string clave, CancellationToken ct = default)
    {
        // User names are stored trimmed and lower-case (see GuardarAsync), so the lookup has to
        // normalize the same way.
        nombreUsuario = nombreUsuario.Trim().ToLowerInvariant();
        var usuario = await db.Usuarios.FirstOrDefaultAsync(u => u.NombreUsuario == nombreUsuario, ct);
        // Verify runs only for an existing, active user. An inactive user fails even when the
        // password is correct.
        var valido = usuario is not null && usuario.Activo && BCrypt.Net.BCrypt.Verify(clave, usuario.HashClave);
        // For an unknown user name, UsuarioId and RegistroId are null and only the typed name is
        // recorded.
        db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuario?.Id,
            Accion = valido ? "ingreso" : "ingreso_fallido",
            Tabla = "usuario",
            RegistroId = usuario?.Id,
            ValorNuevo = nombreUsuario,
            Fecha = ConfiguracionRegional.AhoraLima(),
        });
        // The audit row is saved before the result is returned, so failed attempts are kept too.
        await db.SaveChangesAsync(ct);
        return valido ? new UsuarioConPermisos(usuario!, await PermisosDeAsync(usuario!.Id, ct)) : null;
    }

    /// <summary>Privilegios guardados para el usuario.</summary>
    public async Task<HashSet<string>> PermisosDeAsync(long usuarioId, CancellationToken ct = default) =>
        (await db.UsuarioPermisos
            .Where(p => p.UsuarioId == usuarioId)
            .Select(p => p.Permiso)
            .ToListAsync(ct)).ToHashSet();

    /// <summary>Usuarios con sus privilegios resueltos.</summary>
    public async Task<List<UsuarioConPermisos>> ListarAsync(CancellationToken ct = default)
    {
        var usuarios = await db.Usuarios.AsNoTracking().OrderBy(u => u.NombreUsuario).ToListAsync(ct);
        // All privilege rows are loaded at once and grouped in memory, which avoids one query per
        // user.
        var permisos = await db.UsuarioPermisos.AsNoTracking().ToListAsync(ct);
        return usuarios.Select(u => new UsuarioConPermisos(u,
            permisos.Where(p => p.UsuarioId == u.Id).Select(p => p.Permiso).ToHashSet())).ToList();
    }

    /// <summary>Alta/edición (id = 0 → alta). Devuelve el motivo del rechazo, o null si se guardó.</summary>
    public async Task<string?> GuardarAsync(long id, string nombre, string nombreUsuario, string rol,
        bool activo, string? claveNueva, IReadOnlyCollection<string> permisos, long editorId, CancellationToken ct = default)
    {
        nombre = nombre.Trim();
        nombreUsuario = nombreUsuario.Trim().ToLowerInvariant();
        if (nombre.Length == 0)
            return "Escriba el nombre de la persona.";
        // Allowed characters are ASCII letters, digits, '.', '-' and '_', with a minimum of 3
        // after lower-casing.
        if (nombreUsuario.Length < 3 || !nombreUsuario.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_'))
            return "El usuario debe tener al menos 3 caracteres: letras, números, punto, guion o guion bajo.";
        if (rol is not (RolUsuario.Cajero or RolUsuario.Supervisor or RolUsuario.Administrador))
            return "Elija un rol.";
        // A new user needs a password. When editing, an empty password keeps the current hash.
        if (id == 0 && string.IsNullOrEmpty(claveNueva))
            return "Asigne una clave al usuario nuevo.";
        if (!string.IsNullOrEmpty(claveNueva) && claveNueva.Length < LongitudMinimaClave)
            return $"La clave debe tener al menos {LongitudMinimaClave} caracteres.";
        if (await db.Usuarios.AnyAsync(u => u.Id != id && u.NombreUsuario == nombreUsuario, ct))
            return $"El usuario \"{nombreUsuario}\" ya existe.";

        // FirstAsync throws if a non-zero id does not exist, so callers must pass a valid id.
        Usuario usuario = id == 0
            ? new Usuario { CreadoPor = editorId }
            : await db.Usuarios.FirstAsync(u => u.Id == id, ct);

        // Una instalación sin administrador activo queda bloqueada: ya no hay quién gestione usuarios.
        if (id != 0 && usuario.Rol == RolUsuario.Administrador && usuario.Activo && (rol != RolUsuario.Administrador || !activo)
            && await db.Usuarios.CountAsync(u => u.Rol == RolUsuario.Administrador && u.Activo, ct) <= 1)
            return "Debe quedar al menos un administrador activo.";

        // Salvaguarda contra el error simple de la pantalla: uno mismo no se degrada ni se desactiva.
        // (Un administrador que pierde sus privilegios no podría volver a gestionarlos.)
        if (id == editorId && (!activo || rol != RolUsuario.Administrador)
            && usuario.Rol == RolUsuario.Administrador)
            return "No puede quitarse a sí mismo el rol de administrador ni desactivarse.";

        var ahora = ConfiguracionRegional.AhoraLima();
        // The user row is saved first so a new user gets its Id. The privilege rows need that Id,
        // and the transaction keeps both saves together.
        var tx = await db.Database.BeginTransactionAsync(ct);
        try
        {
            // The old role and status are recorded before the entity fields are overwritten.
            if (id != 0 && (usuario.Rol != rol || usuario.Activo != activo))
                Auditar(editorId, "cambio_usuario", id, $"{usuario.Rol}/{(usuario.Activo ? "activo" : "inactivo")}",
                    $"{rol}/{(activo ? "activo" : "inactivo")}", ahora);

            usuario.Nombre = nombre;
            usuario.NombreUsuario = nombreUsuario;
            usuario.Rol = rol;
            usuario.Activo = activo;
            if (!string.IsNullOrEmpty(claveNueva))
                usuario.HashClave = CalcularHash(claveNueva);
            if (id == 0)
                db.Usuarios.Add(usuario);
            // After this save a new user's Id has been assigned and is used by the privilege rows
            // below.
            await db.SaveChangesAsync(ct);

            // Con el rol Administrador se guardan los privilegios por defecto del rol, sin tomar
            // en cuenta la pantalla. Con Supervisor o Cajero, la pantalla manda: la lista marcada
            // es la que se guarda, así que cada usuario puede terminar con privilegios distintos a los de su rol.
            IReadOnlySet<string> efectivos = rol == RolUsuario.Administrador
                ? PuntoVenta.Core.Seguridad.Permiso.PorDefecto(rol)
                : permisos.ToHashSet();
            // Only the difference is applied: rows that are no longer chosen are removed and
            // missing ones are added. Unchanged rows keep their original CreadoPor.
            var actuales = await db.UsuarioPermisos.Where(p => p.UsuarioId == usuario.Id).ToListAsync(ct);
            var retirar = actuales.Where(p => !efectivos.Contains(p.Permiso)).ToList();
            var agregar = efectivos.Where(p => actuales.All(a => a.Permiso != p)).ToList();
            db.UsuarioPermisos.RemoveRange(retirar);
            db.UsuarioPermisos.AddRange(agregar.Select(p => new UsuarioPermiso { UsuarioId = usuario.Id, Permiso = p, CreadoPor = editorId }));
            // A new user is always audited, even with an empty privilege list.
            if (retirar.Count + agregar.Count > 0 || id == 0)
                Auditar(editorId, id == 0 ? "usuario_creado" : "cambio_privilegios", usuario.Id,
                    string.Join(",", actuales.Select(a => a.Permiso).Order()), string.Join(",", efectivos.Order()), ahora);

            // A new user's first password is not logged as a password change; it is covered by the
            // usuario_creado entry.
            if (!string.IsNullOrEmpty(claveNueva) && id != 0)
                Auditar(editorId, "cambio_clave", usuario.Id, null, null, ahora);

            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return null;
        }
        finally
        {
            // When no commit is reached, disposing the transaction rolls back both saves.
            await tx.DisposeAsync();
        }
    }

    /// <summary>Cambio de clave del propio usuario: pide la clave actual.</summary>
    public async Task<string?> CambiarMiClaveAsync(long usuarioId, string claveActual, string claveNueva,
        CancellationToken ct = default)
    {
        var usuario = await db.Usuarios.FirstAsync(u => u.Id == usuarioId, ct);
        if (!BCrypt.Net.BCrypt.Verify(claveActual, usuario.HashClave))
            return "La clave actual no es correcta.";
        // The current password is verified before the new one is checked, so a wrong current
        // password is always reported first.
        if (claveNueva.Length < LongitudMinimaClave)
            return $"La clave nueva debe tener al menos {LongitudMinimaClave} caracteres.";
        if (claveNueva == claveActual)
            return "La clave nueva debe ser distinta de la actual.";
        usuario.HashClave = CalcularHash(claveNueva);
        Auditar(usuarioId, "cambio_clave_propia", usuarioId, null, null, ConfiguracionRegional.AhoraLima());
        await db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>
    /// Only queues the audit row. It is written by the caller's next SaveChangesAsync.
    /// </summary>
    private void Auditar(long usuarioId, string accion, long registroId, string? anterior, string? nuevo, DateTime fecha)
    {
        db.Auditorias.Add(new Auditoria
        {
            UsuarioId = usuarioId,
            Accion = accion,
            Tabla = "usuario",
            RegistroId = registroId,
            ValorAnterior = anterior,
            ValorNuevo = nuevo,
            Fecha = fecha,
        });
    }
}
