using System.Security.Cryptography;
using System.Text;

namespace PuntoVenta.Core.Seguridad;

/// <summary>
/// Código de un solo uso por tiempo (TOTP, RFC 6238): HMAC-SHA1 sobre pasos de 30 segundos,
/// 6 dígitos. Acepta el paso actual y uno a cada lado por desfase de reloj.
/// </summary>
public static class CodigoTotp
{
    private const int Paso = 30;
    private const int Digitos = 6;
    private const int Ventana = 1;

    public static bool Validar(string secreto, string codigo)
    {
        codigo = (codigo ?? "").Replace(" ", "").Trim();
        if (codigo.Length != Digitos || !codigo.All(char.IsAsciiDigit) || string.IsNullOrEmpty(secreto))
            return false;
        var clave = Encoding.UTF8.GetBytes(secreto);
        var paso = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / Paso;
        var esperado = Encoding.ASCII.GetBytes(codigo);
        for (var d = -Ventana; d <= Ventana; d++)
        {
            var calculado = Encoding.ASCII.GetBytes(Calcular(clave, paso + d));
            if (CryptographicOperations.FixedTimeEquals(calculado, esperado)) return true;
        }
        return false;
    }

    private static string Calcular(byte[] clave, long contador)
    {
        var mensaje = new byte[8];
        for (var i = 7; i >= 0; i--) { mensaje[i] = (byte)contador; contador >>= 8; }
        var hash = HMACSHA1.HashData(clave, mensaje);
        var desplazamiento = hash[^1] & 0x0F;
        var binario = (hash[desplazamiento] & 0x7F) << 24 | hash[desplazamiento + 1] << 16
                      | hash[desplazamiento + 2] << 8 | hash[desplazamiento + 3];
        return (binario % 1_000_000).ToString("D6");
    }
}
