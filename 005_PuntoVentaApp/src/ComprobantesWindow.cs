/*
 * Shows the issued receipts in a WPF window built entirely in code, with their SUNAT status, the
 * day's summary counts and the state of the send queue. The constructor builds the header, the
 * grid and the action bar, then wires buttons and keys. Every action ends by calling CargarAsync,
 * which rebuilds both the counters and the grid from a fresh database context. A shared load
 * counter lets overlapping reloads from typing or filter changes discard stale results. Sending
 * and retrying both require the "sunat_reenviar" privilege.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App;

/// <summary>
/// Comprobantes emitidos y su estado con SUNAT: resumen del dia, cola de envio, filtros y acciones
/// sobre el comprobante seleccionado.
/// </summary>
public sealed class ComprobantesWindow : Window
{
    /// <summary>
    /// Display-ready row in which every column is already formatted text. Id is kept so the actions
    /// can reload the receipt, and EsProblema drives the red row style.
    /// </summary>
    private sealed record Fila(long Id, string Fecha, string Documento, string Numero, string Cliente,
        string Total, string Estado, string Mensaje, bool EsProblema);

    private readonly TextBlock _enviados, _pendientes, _rechazados, _cola;
    private readonly ComboBox _filtro;
    private readonly TextBox _busqueda;
    private readonly DataGrid _grid;
    /// <summary>
    /// Load generation counter. Each CargarAsync call increments it, and a call only writes to the
    /// screen if no newer call started while it was awaiting.
    /// </summary>
    private int _carga;

    public ComprobantesWindow()
    {
        Title = "Comprobantes y estado SUNAT";
        Style = (Style)Application.Current.FindResource("Ventana");
        Width = 1180;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        _enviados = Cifra();
        _pendientes = Cifra();
        _rechazados = Cifra();
        _cola = new TextBlock { Foreground = Ui.Recurso("TintaSuave"), TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(0, 8, 0, 0) };
        _filtro = new ComboBox { Width = 220, FontSize = 14 };
        _busqueda = new TextBox { FontSize = 15, Width = 260 };
        _grid = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Extended,
            HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            RowHeight = 30, FontSize = 14, Background = System.Windows.Media.Brushes.White,
            Margin = new Thickness(0, 10, 0, 0),
        };

        // A width of zero or less gives a star column that takes the leftover space. Only
        // "Detalle" uses 0, so it absorbs the remaining width of the grid.
        void Col(string e, string p, double w) => _grid.Columns.Add(new DataGridTextColumn
        {
            Header = e, Binding = new Binding(p),
            Width = w <= 0 ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(w)
        });
        Col("Fecha", nameof(Fila.Fecha), 130);
        Col("Documento", nameof(Fila.Documento), 110);
        Col("Número", nameof(Fila.Numero), 130);
        Col("Cliente", nameof(Fila.Cliente), 220);
        Col("Total", nameof(Fila.Total), 90);
        Col("Estado SUNAT", nameof(Fila.Estado), 190);
        Col("Detalle", nameof(Fila.Mensaje), 0);
        var estiloFila = new Style(typeof(DataGridRow));
        // Rows whose EsProblema is true (rejected or error) get the "Alerta" foreground. All other
        // rows keep the default colour.
        var problema = new DataTrigger { Binding = new Binding(nameof(Fila.EsProblema)), Value = true };
        problema.Setters.Add(new Setter(ForegroundProperty, Ui.Recurso("Alerta")));
        estiloFila.Triggers.Add(problema);
        _grid.RowStyle = estiloFila;

        // Cabecera: indicadores + cola de envio + filtros.
        var cabecera = new StackPanel();
        DockPanel.SetDock(cabecera, Dock.Top);
        cabecera.Children.Add(Ui.Titulo("Comprobantes y estado SUNAT"));
        var fila = new FilaIndicadores();
        fila.Agregar("Enviados hoy", _enviados, "Acento");
        fila.Agregar("Pendientes", _pendientes, "Tinta");
        fila.Agregar("Rechazados / con error", _rechazados, "Alerta");
        cabecera.Children.Add(fila.Panel);
        cabecera.Children.Add(_cola);
        var filtros = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // The position of each option matters: CargarAsync switches on SelectedIndex 1 to 4.
        // Reordering these strings changes which filter each one applies.
        foreach (var opcion in new[] { "Todos", "Pendientes", "Rechazados y con error",
                                       "Aceptados", "Notas de venta" })
            _filtro.Items.Add(opcion);
        // This runs before the SelectionChanged handler is attached further down, so setting the
        // default does not start a load during construction.
        _filtro.SelectedIndex = 0;
        filtros.Children.Add(new TextBlock { Text = "Mostrar: ", VerticalAlignment = VerticalAlignment.Center });
        filtros.Children.Add(_filtro);
        filtros.Children.Add(new TextBlock { Text = "   Buscar número o cliente: ",
                                             VerticalAlignment = VerticalAlignment.Center });
        filtros.Children.Add(_busqueda);
        var boton = new Button { Content = "F5 Enviar a SUNAT ahora", Margin = new Thickness(12, 0, 0, 0) };
        filtros.Children.Add(boton);
        cabecera.Children.Add(filtros);

        // Pie: acciones sobre el comprobante seleccionado.
        var acciones = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(acciones, Dock.Bottom);
        var ver = new Button { Content = "Enter Ver / reimprimir",
                               Style = (Style)Application.Current.FindResource("Primario"),
                               Margin = new Thickness(0, 0, 6, 0) };
        var whatsapp = new Button { Content = "Ctrl+W WhatsApp", Margin = new Thickness(0, 0, 6, 0) };
        var reintentar = new Button { Content = "F8 Reintentar envío", Margin = new Thickness(0, 0, 6, 0) };
        acciones.Children.Add(ver);
        acciones.Children.Add(whatsapp);
        acciones.Children.Add(reintentar);
        acciones.Children.Add(new TextBlock
        {
            Text = "   ↑ ↓ elegir · Esc cerrar", Foreground = Ui.Recurso("TintaSuave"),
            VerticalAlignment = VerticalAlignment.Center
        });

        // DockPanel fills its remaining space with the last child, so _grid must be added after
        // the header and footer to stretch between them.
        var raiz = new DockPanel { Margin = new Thickness(18) };
        raiz.Children.Add(cabecera);
        raiz.Children.Add(acciones);
        raiz.Children.Add(_grid);
        Content = raiz;

        // Each keystroke in the search box starts a new load. Earlier loads still running are
        // discarded through the _carga check.
        _filtro.SelectionChanged += async (_, _) => await CargarAsync();
        _busqueda.TextChanged += async (_, _) => await CargarAsync();
        boton.Click += async (_, _) => await ProcesarAsync();
        ver.Click += async (_, _) => await VerAsync();
        whatsapp.Click += async (_, _) => await WhatsAppAsync();
        reintentar.Click += async (_, _) => await ReintentarAsync();
        _grid.MouseDoubleClick += async (_, _) => await VerAsync();
        // PreviewKeyDown fires at window level before the focused search box sees the key. That
        // lets Enter, Up and Down drive the grid while the user is typing, and Handled stops the
        // box from also acting on them.
        PreviewKeyDown += async (_, e) =>
        {
            var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            switch (e.Key)
            {
                case Key.Escape: e.Handled = true; Close(); break;
                case Key.Enter: e.Handled = true; await VerAsync(); break;
                case Key.F5: e.Handled = true; await ProcesarAsync(); break;
                case Key.F8: e.Handled = true; await ReintentarAsync(); break;
                // Only Ctrl+W is intercepted; a plain W still reaches the search box as text.
                case Key.W when ctrl: e.Handled = true; await WhatsAppAsync(); break;
                case Key.Down: e.Handled = true; Mover(1); break;
                case Key.Up: e.Handled = true; Mover(-1); break;
            }
        };

        // The first load waits for Loaded so the window is shown before the database query runs.
        Loaded += async (_, _) =>
        {
            _busqueda.Focus();
            await CargarAsync();
        };
    }

    private static TextBlock Cifra() => new() { FontSize = 40, FontWeight = FontWeights.Bold };

    /// <summary>
    /// Clamps to valid rows. For example, with no selection (-1) and delta -1 it clamps to 0, and
    /// on the last row a further +1 stays put. An empty grid is skipped because the upper bound
    /// would be -1.
    /// </summary>
    private void Mover(int delta)
    {
        if (_grid.Items.Count == 0) { return; }
        _grid.SelectedIndex = Math.Clamp(_grid.SelectedIndex + delta, 0, _grid.Items.Count - 1);
        _grid.ScrollIntoView(_grid.SelectedItem);
    }

    private async Task CargarAsync()
    {
        // Captures this call's generation before any await so it can be compared afterwards.
        var carga = ++_carga;
        await using var db = Sesion.NuevoContexto();
        var resumen = await new ServicioEmisionElectronica(db, Sesion.Configuracion).EstadoAsync();
        // A newer load started while the summary was computed, so this one stops without touching
        // the screen.
        if (carga != _carga) { return; }
        _enviados.Text = resumen.EnviadosHoy.ToString();
        _pendientes.Text = resumen.Pendientes.ToString();
        _rechazados.Text = resumen.Rechazados.ToString();
        // With e-invoicing off, the text explains that receipts stay pending. In both cases it
        // appends the warning for items pending over 24 hours and the last background queue pass,
        // showing "—" if none has run.
        _cola.Text = (Sesion.Configuracion.FacturacionElectronicaActiva
            ? $"Ambiente: {(Sesion.Configuracion.EsProduccion ? "PRODUCCIÓN" : "BETA (pruebas)")} · " +
              $"Resúmenes en curso: {resumen.ResumenesPendientes}"
            : "La facturación electrónica está DESACTIVADA: los comprobantes se guardan como pendientes y " +
              "se enviarán al activarla.")
            + (resumen.PendientesMas24h > 0
                ? $" · ⚠ {resumen.PendientesMas24h} pendiente(s) de más de 24 horas." : "")
            + $"\nÚltima pasada de la cola: {ServicioSunatSegundoPlano.UltimaEjecucion?.ToString("HH:mm:ss") ?? "—"}"
            + $" · {ServicioSunatSegundoPlano.UltimoResultado}";

        // Rows are only read, so tracking is off. Venta is included because the Total column comes
        // from the sale, not from the receipt.
        var q = db.Comprobantes.AsNoTracking().Include(c => c.Venta).AsQueryable();
        q = _filtro.SelectedIndex switch
        {
            1 => q.Where(c => c.EstadoSunat == "pendiente" || c.EstadoSunat == "enviado"),
            2 => q.Where(c => c.EstadoSunat == "rechazado" || c.EstadoSunat == "error"),
            3 => q.Where(c => c.EstadoSunat == "aceptado" || c.EstadoSunat == "observado"),
            4 => q.Where(c => c.Tipo == "NV"),
            _ => q,
        };
        // Text such as "F001-123" splits into series "F001" and correlative 123 and matches that
        // exact receipt. Without exactly one hyphen and a numeric second part, numero stays null
        // and only the client name or document number can match.
        var texto = _busqueda.Text.Trim().ToUpperInvariant();
        if (texto.Length > 0)
        {
            var partes = texto.Split('-');
            var numero = partes.Length == 2 && long.TryParse(partes[1], out var n) ? n : (long?)null;
            q = q.Where(c => (c.ClienteNombre != null && c.ClienteNombre.Contains(texto))
                || c.ClienteNumDoc == texto
                || (numero != null && c.Serie == partes[0] && c.Correlativo == numero));
        }

        // Newest first by Id and capped at 300 rows, so older receipts only appear through the
        // filters or the search.
        var filas = await q.OrderByDescending(c => c.Id).Take(300).ToListAsync();
        // Checked again because the query itself awaited and a newer load may have started.
        if (carga != _carga) { return; }
        // The number is zero-padded to eight digits, so series F001 with correlative 123 shows as
        // "F001-00000123". A missing client becomes "Consumidor final", and a missing sale shows a
        // total of 0. A response code, when present, is prefixed in brackets to the message.
        _grid.ItemsSource = filas.Select(c => new Fila(c.Id,
            c.FechaEmision.ToString("dd/MM/yyyy HH:mm", ConfiguracionRegional.Cultura),
            c.Tipo switch { "01" => "Factura",
                            "03" => "Boleta",
                            "NV" => "Nota de venta", _ => c.Tipo },
            $"{c.Serie}-{c.Correlativo:D8}", c.ClienteNombre ?? "Consumidor final",
            Numeros.Monto(c.Venta?.Total ?? 0), EstadoSunat.Nombre(c.EstadoSunat),
            (c.CodigoRespuesta == null ? "" : $"[{c.CodigoRespuesta}] ") + c.MensajeRespuesta,
            c.EstadoSunat == "rechazado" || c.EstadoSunat == "error")).ToList();
        // Selects the first row when none is selected, so Enter, F8 and Ctrl+W work at once
        // without first pressing an arrow.
        if (_grid.Items.Count > 0 && _grid.SelectedIndex < 0) { _grid.SelectedIndex = 0; }
    }

    /// <summary>
    /// Null when no row is selected; each action then does nothing for the receipt itself.
    /// </summary>
    private long? Seleccion => (_grid.SelectedItem as Fila)?.Id;

    /// <summary>
    /// Reloads even when nothing was selected, so the status shown reflects any change made from
    /// the ticket dialog.
    /// </summary>
    private async Task VerAsync()
    {
        if (Seleccion is { } id) { await VistaTicketDialog.MostrarAsync(this, id); }
        await CargarAsync();
    }

    // Entrega del comprobante seleccionado por WhatsApp.
    private async Task WhatsAppAsync()
    {
        if (Seleccion is { } id) { await Comprobantes.EnviarWhatsAppAsync(this, id); }
    }

    /// <summary>
    /// The finally block restores the cursor if the queue pass throws. In that case the exception
    /// propagates and the reload is skipped.
    /// </summary>
    private async Task ProcesarAsync()
    {
        if (!Sesion.Puede("sunat_reenviar"))
        {
            MessageBox.Show(this, "No tiene privilegio para enviar a SUNAT.", Title);
            return;
        }
        Cursor = Cursors.Wait;
        try
        {
            // Runs one pass of the background send queue immediately and returns a text summary,
            // which is shown as-is.
            var pasada = await ServicioSunatSegundoPlano.ProcesarAhoraAsync();
            MessageBox.Show(this, pasada, "Envío a SUNAT", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            Cursor = null;
        }
        await CargarAsync();
    }

    /// <summary>
    /// Retries one receipt: the emission service resets it for sending, then
    /// Comprobantes.FirmarAsync is called for the same id while the context is still open. Only
    /// InvalidOperationException is caught and shown as a warning; other exceptions propagate
    /// before the reload.
    /// </summary>
    private async Task ReintentarAsync()
    {
        if (Seleccion is not { } id) { return; }
        if (!Sesion.Puede("sunat_reenviar"))
        {
            MessageBox.Show(this, "No tiene privilegio para reintentar envíos.", Title);
            return;
        }
        try
        {
            await using (var db = Sesion.NuevoContexto())
            {
                await new ServicioEmisionElectronica(db, Sesion.Configuracion)
                    .ReintentarAsync(id, Sesion.Usuario.Id);
                await Comprobantes.FirmarAsync(id);
            }
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        await CargarAsync();
    }

    /// <summary>Indicadores horizontales de igual ancho.</summary>
    private sealed class FilaIndicadores
    {
        /// <summary>
        /// Three columns, matching the three Agregar calls in the constructor, so every box gets an
        /// equal third of the width.
        /// </summary>
        public System.Windows.Controls.Primitives.UniformGrid Panel { get; } = new()
        {
            Columns = 3, Margin = new Thickness(0, 4, 0, 0)
        };

        /// <summary>
        /// Puts the caller's TextBlock instance itself inside the box and recolours it. The window
        /// keeps that same reference, so later writes to its Text appear in the box.
        /// </summary>
        public void Agregar(string etiqueta, TextBlock cifra, string color)
        {
            cifra.Foreground = Ui.Recurso(color);
            var caja = new Border
            {
                Background = System.Windows.Media.Brushes.White, BorderBrush = Ui.Recurso("Borde"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16, 10, 16, 10), Margin = new Thickness(0, 0, 10, 0),
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = etiqueta, Foreground = Ui.Recurso("TintaSuave") },
                        cifra,
                    }
                }
            };
            Panel.Children.Add(caja);
        }
    }
}
