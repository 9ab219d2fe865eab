/*
 * Builds the presales screen, which has two views: sales opportunities, shown as a stage funnel
 * above a grid, and contracts, with tracking of their end dates. Both views are registered through
 * Construir, each with an action that renders it. Rendering a view opens a fresh database context
 * and loads entities through ServicioPreventa. Each entity is wrapped in a private row record for
 * binding, the grid and footer actions are built, and Tabla_ is filled with the same rows. Edit
 * dialogs work on a copy of the selected entity, save inside the Ficha save callback, and then
 * call Vista so the current view is rebuilt. _grid is shared by both views and replaced whenever
 * one is built, so every action reads its selection from whichever grid is current.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Reportes;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>Preventa: oportunidades de venta (embudo) y contratos (seguimiento de vencimientos).</summary>
public sealed class PreventaModulo : ModuloPeriodo
{
    /// <summary>
    /// Filter for the opportunities view: when ticked, the query and the funnel also include won
    /// and lost opportunities of the period.
    /// </summary>
    private readonly CheckBox _cerradas = new()
    {
        Content = "Incluir ganadas y perdidas del periodo",
        VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// Filter for the contracts view, passed straight to ContratosAsync; it is the only filter that
    /// view has, since dates are hidden there.
    /// </summary>
    private readonly CheckBox _resueltos = new()
    {
        Content = "Incluir resueltos",
        VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// Holds whichever grid the last rendered view created, either opportunity or contract rows.
    /// Handlers therefore type-test SelectedItem instead of assuming a row type.
    /// </summary>
    private DataGrid _grid = null!;

    public override string Titulo => "Preventa";

    public PreventaModulo()
    {
        // Each tuple pairs an icon glyph and a caption with the method that renders that view. The
        // same method references are later compared through EsVista.
        Construir("OPORTUNIDADES DE VENTA Y CONTRATOS",
            ("\uE734", "Oportunidades de venta", OportunidadesAsync),
            ("\uE8A5", "Contratos", ContratosAsync));
        // Toggling either filter rebuilds the current view so the list reloads with the new
        // setting.
        _cerradas.Click += async (_, _) => await Vista();
        _resueltos.Click += async (_, _) => await Vista();
    }

    /// <summary>
    /// Every time the module is shown it re-renders, so the data is reloaded rather than kept from
    /// the last visit.
    /// </summary>
    public override Task AlMostrarAsync() => Vista();

    public override async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
    {
        // Insert with no modifiers opens a blank form for the active view: a new opportunity if
        // the opportunities view is showing, otherwise a new contract. Every other key goes to the
        // base handler.
        if (mod == ModifierKeys.None && tecla == Key.Insert)
        {
            if (EsVista(OportunidadesAsync)) await EditarOportunidadAsync(null);
            else await EditarContratoAsync(null);
            return true;
        }
        return await base.TeclaAsync(tecla, mod);
    }

    private async Task Intentar(Func<Task> accion)
    {
        try { await accion(); }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(Dueño, ex.Message, Titulo, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        await Vista();
    }

    /// <summary>Elige un cliente existente; si hay que crearlo, usa el diálogo (devuelve null si canceló).</summary>
    private (long? Id, string Nombre, string NumDoc, string? Telefono)? ElegirCliente()
    {
        // The outer ?. yields null when the dialog returns no result, and the method then returns
        // null as well.
        ClienteVenta? c = ClienteDialog.Mostrar(Dueño, null)?.Cliente;
        if (c == null) return null;
        // An Id that is not positive becomes null. The caller then stores no ClienteId and keeps
        // only the typed name, document and phone.
        return (c.Id > 0 ? c.Id : null, c.Nombre, c.NumDoc, c.Telefono);
    }

    // ============================ OPORTUNIDADES ===================

    private async Task OportunidadesAsync()
    {
        Subtitulo.Text = "Oportunidades de venta";
        MostrarFechas();
        FiltroExtra.Children.Add(_cerradas);

        await using PuntoVentaDbContext db = Sesion.NuevoContexto();
        var srv = new ServicioPreventa(db);
        // The checkbox state and the period bounds Desde/Hasta from the base class are passed to
        // the service together, so the list matches the filters shown on screen.
        List<OportunidadVenta> lista = await srv.OportunidadesAsync(_cerradas.IsChecked == true, Desde, Hasta);
        List<FilaOportunidad> filas = lista.Select(o => new FilaOportunidad(o)).ToList();

        // Embudo arriba: cada etapa con su cantidad y el monto estimado — el vistazo que da el panorama.
        var tablero = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        // Won and lost funnel cards are dropped unless closed opportunities were requested. With
        // the box unticked, only open stages get a card.
        foreach (ResumenEtapa e in ServicioPreventa.Embudo(lista).Where(e => e.Etapa is not ("ganada" or "perdida")
            || _cerradas.IsChecked == true))
        {
            // The card caption shows the stage name and count, for example "Propuesta (3)". Won
            // and lost cards get their own colour, and the other stages pass null.
            Border tarjeta = Piezas.Tarjeta($"{e.Nombre} ({e.Cantidad})", out TextBlock st,
                e.Etapa == "ganada" ? "#1E7F4F" : e.Etapa == "perdida" ? "#B3261E" : null);
            st.Text = $"S/ {e.Monto:#,##0}";
            tarjeta.ToolTip = $"Ponderado por probabilidad: S/ {e.Ponderado:#,##0.00}";
            tarjeta.Margin = new Thickness(0, 0, 10, 0);
            tablero.Children.Add(tarjeta);
        }
        // The forecast sums MontoPonderado over open stages only, whatever the checkbox says. Two
        // open opportunities weighted at 300 and 450 show "S/ 750.00".
        decimal abierto = lista.Where(o => EtapaOportunidad.Abierta(o.Etapa)).Sum(o => o.MontoPonderado);
        tablero.Children.Add(new TextBlock
        {
            Text = $"Pronóstico ponderado de lo abierto: S/ {abierto:#,##0.00}",
            FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0),
        });

        // A new grid replaces the previous one each time the view is built, so the handlers
        // attached below belong only to this instance.
        _grid = Piezas.Tabla(30, 13.5);
        Piezas.Columna(_grid, "N.º", nameof(FilaOportunidad.Numero), 95);
        Piezas.Columna(_grid, "Fecha", nameof(FilaOportunidad.Fecha), 100, "dd/MM/yyyy");
        Piezas.Columna(_grid, "Cliente / prospecto", nameof(FilaOportunidad.Cliente), 220);
        Piezas.Columna(_grid, "Oportunidad", nameof(FilaOportunidad.Titulo), 0);
        Piezas.Columna(_grid, "Etapa", nameof(FilaOportunidad.Etapa), 105, negrita: true);
        Piezas.Columna(_grid, "Monto est.", nameof(FilaOportunidad.Monto), 100, "#,##0.00", true);
        Piezas.Columna(_grid, "Prob.", nameof(FilaOportunidad.Probabilidad), 60, derecha: true);
        Piezas.Columna(_grid, "Ponderado", nameof(FilaOportunidad.Ponderado), 100, "#,##0.00", true);
        Piezas.Columna(_grid, "Próx. acción", nameof(FilaOportunidad.Proxima), 105);
        Piezas.Columna(_grid, "Responsable", nameof(FilaOportunidad.Responsable), 110);
        // The rows are snapshots built from the loaded entities. Changes made in dialogs appear
        // only after Vista reloads.
        _grid.ItemsSource = filas;
        _grid.MouseDoubleClick += async (_, _) => await SeguimientoAsync();

        var panel = new DockPanel();
        DockPanel.SetDock(tablero, Dock.Top);
        panel.Children.Add(tablero);
        panel.Children.Add(_grid);

        // The Edit and "Pasar a contrato" actions do nothing when no opportunity row is selected.
        // "Pasar a contrato" opens a new contract prefilled from the selected opportunity.
        Contenido.Content = ConPie(panel,
            Piezas.Accion("\uE710", "Nueva oportunidad", async (_, _) => await EditarOportunidadAsync(null), "INS", true),
            Piezas.Accion("\uE70F", "Editar", async (_, _) => { if (_grid.SelectedItem is FilaOportunidad f) await EditarOportunidadAsync(f.O); }),
            Piezas.Accion("\uE8BD", "Seguimiento", async (_, _) => await SeguimientoAsync(), "ENTER"),
            Piezas.Accion("\uE8AB", "Cambiar etapa", async (_, _) => await CambiarEtapaAsync()),
            Piezas.Accion("\uE8A5", "Pasar a contrato", async (_, _) => { if (_grid.SelectedItem is FilaOportunidad f) await EditarContratoAsync(null, f.O); }));
        // Marking Enter as handled stops the DataGrid's own Enter handling, which moves to the
        // next row, so the follow-up dialog opens for the row the user is on.
        _grid.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Return) { e.Handled = true; await SeguimientoAsync(); }
        };

        // The report columns match the grid, except the Cliente column, which uses the same text
        // including the phone suffix. The period label comes from the base class.
        Tabla_ = new TablaReporte("Oportunidades de venta", Periodo, new[]
        {
            new ColumnaReporte("N.º"), new ColumnaReporte("Fecha"), new ColumnaReporte("Cliente", Ancho: 1.5),
            new ColumnaReporte("Oportunidad", Ancho: 2), new ColumnaReporte("Etapa"),
            new ColumnaReporte("Monto", TipoDato.Numero), new ColumnaReporte("Prob."),
            new ColumnaReporte("Ponderado", TipoDato.Numero), new ColumnaReporte("Próx. acción"), new ColumnaReporte("Responsable"),
        });
        foreach (FilaOportunidad f in filas)
            Tabla_.Agregar(f.Numero, f.Fecha.ToString("dd/MM/yyyy"), f.Cliente, f.Titulo, f.Etapa,
                f.Monto, f.Probabilidad, f.Ponderado, f.Proxima, f.Responsable);
        // The totals row has one entry per column, ten in all. Only Monto and Ponderado are
        // summed, over every listed row, including closed ones when those are shown.
        Tabla_.Totales = ["TOTAL", null, null, null, null, filas.Sum(f => f.Monto), null, filas.Sum(f => f.Ponderado), null, null];
    }

    /// <summary>
    /// Edits a copy of the opportunity, so cancelling leaves the entity behind the grid row
    /// untouched. A null argument starts a new opportunity dated today at 10 % probability.
    /// </summary>
    private async Task EditarOportunidadAsync(OportunidadVenta? existente)
    {
        // Without the "vender" permission the method returns silently, and no form is shown.
        if (!Sesion.Puede("vender")) return;
        var o = existente == null
            ? new OportunidadVenta { Fecha = DateOnly.FromDateTime(DateTime.Today), Probabilidad = 10 }
            : new OportunidadVenta
            {
                Id = existente.Id, Numero = existente.Numero, Fecha = existente.Fecha, ClienteId = existente.ClienteId,
                ClienteNombre = existente.ClienteNombre, Contacto = existente.Contacto, Telefono = existente.Telefono,
                Titulo = existente.Titulo, Descripcion = existente.Descripcion, MontoEstimado = existente.MontoEstimado,
                Probabilidad = existente.Probabilidad, Etapa = existente.Etapa,
                FechaCierreEstimada = existente.FechaCierreEstimada, FechaCierre = existente.FechaCierre,
                Origen = existente.Origen, MotivoPerdida = existente.MotivoPerdida,
                CotizacionId = existente.CotizacionId, ResponsableId = existente.ResponsableId, CreadoPor = existente.CreadoPor,
            };

        // The title shows "Nueva oportunidad de venta" for a new record, or the number and title
        // of an existing one.
        var cfg = new Ficha(Dueño, existente == null ? "Nueva oportunidad de venta" : $"{o.NumeroTexto} · {o.Titulo}", 560, "Guardar (F12)");
        TextBox titulo = cfg.Texto("¿Qué quiere vender? *", o.Titulo);
        TextBox cliente = cfg.Texto("Cliente o prospecto *", o.ClienteNombre);
        var btnCliente = new Button { Content = "Elegir / registrar cliente (F4)", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        cfg.Panel.Children.Add(btnCliente);
        TextBox contacto = cfg.Texto("Persona de contacto", o.Contacto);
        TextBox telefonoCtrl = cfg.Texto("Celular / WhatsApp", o.Telefono, 200);
        // Local helper shared by the button and F4. It captures o and the text boxes, so a chosen
        // customer updates both the form and the copy being edited.
        void ElegirYLlevar()
        {
            (long? Id, string Nombre, string NumDoc, string? Telefono)? c = ElegirCliente();
            if (c == null) return;
            o.ClienteId = c.Value.Id;
            cliente.Text = c.Value.Nombre;
            // A phone number that is already typed is never overwritten. The customer's phone is
            // copied only into an empty box.
            if (string.IsNullOrWhiteSpace(telefonoCtrl.Text) && c.Value.Telefono != null) telefonoCtrl.Text = c.Value.Telefono;
        }
        btnCliente.Click += (_, _) => ElegirYLlevar();
        cfg.Ventana.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F4) { e.Handled = true; ElegirYLlevar(); }
        };
        // A zero amount shows as an empty box, and an empty box is read back as 0, so the value
        // round-trips.
        TextBox monto = cfg.Texto("Monto estimado (S/)", o.MontoEstimado == 0 ? "" : o.MontoEstimado.ToString("0.00"), 160);
        // Only open stages, plus the record's current stage, are offered. A closed opportunity
        // keeps its stage selectable, while moving to won or lost is left to CambiarEtapaAsync,
        // which lists every stage.
        List<Opcion> etapas = EtapaOportunidad.Todas.Where(e => EtapaOportunidad.Abierta(e.Codigo) || e.Codigo == o.Etapa)
            .Select(e => new Opcion(e.Codigo, $"{e.Nombre} ({e.Probabilidad} %)")).ToList();
        ComboBox etapa = cfg.Lista("Etapa", etapas, "Texto", etapas.FirstOrDefault(e => e.Codigo == o.Etapa), false);
        TextBox probabilidad = cfg.Texto("Probabilidad de cierre (%)", o.Probabilidad.ToString(), 100);
        // The handler is attached after the initial selection, so opening an existing record keeps
        // its stored probability. Only a real stage change overwrites it with that stage's
        // default, which the user may still edit.
        etapa.SelectionChanged += (_, _) =>
        {
            if (etapa.SelectedItem is Opcion op)
                probabilidad.Text = EtapaOportunidad.Todas.First(x => x.Codigo == op.Codigo).Probabilidad.ToString();
        };
        DatePicker cierre = cfg.Fecha("Cierre estimado", o.FechaCierreEstimada?.ToDateTime(TimeOnly.MinValue));
        TextBox origen = cfg.Texto("Origen (referido, Facebook, visita, llamada…)", o.Origen);
        TextBox descripcion = cfg.Texto("Detalle / necesidad del cliente", o.Descripcion);

        // Field values are copied into o only inside the save callback. If Mostrar reports false,
        // the method returns without reloading the view.
        if (!cfg.Mostrar(async () =>
        {
            // Parse failures raise InvalidOperationException with a message instead of saving. A
            // blank amount is treated as "0" rather than as an error.
            if (!Numeros.TryLeer(string.IsNullOrWhiteSpace(monto.Text) ? "0" : monto.Text, out decimal m))
                throw new InvalidOperationException("Monto no válido.");
            if (!int.TryParse(probabilidad.Text.Trim(), out int prob)) throw new InvalidOperationException("Probabilidad no válida.");
            o.Titulo = titulo.Text;
            o.ClienteNombre = cliente.Text;
            o.Contacto = contacto.Text;
            o.Telefono = telefonoCtrl.Text;
            o.MontoEstimado = m;
            o.Probabilidad = prob;
            // If no stage is selected, for example when a new record's stage matches no option,
            // the existing value of o.Etapa is kept.
            o.Etapa = etapa.SelectedItem is Opcion op ? op.Codigo : o.Etapa;
            o.FechaCierreEstimada = cierre.SelectedDate is { } c ? DateOnly.FromDateTime(c) : null;
            o.Origen = origen.Text;
            o.Descripcion = descripcion.Text;
            await using PuntoVentaDbContext db = Sesion.NuevoContexto();
            // The callback assumes a logged-in user, because Sesion.Usuario is dereferenced with
            // the null-forgiving operator.
            await new ServicioPreventa(db).GuardarOportunidadAsync(o, Sesion.Usuario!.Id);
            return true;
        }, titulo)) return;
        await Vista();
    }

    /// <summary>Seguimiento: registrar lo que se hizo con el cliente + agenda de próxima acción + historial.</summary>
    private async Task SeguimientoAsync()
    {
        // The ?. covers the case where no view has built a grid yet. The type test also rejects
        // contract rows, so the method does nothing outside the opportunities view.
        if (_grid?.SelectedItem is not FilaOportunidad f) return;
        OportunidadVenta o = f.O;
        var cfg = new Ficha(Dueño, $"Seguimiento · {o.NumeroTexto} {o.Titulo}", 720, "Registrar seguimiento (F12)");
        // Contexto arriba: cliente + etapa sin abrir la ficha.
        cfg.Panel.Children.Add(new TextBlock
        {
            Text = $"{o.ClienteNombre} · {EtapaOportunidad.Nombre(o.Etapa)} · S/ {o.MontoEstimado:#,##0.00}" + (o.Descripcion == null ? "" : "\n" + o.Descripcion),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
        });
        DataGrid hist = Piezas.Tabla(26, 13);
        Piezas.Columna(hist, "Fecha", nameof(FilaActividad.Fecha), 120, "dd/MM/yyyy HH:mm");
        Piezas.Columna(hist, "Tipo", nameof(FilaActividad.Tipo), 90);
        Piezas.Columna(hist, "Detalle", nameof(FilaActividad.Nota), 0);
        Piezas.Columna(hist, "Próx. acción", nameof(FilaActividad.Proxima), 100);
        // History is read from the Actividades already loaded on the entity and listed newest
        // first, so the dialog runs no extra query to show it.
        hist.ItemsSource = o.Actividades.OrderByDescending(a => a.Fecha).Select(a => new FilaActividad(a)).ToList();
        hist.Height = 200;
        cfg.Panel.Children.Add(hist);

        // Computed once before the dialog opens. It decides whether new activity may be recorded.
        bool abierta = EtapaOportunidad.Abierta(o.Etapa);
        // Activity types are plain strings, which is why the save callback casts SelectedItem to
        // string. The first type is preselected.
        ComboBox tipo = cfg.Lista("Tipo", TipoActividad.Todos, "", TipoActividad.Todos[0], false);
        TextBox nota = cfg.Texto("¿Qué se hizo o conversó?", null);
        // The next-action date defaults to two days after today. Clearing the picker sends null.
        DatePicker proxima = cfg.Fecha("Próxima acción (opcional)", DateTime.Today.AddDays(2));
        // Acceso directo al cliente: WhatsApp con un clic, sin copiar y pegar el número.
        if (!string.IsNullOrWhiteSpace(o.Telefono))
        {
            var btnWa = new Button { Content = $"Abrir WhatsApp con {o.Telefono}", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
            btnWa.Click += (_, _) =>
            {
                // Every non-digit is stripped, so spaces, dashes and a leading "+" disappear.
                string digitos = new(o.Telefono.Where(char.IsAsciiDigit).ToArray());
                // A number of exactly nine digits gets "51" prepended, so "999 000 111" becomes
                // "51999000111". Numbers of any other length are used as they are.
                if (digitos.Length == 9) digitos = "51" + digitos;
                // Opening the link through the shell hands it to the default browser. A
                // Win32Exception, raised for example when no handler exists, is ignored, so the
                // click simply has no effect.
                try { Process.Start(new ProcessStartInfo($"https://wa.me/{digitos}") { UseShellExecute = true }); }
                catch (Win32Exception) { }
            };
            cfg.Panel.Children.Add(btnWa);
        }
        // A closed opportunity can still be reviewed, but the accept button is disabled and
        // relabelled, so no activity can be recorded against it.
        if (!abierta)
        {
            cfg.Aceptar.IsEnabled = false;
            cfg.Aceptar.Content = "Oportunidad cerrada";
        }
        if (!cfg.Mostrar(async () =>
        {
            await using PuntoVentaDbContext db = Sesion.NuevoContexto();
            // Only the Id of the opportunity is sent. The service works on its own context, not on
            // the entity held by the grid row.
            await new ServicioPreventa(db).RegistrarActividadAsync(o.Id, (string)tipo.SelectedItem!, nota.Text,
                proxima.SelectedDate is { } p ? DateOnly.FromDateTime(p) : null, Sesion.Usuario!.Id);
            return true;
        }, nota)) return;
        await Vista();
    }

    private async Task CambiarEtapaAsync()
    {
        // Works only on an opportunity row. The dialog lists every stage, including won and lost,
        // unlike the edit form.
        if (_grid?.SelectedItem is not FilaOportunidad fila) return;
        var cfg = new Ficha(Dueño, "Etapa · " + fila.Numero, 440, "Cambiar (F12)");
        List<Opcion> etapas = EtapaOportunidad.Todas.Select(e => new Opcion(e.Codigo, e.Nombre)).ToList();
        ComboBox etapa = cfg.Lista("Nueva etapa", etapas, "Texto", etapas.FirstOrDefault(e => e.Codigo == fila.O.Etapa), false);
        TextBox motivo = cfg.Texto("Motivo (obligatorio si se perdió)", null);
        if (!cfg.Mostrar(async () =>
        {
            await using PuntoVentaDbContext db = Sesion.NuevoContexto();
            // The reason is passed even when empty. Whether it is required for a lost stage is
            // decided inside MoverEtapaAsync, not here.
            await new ServicioPreventa(db).MoverEtapaAsync(fila.O.Id, ((Opcion)etapa.SelectedItem!).Codigo, motivo.Text, Sesion.Usuario!.Id);
            return true;
        }, etapa)) return;
        await Vista();
    }

    // ============================ CONTRATOS =======================

    private async Task ContratosAsync()
    {
        Subtitulo.Text = "Contratos";
        // Contracts are not filtered by period, so the date range is hidden and only the resolved
        // checkbox applies.
        OcultarFechas();
        FiltroExtra.Children.Add(_resueltos);

        await using PuntoVentaDbContext db = Sesion.NuevoContexto();
        var srv = new ServicioPreventa(db);
        List<FilaContrato> filas = (await srv.ContratosAsync(_resueltos.IsChecked == true))
            .Select(c => new FilaContrato(c)).ToList();

        _grid = Piezas.Tabla(30, 13.5);
        Piezas.Columna(_grid, "N.º", nameof(FilaContrato.Numero), 85);
        Piezas.Columna(_grid, "Cliente", nameof(FilaContrato.Cliente), 190);
        Piezas.Columna(_grid, "Objeto", nameof(FilaContrato.Objeto), 0);
        Piezas.Columna(_grid, "Inicio", nameof(FilaContrato.Inicio), 100, "dd/MM/yyyy");
        Piezas.Columna(_grid, "Fin", nameof(FilaContrato.Fin), 100);
        Piezas.Columna(_grid, "Monto", nameof(FilaContrato.Monto), 100, "#,##0.00", true);
        Piezas.Columna(_grid, "Pago", nameof(FilaContrato.Periodicidad), 90);
        Piezas.Columna(_grid, "Estado", nameof(FilaContrato.Estado), 120, negrita: true);
        // An untitled narrow column shows a paperclip for contracts that have a stored file.
        Piezas.Columna(_grid, "", nameof(FilaContrato.Archivo), 35);
        _grid.ItemsSource = filas;
        // Double-click opens the selected contract for editing; with no selection it does nothing.
        _grid.MouseDoubleClick += async (_, _) => { if (_grid.SelectedItem is FilaContrato f) await EditarContratoAsync(f.C); };

        // Barra de alerta arriba de la grilla: el vistazo de qué requiere acción ya.
        int porVencer = filas.Count(x => x.Estado.StartsWith("Por vencer") || x.Estado.StartsWith("Vencido"));
        // The warning counts rows whose displayed state text starts with "Por vencer" or
        // "Vencido". The " · renov. auto" suffix is appended at the end, so it does not stop a
        // match.
        var cabecera = new TextBlock
        {
            Text = porVencer == 0 ? "Los contratos se ordenan por fecha de fin. El sistema avisa cuando entran en su plazo de aviso."
                : $"⚠ {porVencer} contrato(s) por vencer o vencidos: renuévelos o resuélvalos.",
            Foreground = porVencer == 0 ? Ui.Recurso("TintaSuave") : Ui.Recurso("AtencionTexto"),
            FontWeight = porVencer == 0 ? FontWeights.Normal : FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
        };
        var panel = new DockPanel();
        DockPanel.SetDock(cabecera, Dock.Top);
        panel.Children.Add(cabecera);
        panel.Children.Add(_grid);

        Contenido.Content = ConPie(panel,
            Piezas.Accion("\uE710", "Nuevo contrato", async (_, _) => await EditarContratoAsync(null), "INS", true),
            Piezas.Accion("\uE70F", "Editar", async (_, _) => { if (_grid.SelectedItem is FilaContrato f) await EditarContratoAsync(f.C); }),
            Piezas.Accion("\uE72C", "Renovar", async (_, _) => await RenovarAsync()),
            Piezas.Accion("\uE74D", "Resolver", async (_, _) => await ResolverAsync()),
            Piezas.Accion("\uE8B7", "Abrir contrato firmado", (_, _) => AbrirArchivo()));

        // The report period label is today's date, because this list does not depend on a date
        // range. No totals row is set.
        Tabla_ = new TablaReporte("Contratos", DateTime.Now.ToString("dd/MM/yyyy"), new[]
        {
            new ColumnaReporte("N.º"), new ColumnaReporte("Cliente", Ancho: 1.5), new ColumnaReporte("Objeto", Ancho: 2),
            new ColumnaReporte("Inicio"), new ColumnaReporte("Fin"), new ColumnaReporte("Monto", TipoDato.Numero),
            new ColumnaReporte("Pago"), new ColumnaReporte("Estado"),
        });
        // Fin is added as the grid's text, so a contract with no end prints "Indeterminado".
        foreach (FilaContrato f in filas)
            Tabla_.Agregar(f.Numero, f.Cliente, f.Objeto, f.Inicio.ToString("dd/MM/yyyy"), f.Fin, f.Monto,
                f.Periodicidad, f.Estado);
    }

    /// <summary>
    /// Edits a copy of an existing contract, or creates one. When desde is given, the new contract
    /// takes the opportunity's customer, title (as Objeto) and estimated amount, and is linked
    /// through OportunidadId.
    /// </summary>
    private async Task EditarContratoAsync(Contrato? existente, OportunidadVenta? desde = null)
    {
        if (!Sesion.Puede("vender")) return;
        DateOnly hoy = DateOnly.FromDateTime(DateTime.Today);
        // A new contract runs one year less one day, so one signed on the 10th of a month ends on
        // the 9th of the same month a year later.
        var c = existente == null
            ? new Contrato
            {
                FechaFirma = hoy, FechaInicio = hoy, FechaFin = hoy.AddYears(1).AddDays(-1),
                ClienteId = desde?.ClienteId, ClienteNombre = desde?.ClienteNombre ?? "",
                Objeto = desde?.Titulo ?? "", Monto = desde?.MontoEstimado ?? 0, OportunidadId = desde?.Id,
            }
            : new Contrato
            {
                Id = existente.Id, Numero = existente.Numero, ClienteId = existente.ClienteId,
                ClienteNombre = existente.ClienteNombre, ClienteNumDoc = existente.ClienteNumDoc,
                Objeto = existente.Objeto, FechaFirma = existente.FechaFirma, FechaInicio = existente.FechaInicio,
                FechaFin = existente.FechaFin, Monto = existente.Monto, Periodicidad = existente.Periodicidad,
                Condiciones = existente.Condiciones, Garantia = existente.Garantia, RutaArchivo = existente.RutaArchivo,
                DiasAviso = existente.DiasAviso, RenovacionAutomatica = existente.RenovacionAutomatica,
                Estado = existente.Estado, FechaResolucion = existente.FechaResolucion,
                MotivoResolucion = existente.MotivoResolucion, OportunidadId = existente.OportunidadId,
                UsuarioId = existente.UsuarioId, CreadoPor = existente.CreadoPor,
            };

        var cfg = new Ficha(Dueño, existente == null ? "Nuevo contrato" : $"{c.NumeroTexto} · {c.ClienteNombre}", 580, "Guardar (F12)");
        TextBox cliente = cfg.Texto("Cliente *", c.ClienteNombre);
        TextBox documento = cfg.Texto("RUC / DNI", c.ClienteNumDoc, 180);
        var btnCliente = new Button { Content = "Elegir / registrar cliente (F4)", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        cfg.Panel.Children.Add(btnCliente);
        // Unlike the opportunity form, choosing a customer here always replaces the document
        // number, using an empty string when the customer has none.
        void ElegirYLlevar()
        {
            (long? Id, string Nombre, string NumDoc, string? Telefono)? sel = ElegirCliente();
            if (sel == null) return;
            c.ClienteId = sel.Value.Id;
            cliente.Text = sel.Value.Nombre;
            documento.Text = sel.Value.NumDoc ?? "";
        }
        btnCliente.Click += (_, _) => ElegirYLlevar();
        cfg.Ventana.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F4) { e.Handled = true; ElegirYLlevar(); }
        };
        TextBox objeto = cfg.Texto("Objeto del contrato *", c.Objeto);
        DatePicker firma = cfg.Fecha("Fecha de firma", c.FechaFirma.ToDateTime(TimeOnly.MinValue));
        DatePicker inicio = cfg.Fecha("Inicio de vigencia", c.FechaInicio.ToDateTime(TimeOnly.MinValue));
        // Leaving the end date empty saves FechaFin as null, which the grid shows as
        // "Indeterminado".
        DatePicker fin = cfg.Fecha("Fin de vigencia (vacío = plazo indeterminado)", c.FechaFin?.ToDateTime(TimeOnly.MinValue));
        // A zero amount is shown blank and a blank box is read back as 0. The same rule applies in
        // the opportunity form.
        TextBox monto = cfg.Texto("Monto (S/)", c.Monto == 0 ? "" : c.Monto.ToString("0.00"), 160);
        List<Opcion> periodicidad = PeriodicidadContrato.Todas.Select(p => new Opcion(p.Codigo, p.Texto)).ToList();
        // The save callback casts SelectedItem to Opcion, so it expects a payment option to be
        // selected.
        ComboBox pago = cfg.Lista("Forma de pago", periodicidad, "Texto", periodicidad.FirstOrDefault(p => p.Codigo == c.Periodicidad), false);
        // The notice period must parse as an integer, or the save is refused. Its range is not
        // checked here.
        TextBox aviso = cfg.Texto("Avisar días antes del vencimiento", c.DiasAviso.ToString(), 100);
        CheckBox autoRen = new() { Content = "Renovación automática (se recuerda igual al vencer)", IsChecked = c.RenovacionAutomatica, Margin = new Thickness(0, 8, 0, 0) };
        cfg.Panel.Children.Add(autoRen);
        TextBox garantia = cfg.Texto("Garantía / penalidades", c.Garantia);
        cfg.Panel.Children.Add(Ui.Etiqueta("Condiciones principales"));
        TextBox condiciones = new() { Text = c.Condiciones ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90, FontSize = 14, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        cfg.Panel.Children.Add(condiciones);
        var archivo = new TextBlock { Text = c.RutaArchivo == null ? "Sin contrato firmado adjunto." : "Adjunto: " + Path.GetFileName(c.RutaArchivo), Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        var btnArchivo = new Button { Content = "Adjuntar contrato firmado (PDF o imagen)…", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        // The path picked in the dialog is kept only in this variable until the contract is saved.
        // Cancelling the picker leaves any earlier choice in place.
        string? nuevoArchivo = null;
        btnArchivo.Click += (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Contrato (*.pdf;*.jpg;*.png)|*.pdf;*.jpg;*.jpeg;*.png", Title = "Contrato firmado" };
            if (dlg.ShowDialog(cfg.Ventana) != true) return;
            nuevoArchivo = dlg.FileName;
            archivo.Text = "Se adjuntará: " + Path.GetFileName(dlg.FileName);
        };
        cfg.Panel.Children.Add(archivo);
        cfg.Panel.Children.Add(btnArchivo);

        if (!cfg.Mostrar(async () =>
        {
            if (!Numeros.TryLeer(string.IsNullOrWhiteSpace(monto.Text) ? "0" : monto.Text, out decimal m))
                throw new InvalidOperationException("Monto no válido.");
            if (!int.TryParse(aviso.Text.Trim(), out int dias)) throw new InvalidOperationException("Días de aviso no válidos.");
            c.ClienteNombre = cliente.Text;
            c.ClienteNumDoc = documento.Text;
            c.Objeto = objeto.Text;
            // Cleared signing or start dates fall back to today instead of being saved empty.
            c.FechaFirma = DateOnly.FromDateTime(firma.SelectedDate ?? DateTime.Today);
            c.FechaInicio = DateOnly.FromDateTime(inicio.SelectedDate ?? DateTime.Today);
            c.FechaFin = fin.SelectedDate is { } f ? DateOnly.FromDateTime(f) : null;
            c.Monto = m;
            c.Periodicidad = ((Opcion)pago.SelectedItem!).Codigo;
            c.DiasAviso = dias;
            c.RenovacionAutomatica = autoRen.IsChecked == true;
            c.Garantia = garantia.Text;
            c.Condiciones = condiciones.Text;

            await using PuntoVentaDbContext db = Sesion.NuevoContexto();
            var servicio = new ServicioPreventa(db);
            await servicio.GuardarContratoAsync(c, Sesion.Usuario!.Id);
            // The file is copied only after the first save, and the copy is named from NumeroTexto
            // read at that point. The contract is then saved again with RutaArchivo set.
            if (nuevoArchivo != null)
            {
                string carpeta = Path.Combine(Sesion.CarpetaDatos, "contratos");
                Directory.CreateDirectory(carpeta);
                // The copy is named after the contract number plus the original extension, for
                // example "<number>.pdf", inside a "contratos" folder under the data folder.
                // CreateDirectory does nothing if the folder already exists.
                string destino = Path.Combine(carpeta, c.NumeroTexto + Path.GetExtension(nuevoArchivo));
                // Overwrite is true, so attaching again with the same extension replaces the
                // earlier copy.
                File.Copy(nuevoArchivo, destino, true);
                c.RutaArchivo = destino;
                // Clearing the change tracker detaches everything the first save tracked, so the
                // second GuardarContratoAsync call on the same context starts without those
                // instances.
                db.ChangeTracker.Clear();
                await servicio.GuardarContratoAsync(c, Sesion.Usuario!.Id);
            }
            return true;
        }, cliente)) return;
        await Vista();
    }

    /// <summary>
    /// Both fields are optional. A blank field is sent as null, and a blank months field keeps the
    /// current period length, as its label says.
    /// </summary>
    private async Task RenovarAsync()
    {
        if (_grid?.SelectedItem is not FilaContrato fila) return;
        var cfg = new Ficha(Dueño, "Renovar " + fila.Numero, 440, "Renovar (F12)");
        TextBox meses = cfg.Texto("Meses de la nueva vigencia (vacío = igual al periodo actual)", "", 120);
        TextBox monto = cfg.Texto("Nuevo monto (vacío = mismo monto)", "", 160);
        if (!cfg.Mostrar(async () =>
        {
            // Only text that is present but not a whole number is rejected. An empty box means no
            // change.
            int? m = null;
            if (!string.IsNullOrWhiteSpace(meses.Text))
            {
                if (!int.TryParse(meses.Text.Trim(), out int v)) throw new InvalidOperationException("Meses no válidos.");
                m = v;
            }
            decimal? mt = null;
            if (!string.IsNullOrWhiteSpace(monto.Text))
            {
                if (!Numeros.TryLeer(monto.Text, out decimal v)) throw new InvalidOperationException("Monto no válido.");
                mt = v;
            }
            await using PuntoVentaDbContext db = Sesion.NuevoContexto();
            // RenovarAsync receives the contract Id together with the optional months and amount.
            await new ServicioPreventa(db).RenovarAsync(fila.C.Id, m, mt);
            return true;
        }, meses)) return;
        await Vista();
    }

    private async Task ResolverAsync()
    {
        if (_grid?.SelectedItem is not FilaContrato fila) return;
        var cfg = new Ficha(Dueño, "Resolver " + fila.Numero, 440, "Resolver contrato (F12)");
        // The resolution date defaults to today. If the picker is cleared, the callback again
        // falls back to today.
        DatePicker fecha = cfg.Fecha("Fecha de resolución", DateTime.Today);
        TextBox motivo = cfg.Texto("Motivo *", null);
        if (!cfg.Mostrar(async () =>
        {
            await using PuntoVentaDbContext db = Sesion.NuevoContexto();
            // The reason is passed as typed. The asterisk on its label marks it as required, but
            // no check is made here.
            await new ServicioPreventa(db).ResolverAsync(fila.C.Id,
                DateOnly.FromDateTime(fecha.SelectedDate ?? DateTime.Today), motivo.Text);
            return true;
        }, motivo)) return;
        await Vista();
    }

    private void AbrirArchivo()
    {
        // A missing grid, a non-contract selection and a contract without a file all end as a null
        // path.
        string? ruta = (_grid?.SelectedItem as FilaContrato)?.C?.RutaArchivo;
        if (ruta == null) { MessageBox.Show(Dueño, "Ese contrato no tiene archivo adjunto.", Titulo); return; }
        // The stored path can point to a file that has since been moved or deleted, so its
        // existence is checked before opening.
        if (!File.Exists(ruta)) { MessageBox.Show(Dueño, "No se encontró el archivo: " + ruta, Titulo); return; }
        // The shell opens the file with its default program. If that fails, the Win32Exception
        // message is shown instead of propagating.
        try { Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true }); }
        catch (Win32Exception ex) { MessageBox.Show(Dueño, ex.Message, Titulo); }
    }

    // ---------------------------------------------------------- vistas ---
    private sealed record Opcion(string Codigo, string Texto);

    /// <summary>
    /// Read-only projection of an opportunity for binding. Every property is computed from O each
    /// time it is read.
    /// </summary>
    private sealed record FilaOportunidad(OportunidadVenta O)
    {
        public string Numero => O.NumeroTexto;
        public DateTime Fecha => O.Fecha.ToDateTime(TimeOnly.MinValue);
        /// <summary>
        /// The phone is appended after a dot only when one exists, for example "Juan Pérez ·
        /// 987654321".
        /// </summary>
        public string Cliente => O.ClienteNombre + (O.Telefono == null ? "" : " · " + O.Telefono);
        public string Titulo => O.Titulo;
        public string Etapa => EtapaOportunidad.Nombre(O.Etapa);
        public decimal Monto => O.MontoEstimado;
        public string Probabilidad => $"{O.Probabilidad} %";
        public decimal Ponderado => O.MontoPonderado;
        public string Cierre => O.FechaCierreEstimada?.ToString("dd/MM/yyyy") ?? "";
        /// <summary>
        /// The next action date is formatted, and a warning sign is added when that date is before
        /// today and the opportunity is still open. Closed opportunities never show the warning.
        /// </summary>
        public string Proxima => ServicioPreventa.ProximaAccion(O) is { } pa
            ? pa.ToString("dd/MM/yyyy") + (pa < DateOnly.FromDateTime(DateTime.Today) && EtapaOportunidad.Abierta(O.Etapa) ? " ⚠" : "")
            : "";
        public string Responsable => O.Responsable?.Nombre ?? "";
    }

    private sealed record FilaActividad(ActividadOportunidad A)
    {
        public DateTime Fecha => A.Fecha;
        public string Tipo => A.Tipo;
        public string Nota => A.Nota;
        public string Proxima => A.ProximaAccion?.ToString("dd/MM/yyyy") ?? "";
    }

    /// <summary>
    /// Projection of a contract for the grid and the report. The state text is computed against
    /// today, so it changes from one day to the next without any save.
    /// </summary>
    private sealed record FilaContrato(Contrato C)
    {
        public string Numero => C.NumeroTexto;
        /// <summary>
        /// The document number is shown in parentheses only when one is stored.
        /// </summary>
        public string Cliente => C.ClienteNombre + (C.ClienteNumDoc == null ? "" : " (" + C.ClienteNumDoc + ")");
        public string Objeto => C.Objeto;
        public DateTime Inicio => C.FechaInicio.ToDateTime(TimeOnly.MinValue);
        public string Fin => C.FechaFin?.ToString("dd/MM/yyyy") ?? "Indeterminado";
        public decimal Monto => C.Monto;
        public string Periodicidad => PeriodicidadContrato.Nombre(C.Periodicidad);
        /// <summary>
        /// EstadoContrato.Mostrar produces the state text. The warning counter in ContratosAsync
        /// depends on this text beginning with "Por vencer" or "Vencido".
        /// </summary>
        public string Estado => EstadoContrato.Mostrar(C, DateOnly.FromDateTime(DateTime.Today))
                                 + (C.RenovacionAutomatica ? " · renov. auto" : "");
        /// <summary>
        /// The paperclip reflects only that a path is stored. Whether the file still exists is
        /// checked only when opening it.
        /// </summary>
        public string Archivo => C.RutaArchivo == null ? "" : "📎";
    }
}
