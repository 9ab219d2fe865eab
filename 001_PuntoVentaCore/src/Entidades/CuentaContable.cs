namespace PuntoVenta.Core.Entidades;

/// <summary>Cuenta del plan contable que el negocio agregó o renombró.</summary>
public class CuentaContable : EntidadBase
{
    public string Codigo { get; set; } = "";
    public string Nombre { get; set; } = "";
}
