using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Tributos;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App;

/// <summary>
/// Sesión de la aplicación: carpeta de datos, base, usuario activo y configuración del negocio.
/// Es estático porque WPF no comparte un contenedor de inyección con las ventanas hijas,
/// y cada ventana abre su propio <see cref="PuntoVentaDbContext"/>.
/// </summary>
public static class Sesion
{
    /// <summary>Nombre del sistema en títulos y mensajes.</summary>
    public static string NombreSistema => Marca.Nombre;

    /// <summary>
    /// The derived paths below are worked out on every read, so they follow UsarCarpeta. For
    /// example, with "D:\Caja" the database is "D:\Caja\puntoventa.db".
    /// </summary>
    public static string CarpetaDatos { get; private set; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PuntoVenta");

    public static string RutaBaseDatos => System.IO.Path.Combine(CarpetaDatos, "puntoventa.db");
    public static string CarpetaTickets => System.IO.Path.Combine(CarpetaDatos, "tickets");

    /// <summary>Cambia la carpeta de datos (solo cuando el cliente la eligió en Configuración).</summary>
    internal static void UsarCarpeta(string carpeta) => CarpetaDatos = carpeta;
    public static string CarpetaCertificados => System.IO.Path.Combine(CarpetaDatos, "certificado");
    public static string CarpetaSunat => System.IO.Path.Combine(CarpetaDatos, "sunat");

    public static UsuarioConPermisos? UsuarioActual { get; set; }

    /// <summary>
    /// Throws NullReferenceException when no user is logged in. Only the inner Usuario may be null.
    /// </summary>
    public static Usuario? Usuario => UsuarioActual!.Usuario;

    public static ConfiguracionSistema Configuracion { get; set; } = new();

    /// <summary>La caja abierta en esta sesión de trabajo (0 = sin caja). No se guarda en disco: al reiniciar la app pide abrir caja de nuevo.</summary>
    public static long CajaSesionId { get; set; }

    public static ParametrosTributarios Parametros => Configuracion.Parametros;

    /// <summary>
    /// A new object is built on every read. An empty or blank phone number becomes null.
    /// </summary>
    public static DatosEmpresa Empresa => new(Configuracion.RazonSocial, Configuracion.Ruc, Configuracion.Direccion,
        string.IsNullOrWhiteSpace(Configuracion.Telefono) ? null : Configuracion.Telefono)
    {
        NombreComercial = Configuracion.NombreComercial,
        Email = Configuracion.Email,
        Mensaje = Configuracion.MensajeTicket,
        RutaLogo = Configuracion.RutaLogo,
        RegistroMtc = Configuracion.RegistroMtc
    };

    /// <summary>
    /// Needs a logged-in user, the same as Usuario.
    /// </summary>
    public static bool Puede(string permiso) => UsuarioActual!.Puede(permiso);

    /// <summary>
    /// Each call opens a new context, and the caller must dispose it.
    /// </summary>
    public static PuntoVentaDbContext NuevoContexto() =>
        new(PuntoVentaDbContext.CrearOpciones(RutaBaseDatos));

    public static async Task RecargarConfiguracionAsync()
    {
        await using var db = NuevoContexto();
        // Replaces the whole instance. Code holding the previous instance keeps its old values.
        Configuracion = await ConfiguracionSistema.CargarAsync(db);
    }

    /// <summary>
    /// Any code other than "01" and "NV", unknown ones included, gets the boleta series.
    /// </summary>
    public static string SerieDe(string tipo) => tipo switch
    {
        "01" => Configuracion.SerieFactura,
        "NV" => Configuracion.SerieNotaVenta,
        _ => Configuracion.SerieBoleta
    };
}
