namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Orden de servicio técnico: el equipo recibido, la falla, el trabajo y lo cobrado. Eventos es la
/// bitácora de cambios de estado.
/// </summary>
public class OrdenServicio : EntidadBase
{
    public long Numero { get; set; }

    public long? ClienteId { get; set; }
    public string ClienteTipoDoc { get; set; } = "1";
    public string? ClienteNumDoc { get; set; }
    public string ClienteNombre { get; set; } = "";
    public string? Telefono { get; set; }

    public string Equipo { get; set; } = "";
    public string? Marca { get; set; }
    public string? Modelo { get; set; }
    public string? NumeroSerie { get; set; }
    public string? Accesorios { get; set; }
    public string FallaReportada { get; set; } = "";
    public string? Diagnostico { get; set; }
    public string? TrabajoRealizado { get; set; }

    public DateTime RecibidoEn { get; set; }
    public DateOnly? FechaPrometida { get; set; }
    public DateTime? EntregadoEn { get; set; }

    public long? TecnicoId { get; set; }
    public Usuario? Tecnico { get; set; }

    [Decimales(2)] public decimal CostoEstimado { get; set; }
    /// <summary>Suma de los importes de Detalles.</summary>
    [Decimales(2)] public decimal Total { get; set; }
    public int DiasGarantia { get; set; }

    /// <summary>Ver EstadoOrdenServicio.</summary>
    public string Estado { get; set; } = EstadoOrdenServicio.Recibido;
    /// <summary>La venta que cobró la orden.</summary>
    public long? VentaId { get; set; }
    public long UsuarioId { get; set; }

    public List<OrdenServicioDetalle> Detalles { get; set; } = [];
    public List<OrdenServicioEvento> Eventos { get; set; } = [];

    public string NumeroTexto => $"OS-{Numero:D6}";
}

/// <summary>Repuesto o mano de obra de una orden; sin ProductoId se cobra como «Varios».</summary>
public class OrdenServicioDetalle : EntidadBase
{
    public long OrdenServicioId { get; set; }
    public OrdenServicio? OrdenServicio { get; set; }
    public long? ProductoId { get; set; }
    public string Descripcion { get; set; } = "";
    [Decimales(3)] public decimal Cantidad { get; set; }
    [Decimales(2)] public decimal PrecioUnitario { get; set; }     // con IGV incluido
    [Decimales(2)] public decimal Importe { get; set; }
}

public class OrdenServicioEvento : EntidadBase
{
    public long OrdenServicioId { get; set; }
    public OrdenServicio? OrdenServicio { get; set; }
    public DateTime Fecha { get; set; }
    public string Estado { get; set; } = EstadoOrdenServicio.Recibido;
    public string? Comentario { get; set; }
    public long UsuarioId { get; set; }
    public Usuario? Usuario { get; set; }
}
