/*
 * Runs the electronic-invoice queue both on a background loop and on demand, one run at a time.
 * Iniciar starts a task that waits 10 seconds and then calls ProcesarAhoraAsync about once a
 * minute until Detener cancels its token. Each run opens its own context and reloads the
 * configuration. It stops early if electronic invoicing is off or incomplete. Otherwise it sends
 * pending invoices, then dispatch guides and retention vouchers when enabled, all signed with the
 * same certificate. The combined summary goes into UltimoResultado, and UltimaEjecucion records
 * when the run ended.
 */
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App;

/// <summary>
/// La cola electrónica sola, en vez de depender de que el cajero apriete "Enviar pendientes".
/// </summary>
internal static class ServicioSunatSegundoPlano
{
    /// <summary>
    /// A single slot shared by the timer loop and manual calls, so two runs never use the database
    /// and the certificate at once.
    /// </summary>
    private static readonly SemaphoreSlim Candado = new(1, 1);
    private static CancellationTokenSource? _cancelacion;

    public static DateTime? UltimaEjecucion { get; private set; }
    public static string UltimoResultado { get; private set; } = "Sin ejecutar todavía.";

    public static void Iniciar()
    {
        // Only the first call starts the loop. Detener cancels the token but leaves this field
        // set, so any later call returns here.
        if (_cancelacion != null) return;
        _cancelacion = new CancellationTokenSource();
        var ct = _cancelacion.Token;
        // Arranca 10 s después: deja que la base, el certificado y el reloj terminen de cargar,
        // sin hacer esperar al cajero de turno.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(10), ct);
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
            while (true)
            {
                await ProcesarAhoraAsync(ct);
                // Cancellation makes this wait throw instead of returning false, which ends the
                // loop with an exception nobody observes.
                if (!await timer.WaitForNextTickAsync(ct)) break;
            }
        }, ct);
    }

    public static void Detener() => _cancelacion?.Cancel();

    /// <summary>Devuelve un resumen legible para mostrar en pantalla.</summary>
    public static async Task<string> ProcesarAhoraAsync(CancellationToken ct = default)
    {
        // A zero timeout means a second caller gets a message right away instead of queuing behind
        // the running send.
        if (!await Candado.WaitAsync(0, ct))
            return "Ya hay un envío en curso.";
        try
        {
            await using var db = Sesion.NuevoContexto();
            var config = await ConfiguracionSistema.CargarAsync(db, ct);
            if (!config.FacturacionElectronicaActiva)
                return UltimoResultado = "Facturación electrónica desactivada (Configuración → SUNAT).";
            var faltan = config.ValidarFacturacion();
            if (faltan.Count > 0)
                return UltimoResultado = "Configuración SUNAT incompleta: " + string.Join(" ", faltan);

            var motorEnvio = new ServicioEmisionElectronica(db, config);
            // Loaded once and disposed when the run ends, after invoices, guides and retentions
            // have all used it.
            using var certificado = motorEnvio.CargarCertificado();
            UltimoResultado = await motorEnvio.ProcesarAsync(motorEnvio.CrearCliente(Comprobantes.Http), certificado, ct);

            // Las guías van por su propia API, pero con el mismo certificado de firma.
            var motorGuias = new ServicioGuiasRemision(db, config);
            if (motorGuias.ApiConfigurada)
            {
                var resultadoGuias = await motorGuias.ProcesarAsync(motorGuias.CrearCliente(Comprobantes.Http), certificado, ct);
                if (resultadoGuias.Length > 0)
                    UltimoResultado = UltimoResultado == "Nada pendiente." ? resultadoGuias : UltimoResultado + " · " + resultadoGuias;
            }

            // Los comprobantes de retención, con el mismo certificado.
            var motorComprobantes = new ServicioRetenciones(db, config);
            if (motorComprobantes.Habilitado)
            {
                var resultadoComprobantes = await motorComprobantes.ProcesarAsync(motorComprobantes.CrearCliente(Comprobantes.Http), certificado, ct);
                if (resultadoComprobantes.Length > 0)
                    UltimoResultado = UltimoResultado == "Nada pendiente." ? resultadoComprobantes : UltimoResultado + " · " + resultadoComprobantes;
            }
            return UltimoResultado;
        }
        catch (OperationCanceledException)
        {
            return UltimoResultado = "Cancelado.";
        }
        catch (Exception ex)
        {
            Registro.Error("Cola SUNAT", ex);
            return UltimoResultado = "Error en la cola SUNAT: " + ex.Message;
        }
        finally
        {
            // This also runs on every early return inside the try, so the time is stamped and the
            // slot is released on every path that acquired it.
            UltimaEjecucion = DateTime.Now;
            Candado.Release();
        }
    }
}
