/*
 * Shows a modal window that lists retention and perception vouchers between two dates, optionally
 * narrowed to one type, with retained and perceived totals. Local functions share the captured
 * controls: each reload opens a fresh database context, lists the range through
 * ServicioRetenciones, filters and projects it into Fila rows, and rebinds the grid and summary.
 * Creating a retention or perception and sending to SUNAT each end with a reload. The first load
 * runs on the window's Loaded event, and later date or type changes reload the list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.App;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>Retenciones y percepciones del contribuyente, emitidas y estado del envío a SUNAT.</summary>
internal static class RetencionesWindow
{
    /// <summary>
    /// Because ShowDialog blocks until the window closes, the returned task is already complete
    /// when control comes back. tipoInicial preselects "20" or "40", and null shows all types.
    /// </summary>
    public static async Task MostrarAsync(Window owner, string? tipoInicial = null)
    {
        Window v = Piezas.Ventana(owner, "Retenciones y percepciones", 1180, 720);
        DockPanel raiz = new() { Margin = new Thickness(14) };

        DateTime hoy = ConfiguracionRegional.AhoraLima().Date;
        // The default range runs from the first of the current month to today, using Lima's date.
        DatePicker desde = new() { SelectedDate = new DateTime(hoy.Year, hoy.Month, 1), Width = 140 };
        DatePicker hasta = new() { SelectedDate = hoy, Width = 140 };
        // Each item is a tuple whose Item1 is the type code used for filtering and whose Item2 is
        // the label shown.
        ComboBox tipo = new() { Width = 170, DisplayMemberPath = "Item2", SelectedValuePath = "Item1" };
        tipo.Items.Add(Tuple.Create<string, string>("", "Todos"));
        tipo.Items.Add(Tuple.Create<string, string>("20", "Retenciones"));
        tipo.Items.Add(Tuple.Create<string, string>("40", "Percepciones"));
        // A reload reads a missing selection as an empty string, which lists every type.
        tipo.SelectedValue = tipoInicial ?? "";

        TextBlock resumen = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0), FontWeight = FontWeights.SemiBold };

        DataGrid grid = Piezas.Tabla();
        // The column binds FechaHora, the DateTime form of Fecha, so that the dd/MM/yyyy format is
        // applied.
        Piezas.Columna(grid, "Fecha", nameof(Fila.FechaHora), 90, "dd/MM/yyyy");
        Piezas.Columna(grid, "Tipo", nameof(Fila.Tipo), 100);
        Piezas.Columna(grid, "Número", nameof(Fila.Numero), 120);
        Piezas.Columna(grid, "Proveedor / cliente", nameof(Fila.Parte));
        Piezas.Columna(grid, "Documentos", nameof(Fila.Documentos), 170);
        Piezas.Columna(grid, "Importe", nameof(Fila.Base), 95, "#,##0.00", true);
        Piezas.Columna(grid, "Ret./Perc.", nameof(Fila.Impuesto), 90, "#,##0.00", true, true);
        Piezas.Columna(grid, "Neto", nameof(Fila.Neto), 95, "#,##0.00", true);
        Piezas.Columna(grid, "SUNAT", nameof(Fila.Sunat), 120);

        // A date picker left empty falls back to today. The type filter is applied in memory after
        // listing, so the service call itself covers every type in the range.
        async Task RecargarAsync()
        {
            await using PuntoVentaDbContext c = Sesion.NuevoContexto();
            List<ComprobanteRetencion> r = await new ServicioRetenciones(c, Sesion.Configuracion)
                .ListarAsync(DateOnly.FromDateTime(desde.SelectedDate ?? hoy), DateOnly.FromDateTime(hasta.SelectedDate ?? hoy));
            string filtro = tipo.SelectedValue as string ?? "";
            // Documentos joins each detail as series-number, for example "F001-125, F001-126".
            // Base is the sum of the details' ImportePago.
            List<Fila> filas = [.. r.Where(x => filtro == "" || x.Tipo == filtro).Select(x => new Fila(
                x.Id, x.FechaEmision, x.NombreTipo, x.NumeroTexto, x.ParteNombre,
                string.Join(", ", x.Detalles.Select(d => $"{d.Serie}-{d.Correlativo}")),
                x.Detalles.Sum(d => d.ImportePago), x.TotalImpuesto, x.TotalNeto,
                EstadoSunat.Nombre(x.EstadoSunat), x.MensajeRespuesta ?? ""))];
            grid.ItemsSource = filas;
            // Totals are split by the prefix of the displayed type name ("Ret" or "Per"), not by
            // the type code.
            resumen.Text = $"{filas.Count} comprobante(s) · Retenido {ConfiguracionRegional.FormatearMonto(filas.Where(f => f.Tipo.StartsWith("Ret")).Sum(f => f.Impuesto))} · Percibido {ConfiguracionRegional.FormatearMonto(filas.Where(f => f.Tipo.StartsWith("Per")).Sum(f => f.Impuesto))}";
            // Selecting the first row lets Enter and the arrow keys act at once.
            if (filas.Count > 0) grid.SelectedIndex = 0;
        }

        async Task NuevaAsync()
        {
            // Retentions can only be created when the configuration marks the taxpayer as a
            // retention agent.
            if (!Sesion.Configuracion.AgenteRetencion)
            {
                MessageBox.Show(v, "Active \"Soy agente de retención\" en Configuración → SUNAT.", v.Title);
                return;
            }
            // The list reloads only when the dialog reports that something was saved.
            if (await RetencionDialog.MostrarAsync(v)) await RecargarAsync();
        }

        async Task PercepcionAsync()
        {
            if (!Sesion.Configuracion.AgentePercepcion)
            {
                MessageBox.Show(v, "Active \"Soy agente de percepción\" en Configuración → SUNAT.", v.Title);
                return;
            }
            // The prompt shows the configured regime's rate. A null result means the user
            // cancelled.
            string? texto = TextoDialog.Pedir(v, "Nueva percepción",
                $"Régimen {PuntoVenta.Sunat.RegimenPercepcion.Tasa(Sesion.Configuracion.RegimenPercepcion)} %.\n" +
                "Escriba los comprobantes cobrados del mismo cliente, separados por coma (ej. F001-125, F001-126):");
            if (texto is null) return;
            // InvalidOperationException from parsing, lookup or emission is shown as a warning.
            // Other exception types are not caught here.
            try
            {
                await using PuntoVentaDbContext c = Sesion.NuevoContexto();
                List<long> ids = [];
                // Input such as "f001-125; F001-126" yields the pieces "F001-125" and "F001-126"
                // after uppercasing. Each piece must split on '-' into exactly two parts, with a
                // numeric second part.
                foreach (string pedazo in texto.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] p = pedazo.Trim().ToUpperInvariant().Split('-');
                    if (p.Length != 2 || !long.TryParse(p[1], out long numero))
                        throw new InvalidOperationException($"\"{pedazo}\" no tiene el formato SERIE-NÚMERO.");
                    // Only vouchers of type 01 or 03 match. Any piece that fails aborts the whole
                    // batch before anything is emitted.
                    long? id = await c.Comprobantes.Where(c => c.Serie == p[0] && c.Correlativo == numero
                        && (c.Tipo == "01" || c.Tipo == "03")).Select(c => (long?)c.Id).FirstOrDefaultAsync();
                    if (id is null) throw new InvalidOperationException($"No existe el comprobante {pedazo}.");
                    ids.Add(id.Value);
                }
                ComprobanteRetencion r = await new ServicioRetenciones(c, Sesion.Configuracion)
                    .EmitirPercepcionAsync(ids, DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima()), observacion: null, usuarioId: Sesion.Usuario.Id);
                // Sending is started without awaiting, so the confirmation message appears right
                // away.
                _ = ServicioSunatSegundoPlano.ProcesarAhoraAsync();
                MessageBox.Show(v, $"Percepción {r.NumeroTexto}: percibido {ConfiguracionRegional.FormatearMonto(r.TotalImpuesto)}, " +
                    $"total a cobrar {ConfiguracionRegional.FormatearMonto(r.TotalNeto)}.", v.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                await RecargarAsync();
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(v, ex.Message, v.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        async Task EnviarAsync()
        {
            // This waits for the background processing to finish and shows its message, then
            // reloads to refresh the SUNAT status column.
            string m = await ServicioSunatSegundoPlano.ProcesarAhoraAsync();
            MessageBox.Show(v, m, "Envío a SUNAT");
            await RecargarAsync();
        }

        void Ver()
        {
            // With no row selected, nothing is shown.
            if (grid.SelectedItem is not Fila f) return;
            MessageBox.Show(v, $"{f.Tipo} {f.Numero}\n{f.Parte}\nDocumentos: {f.Documentos}\n" +
                $"Importe {f.Base:#,##0.00} · {f.Tipo} {f.Impuesto:#,##0.00} · Neto {f.Neto:#,##0.00}\n\n" +
                $"SUNAT: {f.Sunat}\n{f.Mensaje}", v.Title);
        }

        WrapPanel filtros = new() { Margin = new Thickness(0, 0, 0, 8) };
        filtros.Children.Add(new TextBlock { Text = "Desde ", VerticalAlignment = VerticalAlignment.Center });
        filtros.Children.Add(desde);
        filtros.Children.Add(new TextBlock { Text = "  hasta ", VerticalAlignment = VerticalAlignment.Center });
        filtros.Children.Add(hasta);
        filtros.Children.Add(new TextBlock { Text = "   ", VerticalAlignment = VerticalAlignment.Center });
        filtros.Children.Add(tipo);
        filtros.Children.Add(resumen);
        DockPanel.SetDock(filtros, Dock.Top);
        raiz.Children.Add(filtros);

        // The buttons mirror the shortcuts handled in PreviewKeyDown below.
        WrapPanel acciones = Piezas.BarraAcciones(
            Piezas.Accion("\uE710", "Nueva retención", async (_, _) => await NuevaAsync(), "INS", true),
            Piezas.Accion("\uE710", "Nueva percepción", async (_, _) => await PercepcionAsync(), "CTRL+P"),
            Piezas.Accion("\uE8A5", "Ver detalle", (_, _) => Ver(), "ENTER"),
            Piezas.Accion("\uE753", "Enviar a SUNAT ahora", async (_, _) => await EnviarAsync(), "F5"));
        DockPanel.SetDock(acciones, Dock.Bottom);
        raiz.Children.Add(acciones);
        // The grid is added last so the DockPanel gives it the remaining space.
        raiz.Children.Add(grid);
        v.Content = raiz;

        desde.SelectedDateChanged += async (_, _) => await RecargarAsync();
        hasta.SelectedDateChanged += async (_, _) => await RecargarAsync();
        // The IsLoaded guard skips reloads before the window is loaded, since Loaded performs the
        // first one.
        tipo.SelectionChanged += async (_, _) => { if (v.IsLoaded) await RecargarAsync(); };
        grid.MouseDoubleClick += (_, _) => Ver();
        // Handling keys at window level in the preview phase catches them before the focused
        // control does.
        v.PreviewKeyDown += async (_, e) =>
        {
            // Keys typed in a date picker's text box are left to that box, so Enter and the arrows
            // keep working while editing a date.
            if (e.OriginalSource is DatePickerTextBox) return;
            switch (e.Key)
            {
                case Key.Escape: e.Handled = true; v.Close(); break;
                case Key.Insert: e.Handled = true; await NuevaAsync(); break;
                case Key.P when Keyboard.Modifiers.HasFlag(ModifierKeys.Control):
                    e.Handled = true; await PercepcionAsync(); break;
                case Key.Return: e.Handled = true; Ver(); break;
                case Key.F5: e.Handled = true; await EnviarAsync(); break;
                // The arrows always move the grid selection, even when focus is on another
                // control.
                case Key.Down: e.Handled = true; Piezas.Mover(grid, 1); break;
                case Key.Up: e.Handled = true; Piezas.Mover(grid, -1); break;
            }
        };

        // The first load waits until the window is loaded.
        v.Loaded += async (_, _) => await RecargarAsync();
        v.ShowDialog();
        await Task.CompletedTask;
    }

    /// <summary>Una fila del listado (retención o percepción).</summary>
    public sealed record Fila(long Id, DateOnly Fecha, string Tipo, string Numero, string Parte,
        string Documentos, decimal Base, decimal Impuesto, decimal Neto, string Sunat, string Mensaje)
    {
        /// <summary>
        /// The date is placed at midnight.
        /// </summary>
        public DateTime FechaHora => Fecha.ToDateTime(TimeOnly.MinValue);
    }
}
