/*
 * Handles the electronic receipts at the till. It loads and caches the signing certificate named
 * in the session configuration and signs receipts through the emission service. It also rebuilds
 * ticket data from a stored receipt, prints it as ESC/POS raw bytes or through a Windows print
 * driver, writes text and PDF copies to the tickets folder, and sends a PDF by WhatsApp. Shared
 * state is the cached certificate, the key it was loaded for, and one HttpClient.
 * EnviarWhatsAppAsync chains the other steps in order: load data, ask for a phone, write files,
 * optionally save the phone, then send. Signing, printing and opening the drawer log failures
 * instead of throwing, while the other methods let exceptions reach the caller.
 */
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Tributos;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;
using PuntoVenta.Hardware;
using PuntoVenta.Sunat;

namespace PuntoVenta.App;

/// <summary>
/// Logica de comprobantes electronicos: firma XML y generacion de PDF. Funcionan
/// en segundo plano para no bloquear la caja.
/// </summary>
internal static class Comprobantes
{
    /// <summary>
    /// Handed to ServicioWhatsApp for every send, so each request made through it gives up after 60
    /// seconds.
    /// </summary>
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private static X509Certificate2? _certificado;
    /// <summary>
    /// The certificate path and password joined with "|". A change in either one forces a reload on
    /// the next call to Certificado.
    /// </summary>
    private static string? _claveCertificadoCache;

    /// <summary>
    /// Returns null when electronic invoicing is off, the path is blank or the file does not exist.
    /// Otherwise it returns the cached certificate or loads a new one.
    /// </summary>
    public static X509Certificate2? Certificado()
    {
        var c = Sesion.Configuracion;
        if (!c.FacturacionElectronicaActiva || string.IsNullOrWhiteSpace(c.RutaCertificado) ||
            !File.Exists(c.RutaCertificado)) return null;
        var clave = c.RutaCertificado + "|" + c.ClaveCertificado;
        // The cache is reused only when a certificate is held and it was loaded with the same path
        // and password. For example, "C:\cert.pfx|abc" matches only the same file and the same
        // password.
        if (_certificado != null && _claveCertificadoCache == clave) return _certificado;
        _certificado = FirmadorXml.CargarCertificado(c.RutaCertificado, c.ClaveCertificado);
        _claveCertificadoCache = clave;
        return _certificado;
    }

    /// <summary>
    /// Only the certificate is cleared, not the key. Because _certificado is null, the next
    /// Certificado call reloads the file even when the settings are unchanged.
    /// </summary>
    public static void OlvidarCertificado() => _certificado = null;

    /// <summary>
    /// Returns null in two cases: no certificate is available, or any exception occurs (which is
    /// logged). Otherwise it returns whatever the emission service produces, using a fresh context
    /// that is disposed when the call ends.
    /// </summary>
    public static async Task<string?> FirmarAsync(long comprobanteId)
    {
        try
        {
            var certificado = Certificado();
            if (certificado == null) return null; // facturacion electronica no configurada todavia
            await using var db = Sesion.NuevoContexto();
            return await new ServicioEmisionElectronica(db, Sesion.Configuracion)
                .FirmarAsync(comprobanteId, certificado);
        }
        catch (Exception ex)
        {
            Registro.Error($"Firma de comprobante {comprobanteId}", ex);
            return null;
        }
    }

