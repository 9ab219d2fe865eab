/*
 * Builds and shows a modal preview of one receipt's ticket. It loads the receipt data, splits it
 * into body, optional QR text and footer, and lays them out. The buttons and the status line are
 * docked at the bottom, and the simulated paper sits in a scroll viewer. The print and PDF actions
 * are local functions shared by the buttons and by the F-keys, and none of them closes the window,
 * so several can be run in turn.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Ventas;

namespace PuntoVenta.App;

/// <summary>
/// Vista previa del ticket de un comprobante: el cuerpo del ticket en una hoja de papel
/// térmico, el QR y los botones para imprimir, guardar PDF (A4 o ticket) y mandar el PDF
/// por WhatsApp.
/// </summary>
internal static class VistaTicketDialog
{
    public static async Task MostrarAsync(Window owner, long comprobanteId)
    {
        // Both values are loaded before any UI exists. Every later step, including the actions,
        // reads these same captured objects.
        var (datos, comprobante) = await Comprobantes.DatosTicketAsync(comprobanteId, true);
        // The configured column count shapes the text layout, so the width of the preview paper
        // follows that setting.
        var ticket = GeneradorTicket.Partes(datos, Sesion.Configuracion.ColumnasTicket);

        var v = Ui.Ventana(owner, $"Ticket {GeneradorTicket.NumeroComprobante(comprobante.Serie, comprobante.Correlativo)}", 560);
        // Manual sizing is required here. Otherwise the SizeToContent.Height set by Ui.Ventana
        // would ignore the Height below.
        v.SizeToContent = SizeToContent.Manual;
        // The height is capped at 900 or at the work area minus 40. For example, a work area of
        // 1040 gives min(1000, 900) = 900, and one of 728 gives 688.
        v.Height = Math.Min(SystemParameters.WorkArea.Height - 40, 900);
        v.ResizeMode = ResizeMode.CanResize;

        var raiz = new DockPanel { Margin = new Thickness(16) };

        // Botones (abajo del todo).
        var botones = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // The DockPanel docks children in the order they are added. The bottom items go in before
        // the scroll viewer, which is added last and fills the remaining space.
        DockPanel.SetDock(botones, Dock.Bottom);
        var imprimir = new Button { Content = "F9 Imprimir", Style = (Style)Application.Current.FindResource("Primario"), Margin = new Thickness(0, 0, 6, 0) };
        var pdfTicket = new Button { Content = "F6 PDF ticket", Margin = new Thickness(0, 0, 6, 0) };
        var pdfA4 = new Button { Content = "F7 PDF A4", Margin = new Thickness(0, 0, 6, 0) };
        var whatsapp = new Button { Content = "F5 WhatsApp", Margin = new Thickness(0, 0, 6, 0) };
        var cerrar = new Button { Content = "Esc Cerrar" };
        botones.Children.Add(imprimir);
        botones.Children.Add(pdfTicket);
        botones.Children.Add(pdfA4);
        botones.Children.Add(whatsapp);
        botones.Children.Add(cerrar);
        raiz.Children.Add(botones);

        // Estado de la transmisión, informativo.
        var estado = new TextBlock
        {
            Foreground = Ui.Recurso("TintaSuave"),
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Text = "Estado SUNAT: " + EstadoSunat.Nombre(comprobante.EstadoSunat)
                 + (string.IsNullOrWhiteSpace(comprobante.MensajeRespuesta) ? "" : " — " + comprobante.MensajeRespuesta)
        };
        // This is added after the buttons, so it stacks just above them.
        DockPanel.SetDock(estado, Dock.Bottom);
        raiz.Children.Add(estado);

        // "Papel": fondo blanco y ancho de ticket centrado; el cuerpo en fuente
        // monoespaciada para respetar las columnas del ticket.
        var papel = new StackPanel { Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center };
        // A monospaced font keeps the fixed-width columns of the ticket text aligned.
        var fuente = new FontFamily("Consolas");
        papel.Children.Add(new TextBlock
        {
            Text = ticket.Cuerpo.TrimEnd(), FontFamily = fuente, FontSize = 12.5,
            Margin = new Thickness(14, 14, 14, 0)
        });
        // The QR image appears only when the ticket has QR text, and it sits between the body and
        // the footer.
        if (ticket.TextoQr is not null)
        {
            papel.Children.Add(new Image
            {
                Source = Comprobantes.ImagenQr(ticket.TextoQr),
                Width = 150, Height = 150, Margin = new Thickness(0, 6, 0, 6)
            });
        }
        papel.Children.Add(new TextBlock
        {
            Text = ticket.Pie.TrimEnd(), FontFamily = fuente, FontSize = 12.5,
            Margin = new Thickness(14, 0, 14, 14)
        });

        raiz.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border
            {
                Child = papel,
                BorderBrush = Ui.Recurso("Borde"),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center
            }
        });

        v.Content = raiz;

        // ----- Acciones: mantienen la ventana abierta para encadenarlas.
        async Task ImprimirTicket()
        {
            // In "vista" mode, or when no printer name is set, the user is told how to configure a
            // printer and nothing is printed.
            if (Sesion.Configuracion.ModoImpresion == "vista" || string.IsNullOrWhiteSpace(Sesion.Configuracion.Impresora))
            {
                MessageBox.Show(v, "No hay impresora configurada. Elíjala en Menú → Configuración → Impresión.",
                    "Imprimir", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A null result means the ticket was sent. Any other value is shown to the user as a
            // warning.
            var error = Comprobantes.Imprimir(ticket, false);
            MessageBox.Show(v, error ?? "Ticket enviado a la impresora.", "Imprimir",
                MessageBoxButton.OK, error is null ? MessageBoxImage.Information : MessageBoxImage.Warning);
            // The method has no real asynchronous work. This await only lets it share the Task
            // shape of the other actions.
            await Task.CompletedTask;
        }

        async Task PdfTicket()
        {
            var ruta = await Comprobantes.GuardarArchivosAsync(ticket, comprobante);
            // Opens Explorer with the saved file already selected.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{ruta}\"") { UseShellExecute = true });
        }

        async Task PdfA4()
        {
            var ruta = await Comprobantes.GuardarA4Async(datos, comprobante);
            // Shell execute opens the A4 PDF in whatever application is associated with PDFs.
            Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true });
        }

        pdfA4.Click += async (_, _) => await PdfA4();
        imprimir.Click += async (_, _) => await ImprimirTicket();
        pdfTicket.Click += async (_, _) => await PdfTicket();
        whatsapp.Click += async (_, _) => await Comprobantes.EnviarWhatsAppAsync(v, comprobanteId);
        cerrar.Click += (_, _) => v.Close();
        // The Preview event sees the shortcut keys before the focused control does. Setting
        // Handled stops the key from also reaching buttons or the scroll viewer.
        v.PreviewKeyDown += async (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape:
                    e.Handled = true;
                    v.Close();
                    break;
                case Key.F9:
                    e.Handled = true;
                    await ImprimirTicket();
                    break;
                case Key.F6:
                    e.Handled = true;
                    await PdfTicket();
                    break;
                case Key.F7:
                    e.Handled = true;
                    await PdfA4();
                    break;
                case Key.F5:
                    e.Handled = true;
                    await Comprobantes.EnviarWhatsAppAsync(v, comprobanteId);
                    break;
            }
        };

        // Blocks until the window closes, so the returned task finishes only after the preview is
        // dismissed.
        v.ShowDialog();
    }
}
