namespace PuntoVenta.Sunat;

// Catálogo 18: modalidad de traslado. 01 = Transporte público, 02 = Transporte privado.
public static class ModalidadTraslado
{
    /// <summary>
    /// Two-digit codes as strings, so the leading zero is kept.
    /// </summary>
    public const string Publico = "01";
    public const string Privado = "02";
}
