namespace PuntoVenta.Core.Entidades;

/// <summary>Par clave/valor de la configuración del sistema.</summary>
public class Configuracion : EntidadBase
{
    public string Clave { get; set; } = "";
    public string Valor { get; set; } = "";
}
