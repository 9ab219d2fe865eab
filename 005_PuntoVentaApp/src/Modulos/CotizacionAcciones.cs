/*
 * Loads a saved quote or order by id, builds its ticket, writes it as a PDF in the tickets folder,
 * and then prints it or sends it by WhatsApp. TicketAsync is the first step for both ImprimirAsync
 * and WhatsAppAsync. Both actions then call GuardarPdfAsync, so the PDF is rewritten from the
 * stored data every time. WhatsAppAsync also saves a changed phone number on the quote row and,
 * when one is linked, on the client, before it sends.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data.Servicios;
using PuntoVenta.Hardware;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Imprimir, generar PDF y enviar por WhatsApp una cotización o un pedido ya guardado.
/// </summary>
internal static class CotizacionAcciones
{
    public static async Task<(Cotizacion Cotizacion, TicketPartes Ticket)> TicketAsync(long id)
    {
        // The context is disposed when this method returns, so callers get a quote that is no
        // longer tracked. WhatsAppAsync opens its own context to change it.
        await using var db = Sesion.NuevoContexto();
        var Cotizacion = await new ServicioCotizaciones(db).ObtenerAsync(id);
        return (Cotizacion, ServicioCotizaciones.Ticket(Cotizacion, Sesion.Empresa, Sesion.Configuracion.ColumnasTicket));
    }

    public static async Task ImprimirAsync(Window owner, long id)
    {
        var (Cotizacion, ticket) = await TicketAsync(id);
        // The PDF is written before the branch below, so a file exists in the tickets folder even
        // when the ticket goes to a printer.
        var pdf = await GuardarPdfAsync(Cotizacion, ticket);
        // Direct printing needs both a mode of "escpos" or "windows" and a printer name that is
        // not blank. Any other mode, or a blank printer, opens the PDF with the shell's default
        // application.
        if (Sesion.Configuracion.ModoImpresion is "escpos" or "windows"
            && !string.IsNullOrWhiteSpace(Sesion.Configuracion.Impresora))
        {
            // A non-null string is a failure message, shown as a warning. Null means the ticket
            // printed.
            var error = Comprobantes.Imprimir(ticket, false);
            if (error != null) MessageBox.Show(owner, error, "Imprimir", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        else Process.Start(new ProcessStartInfo(pdf) { UseShellExecute = true });
    }

    public static async Task WhatsAppAsync(Window owner, long id)
    {
        var (Cotizacion, ticket) = await TicketAsync(id);
        var telefono = TelefonoDialog.Pedir(owner, Cotizacion.ClienteNombre, Cotizacion.ClienteTelefono);
        // Null means the user cancelled the phone dialog, so nothing is saved, written or sent.
        if (telefono == null) return;

        var pdf = await GuardarPdfAsync(Cotizacion, ticket);
        var servicio = new ServicioWhatsApp(Comprobantes.Http, Sesion.Configuracion);
        var mensaje = servicio.ArmarMensaje(Cotizacion.ClienteNombre ?? "", TipoCotizacion.Nombre(Cotizacion.Tipo).ToLower(ConfiguracionRegional.Cultura),
            Cotizacion.NumeroTexto, ConfiguracionRegional.FormatearMonto(Cotizacion.Total));
        // Only a "cotizacion" with a validity date gets the price-validity sentence. Only a
        // "pedido" with a delivery date gets the weekday and time in the regional culture.
        if (Cotizacion.Tipo == "cotizacion" && Cotizacion.ValidaHasta is { } validez)
            mensaje += $" Precios válidos hasta el {validez:dd/MM/yyyy}.";
        if (Cotizacion.Tipo == "pedido" && Cotizacion.FechaEntrega is { } entrega)
            mensaje += $" Entrega: {entrega.ToString("dddd dd/MM HH:mm", ConfiguracionRegional.Cultura)}.";

        // El celular verificado queda guardado en el comprobante y en la ficha del cliente.
        if (Cotizacion.ClienteTelefono != telefono)
        {
            await using (var db = Sesion.NuevoContexto())
            {
                // The row is looked up again in a new context. If it is gone, only the client
                // update below still runs.
                var fila = await db.Cotizaciones.FindAsync(id);
                if (fila != null) { fila.ClienteTelefono = telefono; await db.SaveChangesAsync(); }
                if (Cotizacion.ClienteId is { } clienteId)
                    await new ServicioClientes(db).ActualizarTelefonoAsync(clienteId, telefono);
            }
        }

        // The bytes are read back from the file just written, so what is sent matches the saved
        // PDF.
        var resultado = await servicio.EnviarAsync(telefono, mensaje, await File.ReadAllBytesAsync(pdf), Path.GetFileName(pdf));
        // A non-null UrlAbrir means the service did not send the message itself, so the folder and
        // the link are opened for the user to finish by hand.
        if (resultado.UrlAbrir != null)
        {
            // El PDF ya está guardado: se muestra en la carpeta de tickets y se abre WhatsApp afuera.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{pdf}\"") { UseShellExecute = true });
            Process.Start(new ProcessStartInfo(resultado.UrlAbrir) { UseShellExecute = true });
        }
        MessageBox.Show(owner, resultado.Mensaje, "WhatsApp", MessageBoxButton.OK,
            resultado.Enviado || resultado.UrlAbrir != null ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private static async Task<string> GuardarPdfAsync(Cotizacion c, TicketPartes ticket)
    {
        Directory.CreateDirectory(Sesion.CarpetaTickets);
        // The file is named after the document number, so saving the same document again
        // overwrites its earlier PDF.
        var pdf = Path.Combine(Sesion.CarpetaTickets, c.NumeroTexto + ".pdf");
        await File.WriteAllBytesAsync(pdf, TicketPdf.Generar(ticket, Sesion.Configuracion.ColumnasTicket));
        return pdf;
    }
}
