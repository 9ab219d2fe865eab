using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using PuntoVenta.Core.Reportes;
using PuntoVenta.Hardware;

namespace PuntoVenta.App;

/// <summary>
/// Pregunta dónde guardar el reporte y abre el archivo al terminar, para no hacer pasos de más:
/// elegir nombre y carpeta es lo único que queda.
/// </summary>
internal static class Exportador
{
    public static async Task GuardarAsync(Window? owner, TablaReporte tabla, bool excel, string? nombreArchivo = null)
    {
        var dialogo = new SaveFileDialog
        {
            FileName = string.Concat((nombreArchivo ?? tabla.Titulo).Split(Path.GetInvalidFileNameChars())),
            Filter = excel ? "Libro de Excel (*.xlsx)|*.xlsx" : "Documento PDF (*.pdf)|*.pdf",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        // Cancelling the dialog returns without writing anything.
        if (dialogo.ShowDialog(owner) != true) return;

        try
        {
            var empresa = $"{Sesion.Configuracion.RazonSocial} · RUC {Sesion.Configuracion.Ruc}";
            // Son archivos grandes según el rango: se arman fuera del hilo de la interfaz.
            var bytes = await Task.Run(() => excel
                ? LibroExcel.Generar(new[] { tabla })
                : ReportePdf.Generar(tabla, empresa));
            await File.WriteAllBytesAsync(dialogo.FileName, bytes);
            // Opens the file with the program Windows associates with its extension. A
            // Win32Exception from this is shown in the message below.
            Process.Start(new ProcessStartInfo(dialogo.FileName) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(owner, "No se pudo guardar o abrir el archivo: " + ex.Message,
                tabla.Titulo, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
