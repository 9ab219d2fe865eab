/*
 * Supplies font data to PdfSharp: ResolveTypeface maps the family "Arial" (any case) to the face
 * names arial or arialbd and every other family to consola or consolab, ignoring italic. GetFont
 * then reads that face's .ttf file from the Windows fonts folder.
 */
using PdfSharp.Fonts;

namespace PuntoVenta.Hardware;

/// <summary>
/// Lee las fuentes instaladas en Windows.
/// </summary>
internal sealed class FuentesWindows : IFontResolver
{
    private static readonly string Carpeta = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
    private static readonly object Candado = new();
    private static bool _listo;

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
    {
        // Consolas para el ticket (alineado) y Arial para lo demás
        if (familyName.Equals("Arial", StringComparison.OrdinalIgnoreCase))
            return new FontResolverInfo(bold ? "arialbd" : "arial");

        return new FontResolverInfo(bold ? "consolab" : "consola");
    }

    public byte[] GetFont(string faceName)
    {
        var ruta = Path.Combine(Carpeta, faceName + ".ttf");
        // If the file is missing, the fallback depends on the prefix: faces starting with arial
        // load segoeui.ttf and all others load cour.ttf.
        if (!File.Exists(ruta))
            ruta = Path.Combine(Carpeta, faceName.StartsWith("arial", StringComparison.Ordinal) ? "segoeui.ttf" : "cour.ttf");

        return File.ReadAllBytes(ruta);
    }

    public static void Asegurar()
    {
        lock (Candado)
        {
            if (_listo) return;
            // A resolver that is already registered is kept, and _listo skips this check on later
            // calls.
            if (GlobalFontSettings.FontResolver is null) GlobalFontSettings.FontResolver = new FuentesWindows();
            _listo = true;
        }
    }
}