    /// <summary>Ticket de un comprobante ya emitido (reimpresion o envio por WhatsApp).</summary>
    public static async Task<(DatosTicket Datos, Comprobante Comprobante)> DatosTicketAsync(
        long comprobanteId, bool reimpresion)
    {
        await using var db = Sesion.NuevoContexto();
        // FirstAsync throws when no receipt has this id. The caller gets that exception, because
        // the method has no catch.
        var c = await db.Comprobantes.AsNoTracking()
            .Include(x => x.Venta).ThenInclude(v => v.Detalles).ThenInclude(d => d.Producto)
            .Include(x => x.Venta).ThenInclude(v => v.Pagos)
            .Include(x => x.Venta).ThenInclude(v => v.Usuario)
            .Include(x => x.Venta).ThenInclude(v => v.Cliente)
            .FirstAsync(x => x.Id == comprobanteId);
        var venta = c.Venta;
        // A client is built when the document type is not "0" or a document number exists. A sale
        // without ClienteId yields Id 0, and the WhatsApp flow relies on that to skip saving the
        // phone.
        ClienteVenta? cliente = c.ClienteTipoDoc != "0" || !string.IsNullOrWhiteSpace(c.ClienteNumDoc)
            ? new ClienteVenta(venta.ClienteId ?? 0, c.ClienteTipoDoc, c.ClienteNumDoc ?? "", c.ClienteNombre ?? "",
                c.ClienteDireccion)
              { Telefono = venta.Cliente?.Telefono }
            : null;

        string? docRef = null;
        List<LineaTicket> detalles;
        List<PagoIngresado> pagos;
        TotalesComprobante totales;
        // Credit and debit notes take their amounts from the receipt's own nullable fields rather
        // than from the sale.
        if (c.Tipo is TipoComprobante.NotaDeCredito or TipoComprobante.NotaDeDebito)
        {
            // Las notas toman las lineas de su propio detalle y no muestran pagos.
            var detallesNota = await db.ComprobanteDetalles.AsNoTracking()
                .Include(d => d.Producto)
                .Where(d => d.ComprobanteId == c.Id).OrderBy(d => d.Id).ToListAsync();
            // Adds up the quantities of lines whose product is an ICBPER bag, and the cast to int
            // drops any fraction. For example, quantities 2 and 1.5 give 3.
            int bolsas = (int)detallesNota.Where(d => d.Producto?.EsBolsaIcbper == true).Sum(d => d.Cantidad);
            // Missing amounts count as 0, and both discount values are fixed at 0 for notes.
            totales = new TotalesComprobante(c.SubtotalGravado ?? 0, c.SubtotalExonerado ?? 0,
                c.SubtotalInafecto ?? 0, c.Igv ?? 0, c.Icbper ?? 0, bolsas, c.Total ?? 0, 0m, 0m);
            detalles = detallesNota.Select(d =>
                new LineaTicket(d.Cantidad, d.UnidadMedida, d.Descripcion, d.PrecioUnitario, d.Importe)).ToList();
            pagos = new List<PagoIngresado>();
            // Loads the referenced receipt to print "Name Serie-Correlativo" on the note.
            // FirstAsync throws if that receipt is not found.
            var doc = await db.Comprobantes.AsNoTracking().FirstAsync(x => x.Id == c.ComprobanteReferenciaId);
            docRef = $"{TipoComprobante.Nombre(doc.Tipo)} {GeneradorTicket.NumeroComprobante(doc.Serie, doc.Correlativo)}";
        }
        else
        {
            int bolsas = (int)venta.Detalles.Where(d => d.Producto?.EsBolsaIcbper == true).Sum(d => d.Cantidad);
            totales = new TotalesComprobante(venta.SubtotalGravado, venta.SubtotalExonerado,
                venta.SubtotalInafecto, venta.Igv, venta.Icbper, bolsas, venta.Total, venta.DescuentoTotal,
                venta.Detalles.Sum(d => Redondeo.Monto(d.PrecioUnitario * d.Cantidad) - d.Importe));
            // Lines are ordered by Id so the ticket shows them in insertion order.
            detalles = venta.Detalles.OrderBy(d => d.Id)
                .Select(d => new LineaTicket(d.Cantidad, d.UnidadMedida, d.Descripcion, d.PrecioUnitario, d.Importe)).ToList();
            pagos = venta.Pagos.Select(p => new PagoIngresado(p.Medio, p.Monto)).ToList();
        }

        string? textoQr = null;
        // A QR is only built for electronic types that already carry a hash, so an unsigned
        // receipt prints without one. It uses the IGV and total from the totals chosen above.
        if (c.Hash != null && TipoComprobante.EsElectronico(c.Tipo))
            textoQr = new ContenidoQr(Sesion.Configuracion.Ruc, c.Tipo, c.Serie, c.Correlativo, totales.Igv, totales.Total,
                DateOnly.FromDateTime(c.FechaEmision), cliente?.TipoDoc, cliente?.NumDoc, c.Hash).Texto();

        // Detraction data is attached only to a Factura whose sale has a code and a positive
        // detraction amount.
        var datos = new DatosTicket(Sesion.Empresa, c.Tipo, c.Serie, c.Correlativo, c.FechaEmision,
            venta.Usuario?.Nombre ?? "", cliente, detalles, totales, pagos, 0m)
        {
            Hash = c.Hash, TextoQr = textoQr, EsReimpresion = reimpresion,
            Modifica = docRef, Motivo = c.MotivoDescripcion,
            Detraccion = c.Tipo == TipoComprobante.Factura && !string.IsNullOrEmpty(venta.DetraccionCodigo) && venta.DetraccionMonto > 0
                ? new DetraccionTicket(venta.DetraccionCodigo!, Detraccion.NombreBienServicio(venta.DetraccionCodigo!),
                    venta.Total, venta.DetraccionPorcentaje, venta.DetraccionMonto,
                    Sesion.Configuracion.CuentaDetraccion, Detraccion.NombreMedioPago(Sesion.Configuracion.MedioPagoDetraccion))
                : null
        };
        return (datos, c);
    }

