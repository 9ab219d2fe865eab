/*
 * Lists the electronic dispatch guides (guías de remisión) issued in a date range and lets the
 * user create, view, send and correct them. The constructor builds a header band, an action bar,
 * date filters with a status notice, and a grid whose rows are tinted by their SUNAT status code.
 * Each load opens a fresh data context, asks ServicioGuiasRemision for the range, flattens each
 * guide into a Fila record and restores the earlier selection. The actions open dialogs and then
 * reload the grid, except when a new-guide dialog is cancelled or a correction is refused. Actions
 * that create or correct guides first check the "vender" permission.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;
using PuntoVenta.Sunat;

namespace PuntoVenta.App.Modulos;

public sealed class GuiasModulo : UserControl, IModulo
{
    private const string ColorModulo = "#155C7A";

    private readonly DataGrid _grid;
    private readonly DatePicker _desde = new() { Width = 130 };
    private readonly DatePicker _hasta = new() { Width = 130 };
    private readonly TextBlock _aviso;

    public GuiasModulo()
    {
        _grid = Piezas.Tabla(30, 14);
        _aviso = new TextBlock
        {
            Foreground = Ui.Recurso("TintaSuave"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };

        var raiz = new DockPanel();
        var banda = Piezas.Banda("GUÍAS DE REMISIÓN ELECTRÓNICAS", ColorModulo, out _);
        DockPanel.SetDock(banda, Dock.Top);
        raiz.Children.Add(banda);

        var acciones = Piezas.BarraAcciones(
            Piezas.Accion("\uE710", "Nueva guía", async (_, _) => await NuevaAsync("09"), "INS", primario: true),
            Piezas.Accion("\uE898", "Guía transportista", async (_, _) => await NuevaAsync("31"), "CTRL+T"),
            Piezas.Accion("\uE8A5", "Desde una venta", async (_, _) => await DesdeVentaAsync(), "CTRL+V"),
            Piezas.Accion("\uE749", "Ver / imprimir", async (_, _) => await VerAsync(), "ENTER"),
            Piezas.Accion("\uE753", "Enviar / consultar SUNAT", async (_, _) => await EnviarAsync(), "F5"),
            Piezas.Accion("\uE70F", "Corregir y reenviar", async (_, _) => await CorregirAsync()));
        DockPanel.SetDock(acciones, Dock.Top);
        raiz.Children.Add(acciones);

        // The default filter is a 30-day window ending on today's date in Lima local time.
        var hoy = ConfiguracionRegional.AhoraLima().Date;
        _desde.SelectedDate = hoy.AddDays(-30);
        _hasta.SelectedDate = hoy;
        var fechas = new DockPanel { Margin = new Thickness(14, 0, 14, 8) };
        var filtros = new StackPanel { Orientation = Orientation.Horizontal };
        filtros.Children.Add(new TextBlock { Text = "Desde ", VerticalAlignment = VerticalAlignment.Center });
        filtros.Children.Add(_desde);
        filtros.Children.Add(new TextBlock { Text = "  hasta ", VerticalAlignment = VerticalAlignment.Center });
        filtros.Children.Add(_hasta);
        DockPanel.SetDock(filtros, Dock.Left);
        fechas.Children.Add(filtros);
        fechas.Children.Add(_aviso);
        DockPanel.SetDock(fechas, Dock.Top);
        raiz.Children.Add(fechas);

        Piezas.Columna(_grid, "Número", nameof(Fila.Numero), 125, negrita: true);
        Piezas.Columna(_grid, "Emisión", nameof(Fila.Fecha), 120);
        Piezas.Columna(_grid, "Destinatario", nameof(Fila.Destinatario), 0);
        Piezas.Columna(_grid, "Motivo", nameof(Fila.Motivo), 120);
        Piezas.Columna(_grid, "Llegada", nameof(Fila.Llegada), 170);
        Piezas.Columna(_grid, "Comprobante", nameof(Fila.Comprobante), 115);
        Piezas.Columna(_grid, "SUNAT", nameof(Fila.Estado), 120, negrita: true);
        Piezas.Columna(_grid, "Respuesta", nameof(Fila.Mensaje), 150);
        // The row style is based on the application's shared DataGridRow style, so the common look
        // is kept. The triggers match the raw EstadoCodigo rather than the display name. Rows
        // whose code is "rechazado" or "error" get a red tint, rows with "observado" get a yellow
        // tint, and all other rows keep the base background.
        var estilo = new Style(typeof(DataGridRow), (Style)System.Windows.Application.Current.FindResource(typeof(DataGridRow)));
        foreach (var (codigo, color) in new[] { ("rechazado", "#FADEDA"), ("error", "#FADEDA"), ("observado", "#FBEED2") })
        {
            var disparador = new DataTrigger { Binding = new System.Windows.Data.Binding(nameof(Fila.EstadoCodigo)), Value = codigo };
            disparador.Setters.Add(new Setter(Control.BackgroundProperty, Piezas.Color(color)));
            estilo.Triggers.Add(disparador);
        }
        _grid.RowStyle = estilo;
        raiz.Children.Add(new Border { Margin = new Thickness(14, 0, 14, 14), Child = _grid });
        Content = raiz;

        // Changing either date runs a full reload with the new range.
        _desde.SelectedDateChanged += async (_, _) => await CargarAsync();
        _hasta.SelectedDateChanged += async (_, _) => await CargarAsync();
        // Double-clicking a row does the same as Enter: it opens the selected guide.
        _grid.MouseDoubleClick += async (_, _) => await VerAsync();
    }

    public string Titulo => "Guías";
    /// <summary>
    /// The window that hosts this control becomes the owner of every dialog and message box. The
    /// null-forgiving operator assumes the control is already inside a window when an action runs.
    /// </summary>
    private Window Dueño => Window.GetWindow(this)!;
    public Task AlMostrarAsync() => CargarAsync();

    // Nombre legible del motivo de traslado a partir del código SUNAT
    // guardado en la guía; las guías de transportista muestran al remitente.
    internal static string NombreMotivo(GuiaRemision g)
    {
        // Carrier guides show the sender's name when there is one. For other guides, the text from
        // index 3 onward of the catalogue name is shown. If the name is null or three characters
        // or fewer, the raw code is shown instead, so a name of exactly "abc" yields the code.
        if (g.EsTransportista)
        {
            return "Transportista" + (g.RemitenteNombre is null ? "" : " · rem. " + g.RemitenteNombre);
        }
        var nombre = MotivoTraslado.Nombre(g.Motivo);
        return nombre is null || nombre.Length <= 3 ? g.Motivo : nombre[3..];
    }

    /// <summary>
    /// Returns true when the key was handled. Insert, Enter and F5 act whatever the modifiers are,
    /// while V and T need Ctrl. Correction has no shortcut. Up and Down move the grid selection
    /// without the grid needing focus.
    /// </summary>
    public async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
    {
        bool ctrl = mod.HasFlag(ModifierKeys.Control);
        switch (tecla)
        {
            case Key.Insert: await NuevaAsync("09"); return true;
            case Key.V when ctrl: await DesdeVentaAsync(); return true;
            case Key.T when ctrl: await NuevaAsync("31"); return true;
            case Key.Enter: await VerAsync(); return true;
            case Key.F5: await EnviarAsync(); return true;
            case Key.Up: Piezas.Mover(_grid, -1); return true;
            case Key.Down: Piezas.Mover(_grid, 1); return true;
        }
        return false;
    }

    /// <summary>
    /// This is null when nothing is selected or when the selected item is not a Fila.
    /// </summary>
    private long? Seleccion => (_grid.SelectedItem as Fila)?.Id;

    private async Task CargarAsync()
    {
        // The selected id is saved before ItemsSource is replaced, so the same guide can be
        // selected again after the reload.
        var anterior = Seleccion;
        await using var db = Sesion.NuevoContexto();
        var servicio = new ServicioGuiasRemision(db, Sesion.Configuracion);
        // An empty date picker falls back to DateTime.Today, which is the machine's local date
        // rather than Lima time.
        var lista = (await servicio.ListarAsync(
                DateOnly.FromDateTime(_desde.SelectedDate ?? DateTime.Today),
                DateOnly.FromDateTime(_hasta.SelectedDate ?? DateTime.Today)))
            .Select(g => new Fila(
                g.Id,
                g.NumeroTexto,
                g.FechaEmision.ToString("dd/MM/yy HH:mm", ConfiguracionRegional.Cultura),
                $"{g.DestinatarioNombre} ({g.DestinatarioNumDoc})",
                NombreMotivo(g),
                g.LlegadaDireccion,
                g.Comprobante is null ? "" : $"{g.Comprobante.Serie}-{g.Comprobante.Correlativo}",
                EstadoSunat.Nombre(g.EstadoSunat),
                g.MensajeRespuesta ?? "",
                g.EstadoSunat))
            .ToList();
        _grid.ItemsSource = lista;
        if (lista.Count > 0)
        {
            // FindIndex returns -1 when the earlier guide is not in the new list or there was no
            // selection. Math.Max turns -1 into 0, so the first row is selected.
            _grid.SelectedIndex = Math.Max(0, lista.FindIndex(f => f.Id == anterior));
        }
        // The warning replaces the count when electronic invoicing is off or the service reports
        // that the API is not configured.
        _aviso.Text = !Sesion.Configuracion.FacturacionElectronicaActiva || !servicio.ApiConfigurada
            ? "⚠ Las guías se emiten y numeran, pero no se envían: active la facturación electrónica y registre el client_id y client_secret en Configuración → SUNAT."
            : $"{lista.Count} guía(s). Las pendientes se envían solas cada minuto.";
    }

    /// <summary>
    /// Shows a message and returns false when the user lacks the "vender" permission.
    /// </summary>
    private bool PuedeEmitir()
    {
        if (!Sesion.Puede("vender"))
        {
            MessageBox.Show(Dueño, "Su usuario no puede emitir guías.", Titulo);
            return false;
        }
        return true;
    }

    /// <summary>
    /// A null result from the dialog means it was cancelled, and the grid is not reloaded. The
    /// context is disposed before CargarAsync, which opens its own.
    /// </summary>
    private async Task NuevaAsync(string tipo = "09")
    {
        if (!PuedeEmitir())
        {
            return;
        }
        await using (var db = Sesion.NuevoContexto())
        {
            var borrador = new ServicioGuiasRemision(db, Sesion.Configuracion).NuevoBorrador(tipo);
            if (await GuiaRemisionDialog.MostrarAsync(Dueño, borrador) is null)
            {
                return;
            }
        }
        await CargarAsync();
    }

    private async Task DesdeVentaAsync()
    {
        if (!PuedeEmitir())
        {
            return;
        }
        var ingresado = TextoDialog.Pedir(Dueño, "Guía desde una venta",
            "Número del comprobante (ej. F001-45, B001-120 o NV01-8):");
        if (ingresado is null)
        {
            return;
        }
        // The input is trimmed, upper-cased and split on hyphens, and exactly two parts are
        // required. For example, "f001-45" gives serie "F001" and correlativo 45, and "F001-0045"
        // also parses to 45. "F001-45-2" has three parts and is rejected.
        var partes = ingresado.Trim().ToUpperInvariant().Split('-');
        if (partes.Length != 2 || !long.TryParse(partes[1], out var correlativo))
        {
            MessageBox.Show(Dueño, "Escriba serie y número separados por guion.", Titulo);
            return;
        }
        // El id se obtiene sin dejar abierto el contexto mientras se espera al
        // usuario en el diálogo, que abre el suyo propio.
        long? id;
        await using (var db = Sesion.NuevoContexto())
        {
            // Vouchers of type "07" are excluded, and the first remaining match is taken. The
            // query runs synchronously.
            id = db.Comprobantes
                .Where(c => c.Serie == partes[0] && c.Correlativo == correlativo && c.Tipo != "07")
                .Select(c => (long?)c.Id)
                .FirstOrDefault();
        }
        if (id is null)
        {
            MessageBox.Show(Dueño, $"No se encontró el comprobante {ingresado}.", Titulo);
            return;
        }
        // The grid is reloaded whatever the dialog did.
        await GuiaRemisionDialog.DesdeComprobanteAsync(Dueño, id.Value);
        await CargarAsync();
    }

    private async Task VerAsync()
    {
        if (Seleccion is not { } id)
        {
            return;
        }
        // Reloads when the view dialog returns so the row shows the current stored data.
        await GuiaVistaDialog.MostrarAsync(Dueño, id);
        await CargarAsync();
    }

    private async Task EnviarAsync()
    {
        if (Seleccion is not { } id)
        {
            return;
        }
        // The text returned by the send call is shown to the user unchanged before the reload.
        var resultado = await GuiaRemisionDialog.EnviarAhoraAsync(id);
        MessageBox.Show(Dueño, resultado, Titulo);
        await CargarAsync();
    }

    private async Task CorregirAsync()
    {
        // The selection is checked before the permission, so with no row selected no permission
        // message appears.
        if (Seleccion is not { } id || !PuedeEmitir())
        {
            return;
        }
        await using (var db = Sesion.NuevoContexto())
        {
            var servicio = new ServicioGuiasRemision(db, Sesion.Configuracion);
            var guia = await servicio.ObtenerAsync(id);
            // SUNAT rechazada en firme no acepta un segundo intento para la misma
            // guía: hay que numerar una nueva con los datos corregidos.
            if (guia.EstadoSunat is not ("error" or "pendiente") || guia.Cdr is not null)
            {
                // Correction is allowed only for guides in "error" or "pendiente" with no CDR
                // stored. A rejected guide gets its own message, and every other case gets the
                // general refusal.
                MessageBox.Show(Dueño, guia.EstadoSunat == "rechazado"
                    ? "SUNAT rechazó esta guía: emita una nueva con los datos corregidos."
                    : "Solo se corrigen guías pendientes o con error que SUNAT aún no registró.", Titulo);
                return;
            }
            // The stored guide is turned into a draft and its id is passed along with it. Unlike
            // DesdeVentaAsync, this context stays open while the dialog runs.
            await GuiaRemisionDialog.MostrarAsync(Dueño, servicio.ABorrador(guia), id);
        }
        await CargarAsync();
    }

    /// <summary>
    /// Holds display-ready strings for the grid. Estado is the readable status name, while
    /// EstadoCodigo keeps the raw code the row triggers compare against. Id is used to restore the
    /// selection.
    /// </summary>
    private sealed record Fila(long Id, string Numero, string Fecha, string Destinatario, string Motivo, string Llegada,
        string Comprobante, string Estado, string Mensaje, string EstadoCodigo);
}
