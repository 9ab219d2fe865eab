using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Seguridad;

namespace PuntoVenta.Data.Servicios;

/// <summary>Prepara la base de datos la primera vez que se corre el programa.</summary>
public static class InicializadorBaseDatos
{
    public const string UsuarioInicial = "admin";

    /// <summary>
    /// Aplica migraciones pendientes y, si no existe ningún usuario, crea el
    /// administrador inicial con la clave recibida. Devuelve <c>true</c> si se
    /// creó el usuario en esta corrida (el llamador sabrá que debe mostrar la
    /// clave; no se puede recuperar del hash).
    /// </summary>
    public static async Task<bool> PrepararAsync(
        PuntoVentaDbContext db, string claveInicial, CancellationToken ct = default)
    {
        // Migrations run before any query, so the tables exist even on a brand-new file.
        await db.Database.MigrateAsync(ct);

        var creado = false;
        // Users are seeded only when the table is empty. An existing database keeps its users, and
        // the method returns false.
        if (!await db.Usuarios.AnyAsync(ct))
        {
            // Only the admin gets claveInicial. The permissions passed for it are not stored,
            // because Crear skips them for the administrador role.
            var admin = await Crear(UsuarioInicial, "Administrador", claveInicial, "administrador",
                Permiso.PorDefecto("administrador"));
            // Ejemplos para recorrer el sistema. Clave = usuario: no hay nada que guardar aparte.
            await Crear("cajero", "Cajero", "cajero", "cajero",
                new HashSet<string> { "vender", "emitir_factura", "aplicar_descuento",
                                      "abrir_cajon", "productos_ver", "clientes_editar" });
            await Crear("almacen", "Almacén", "almacen", "supervisor",
                new HashSet<string> { "productos_ver", "productos_editar" });
            await Crear("contabilidad", "Contabilidad", "contabilidad", "supervisor",
                new HashSet<string> { "reportes_ver", "sunat_ver", "productos_ver" });
            // admin.Id is valid here because Crear saves before returning.
            db.Auditorias.Add(new Auditoria { Accion = "usuarios_iniciales_creados", Tabla = "usuario", RegistroId = admin.Id, Fecha = ConfiguracionRegional.AhoraLima() });
            await db.SaveChangesAsync(ct);
            creado = true;
        }

        // Every seed step checks for existing data first, so running this on each start never adds
        // a duplicate.
        if (!await db.Categorias.AnyAsync(ct))
            db.Categorias.Add(new Categoria { Nombre = "General", Orden = 0 });
        await db.SaveChangesAsync(ct);

        // Producto "bolsa plástica" para cobrar el ICBPER como línea propia.
        if (!await db.Productos.AnyAsync(p => p.EsBolsaIcbper, ct))
        {
            db.Productos.Add(new Producto
            {
                CodigoInterno = "BOLSA",
                Nombre = "Bolsa plástica",
                NombreNormalizado = "bolsa plastica",
                PrecioVenta = 0.10m,
                AfectacionIgv = "10",
                UnidadMedida = "NIU",
                EsBolsaIcbper = true
            });
            await db.SaveChangesAsync(ct);
        }

        // Producto de varios, sin control de stock.
        if (!await db.Productos.AnyAsync(p => p.EsVarios, ct))
        {
            db.Productos.Add(new Producto
            {
                CodigoInterno = "VARIOS",
                Nombre = "Artículos varios",
                NombreNormalizado = "articulos varios",
                PrecioVenta = 1m,
                AfectacionIgv = "10",
                UnidadMedida = "NIU",
                EsVarios = true,
                ControlaStock = false
            });
            await db.SaveChangesAsync(ct);
        }

        // Guarda la configuración por defecto, ya cifrada, para que las
        // bases nuevas no queden con la clave SOL genérica en claro en la tabla
        // `configuracion` hasta que el dueño abra la pantalla de Configuración.
        var defecto = await ConfiguracionSistema.CargarAsync(db, ct);
        // On a new database no configuration rows exist, so all defaults are inserted with the
        // secrets encrypted. On an existing one, unchanged values write nothing. This also creates
        // any missing correlatives; audit rows carry usuarioId 0.
        await defecto.GuardarAsync(db, usuarioId: 0, ct);

        return creado;

        async Task<Usuario> Crear(string usuario, string nombre, string clave, string rol, IReadOnlySet<string> permisos)
        {
            var u = new Usuario
            {
                Nombre = nombre,
                NombreUsuario = usuario,
                HashClave = ServicioUsuarios.CalcularHash(clave),
                Rol = rol
            };
            db.Usuarios.Add(u);
            // The first save assigns u.Id, which the permission rows below need.
            await db.SaveChangesAsync(ct);
            // The administrador role gets no UsuarioPermiso rows; only the other roles store their
            // permission set.
            if (rol != "administrador")
            {
                db.UsuarioPermisos.AddRange(permisos.Select(p => new UsuarioPermiso { UsuarioId = u.Id, Permiso = p }));
            }
            await db.SaveChangesAsync(ct);
            return u;
        }
    }
}
