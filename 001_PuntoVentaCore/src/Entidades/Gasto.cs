namespace PuntoVenta.Core.Entidades;

/// <summary>Gasto del negocio; si salió del cajón queda ligado al turno de caja.</summary>
public class Gasto : EntidadBase
{
    public DateOnly Fecha { get; set; }
    /// <summary>Texto libre; CategoriaGasto.Sugeridas propone las usuales.</summary>
    public string Categoria { get; set; } = "";
    public string? Descripcion { get; set; }
    [Decimales(2)] public decimal Monto { get; set; }
    /// <summary>Medio de pago: efectivo, transferencia, yape, plin, tarjeta.</summary>
    public string Medio { get; set; } = "efectivo";
    public string? ComprobanteAdjunto { get; set; }
    public long? ProveedorId { get; set; }
    public Proveedor? Proveedor { get; set; }
    public long? CajaSesionId { get; set; }
    public CajaSesion? CajaSesion { get; set; }
    public long UsuarioId { get; set; }
    public bool Anulado { get; set; }
}

public static class CategoriaGasto
{
    /// <summary>Categorías que se proponen al registrar un gasto; se puede escribir otra.</summary>
    public static readonly string[] Sugeridas =
    [
        "Alquiler",
        "Luz",
        "Agua",
        "Internet y teléfono",
        "Sueldos",
        "Movilidad",
        "Útiles de oficina",
        "Limpieza",
        "Mantenimiento",
        "Impuestos",
        "Otros",
    ];
}
