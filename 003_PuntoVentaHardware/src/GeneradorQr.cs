using QRCoder;

namespace PuntoVenta.Hardware;

/// <summary>
/// QR en varias formas: PNG para la vista en pantalla, y una matriz de módulos para dibujarlo en
/// el PDF usando solo rectángulos (cero bitmaps).
/// </summary>
public static class GeneradorQr
{
    public static byte[] Png(string texto, int pixelesPorModulo = 6)
    {
        using var gen = new QRCodeGenerator();
        // ECC level Q restores about 25% of damaged modules, which leaves margin on thermal paper.
        using var data = gen.CreateQrCode(texto, QRCodeGenerator.ECCLevel.Q);
        return new PngByteQRCode(data).GetGraphic(pixelesPorModulo);
    }

    /// <summary>true = módulo oscuro (se dibuja). Ya incluye la zona libre de 4 módulos.</summary>
    public static bool[][] Matriz(string texto)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(texto, QRCodeGenerator.ECCLevel.Q);
        // BitArray es 1-bit-por-pixel : true = oscuro, que es lo que QRCoder ya da listo.
        return data.ModuleMatrix
            .Select(fila => Enumerable.Range(0, fila.Length).Select(i => fila[i]).ToArray())
            .ToArray();
    }
}
