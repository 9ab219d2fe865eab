using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta;

/// <summary>Marca del sistema: nombre, web y logo. Encapsulado para cambiarlo en un solo sitio.</summary>
internal static class Marca
{
    public const string Nombre = "TELVENIX";
    public const string Descripcion = "Punto de venta y facturación electrónica";
    public const string Web = "www.soporte-pos.example";
    public const string Contacto = "Soporte y WhatsApp 900 000 000";

    /// <summary>
    /// Logo que acompaña a Marca.Nombre. En Datos\ para poder
    /// sustituirlo sin recompilar; si falta, la ventana muestra solo el nombre.
    /// </summary>
    public static string RutaLogo => Path.Combine(AppContext.BaseDirectory, "Datos", "logo-telvenix.png");

    /// <summary>¿Hay logo instalado?</summary>
    public static bool HayLogo => File.Exists(RutaLogo);

    /// <summary>Logo cargado de disco, o null si no hay o no se puede leer.</summary>
    public static BitmapImage? Logo()
    {
        try
        {
            // The existence check is inside the try so that a failure to read the file still ends
            // in null.
            if (!HayLogo)
                return null;

            var imagen = new BitmapImage();
            imagen.BeginInit();
            imagen.CacheOption = BitmapCacheOption.OnLoad; // suelta el archivo al cargarlo
            // The file is re-read instead of served from the image cache, so a logo replaced at
            // the same path shows up.
            imagen.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            imagen.UriSource = new Uri(RutaLogo);
            imagen.EndInit();
            // Frozen, the image is read-only and can be shared across threads.
            imagen.Freeze();
            return imagen;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
                                   or FormatException)
        {
            return null; // ilegible: se sigue sin logo
        }
    }
}
