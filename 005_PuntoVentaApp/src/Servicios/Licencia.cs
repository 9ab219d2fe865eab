using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PuntoVenta.Core.Seguridad;

namespace PuntoVenta.App.Servicios;

/// <summary>
/// Control de licencia del software. Cada equipo corre 7 días de prueba; pasado ese plazo el
/// punto de venta se bloquea hasta activarlo. El estado de la licencia queda guardado en la
/// carpeta de datos, cifrado con DPAPI.
/// </summary>
public static class Licencia
{
    /// <summary>Días de uso libre tras instalar el software en un equipo.</summary>
    public const int DiasPrueba = 7;

    // Secreto de activación. Queda compilado dentro del ejecutable; con este mismo valor
    // se emiten las claves de activación.
    private const string SecretoActivacion = "REEMPLAZAR_SECRETO_ACTIVACION";

    // Rastro del primer uso que sobrevive a borrar la carpeta de datos: queda en el
    // registro de Windows además de en el archivo de estado. No valida licencia, solo evita
    // el reinicio de los 7 días borrando la carpeta de datos.
    private const string ClaveRegistro = @"Software\PuntoVenta";
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("TELVENIX.licencia.v1");

    private static string RutaEstado => Path.Combine(Sesion.CarpetaDatos, "licencia.dat");

    /// <summary>
    /// Código de este equipo, derivado del MachineGuid de Windows. Es estable y no revela el
    /// identificador real.
    /// </summary>
    public static string CodigoEquipo()
    {
        string? maquina = null;
        try
        {
            maquina = Microsoft.Win32.Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }

        var fuente = $"{maquina}|{Environment.MachineName}";
        // The code shows only the first 12 of the 64 hex digits of the SHA-256, grouped 4-4-4 (for
        // example "1A2B-3C4D-5E6F"). It is stable only while both the MachineGuid and the machine
        // name stay the same.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fuente))).Substring(0, 12);
        return $"{hash.Substring(0, 4)}-{hash.Substring(4, 4)}-{hash[8..]}";
    }

    /// <summary>Evalúa el estado de la licencia y registra el uso actual.</summary>
    public static ResultadoLicencia Evaluar()
    {
        var equipo = CodigoEquipo();
        var ahora = DateTime.UtcNow;
        var estado = Leer();

        // Missing or unreadable state, or state saved under another machine code, starts a fresh
        // trial from now. The registry check below can still pull it back.
        if (estado is null || estado.Equipo != equipo)
        {
            estado = new Estado { Equipo = equipo, PrimerUso = ahora, UltimoUso = ahora };
        }

        // Un primer uso posterior al que guarda el registro significa que la carpeta de datos
        // se borró para reiniciar la prueba: se conserva la fecha más antigua.
        var primerUsoRegistro = LeerPrimerUsoRegistro(equipo);
        // The registry can only move the first use earlier, never later.
        if (primerUsoRegistro is { } anterior && anterior < estado.PrimerUso)
        {
            estado.PrimerUso = anterior;
        }

        // Tope al reloj: si alguno de los rastros quedara en el futuro, los días restantes
        // superarían el plazo de prueba.
        if (estado.PrimerUso > ahora) estado.PrimerUso = ahora;

        // Retroceder el reloj del equipo no devuelve los días consumidos: se bloquea con un
        // aviso mientras la fecha siga atrasada respecto al último uso.
        var desfasado = ahora < estado.UltimoUso.AddHours(-12);
        // UltimoUso only moves forward. After the clock is set back, the block lasts until the
        // clock is within 12 hours of the last use again. For example, a last use at 20:00 blocks
        // a clock reading of 07:00 on the same day but not 09:00.
        if (ahora > estado.UltimoUso) estado.UltimoUso = ahora;
        // This saves before the result is decided, so activated or blocked runs still record their
        // use. Write failures are ignored, and the result comes from the in-memory state.
        Guardar(estado);

        if (estado.Activada)
            return new ResultadoLicencia(EstadoLicencia.Activada, 0, equipo);

        if (desfasado)
            return new ResultadoLicencia(EstadoLicencia.Bloqueada, 0, equipo,
                "La fecha del equipo está atrasada respecto al último uso. Ajústela a la fecha real para continuar.");

        // This counts UTC calendar dates, not 24-hour periods. A first use at 23:00 leaves 6 days
        // at 00:30 the next day, and reaches 0 on the seventh date after it.
        var restantes = DiasPrueba - (int)(ahora.Date - estado.PrimerUso.Date).TotalDays;
        return restantes > 0
            ? new ResultadoLicencia(EstadoLicencia.Prueba, restantes, equipo)
            : new ResultadoLicencia(EstadoLicencia.Bloqueada, 0, equipo, "Terminaron los días de prueba.");
    }

    /// <summary>Valida una clave de activación y, si es válida, marca la licencia de este equipo.</summary>
    public static bool Activar(string codigo)
    {
        if (!CodigoTotp.Validar(SecretoActivacion, codigo))
            return false;

        // Existing state keeps its first use. Only the machine code and the activation fields are
        // replaced.
        var estado = Leer() ?? new Estado { Equipo = CodigoEquipo(), PrimerUso = DateTime.UtcNow };
        estado.Equipo = CodigoEquipo();
        estado.Activada = true;
        estado.FechaActivacion = DateTime.UtcNow;
        estado.UltimoUso = DateTime.UtcNow;
        Guardar(estado);
        return true;
    }

    private static Estado? Leer()
    {
        try
        {
            if (!File.Exists(RutaEstado)) return null;
            var cifrado = File.ReadAllBytes(RutaEstado);
            // LocalMachine scope lets any user on this machine decrypt the file. On another
            // machine it throws, which leads to a fresh trial.
            var json = ProtectedData.Unprotect(cifrado, Entropia, DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<Estado>(json);
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or JsonException or UnauthorizedAccessException)
        {
            // Estado ilegible o manipulado: se trata como equipo nuevo.
            return null;
        }
    }

    private static void Guardar(Estado estado)
    {
        try
        {
            Directory.CreateDirectory(Sesion.CarpetaDatos);
            var json = JsonSerializer.SerializeToUtf8Bytes(estado);
            var cifrado = ProtectedData.Protect(json, Entropia, DataProtectionScope.LocalMachine);
            File.WriteAllBytes(RutaEstado, cifrado);
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or UnauthorizedAccessException)
        {
        }

        // Rastro paralelo del primer uso, que sobrevive a borrar licencia.dat. No afecta a
        // la validación: la licencia real sigue siendo el archivo cifrado.
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ClaveRegistro);
            var nombre = "i" + estado.Equipo.Replace("-", "");
            // The value is written only once per machine code, so later saves never move the
            // recorded first use.
            if (key!.GetValue(nombre) is null)
            {
                // The round-trip format keeps the UTC kind, which matches the RoundtripKind parse
                // when it is read back.
                key.SetValue(nombre, estado.PrimerUso.ToString("O"));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
    }

    private static DateTime? LeerPrimerUsoRegistro(string equipo)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ClaveRegistro);
            if (key?.GetValue("i" + equipo.Replace("-", "")) is string valor
                && DateTime.TryParse(valor, null, System.Globalization.DateTimeStyles.RoundtripKind, out var fecha))
            {
                return fecha;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
        return null;
    }

    private sealed class Estado
    {
        public string Equipo { get; set; } = "";
        public DateTime PrimerUso { get; set; }
        public DateTime UltimoUso { get; set; }
        public bool Activada { get; set; }
        public DateTime? FechaActivacion { get; set; }
    }
}
