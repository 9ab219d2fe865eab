namespace PuntoVenta.Sunat;

// Referencia a otro comprobante, con el código y la descripción del motivo.
public sealed record ReferenciaCpe(
    string TipoDocumento,
    string Serie,
    long Correlativo,
    string MotivoCodigo,
    string MotivoDescripcion)
{
    /// <summary>
    /// Unpadded like DocumentoCpe: Serie "F001" with 7 gives "F001-7".
    /// </summary>
    public string NumeroCompleto => $"{Serie}-{Correlativo}";
}
