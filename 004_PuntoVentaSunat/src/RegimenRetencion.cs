namespace PuntoVenta.Sunat;

// Catálogo 23: régimen de retención del IGV, 01 = tasa 3%. La tasa va en porcentaje.
public static class RegimenRetencion
{
    public static decimal Tasa(string regimen) => regimen switch
    {
        "01" => 3m,
        _ => throw new ArgumentException($"Régimen de retención desconocido: {regimen}.", nameof(regimen))
    };
}
