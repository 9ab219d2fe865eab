/*
 * A WPF control for the hotel screen. It shows a header band and a toolbar, then swaps its content
 * area between three views: the room rack grouped by floor, the pending reservations and the room
 * list. _vista remembers which view is current, so any action or dialog can reload that same view
 * with fresh data. Each view and each action opens its own short-lived database context through
 * Sesion and wraps it in ServicioHotel. Payment is never taken here: charges are handed to the
 * main window's sales cart.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Hotel: plano de habitaciones (rack por color), reservas, check-in con
/// documento, consumos a la habitación y cobro via el carrito de Ventas.
/// </summary>
public sealed class HotelModulo : UserControl, IModulo
{
    /// <summary>
    /// Also used as the caption of every message box the module shows.
    /// </summary>
    public string Titulo => "Hotel";

    /// <summary>Ventana dueña.</summary>
    private Window Dueño => Window.GetWindow(this)!;

    private readonly ContentControl _contenido = new() { Margin = new Thickness(14, 4, 14, 14) };
    /// <summary>
    /// Loader of the current view. It starts as the rack, is replaced only by Mostrar, and is
    /// re-invoked after actions to refresh the screen.
    /// </summary>
    private Func<Task> _vista;

    public HotelModulo()
    {
        _vista = RackAsync;

        DockPanel raiz = new();
        Border banda = Piezas.Banda("HOTEL", "#155C7A", out TextBlock _, null);
        DockPanel.SetDock(banda, Dock.Top);
        raiz.Children.Add(banda);

        // Each button goes through Mostrar so the choice is remembered; the shortcut texts match
        // the keys handled in TeclaAsync.
        WrapPanel barra = Piezas.BarraAcciones(
            Piezas.Accion("\uE8F1", "Rack de habitaciones", async (_, _) => await Mostrar(RackAsync), "ALT+1", true),
            Piezas.Accion("\uE823", "Reservas", async (_, _) => await Mostrar(ReservasAsync), "ALT+2"),
            Piezas.Accion("\uE713", "Habitaciones", async (_, _) => await Mostrar(HabitacionesAsync), "ALT+3"));
        DockPanel.SetDock(barra, Dock.Top);
        raiz.Children.Add(barra);

        raiz.Children.Add(_contenido);
        Content = raiz;
    }

    /// <summary>
    /// Re-runs the last chosen view each time the module is shown, so data is always reloaded from
    /// the database rather than kept.
    /// </summary>
    public Task AlMostrarAsync() => _vista();

    /// <summary>
    /// Returns true only for Alt with 1, 2 or 3 (top row or numeric keypad); any other key is left
    /// to the caller.
    /// </summary>
    public async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
    {
        if (!mod.HasFlag(ModifierKeys.Alt))
        {
            return false;
        }
        Func<Task>? vista = tecla switch
        {
            Key.D1 or Key.NumPad1 => RackAsync,
            Key.D2 or Key.NumPad2 => ReservasAsync,
            Key.D3 or Key.NumPad3 => HabitacionesAsync,
            _ => null,
        };
        if (vista is null)
        {
            return false;
        }
        await Mostrar(vista);
        return true;
    }

    private async Task Mostrar(Func<Task> vista)
    {
        // Stored before loading, so the next refresh repeats this view.
        _vista = vista;
        await vista();
    }

    /// <summary>
    /// Runs one service action in its own context, disposed before the refresh. Only
    /// InvalidOperationException is caught and shown as a warning; after success or a handled
    /// failure the current view is reloaded, so the screen matches the database either way.
    /// </summary>
    private async Task Intentar(Func<ServicioHotel, Task> accion)
    {
        try
        {
            await using PuntoVentaDbContext db = Sesion.NuevoContexto();
            await accion(new ServicioHotel(db));
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(Dueño, ex.Message, Titulo, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        await _vista();
    }

    // ---------------- Rack ----------------

    private async Task RackAsync()
    {
        await using PuntoVentaDbContext db = Sesion.NuevoContexto();
        List<EstadoRack> rack = await new ServicioHotel(db).RackAsync();
        // Today is taken from Lima time, not the machine clock; it drives arrival and departure
        // counts and the overdue colouring.
        DateOnly hoy = DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima());

        StackPanel panel = new();
        // Occupied rooms are counted by having a current stay, not by the "ocupada" state. Lifted
        // comparisons on a null stay are false, so only rooms with a stay count as departures.
        // Departures use <= hoy, so overdue stays are included. Example: a stay due out yesterday
        // adds 1 to "salidas hoy".
        TextBlock resumen = new()
        {
            FontSize = 15,
            Foreground = Ui.Recurso("TintaSecundaria"),
            Margin = new Thickness(0, 0, 0, 8),
            Text = rack.Count == 0
                ? "Registre sus habitaciones en \"Habitaciones\" (Alt+3)."
                : $"{rack.Count(r => r.Habitacion.Estado == "disponible")} disponibles · "
                  + $"{rack.Count(r => r.Actual is not null)} ocupadas · "
                  + $"{rack.Count(r => r.Habitacion.Estado == "limpieza")} en limpieza · "
                  + $"{rack.Count(r => r.ProximaReserva?.FechaIngresoPrevista == hoy)} llegadas hoy · "
                  + $"{rack.Count(r => r.Actual?.FechaSalidaPrevista <= hoy)} salidas hoy",
        };
        panel.Children.Add(resumen);

        // GroupBy keeps first-appearance order, so floors and the rooms within each floor follow
        // the order returned by RackAsync.
        foreach (IGrouping<int, EstadoRack> piso in rack.GroupBy(r => r.Habitacion.Piso))
        {
            panel.Children.Add(new TextBlock
            {
                Text = $"PISO {piso.Key}",
                Style = (Style)Application.Current.FindResource("Etiqueta"),
                Margin = new Thickness(2, 8, 0, 6),
            });
            WrapPanel fila = new();
            foreach (EstadoRack estado in piso)
            {
                fila.Children.Add(FichaHabitacion(estado, hoy));
            }
            panel.Children.Add(fila);
        }

        _contenido.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private Button FichaHabitacion(EstadoRack r, DateOnly hoy)
    {
        // Maps the state text to background, border and text colours. Any state not listed,
        // including "disponible", gets white with a green label.
        Habitacion h = r.Habitacion;
        (string fondo, string borde, string tinta) = h.Estado switch
        {
            "ocupada" => ("#E3F0F5", "#1A7699", "#155C7A"),
            "limpieza" => ("#FBF1DE", "#B4750E", "#8A5A0B"),
            "mantenimiento" => ("#FBE7E5", "#C4362A", "#9B2A21"),
            _ => ("#FFFFFF", "#DCE3EA", "#177A45"),
        };

        StackPanel w = new() { Margin = new Thickness(10, 6, 10, 6) };
        w.Children.Add(new TextBlock
        {
            Text = $"{h.Numero} · {h.Tipo}",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
        });
        w.Children.Add(new TextBlock
        {
            Text = EstadoHabitacion.Nombre(h.Estado),
            FontSize = 12,
            Foreground = Piezas.Color(tinta),
            Margin = new Thickness(0, 2, 0, 4),
        });

        // With a current stay the card shows the guest, the expected departure and the balance. A
        // total above zero reads as owed; otherwise it reads "al día". The departure line turns to
        // the danger colour once the date is today or past.
        if (r.Actual is { } activa)
        {
            PendienteEstadia pendiente = ServicioHotel.Pendiente(activa, previstas: false);
            w.Children.Add(new TextBlock { Text = activa.HuespedNombre, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis });
            w.Children.Add(new TextBlock
            {
                Text = $"Sale {activa.FechaSalidaPrevista:dd/MM}"
                       + (pendiente.Total > 0 ? " · debe " + ConfiguracionRegional.FormatearMonto(pendiente.Total) : " · al día"),
                FontSize = 12,
                Foreground = activa.FechaSalidaPrevista <= hoy ? Ui.Recurso("Peligro") : Ui.Recurso("TintaSuave"),
            });
        }
        else
        {
            // A free room shows its nightly rate and, if one exists, its next reservation.
            w.Children.Add(new TextBlock { Text = ConfiguracionRegional.FormatearMonto(h.TarifaNoche) + " / noche", FontSize = 13 });
            if (r.ProximaReserva is { } reserva)
            {
                w.Children.Add(new TextBlock
                {
                    Text = $"Reserva {reserva.FechaIngresoPrevista:dd/MM}: {reserva.HuespedNombre}",
                    FontSize = 12,
                    Foreground = Ui.Recurso("AtencionTexto"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
            }
        }

        Button ficha = new()
        {
            Content = w,
            Width = 196,
            Height = 118,
            Margin = new Thickness(0, 0, 10, 10),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Top,
            Background = Piezas.Color(fondo),
            BorderBrush = Piezas.Color(borde),
            BorderThickness = new Thickness(h.Estado == "disponible" ? 1 : 2),
        };
        // The handler captures this load's EstadoRack snapshot, so the actions work on the data as
        // it was when the rack was drawn.
        ficha.Click += async (_, _) => await AccionesHabitacionAsync(r);
        return ficha;
    }

    /// <summary>Acciones según el estado: check-in, consumo, cobro,
    /// check-out, reservar o marcar limpia/mantenimiento.</summary>
    private async Task AccionesHabitacionAsync(EstadoRack r)
    {
        Habitacion h = r.Habitacion;
        // Pairs of label and action. The list order is the display order, and the selected index
        // maps back to the action.
        var acciones = new List<(string, Func<Task>)>();
        if (r.Actual is { } e)
        {
            acciones.Add(("Cargar consumo a la habitación", () => ConsumoAsync(e)));
            acciones.Add(("Cobrar lo pendiente (noches hasta hoy y consumos)", () => CobrarAsync(e.Id, false)));
            acciones.Add(("Cobrar por adelantado todas las noches previstas", () => CobrarAsync(e.Id, true)));
            acciones.Add(("Check-out (salida)", () => CheckOutAsync(e, h)));
        }
        else
        {
            // Walk-in check-in is offered only when the room is available and has no current stay.
            if (h.Estado == "disponible")
            {
                acciones.Add(("Check-in sin reserva (huésped llega ahora)", () => ReservarAsync(h, true)));
            }
            // Reservation check-in is offered from the planned date onward, so late arrivals still
            // qualify, but only for an available room.
            if (r.ProximaReserva is { } reserva
                && reserva.FechaIngresoPrevista <= DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima())
                && h.Estado == "disponible")
            {
                acciones.Add(("Check-in de la reserva de " + reserva.HuespedNombre,
                    () => Intentar(s => s.CheckInAsync(reserva.Id))));
            }
            acciones.Add(("Nueva reserva", () => ReservarAsync(h, false)));
            // The two state changes exclude each other. Any non-available state can be marked
            // available, and only an available room can go to maintenance. Example: a room in
            // cleaning with no stay shows "Nueva reserva" and "Marcar disponible".
            if (h.Estado != "disponible")
            {
                acciones.Add(("Marcar disponible (limpia)", () => Intentar(s => s.CambiarEstadoHabitacionAsync(h.Id, "disponible"))));
            }
            if (h.Estado == "disponible")
            {
                acciones.Add(("Poner en mantenimiento", () => Intentar(s => s.CambiarEstadoHabitacionAsync(h.Id, "mantenimiento"))));
            }
        }

        Window v = Ui.Ventana(Dueño, "Habitación " + h.Numero, 460);
        ListBox lista = new()
        {
            ItemsSource = acciones.Select(o => o.Item1).ToList(),
            FontSize = 15,
            Margin = new Thickness(20),
            MinHeight = 160,
        };
        // Stays -1 unless Aceptar found a selection. DialogResult is set to true only in that
        // case, so the index used after the dialog is always valid.
        int elegido = -1;
        void Aceptar()
        {
            elegido = lista.SelectedIndex;
            if (elegido >= 0)
            {
                v.DialogResult = true;
            }
        }
        v.Content = lista;
        lista.MouseDoubleClick += (_, _) => Aceptar();
        // Handled at window level in the preview phase so Enter and Escape are caught before the
        // ListBox reacts to them.
        v.PreviewKeyDown += (_, ev) =>
        {
            if (ev.Key == Key.Enter)
            {
                ev.Handled = true;
                Aceptar();
            }
            else if (ev.Key == Key.Escape)
            {
                ev.Handled = true;
                v.DialogResult = false;
            }
        };
        // Preselects the first entry so pressing Enter immediately picks it.
        v.Loaded += (_, _) => { lista.SelectedIndex = 0; lista.Focus(); };
        if (v.ShowDialog() == true)
        {
            // The chosen action runs only after the dialog has closed.
            await acciones[elegido].Item2();
        }
    }

    private async Task ReservarAsync(Habitacion h, bool ingresarAhora)
    {
        DateTime hoy = ConfiguracionRegional.AhoraLima().Date;
        Ficha f = new(Dueño, ingresarAhora ? "Check-in habitación " + h.Numero : "Reserva habitación " + h.Numero,
            ancho: 540, boton: ingresarAhora ? "Registrar ingreso (F12)" : "Reservar (F12)");
        TextBox dni = f.Texto("DNI / pasaporte / RUC del huésped (Enter consulta)", ancho: 220);
        TextBox nombre = f.Texto("Nombre del huésped *");
        // Enter en el documento lo consulta y rellena el nombre.
        dni.KeyDown += async (_, e) =>
        {
            // The lookup runs only for 8 or 11 characters after trimming; for any other length
            // Enter is not handled here.
            if (e.Key != Key.Enter || (dni.Text.Trim().Length != 8 && dni.Text.Trim().Length != 11))
            {
                return;
            }
            e.Handled = true;
            ResultadoConsulta consulta = await new ServicioConsultaDocumento(Comprobantes.Http, Sesion.Configuracion)
                .ConsultarAsync(dni.Text);
            // On success the name field is filled; otherwise the form shows the returned error, or
            // an empty text if there is none.
            if (consulta.Datos is { } datos)
            {
                nombre.Text = datos.Nombre;
            }
            else
            {
                f.Error(consulta.Error ?? "");
            }
        };
        TextBox telefono = f.Texto("Teléfono");
        TextBox procedencia = f.Texto("Procedencia");
        TextBox personas = f.Texto("Personas", "1", 100);
        // A walk-in check-in has no entry-date picker; the entry date then falls back to today
        // below.
        var ingreso = ingresarAhora ? null : f.Fecha("Fecha de ingreso", hoy);
        var salida = f.Fecha("Fecha de salida", hoy.AddDays(1));
        TextBox tarifa = f.Texto("Tarifa por noche", Numeros.Monto(h.TarifaNoche), 160);
        // Input problems are raised as InvalidOperationException carrying a message for the user.
        // The view is refreshed only when Mostrar returns true.
        if (f.Mostrar(async () =>
        {
            if (!int.TryParse(personas.Text, out int pers))
            {
                throw new InvalidOperationException("Personas no válido.");
            }
            if (!Numeros.TryLeer(tarifa.Text, out decimal tar))
            {
                throw new InvalidOperationException("Tarifa no válida.");
            }
            string documento = dni.Text.Trim();
            // Document type code: 11 digits gives "6" and 8 digits gives "1". Anything else gives
            // "7", such as "AB123456", an empty field, or 8 characters that are not all digits.
            string tipoDoc = documento.Length == 11 && documento.All(char.IsAsciiDigit) ? "6" :
                             documento.Length == 8 && documento.All(char.IsAsciiDigit) ? "1" :
                             "7";
            await using PuntoVentaDbContext db = Sesion.NuevoContexto();
            ServicioHotel servicio = new(db);
            Estadia e = await servicio.ReservarAsync(h.Id, new Estadia
            {
                HuespedTipoDoc = tipoDoc,
                HuespedNumDoc = documento,
                HuespedNombre = nombre.Text,
                Telefono = telefono.Text,
                Procedencia = procedencia.Text,
                Personas = pers,
                TarifaNoche = Math.Round(tar, 2),
                FechaIngresoPrevista = DateOnly.FromDateTime(ingreso?.SelectedDate ?? hoy),
                FechaSalidaPrevista = DateOnly.FromDateTime(salida.SelectedDate ?? hoy.AddDays(1)),
            }, Sesion.Usuario.Id);
            // For a walk-in, the reservation is created first and then checked in on the same
            // context using the returned Id.
            if (ingresarAhora)
            {
                await servicio.CheckInAsync(e.Id);
            }
            return true;
        }, foco: dni))
        {
            await _vista();
        }
    }

    private async Task ConsumoAsync(Estadia e)
    {
        // The product search opens with empty text; cancelling it charges nothing.
        ProductoVenta? producto = BuscarProductoDialog.Mostrar(Dueño, "");
        if (producto is null)
        {
            return;
        }
        string? texto = TextoDialog.Pedir(Dueño, "Consumo", $"{producto.Nombre} · {ConfiguracionRegional.FormatearMonto(producto.PrecioVenta)}\nCantidad:", "1");
        // Cancelling the quantity prompt, or entering text that does not parse, returns silently
        // with no charge.
        if (texto is null || !Numeros.TryLeer(texto, out decimal cantidad))
        {
            return;
        }
        await Intentar(s => s.AgregarConsumoAsync(e.Id, producto.Id, cantidad, Sesion.Usuario.Id));
    }

    /// <summary>Lleva los cargos de la estadía al carrito de Ventas.</summary>
    private async Task CobrarAsync(long estadiaId, bool adelantar)
    {
        // Charging works only when the hosting window is PrincipalWindow; otherwise nothing
        // happens. The main window supplies the context and cart, and adelantar picks all planned
        // nights instead of the nights up to today.
        if (Dueño is PrincipalWindow principal)
        {
            await principal.CobrarEnVentasAsync("estadia", estadiaId,
                (db, carrito) => new ServicioHotel(db).CargarEnCarritoAsync(estadiaId, carrito, adelantar));
        }
    }

    private async Task CheckOutAsync(Estadia e, Habitacion h)
    {
        // Stays null if check-out raised the handled exception. Intentar has already refreshed the
        // view before the messages below are shown.
        PendienteEstadia? pendiente = null;
        await Intentar(async s => pendiente = await s.CheckOutAsync(e.Id));
        if (pendiente is null)
        {
            return;
        }
        // A zero balance means nothing is left to charge, so the stay needs no sale.
        if (pendiente.Total == 0)
        {
            // The room comes from the rack row: the stay read by RackAsync doesn't load Habitacion.
            MessageBox.Show(Dueño, "Salida registrada. La habitación " + h.Numero + " pasa a limpieza.", Titulo);
            return;
        }
        // Otherwise the user is offered the charge; as the message says, the stay is closed when
        // the sale is registered.
        if (MessageBox.Show(Dueño,
                $"Queda pendiente {ConfiguracionRegional.FormatearMonto(pendiente.Total)} ({pendiente.Noches} noche(s) y {pendiente.Consumos.Count} consumo(s)).\n¿Cobrar ahora? Al registrar la venta se cierra la estadía.",
                Titulo, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            await CobrarAsync(e.Id, adelantar: false);
        }
    }

    // ---------------- Reservas y habitaciones ----------------

    private async Task ReservasAsync()
    {
        await using PuntoVentaDbContext db = Sesion.NuevoContexto();
        ServicioHotel servicio = new(db);
        List<Estadia> reservas = await servicio.ReservasAsync();
        // Rows are anonymous objects, so the toolbar later reads Id by reflection. Dates become
        // DateTime at midnight so the grid's date format applies. A reservation without a loaded
        // room shows an empty room number.
        var filas = reservas.Select(r => new
        {
            r.Id,
            r.NumeroTexto,
            Habitacion = r.Habitacion?.Numero ?? "",
            r.HuespedNombre,
            r.HuespedNumDoc,
            Ingreso = r.FechaIngresoPrevista.ToDateTime(TimeOnly.MinValue),
            Salida = r.FechaSalidaPrevista.ToDateTime(TimeOnly.MinValue),
            r.Personas,
            r.Telefono,
        }).ToList();

        DataGrid grid = Piezas.Tabla(34, 13.5);
        Piezas.Columna(grid, "Reserva", nameof(Estadia.NumeroTexto), 110);
        // Column binding names must match the projected property names; nameof(Estadia...) is used
        // only where the two coincide.
        Piezas.Columna(grid, "Hab.", "Habitacion", 70);
        Piezas.Columna(grid, "Huésped", nameof(Estadia.HuespedNombre));
        Piezas.Columna(grid, "Documento", nameof(Estadia.HuespedNumDoc), 110);
        Piezas.Columna(grid, "Ingreso", "Ingreso", 100, "dd/MM/yyyy");
        Piezas.Columna(grid, "Salida", "Salida", 100, "dd/MM/yyyy");
        Piezas.Columna(grid, "Pers.", nameof(Estadia.Personas), 60, derecha: true);
        Piezas.Columna(grid, "Teléfono", nameof(Estadia.Telefono), 110);
        grid.ItemsSource = filas;

        WrapPanel barra = Piezas.BarraAcciones(
            Piezas.Accion("\uE896", "Check-in", async (_, _) =>
            {
                // With no row selected, or an Id that is not a long, the pattern fails and the
                // button does nothing.
                if (grid.SelectedItem?.GetType().GetProperty("Id")?.GetValue(grid.SelectedItem) is long id)
                {
                    await Intentar(s => s.CheckInAsync(id));
                }
            }, primario: true),
            Piezas.Accion("\uE8C7", "Cobrar adelanto", async (_, _) =>
            {
                if (grid.SelectedItem?.GetType().GetProperty("Id")?.GetValue(grid.SelectedItem) is long id)
                {
                    await CobrarAsync(id, true);
                }
            }),
            Piezas.Accion("\uE74D", "Cancelar reserva", async (_, _) =>
            {
                if (grid.SelectedItem?.GetType().GetProperty("Id")?.GetValue(grid.SelectedItem) is long id
                    && MessageBox.Show(Dueño, "¿Cancelar la reserva?", Titulo, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    await Intentar(s => s.CancelarAsync(id));
                }
            }));

        DockPanel panel = new();
        DockPanel.SetDock(barra, Dock.Bottom);
        panel.Children.Add(barra);
        // With no reservations a hint replaces the grid, but the toolbar stays visible.
        panel.Children.Add(filas.Count == 0
            ? new TextBlock { Text = "No hay reservas pendientes. Reserve desde el rack (clic en una habitación).", FontSize = 16, Margin = new Thickness(10) }
            : grid);
        _contenido.Content = panel;
    }

    private async Task HabitacionesAsync()
    {
        await using PuntoVentaDbContext db = Sesion.NuevoContexto();
        // Inactive rooms are listed too so they can be edited and reactivated.
        List<Habitacion> habitaciones = await new ServicioHotel(db).HabitacionesAsync(incluirInactivas: true);
        DataGrid grid = Piezas.Tabla(34, 13.5);
        Piezas.Columna(grid, "Número", nameof(Habitacion.Numero), 90);
        Piezas.Columna(grid, "Tipo", nameof(Habitacion.Tipo), 140);
        Piezas.Columna(grid, "Piso", nameof(Habitacion.Piso), 70, derecha: true);
        Piezas.Columna(grid, "Capacidad", nameof(Habitacion.Capacidad), 90, derecha: true);
        Piezas.Columna(grid, "Tarifa / noche", nameof(Habitacion.TarifaNoche), 120, "#,##0.00", derecha: true);
        Piezas.Columna(grid, "Descripción", nameof(Habitacion.Descripcion));
        Piezas.Columna(grid, "Activa", nameof(Habitacion.Activa), 70);
        grid.ItemsSource = habitaciones;

        WrapPanel barra = Piezas.BarraAcciones(
            Piezas.Accion("\uE710", "Nueva habitación", async (_, _) => await EditarHabitacionAsync(null), primario: true),
            Piezas.Accion("\uE70F", "Editar", async (_, _) =>
            {
                if (grid.SelectedItem is Habitacion h)
                {
                    await EditarHabitacionAsync(h);
                }
            }));
        DockPanel panel = new();
        DockPanel.SetDock(barra, Dock.Bottom);
        panel.Children.Add(barra);
        panel.Children.Add(grid);
        _contenido.Content = panel;
    }

    private async Task EditarHabitacionAsync(Habitacion? existente)
    {
        // The permission is checked before any form opens.
        if (!Sesion.Puede("config_sistema"))
        {
            MessageBox.Show(Dueño, "Solo un administrador edita habitaciones.", Titulo);
            return;
        }
        Habitacion h = existente ?? new Habitacion();
        Ficha f = new(Dueño, existente is null ? "Nueva habitación" : "Habitación " + h.Numero, ancho: 460, boton: "Guardar (F12)");
        TextBox numero = f.Texto("Número *", h.Numero, 140);
        // The current type is preselected only if it is one of the known types; otherwise the
        // first type is used.
        ComboBox tipo = f.Lista("Tipo", ServicioHotel.Tipos, "", ServicioHotel.Tipos.Contains(h.Tipo) ? h.Tipo : ServicioHotel.Tipos[0]);
        TextBox piso = f.Texto("Piso", h.Piso.ToString(), 100);
        TextBox capacidad = f.Texto("Capacidad (personas)", h.Capacidad.ToString(), 100);
        TextBox tarifa = f.Texto("Tarifa por noche *", Numeros.Monto(h.TarifaNoche), 140);
        TextBox descripcion = f.Texto("Descripción (TV, baño privado, vista…)", h.Descripcion);
        CheckBox activa = new() { Content = "Activa", IsChecked = h.Activa, Margin = new Thickness(0, 8, 0, 0) };
        f.Panel.Children.Add(activa);

        if (f.Mostrar(async () =>
        {
            // Floor, capacity and tariff must all parse, or nothing is saved.
            if (!int.TryParse(piso.Text, out int p) || !int.TryParse(capacidad.Text, out int c) || !Numeros.TryLeer(tarifa.Text, out decimal tar))
            {
                throw new InvalidOperationException("Revise piso, capacidad y tarifa.");
            }
            // Values are copied onto h before saving; for an existing room this is the same object
            // bound to the grid.
            h.Numero = numero.Text;
            h.Tipo = tipo.Text.Trim();
            h.Piso = p;
            h.Capacidad = c;
            h.TarifaNoche = Math.Round(tar, 2);
            // A blank description is stored as null; otherwise it is trimmed.
            h.Descripcion = string.IsNullOrWhiteSpace(descripcion.Text) ? null : descripcion.Text.Trim();
            h.Activa = activa.IsChecked == true;
            await using PuntoVentaDbContext db = Sesion.NuevoContexto();
            // The service reports problems as a returned message rather than an exception.
            // Rethrowing it lets the form treat it like the other validation failures.
            string? error = await new ServicioHotel(db).GuardarHabitacionAsync(h);
            if (error is not null)
            {
                throw new InvalidOperationException(error);
            }
            return true;
        }, foco: numero))
        {
            await _vista();
        }
    }
}
