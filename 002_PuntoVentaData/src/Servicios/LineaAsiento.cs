namespace PuntoVenta.Data.Servicios;

/// <summary>
/// Una línea de un asiento de diario: el número de la cuenta del Plan Contable
/// (p. ej. "7011"), cuánto suma al DEBE y cuánto al HABER. El <see cref="Nombre"/>
/// es opcional y por defecto queda vacío.
/// </summary>
public sealed record LineaAsiento(string Cuenta, decimal Debe, decimal Haber)
{
    /// <summary>
    /// It defaults to an empty string so the name is never null when omitted.
    /// </summary>
    public string Nombre { get; init; } = "";
}
