/*
 * Sends a byte array to a Windows printer through the winspool spooler API with the RAW data type,
 * so the bytes reach the device unchanged. Enviar opens the printer, starts a document and a page,
 * copies the bytes into unmanaged memory and writes them in one WritePrinter call. It then ends
 * the page and the document and closes the printer in reverse order. Nested try/finally blocks
 * release each acquired handle or buffer even when a later step throws.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PuntoVenta.Hardware;

/// <summary>
/// Manda bytes crudos a una impresora instalada en Windows (RAW), sin pasar por el controlador
/// gráfico, que estropea los comandos ESC/POS. Basta que Windows tenga la impresora compartida o local.
/// </summary>
public static class ImpresoraWindowsRaw
{
    [DllImport("winspool.drv", EntryPoint = "OpenPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string nombre, out nint impresora, nint predeterminado);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(nint impresora);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartDocPrinter(nint impresora, int nivel, [In, MarshalAs(UnmanagedType.LPStruct)] DocInfo doc);

    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(nint impresora);

    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(nint impresora);

    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(nint impresora);

    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(nint impresora, nint datos, int largo, out int escritos);

    /// <summary>
    /// Mirrors the level-1 document info structure passed to StartDocPrinter, with the document
    /// name, output file and data type. Sequential layout keeps the field order the API expects,
    /// and Salida stays null so no output file is named.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string Nombre = "";
        [MarshalAs(UnmanagedType.LPWStr)] public string? Salida;
        [MarshalAs(UnmanagedType.LPWStr)] public string Tipo = "RAW";
    }

    /// <summary>Imprime los bytes en la impresora indicada. Lanza si Windows no la encuentra.</summary>
    public static void Enviar(string nombreImpresora, byte[] datos, string nombreDocumento = "Ticket")
    {
        // A Win32Exception built with no arguments reads the last error set by the failed call,
        // and SetLastError = true preserves that error for it.
        if (!OpenPrinter(nombreImpresora, out var impresora, nint.Zero))
            throw new InvalidOperationException(
                $"No se encontró la impresora \"{nombreImpresora}\". Revise Configuración → Impresión.",
                new Win32Exception());

        try
        {
            var doc = new DocInfo { Nombre = nombreDocumento };
            if (!StartDocPrinter(impresora, 1, doc)) throw new Win32Exception();
            try
            {
                if (!StartPagePrinter(impresora)) throw new Win32Exception();

                // WritePrinter takes a raw pointer, so the managed array is copied into an HGlobal
                // block sized exactly to the data and freed right after the write.
                var puntero = Marshal.AllocHGlobal(datos.Length);
                try
                {
                    Marshal.Copy(datos, 0, puntero, datos.Length);
                    // A short write also counts as failure: for example, if 120 bytes are sent and
                    // 80 are reported as written, this throws, so a partly printed ticket is never
                    // treated as success.
                    if (!WritePrinter(impresora, puntero, datos.Length, out var escritos) || escritos != datos.Length)
                        throw new InvalidOperationException(
                            "La impresora no recibió todo el ticket. ¿Tiene papel y está encendida?",
                            new Win32Exception());
                }
                finally { Marshal.FreeHGlobal(puntero); }

                EndPagePrinter(impresora);
            }
            finally { EndDocPrinter(impresora); }
        }
        finally { ClosePrinter(impresora); }
    }
}