    /// <summary>Imprime el ticket segun el modo configurado; devuelve el mensaje de error o null.</summary>
    public static string? Imprimir(TicketPartes ticket, bool abrirCajon)
    {
        var c = Sesion.Configuracion;
        try
        {
            switch (c.ModoImpresion)
            {
                // At least one copy is printed even when CopiasTicket is 0 or negative. The drawer
                // command goes only with the first copy, so 3 copies open the drawer once.
                case "escpos" when !string.IsNullOrWhiteSpace(c.Impresora):
                    for (int i = 0; i < Math.Max(1, c.CopiasTicket); i++)
                        ImpresoraWindowsRaw.Enviar(c.Impresora, TicketEscPos.Construir(ticket, abrirCajon && i == 0, true), "Ticket");
                    return null;
                case "windows" when !string.IsNullOrWhiteSpace(c.Impresora):
                    for (int i = 0; i < Math.Max(1, c.CopiasTicket); i++)
                        ImprimirConControlador(c.Impresora!, ticket);
                    return null;
                // An unknown mode or a blank printer name prints nothing and still returns null,
                // the same result as a successful print.
                default:
                    return null;
            }
        }
        catch (Exception ex)
        {
            Registro.Error("Impresión", ex);
            // The caller receives a readable message, while the full exception goes to the log.
            return "No se pudo imprimir: " + ex.Message;
        }
    }

    public static void AbrirCajon()
    {
        var c = Sesion.Configuracion;
        // The drawer is driven only in ESC/POS mode with a printer configured, and errors are
        // logged without reaching the caller.
        if (c.ModoImpresion != "escpos" || string.IsNullOrWhiteSpace(c.Impresora)) return;
        try { ImpresoraWindowsRaw.Enviar(c.Impresora!, ComandosEscPos.AbrirCajon, "Cajón"); }
        catch (Exception ex) { Registro.Error("Abrir cajón", ex); }
    }

    /// <summary>
    /// Sends plain text as the ticket body, with no QR and an empty footer, and never opens the
    /// drawer.
    /// </summary>
    public static string? ImprimirTexto(string texto) =>
        Imprimir(new TicketPartes(texto, null, ""), false);

    public static async Task<string> GuardarArchivosAsync(TicketPartes ticket, Comprobante c)
    {
        Directory.CreateDirectory(Sesion.CarpetaTickets);
        // Electronic receipts use the SUNAT file name, and others use "NV-Serie-Correlativo", for
        // example NV-N001-15. Files with the same name are overwritten.
        string nombre = TipoComprobante.EsElectronico(c.Tipo)
            ? NombreArchivoSunat.Comprobante(Sesion.Configuracion.Ruc, c.Tipo, c.Serie, c.Correlativo)
            : $"NV-{c.Serie}-{c.Correlativo}";
        string ticketPdf = Path.Combine(Sesion.CarpetaTickets, nombre + ".pdf");
        string txt = Path.Combine(Sesion.CarpetaTickets, nombre + ".txt");
        // The text copy is written first, then the ticket PDF at the configured column width. Only
        // the PDF path is returned.
        await File.WriteAllTextAsync(txt, ticket.TextoCompleto);
        await File.WriteAllBytesAsync(ticketPdf, TicketPdf.Generar(ticket, Sesion.Configuracion.ColumnasTicket));
        return ticketPdf;
    }

    /// <summary>PDF tamaño A4 de un comprobante.</summary>
    public static async Task<string> GuardarA4Async(DatosTicket datos, Comprobante c)
    {
        Directory.CreateDirectory(Sesion.CarpetaTickets);
        string nombre = TipoComprobante.EsElectronico(c.Tipo)
            ? NombreArchivoSunat.Comprobante(Sesion.Configuracion.Ruc, c.Tipo, c.Serie, c.Correlativo)
            : $"NV-{c.Serie}-{c.Correlativo}";
        // Uses the same base name as GuardarArchivosAsync plus "-A4", so the two PDFs sit side by
        // side.
        string a4 = Path.Combine(Sesion.CarpetaTickets, nombre + "-A4.pdf");
        await File.WriteAllBytesAsync(a4, ComprobanteA4Pdf.Generar(datos));
        return a4;
    }

