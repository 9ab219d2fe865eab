/*
 * Loads a dispatch guide and shows a monospace preview of its ticket, with an optional QR image, a
 * SUNAT status line and buttons for print, PDF and close. F9, F6 and Esc match the button labels.
 * The local functions `Imprimir` and `Guardar` share the loaded guide `g` and the ticket parts
 * built once at the start. Printing falls back to saving and opening the PDF when the configured
 * print mode is "vista".
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Tributos;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>Vista previa de una guía de remisión con las mismas acciones que un comprobante (imprimir / PDF).</summary>
internal static class GuiaVistaDialog
{
    public static async Task MostrarAsync(Window owner, long guiaId)
    {
        GuiaRemision g;
        // The context is disposed right after loading, and everything after it works on the loaded
        // `g`.
        await using (var db = Sesion.NuevoContexto())
            g = await new ServicioGuiasRemision(db, Sesion.Configuracion).ObtenerAsync(guiaId);

        // The related document label exists only when the guide is linked to a receipt; it is the
        // type name, then the series and correlative joined by a hyphen.
        string? doc = g.Comprobante == null ? null
            : $"{TipoComprobante.Nombre(g.Comprobante.Tipo)} {g.Comprobante.Serie}-{g.Comprobante.Correlativo}";
        // The ticket is split into `Cuerpo`, `TextoQr` and `Pie`, and these same parts feed the
        // preview, the printer and the PDF, using the configured column width.
        var ticket = GeneradorGuiaTicket.Partes(g, Sesion.Empresa, GuiasModulo.NombreMotivo(g), doc, Sesion.Configuracion.ColumnasTicket);

        var v = Ui.Ventana(owner, "Guía " + g.NumeroTexto, 560);
        // Manual sizing lets the fixed height apply, capped at the work area height minus 40 and
        // at most 900.
        v.SizeToContent = SizeToContent.Manual;
        v.Height = Math.Min(SystemParameters.WorkArea.Height - 40, 900);
        v.ResizeMode = ResizeMode.CanResize;

        var panel = new DockPanel { Margin = new Thickness(16) };
        var barra = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        var imprimir = new Button
        {
            Content = "F9 Imprimir",
            Style = (Style)Application.Current.FindResource("Primario"),
            Margin = new Thickness(0, 0, 6, 0)
        };
        var guardar = new Button { Content = "F6 Guardar PDF", Margin = new Thickness(0, 0, 6, 0) };
        var cerrar = new Button { Content = "Esc Cerrar" };
        foreach (var b in new[] { imprimir, guardar, cerrar })
            barra.Children.Add(b);
        // The bar and the status line are docked at the bottom before the scroll viewer is added,
        // so that last child fills the remaining space.
        DockPanel.SetDock(barra, Dock.Bottom);
        panel.Children.Add(barra);

        var info = new TextBlock
        {
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Text = "Estado SUNAT: " + EstadoSunat.Nombre(g.EstadoSunat)
                 + (string.IsNullOrWhiteSpace(g.MensajeRespuesta) ? "" : " — " + g.MensajeRespuesta),
            Foreground = g.EstadoSunat is "error" or "rechazado" ? Ui.Recurso("Alerta") : Ui.Recurso("TintaSuave")
        };
        DockPanel.SetDock(info, Dock.Bottom);
        panel.Children.Add(info);

        var pagina = new StackPanel { Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center };
        var mono = new FontFamily("Consolas");
        pagina.Children.Add(new TextBlock
        {
            Text = ticket.Cuerpo.TrimEnd(),
            FontFamily = mono,
            FontSize = 12.5,
            Margin = new Thickness(14, 14, 14, 0)
        });
        // The QR image is added between the body and the footer only when the ticket carries QR
        // text.
        if (ticket.TextoQr != null)
            pagina.Children.Add(new System.Windows.Controls.Image
            {
                Source = Comprobantes.ImagenQr(ticket.TextoQr),
                Width = 150,
                Height = 150,
                Margin = new Thickness(0, 6, 0, 6)
            });
        pagina.Children.Add(new TextBlock
        {
            Text = ticket.Pie.TrimEnd(),
            FontFamily = mono,
            FontSize = 12.5,
            Margin = new Thickness(14, 0, 14, 14)
        });
        panel.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border { Child = pagina, BorderBrush = Ui.Recurso("Borde"), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Center }
        });

        v.Content = panel;
        imprimir.Click += (_, _) => Imprimir();
        guardar.Click += (_, _) => Guardar();
        cerrar.Click += (_, _) => v.Close();
        v.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; v.Close(); }
            else if (e.Key == System.Windows.Input.Key.F9) { e.Handled = true; Imprimir(); }
            else if (e.Key == System.Windows.Input.Key.F6) { e.Handled = true; Guardar(); }
        };
        // `ShowDialog` blocks until the window closes; the handlers call the local functions
        // declared below it.
        v.ShowDialog();

        void Imprimir()
        {
            // A non-null return is a warning shown to the user; on null in "vista" mode, the PDF
            // is also saved and opened.
            var aviso = Comprobantes.Imprimir(ticket, false);
            if (aviso != null)
                MessageBox.Show(v, aviso, v.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            else if (Sesion.Configuracion.ModoImpresion == "vista")
                Guardar();
        }

        void Guardar()
        {
            System.IO.Directory.CreateDirectory(Sesion.CarpetaTickets);
            // The file name is built from the RUC, "09", the guide series and the correlative, so
            // saving the same guide again overwrites the same file.
            var ruta = System.IO.Path.Combine(Sesion.CarpetaTickets,
                $"{Sesion.Configuracion.Ruc}-09-{g.Serie}-{g.Correlativo}.pdf");
            try
            {
                System.IO.File.WriteAllBytes(ruta, PuntoVenta.Hardware.TicketPdf.Generar(ticket, Sesion.Configuracion.ColumnasTicket));
            }
            catch (System.IO.IOException ex)
            {
                MessageBox.Show(v, ex.Message, v.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Shell execution opens the PDF with the program associated with that file type.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true });
        }
    }
}
