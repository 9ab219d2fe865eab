namespace PuntoVenta.Core.Entidades;

/// <summary>
/// These states are stored as lowercase text in Comprobante.EstadoSunat. Renaming a value stops
/// rows already saved with the old one from matching.
/// </summary>
public static class EstadoSunat
{
    /// <summary>Comprobante generado, pendiente de enviar a SUNAT.</summary>
    public const string Pendiente = "pendiente";

    /// <summary>Enviado a SUNAT, esperando respuesta (aún no se conoce su valor legal).</summary>
    public const string Enviado = "enviado";

    /// <summary>SUNAT lo aceptó. Es el único estado que tiene valor legal.</summary>
    public const string Aceptado = "aceptado";

    /// <summary>SUNAT lo aceptó pero con observaciones que no lo invalidan.</summary>
    public const string Observado = "observado";

    /// <summary>SUNAT lo rechazó (error de datos, no de configuración).</summary>
    public const string Rechazado = "rechazado";

    /// <summary>Falló el envío por un error técnico (red, certificado, etc.). Reintentable.</summary>
    public const string Error = "error";

    /// <summary>No requiere envío (nota de venta).</summary>
    public const string NoAplica = "no_aplica";

    /// <summary>
    /// An unknown value falls through and is shown as stored, so a state not listed here never
    /// throws.
    /// </summary>
    public static string Nombre(string estado) => estado switch
    {
        Pendiente => "Pendiente",
        Enviado => "Enviado, esperando respuesta",
        Aceptado => "Aceptado",
        Observado => "Aceptado con observaciones",
        Rechazado => "Rechazado",
        Error => "Error: requiere corrección",
        NoAplica => "No se envía (nota de venta)",
        _ => estado
    };
}