    private static void ImprimirConControlador(string impresora, TicketPartes ticket)
    {
        var dialogo = new System.Windows.Controls.PrintDialog();
        var server = new System.Printing.LocalPrintServer();
        // The queue is matched by full or short name. If none matches, the exception propagates to
        // Imprimir, which logs it and returns the message.
        var cola = server.GetPrintQueues().FirstOrDefault(q => q.FullName == impresora || q.Name == impresora)
                   ?? throw new InvalidOperationException($"No se encontró la impresora \"{impresora}\".");
        dialogo.PrintQueue = cola;

        // Any column setting other than the 58 mm one is treated as 80 mm paper. Millimetres
        // become device-independent units at 96 per inch, so 58 gives about 219 and 80 about 302.
        int ancho = Sesion.Configuracion.ColumnasTicket == GeneradorTicket.Columnas58mm ? 58 : 80;
        var documento = new System.Windows.Documents.FlowDocument
        {
            PageWidth = ancho / 25.4 * 96,
            PagePadding = new System.Windows.Thickness(6),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = Sesion.Configuracion.ColumnasTicket == GeneradorTicket.Columnas58mm ? 8.5 : 8
        };
        documento.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(ticket.Cuerpo.TrimEnd())) { Margin = new System.Windows.Thickness(0) });
        // The QR is placed between the body and the footer at a fixed 140 by 140 size.
        if (ticket.TextoQr != null)
            documento.Blocks.Add(new System.Windows.Documents.BlockUIContainer(
                new System.Windows.Controls.Image { Source = ImagenQr(ticket.TextoQr), Width = 140, Height = 140 }));
        documento.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(ticket.Pie.TrimEnd())) { Margin = new System.Windows.Thickness(0) });
        dialogo.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)documento).DocumentPaginator, "Ticket");
    }

    public static System.Windows.Media.Imaging.BitmapImage ImagenQr(string texto)
    {
        var img = new System.Windows.Media.Imaging.BitmapImage();
        img.BeginInit();
        // OnLoad reads the whole PNG when EndInit runs, and Freeze then makes the image usable
        // from other threads.
        img.StreamSource = new MemoryStream(GeneradorQr.Png(texto, 6));
        img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        img.EndInit();
        img.Freeze();
        return img;
    }

    public static async Task EnviarWhatsAppAsync(System.Windows.Window owner, long comprobanteId)
    {
        var (datos, c) = await DatosTicketAsync(comprobanteId, false);
        string? telefono = TelefonoDialog.Pedir(owner, datos.Cliente?.Nombre, datos.Cliente?.Telefono);
        // Null means the phone dialog was cancelled, so nothing is written or sent.
        if (telefono == null) return;

        // The ticket PDF and text file are always written, even when the A4 format is chosen for
        // sending.
        var (ticketPdf, _) = (await GuardarArchivosAsync(
            GeneradorTicket.Partes(datos, Sesion.Configuracion.ColumnasTicket), c), 0);
        string rutaPdf = Sesion.Configuracion.FormatoPdfEnvio == "a4"
            ? await GuardarA4Async(datos, c) : ticketPdf;

        var servicio = new ServicioWhatsApp(Http, Sesion.Configuracion);
        string mensaje = servicio.ArmarMensaje(datos.Cliente?.Nombre ?? "",
            TipoComprobante.Nombre(c.Tipo).ToLower(ConfiguracionRegional.Cultura),
            GeneradorTicket.NumeroComprobante(c.Serie, c.Correlativo), ConfiguracionRegional.FormatearMonto(datos.Totales.Total));
        // The phone is stored only for a client with a saved Id whose phone differs from the one
        // just entered.
        if (datos.Cliente is { Id: > 0 } cl && cl.Telefono != telefono)
        {
            // guarda el teléfono en la ficha del cliente para la próxima vez
            await using var db = Sesion.NuevoContexto();
            await new ServicioClientes(db).ActualizarTelefonoAsync(cl.Id, telefono);
        }

        var resultado = await servicio.EnviarAsync(telefono, mensaje, await File.ReadAllBytesAsync(rutaPdf), Path.GetFileName(rutaPdf));
        // A URL to open means the message was not sent automatically. Explorer then selects the
        // PDF so the user can attach it by hand.
        if (resultado.UrlAbrir != null)
        {
            // si no se envía solo, abrimos WhatsApp con el mensaje armado y la carpeta para adjuntar el PDF
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{rutaPdf}\"") { UseShellExecute = true });
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(resultado.UrlAbrir) { UseShellExecute = true });
        }
        // The icon is Information when the message was sent or the manual fallback was opened, and
        // Warning otherwise.
        System.Windows.MessageBox.Show(owner, resultado.Mensaje, "WhatsApp",
            System.Windows.MessageBoxButton.OK,
            resultado.Enviado || resultado.UrlAbrir != null ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
    }
}
