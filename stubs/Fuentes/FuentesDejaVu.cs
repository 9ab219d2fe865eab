// STAND-IN, not part of the program: a PDFsharp font resolver for machines without the Windows
// Fonts folder (Linux, CI). It serves the installed DejaVu fonts (Debian's fonts-dejavu-core, in
// /usr/share/fonts/truetype/dejavu) for the faces PuntoVenta.Hardware.FuentesWindows names:
// Arial -> DejaVu Sans, Consolas (every other family) -> DejaVu Sans Mono, bold as bold.
// Tests call FuentesDejaVu.Instalar() before the PDF classes run; those keep a resolver already set.
using PdfSharp.Fonts;

namespace PuntoVenta.Stubs.Fuentes;

public sealed class FuentesDejaVu : IFontResolver
{
    private const string Carpeta = "/usr/share/fonts/truetype/dejavu";
    private static readonly object Candado = new();

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
    {
        if (familyName.Equals("Arial", StringComparison.OrdinalIgnoreCase))
            return new FontResolverInfo(bold ? "arialbd" : "arial");
        return new FontResolverInfo(bold ? "consolab" : "consola");
    }

    public byte[] GetFont(string faceName) => File.ReadAllBytes(Path.Combine(Carpeta, faceName switch
    {
        "arial" => "DejaVuSans.ttf",
        "arialbd" => "DejaVuSans-Bold.ttf",
        "consolab" => "DejaVuSansMono-Bold.ttf",
        _ => "DejaVuSansMono.ttf"
    }));

    public static void Instalar()
    {
        lock (Candado)
            if (GlobalFontSettings.FontResolver is null) GlobalFontSettings.FontResolver = new FuentesDejaVu();
    }
}
