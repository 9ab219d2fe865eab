using System.Globalization;

namespace PuntoVenta.Core.Peru;

/// <summary>
/// Ajustes regionales del Perú: cultura es-PE, hora de Lima y montos en soles.
/// </summary>
public static class ConfiguracionRegional
{
    public static CultureInfo Cultura { get; } = CultureInfo.GetCultureInfo("es-PE");

    // "America/Lima" (IANA) en Linux; "SA Pacific Standard Time" en Windows. Lima no tiene horario
    // de verano, así que sin base de zonas basta UTC−5 fijo.
    private static readonly TimeZoneInfo ZonaLima = BuscarZona();

    private static TimeZoneInfo BuscarZona()
    {
        foreach (var id in new[] { "America/Lima", "SA Pacific Standard Time" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }
        }
        return TimeZoneInfo.CreateCustomTimeZone("America/Lima", TimeSpan.FromHours(-5), "Lima", "Lima");
    }

    /// <summary>La hora de pared de Lima, sin importar la zona del equipo.</summary>
    public static DateTime AhoraLima() => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, ZonaLima);

    /// <summary>Monto en soles: 1234.5 da "S/ 1,234.50".</summary>
    public static string FormatearMonto(decimal monto) => "S/ " + monto.ToString("#,##0.00", Cultura);

    /// <summary>Deja la cultura peruana como la del proceso y la del hilo actual.</summary>
    public static void AplicarAlProceso()
    {
        CultureInfo.DefaultThreadCurrentCulture = Cultura;
        CultureInfo.DefaultThreadCurrentUICulture = Cultura;
        CultureInfo.CurrentCulture = Cultura;
        CultureInfo.CurrentUICulture = Cultura;
    }
}
