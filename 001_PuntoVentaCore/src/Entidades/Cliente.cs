namespace PuntoVenta.Core.Entidades;

/// <summary>Cliente identificado por tipo y número de documento.</summary>
public class Cliente : EntidadBase
{
    /// <summary>Catálogo 06: "1" DNI, "6" RUC, "4" carné de extranjería, "7" pasaporte, "0" otros.</summary>
    public string TipoDoc { get; set; } = "1";
    public string NumDoc { get; set; } = "";
    public string NombreRazonSocial { get; set; } = "";
    public string? Direccion { get; set; }
    public string? Telefono { get; set; }
    public string? Email { get; set; }

    // Crédito
    [Decimales(2)] public decimal LimiteCredito { get; set; }
    [Decimales(2)] public decimal SaldoActual { get; set; }

    // Fidelización
    public int Puntos { get; set; }
    [Decimales(2)] public decimal SaldoMonedero { get; set; }

    public long? TipoClienteId { get; set; }
    public TipoCliente? TipoCliente { get; set; }
    public long? ListaPrecioId { get; set; }

    public bool Activo { get; set; } = true;
}
