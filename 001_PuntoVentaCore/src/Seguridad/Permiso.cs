/*
 * Holds the permission keys, a catalog that pairs each key with a description and a group, default
 * key sets per role, and the access check. Administrador's default set is built from the catalog,
 * so a key left out of the catalog is missing from that set. Tiene still lets administrador
 * through regardless of assignments. Any role other than "administrador" or "supervisor" gets the
 * four-key vendedor set. Every other role is checked by exact string match against the assigned
 * collection.
 */
namespace PuntoVenta.Core.Seguridad;

/// <summary>Clave estable de cada permiso.</summary>
public static class Permiso
{
    /// <summary>
    /// Comparisons use these string values, not the field names. Changing a value means existing
    /// assigned sets holding the old text no longer match.
    /// </summary>
    public const string Vender = "vender";
    public const string EmitirFactura = "emitir_factura";
    public const string AnularVenta = "anular_venta";
    public const string AplicarDescuento = "aplicar_descuento";
    /// <summary>
    /// The key text "abrir_cajon" differs from the field name. Assigned sets must contain the key
    /// text.
    /// </summary>
    public const string AbrirCajonSinVenta = "abrir_cajon";

    public const string VerProductos = "productos_ver";
    public const string EditarProductos = "productos_editar";
    public const string EditarClientes = "clientes_editar";

    /// <summary>
    /// The vendedor default includes neither SUNAT key; supervisor gets both.
    /// </summary>
    public const string VerEstadoSunat = "sunat_ver";
    public const string ReenviarSunat = "sunat_reenviar";

    /// <summary>
    /// These three keys are the only catalog entries missing from the supervisor default. A
    /// supervisor gets them only through explicit assignment.
    /// </summary>
    public const string ConfigurarEmpresa = "config_empresa";
    public const string ConfigurarSistema = "config_sistema";
    public const string AdministrarUsuarios = "usuarios_administrar";
    public const string VerReportes = "reportes_ver";

    /// <summary>Catálogo de permisos con su descripción.</summary>
    public static readonly IReadOnlyList<(string Clave, string Descripcion, string Grupo)> Todos =
    [
        (Vender, "Realizar ventas", "Ventas"),
        (EmitirFactura, "Emitir facturas", "Ventas"),
        (AplicarDescuento, "Aplicar descuentos", "Ventas"),
        (AnularVenta, "Anular ventas", "Ventas"),
        (AbrirCajonSinVenta, "Abrir cajón sin venta", "Ventas"),

        (VerProductos, "Ver productos", "Catálogo"),
        (EditarProductos, "Crear y editar productos y precios", "Catálogo"),
        (EditarClientes, "Crear y editar clientes", "Catálogo"),

        (VerEstadoSunat, "Ver estado SUNAT", "Facturación electrónica"),
        (ReenviarSunat, "Reenviar y generar resúmenes", "Facturación electrónica"),

        (VerReportes, "Ver reportes", "Administración"),
        (ConfigurarEmpresa, "Configurar datos de la empresa", "Administración"),
        (ConfigurarSistema, "Configurar SUNAT, series, impresión y WhatsApp", "Administración"),
        (AdministrarUsuarios, "Administrar usuarios y privilegios", "Administración"),
    ];

    /// <summary>Permisos iniciales de cada rol fijo. El administrador siempre tiene todo.</summary>
    public static IReadOnlySet<string> PorDefecto(string rol) => rol switch
    {
        "administrador" => Todos.Select(p => p.Clave).ToHashSet(),
        "supervisor" => new HashSet<string>
        {
            Vender, EmitirFactura, AplicarDescuento, AnularVenta, AbrirCajonSinVenta,
            VerProductos, EditarProductos, EditarClientes,
            VerEstadoSunat, ReenviarSunat,
            VerReportes,
        },
        _ => new HashSet<string> // vendedor
        {
            Vender, EmitirFactura, VerProductos, EditarClientes,
        },
    };

    /// <summary>
    /// Indica si un usuario tiene un permiso. El administrador pasa siempre; el resto usa sus asignaciones.
    /// </summary>
    public static bool Tiene(Entidades.Usuario usuario, IReadOnlyCollection<string> permisosAsignados, string permiso)
        => usuario.Rol == "administrador" || permisosAsignados.Contains(permiso);
}
