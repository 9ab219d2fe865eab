namespace PuntoVenta.Sunat;

// Régimen de percepción: 01 = tasa fija 1%, 02 = tasa especial 0.5%, 03 = tasa especial 2%.
// La tasa va en porcentaje.
public static class RegimenPercepcion
{
    public static readonly (string Codigo, string Nombre)[] Todos =
    [
        ("01", "01 Tasa fija 1%"),
        ("02", "02 Tasa especial 0.5%"),
        ("03", "03 Tasa especial 2%")
    ];

    public static decimal Tasa(string regimen) => regimen switch
    {
        "01" => 1m,
        "02" => 0.5m,
        "03" => 2m,
        _ => throw new ArgumentException($"Régimen de percepción desconocido: {regimen}.", nameof(regimen))
    };
}
