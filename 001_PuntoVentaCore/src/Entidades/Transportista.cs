namespace PuntoVenta.Core.Entidades;

/// <summary>Empresa de transporte que se contrata para las guías de remisión.</summary>
public class Transportista : EntidadBase
{
    public string Ruc { get; set; } = "";
    public string RazonSocial { get; set; } = "";
    /// <summary>Número de registro del MTC.</summary>
    public string? RegistroMtc { get; set; }
    public bool Activo { get; set; } = true;
}

/// <summary>Conductor para el transporte privado en las guías de remisión.</summary>
public class Conductor : EntidadBase
{
    public string TipoDoc { get; set; } = "1";
    public string NumDoc { get; set; } = "";
    public string Nombres { get; set; } = "";
    public string Apellidos { get; set; } = "";
    /// <summary>Licencia de conducir, de 9 a 10 caracteres.</summary>
    public string Licencia { get; set; } = "";
    public string? Telefono { get; set; }
    public bool Activo { get; set; } = true;
}
