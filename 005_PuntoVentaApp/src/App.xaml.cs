using System.IO;
using System.Windows;
using System.Windows.Markup;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.App.Servicios;
using PuntoVenta.Core.Peru;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App;

public partial class App : Application
{
    private bool _primeraVez;

    public static string MarcadorPrimeraVez => Path.Combine(Sesion.CarpetaDatos, "config-primera-vez.flag");

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Cultura peruana para todo lo que use los ajustes regionales del equipo.
        ConfiguracionRegional.AplicarAlProceso();
        // WPF bindings format numbers and dates with each element's Language, not the thread
        // culture, so this default must be set before any window is created. WPF allows it only
        // once per type.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(ConfiguracionRegional.Cultura.IetfLanguageTag)));

        // Registered before the first await. Errors raised after it in this async void method
        // reach the dispatcher and land here.
        DispatcherUnhandledException += ErrorNoControlado;
        base.OnStartup(e);

        // Semilla de datos. Se hace antes de iniciar sesión porque el primer uso no tiene usuarios y algo tiene que crearlos.
        try
        {
            Directory.CreateDirectory(Sesion.CarpetaDatos);

            await using var db = Sesion.NuevoContexto();
            _primeraVez = await InicializadorBaseDatos.PrepararAsync(db, "admin");
            // The first-run welcome is shown when the database was just seeded or when the marker
            // file exists. The marker is then deleted, so it counts only once.
            _primeraVez = _primeraVez || File.Exists(MarcadorPrimeraVez);
            try { File.Delete(MarcadorPrimeraVez); } catch (IOException) { } // se muestra una sola vez
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"No se pudo abrir la base de datos.\n\n{ex.Message}\n\nArchivo: {Sesion.RutaBaseDatos}",
                Sesion.NombreSistema, MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        // Licencia: se comprueba antes de mostrar el sistema. Bloqueada es no poder usarla sin activar;
        // por vencer avisa con tiempo para que nadie se quede sin poder trabajar de un día para otro.
        var lic = Licencia.Evaluar();
        // A trial (Prueba) only brings up the dialog once DiasRestantes is 3 or less; it can still be continued from there.
        if (lic.Estado == EstadoLicencia.Bloqueada || (lic.Estado == EstadoLicencia.Prueba && lic.DiasRestantes <= 3))
        {
            var abierta = new LicenciaWindow(lic).ShowDialog();
            if (abierta is not true) { Shutdown(); return; }   // sin licencia no se inicia
        }

        await IniciarSesionAsync();
    }

    /// <summary>Pide credenciales y abre una sesión de caja del día si no hay ninguna. Se llama al arrancar
    /// y también cuando el dueño elige «Cambiar usuario».</summary>
    public async Task IniciarSesionAsync()
    {
        var login = new LoginWindow();
        if (login.ShowDialog() != true) { Shutdown(); return; }

        await Sesion.RecargarConfiguracionAsync();   // por si la configuración cambió

        await using (var db = Sesion.NuevoContexto())
        {
            var caja = new ServicioCaja(db);
            // An open cash session for this user is reused. Opening cash is asked for only when
            // there is none.
            var sesion = await caja.SesionAbiertaAsync(Sesion.Usuario!.Id) ?? await caja.AbrirAsync(Sesion.Usuario.Id, DineroInicialDialog.Pedir(null, Sesion.Usuario.Nombre));
            Sesion.CajaSesionId = sesion.Id;
        }

        ServicioSunatSegundoPlano.Iniciar();

        var principal = new PrincipalWindow();
        // Closing the main window either restarts the login for a user switch or ends the
        // application.
        principal.Closed += async (_, _) =>
        {
            if (principal.CerrarSesion) await IniciarSesionAsync();   // vuelve a pedir usuario
            else Shutdown();
        };
        MainWindow = principal;
        principal.Show();

        if (_primeraVez)
        {
            // Cleared before showing the welcome, so a later «Cambiar usuario» does not repeat it.
            _primeraVez = false;
            MessageBox.Show(principal,
                "Bienvenido. Complete los datos de su empresa y revise la configuración de SUNAT.\n"
                + "Vienen cargados datos de prueba de SUNAT BETA; cámbielos por los suyos cuando pase a producción.",
                Sesion.NombreSistema, MessageBoxButton.OK, MessageBoxImage.Information);
            new ConfiguracionWindow(ConfiguracionWindow.PestañaEmpresaIndice) { Owner = principal }.ShowDialog();
            await Sesion.RecargarConfiguracionAsync();
            principal.ActualizarEncabezado();
        }
    }

    private void ErrorNoControlado(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Registro.Error("No controlado", e.Exception);
        MessageBox.Show(
            $"Ocurrió un problema: {e.Exception.Message}\n\nEl sistema sigue abierto. Si se repite, avise al administrador.",
            Sesion.NombreSistema, MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking it handled keeps the process running instead of terminating.
        e.Handled = true;
    }
}

/// <summary>Registro de errores en un archivo de texto, para justificar reclamos con el cliente o localizar fallas
/// sin depurar. No depende de nada desechable.</summary>
internal static class Registro
{
    public static void Error(string contexto, Exception ex)
    {
        try
        {
            File.AppendAllText(Path.Combine(Sesion.CarpetaDatos, "errores.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{contexto}] {ex}{Environment.NewLine}");
        }
        catch (IOException) { } // si ni siquiera se puede escribir el log, no hay nada más que hacer
    }
}
