// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData) on systems other than Windows.
// Windows builds use the real NuGet package instead; this file is compiled only when not building on Windows
// (see the csproj conditions). It keeps the same type names and calls, made internal so
// each project that needs it compiles its own copy. Protect/Unprotect encrypt for real with
// AES-GCM under a random 256-bit key kept in the user's local data folder (LocalApplicationData/PuntoVenta/dpapi.key),
// created on first use. The optional entropy and the scope are bound as associated data, so a value only opens with
// the same entropy and scope, as with DPAPI. Wrong key, entropy or damaged data throw CryptographicException.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

internal static class ProtectedData
{
    private const int TamNonce = 12, TamTag = 16;
    private static readonly object Cerrojo = new();
    private static byte[]? clave;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var salida = new byte[TamNonce + TamTag + userData.Length];
        var nonce = salida.AsSpan(0, TamNonce);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Clave(), TamTag);
        aes.Encrypt(nonce, userData, salida.AsSpan(TamNonce + TamTag), salida.AsSpan(TamNonce, TamTag),
            Asociados(optionalEntropy, scope));
        return salida;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < TamNonce + TamTag) throw new CryptographicException("Datos protegidos incompletos.");
        var datos = new byte[encryptedData.Length - TamNonce - TamTag];
        using var aes = new AesGcm(Clave(), TamTag);
        aes.Decrypt(encryptedData.AsSpan(0, TamNonce), encryptedData.AsSpan(TamNonce + TamTag),
            encryptedData.AsSpan(TamNonce, TamTag), datos, Asociados(optionalEntropy, scope));
        return datos;
    }

    private static byte[] Asociados(byte[]? entropia, DataProtectionScope scope)
    {
        var ad = new byte[1 + (entropia?.Length ?? 0)];
        ad[0] = (byte)scope;
        entropia?.CopyTo(ad, 1);
        return ad;
    }

    private static byte[] Clave()
    {
        lock (Cerrojo)
        {
            if (clave != null) return clave;
            var carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create), "PuntoVenta");
            Directory.CreateDirectory(carpeta);
            var ruta = Path.Combine(carpeta, "dpapi.key");
            try
            {
                var nueva = RandomNumberGenerator.GetBytes(32);
                var opciones = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
                if (!OperatingSystem.IsWindows()) opciones.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                using (var fs = new FileStream(ruta, opciones)) fs.Write(nueva);
                return clave = nueva;
            }
            catch (IOException) when (File.Exists(ruta))
            {
                var leida = File.ReadAllBytes(ruta);
                if (leida.Length != 32) throw new CryptographicException("Clave de protección dañada: " + ruta);
                return clave = leida;
            }
        }
    }
}
