namespace PuntoVenta.Core.Entidades;

/// <summary>Turno de caja de un usuario, desde la apertura hasta el cierre.</summary>
public class CajaSesion : EntidadBase
{
    public long UsuarioId { get; set; }
    public Usuario? Usuario { get; set; }
    public DateTime AbiertaEn { get; set; }
    public DateTime? CerradaEn { get; set; }
    [Decimales(2)] public decimal MontoInicial { get; set; }
    [Decimales(2)] public decimal? MontoCalculado { get; set; }
    [Decimales(2)] public decimal? MontoDeclarado { get; set; }
    [Decimales(2)] public decimal? Diferencia { get; set; }
    public string Estado { get; set; } = EstadoCajaSesion.Abierta;
}
