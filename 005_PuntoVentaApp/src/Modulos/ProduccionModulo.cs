/*
 * Builds the production screen as five switchable views (orders, recipes, machines, operators,
 * packaging), each loaded by one of the loader methods passed to Construir. Every loader gets data
 * from ServicioProduccion through a fresh context from Sesion.NuevoContexto, binds it to a
 * DataGrid made by Piezas, places the grid and its action buttons in Contenido through ConPie, and
 * fills Tabla_ with a report built from the same list. Dialogs are Ficha forms whose save callback
 * throws InvalidOperationException to report bad input; when Mostrar returns true, Vista() reloads
 * the current view. The grid fields are read later by button and key handlers, so a handler only
 * sees the grid its view built.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Reportes;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Planta de producción de la microempresa: órdenes de producción, recetas, maquinaria,
/// operarios y zona de embalaje.
/// </summary>
public sealed partial class ProduccionModulo : ModuloPeriodo
{
    /// <summary>
    /// Also used as the caption of the message boxes this module shows.
    /// </summary>
    public override string Titulo => "Producción";

    /// <summary>
    /// Set by OrdenesAsync and read by TerminarAsync; while it is null or has no selected row,
    /// finishing an order does nothing.
    /// </summary>
    private DataGrid? _ordenes;
    private DataGrid? _recetas;
    /// <summary>
    /// Shared by the machinery, operators and packaging views, so it always holds the grid of
    /// whichever of them was built last.
    /// </summary>
    private DataGrid? _extra;

    /// <summary>
    /// The loader delegates passed here are the same ones TeclaAsync checks with EsVista to know
    /// which view is active.
    /// </summary>
    public ProduccionModulo()
        => Construir("PRODUCCIÓN",
            ("\uE8FD", "Órdenes de producción", OrdenesAsync),
            ("\uE8A5", "Recetas", RecetasAsync),
            ("\uE713", "Maquinaria", MaquinariaAsync),
            ("\uE716", "Operarios", OperariosAsync),
            ("\uE7B8", "Zona de embalaje", EmbalajeAsync));

    private async Task OrdenesAsync()
    {
        Subtitulo.Text = "Órdenes de producción";
        // Shows the date filter because the order list is limited to Desde..Hasta.
        MostrarFechas();
        await using var db = Sesion.NuevoContexto();
        // Each order is wrapped in FilaOrden so the grid binds to ready-to-show properties instead
        // of navigating the entity.
        var lista = (await new ServicioProduccion(db).OrdenesAsync(Desde, Hasta)).Select(o => new FilaOrden(o)).ToList();

        _ordenes = Piezas.Tabla();
        Piezas.Columna(_ordenes, "Orden / lote", nameof(FilaOrden.Numero), 150);
        Piezas.Columna(_ordenes, "Fecha", nameof(FilaOrden.Fecha), 95, "dd/MM/yyyy");
        Piezas.Columna(_ordenes, "Producto", nameof(FilaOrden.Producto), 0);
        Piezas.Columna(_ordenes, "Máquina · operario", nameof(FilaOrden.Recursos), 190);
        Piezas.Columna(_ordenes, "Planificada", nameof(FilaOrden.Planificada), 100, "0.###", derecha: true);
        // The third format section is an empty literal, so a zero quantity shows as a blank cell:
        // 0 gives "" and 12.5 gives "12.5".
        Piezas.Columna(_ordenes, "Producida", nameof(FilaOrden.Producida), 100, "0.###;;''", derecha: true);
        Piezas.Columna(_ordenes, "Estado", nameof(FilaOrden.Estado), 110);
        // Same zero-as-blank rule as the produced column, so unfinished orders with no cost show
        // nothing instead of 0.00.
        Piezas.Columna(_ordenes, "Costo total", nameof(FilaOrden.Costo), 110, "#,##0.00;;''", derecha: true, negrita: true);
        Piezas.Columna(_ordenes, "Costo unit.", nameof(FilaOrden.Unitario), 100, "#,##0.0000;;''", derecha: true);
        _ordenes.ItemsSource = lista;

        // The "INS" and "F12" labels name the keys that TeclaAsync maps to these same two actions.
        Contenido.Content = ConPie(_ordenes,
            Piezas.Accion("\uE710", "Nueva orden", async (_, _) => await NuevaOrdenAsync(), "INS"),
            Piezas.Accion("\uE74E", "Terminar orden", async (_, _) => await TerminarAsync(), "F12", primario: false),
            Piezas.Accion("\uE74D", "Anular", async (_, _) =>
            {
                // With no selected row the click does nothing and the view is not reloaded;
                // otherwise Intentar reloads after the void attempt whether or not it failed.
                if (_ordenes.SelectedItem is FilaOrden f)
                    await Intentar(async () =>
                    {
                        await using var d = Sesion.NuevoContexto();
                        await new ServicioProduccion(d).AnularAsync(f.O.Id);
                    });
            }, primario: false));

        // The report columns must stay in the same order as the arguments passed to Agregar below;
        // machine, operator and unit cost are shown on screen but left out of the report.
        Tabla_ = new TablaReporte("Órdenes de producción", Periodo,
        [
            new ColumnaReporte("Orden"), new ColumnaReporte("Fecha", Tipo: TipoDato.Fecha),
            new ColumnaReporte("Producto", Ancho: 2), new ColumnaReporte("Planificada", Tipo: TipoDato.Cantidad),
            new ColumnaReporte("Producida", Tipo: TipoDato.Cantidad), new ColumnaReporte("Estado"), new ColumnaReporte("Costo", Tipo: TipoDato.Moneda),
        ]);
        // Passes the entity's DateOnly date to the report rather than the DateTime the grid uses.
        foreach (var f in lista)
            Tabla_.Agregar(f.Numero, f.O.Fecha, f.Producto, f.Planificada, f.Producida, f.Estado, f.Costo);
    }

    /// <summary>
    /// Handles only unmodified keys: Insert and F12 in the orders view, Insert in the recipes view;
    /// returning true marks the key as used, and every other key falls through to the base class.
    /// </summary>
    public override async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
    {
        if (EsVista(OrdenesAsync) && mod == ModifierKeys.None && tecla == Key.Insert)
        {
            await NuevaOrdenAsync();
            return true;
        }
        if (EsVista(OrdenesAsync) && mod == ModifierKeys.None && tecla == Key.F12)
        {
            await TerminarAsync();
            return true;
        }
        if (EsVista(RecetasAsync) && mod == ModifierKeys.None && tecla == Key.Insert)
        {
            await EditarRecetaAsync();
            return true;
        }
        return await base.TeclaAsync(tecla, mod);
    }

    /// <summary>
    /// Only InvalidOperationException is caught and shown as a warning; any other exception
    /// propagates and skips the reload. After success or a caught failure, Vista() reloads so the
    /// grid shows what was actually stored.
    /// </summary>
    private async Task Intentar(Func<Task> accion)
    {
        try { await accion(); }
        catch (InvalidOperationException ex) { MessageBox.Show(Dueño, ex.Message, Titulo, MessageBoxButton.OK, MessageBoxImage.Warning); }
        await Vista();
    }

    // ---- órdenes ----

    private async Task NuevaOrdenAsync()
    {
        // Active recipes are read in their own short-lived context that is disposed before the
        // dialog opens.
        List<Receta> recetas;
        await using (var db = Sesion.NuevoContexto())
            recetas = (await new ServicioProduccion(db).RecetasAsync()).Where(r => r.Activa).ToList();
        // Stopping here when there are no recipes also guarantees that recetas[0], used as the
        // default below, exists.
        if (recetas.Count == 0) { MessageBox.Show(Dueño, "Primero cree una receta (Alt+2).", Titulo); return; }

        var f = new Ficha(Dueño, "Nueva orden de producción", 620);
        var receta = f.Lista("Receta", recetas, "Nombre", recetas[0], true);
        // The default quantity is one batch of the first recipe, its Rendimiento.
        var cantidad = f.Texto("Cantidad a producir", Numeros.Cantidad(recetas[0].Rendimiento), 160);
        // Defaults to today's date by Lima time from ConfiguracionRegional, not the machine clock.
        var fecha = f.Fecha("Fecha", ConfiguracionRegional.AhoraLima().Date);
        List<Maquina> maquinas;
        List<Operario> operarios;
        await using (var db2 = Sesion.NuevoContexto())
        {
            var sp = new ServicioProduccion(db2);
            // A placeholder with Id 0 is put first so the list is never empty and maquinas[0] can
            // be the default; only machines whose Estado is "operativa" follow it.
            maquinas = new[] { new Maquina { Id = 0, Nombre = "(sin asignar)" } }.Concat(
                (await sp.MaquinasAsync()).Where(m => m.Estado == "operativa")).ToList();
            // Same Id 0 placeholder as machines; at save time an Id of 0 is sent as null, meaning
            // no operator.
            operarios = new[] { new Operario { Id = 0, Nombre = "(sin asignar)" } }.Concat(await sp.OperariosAsync()).ToList();
        }
        var maquina = f.Lista("Máquina", maquinas, "Nombre", maquinas[0], false);
        var operario = f.Lista("Operario responsable", operarios, "Nombre", operarios[0], false);
        // The suggested lot is "L" followed by the two-digit year, month and day of the Lima date;
        // the user may edit or clear it.
        var lote = f.Texto("Lote de producción (opcional)", $"L{ConfiguracionRegional.AhoraLima():yyMMdd}", 160);

        // Shows the ingredient requirements that RecalcularAsync recomputes while the form is
        // open.
        var necesidades = new TextBlock
        {
            FontFamily = (FontFamily)Application.Current.FindResource("FuenteCodigo"),
            Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap
        };
        f.Panel.Children.Add(necesidades);

        // Clears the text when no recipe is chosen or the quantity does not parse or is zero or
        // negative; otherwise each call queries NecesidadesAsync in a new context. Each line
        // right-aligns the needed amount in 10 characters with up to three decimals, so 2.5 prints
        // as "       2.5", adds a shortage note when Falta is above zero, and the total of Importe
        // is formatted as money.
        async Task RecalcularAsync()
        {
            if (receta.SelectedItem is not Receta r || !Numeros.TryLeer(cantidad.Text, out var cant) || cant <= 0)
            {
                necesidades.Text = ""; return;
            }
            await using var d = Sesion.NuevoContexto();
            var lista = await new ServicioProduccion(d).NecesidadesAsync(r.Id, cant);
            necesidades.Text = "Insumos necesarios:\n" + string.Join("\n",
                lista.Select(x => $"  {x.Necesario,10:0.###}  {x.Nombre}" +
                    (x.Falta > 0 ? $"   ⚠ faltan {x.Falta:0.###}" : ""))) +
                "\nCosto estimado: " + ConfiguracionRegional.FormatearMonto(lista.Sum(x => x.Importe));
        }
        // Recalculation is wired to recipe changes, to every text change in the quantity, and to
        // window load so the defaults already show their needs.
        receta.SelectionChanged += async (_, _) => await RecalcularAsync();
        cantidad.TextChanged += async (_, _) => await RecalcularAsync();
        f.Ventana.Loaded += async (_, _) => await RecalcularAsync();

        if (f.Mostrar(async () =>
        {
            if (receta.SelectedItem is not Receta r) throw new InvalidOperationException("Elija la receta.");
            // Only parseability is checked here; the planned quantity is passed as typed to
            // PlanificarAsync.
            if (!Numeros.TryLeer(cantidad.Text, out var cant)) throw new InvalidOperationException("Cantidad no válida.");
            await using var d = Sesion.NuevoContexto();
            // If the date picker is empty, the local DateTime.Today is used as the order date.
            await new ServicioProduccion(d).PlanificarAsync(r.Id, cant, DateOnly.FromDateTime(fecha.SelectedDate ?? DateTime.Today),
                nota: null, usuarioId: Sesion.Usuario.Id,
                maquinaId: maquina.SelectedItem is Maquina m && m.Id > 0 ? m.Id : null,
                operarioId: operario.SelectedItem is Operario o && o.Id > 0 ? o.Id : null,
                loteProduccion: lote.Text);
            return true;
        }, cantidad)) await Vista();
    }

    /// <summary>Termina la orden elegida con la cantidad realmente producida: descuenta insumos y suma el producto.</summary>
    private async Task TerminarAsync()
    {
        // Requires that the orders view has built _ordenes and a row is selected.
        if (_ordenes?.SelectedItem is not FilaOrden f) return;
        // The dialog starts at the planned quantity and accepts 0.001 to 9,999,999 with three
        // decimals; a null result means the user cancelled and nothing is saved.
        var producida = EntradaNumeroDialog.Pedir(Dueño, "Terminar orden", $"{f.Numero} · {f.Producto}\nCantidad producida:",
            f.Planificada, decimales: 3, minimo: 0.001m, maximo: 9_999_999m);
        if (producida is null) return;
        await Intentar(async () =>
        {
            await using var d = Sesion.NuevoContexto();
            // Passes false for permitirStockNegativo; a refusal raised as
            // InvalidOperationException is shown by Intentar and the view still reloads.
            await new ServicioProduccion(d).TerminarAsync(f.O.Id, producida.Value, permitirStockNegativo: false, Sesion.Usuario!.Id);
        });
    }

    // ---- maquinaria ----

    private async Task MaquinariaAsync()
    {
        Subtitulo.Text = "Maquinaria";
        // The machine list is not filtered by period, so the date filter is hidden.
        OcultarFechas();
        await using var db = Sesion.NuevoContexto();
        var lista = await new ServicioProduccion(db).MaquinasAsync();

        _extra = Piezas.Tabla();
        Piezas.Columna(_extra, "Tipo de maquinaria", nameof(Maquina.Tipo), 170);
        Piezas.Columna(_extra, "Máquina", nameof(Maquina.Nombre), 0);
        Piezas.Columna(_extra, "Marca", nameof(Maquina.Marca), 130);
        Piezas.Columna(_extra, "Serie", nameof(Maquina.Serie), 130);
        Piezas.Columna(_extra, "Capacidad", nameof(Maquina.Capacidad), 130);
        Piezas.Columna(_extra, "Estado", nameof(Maquina.EstadoNombre), 140);
        Piezas.Columna(_extra, "Próx. mantenimiento", nameof(Maquina.ProximoMantenimiento), 150, "dd/MM/yyyy");
        _extra.ItemsSource = lista;

        // Edits a copy of the selected machine, so the object bound to the grid is not changed;
        // the grid only changes when a successful save triggers Vista().
        async Task Editar(Maquina? existente)
        {
            var m = existente == null
                ? new Maquina()
                : new Maquina { Id = existente.Id, Nombre = existente.Nombre, Tipo = existente.Tipo, Marca = existente.Marca,
                    Serie = existente.Serie, Capacidad = existente.Capacidad, Estado = existente.Estado,
                    ProximoMantenimiento = existente.ProximoMantenimiento, Nota = existente.Nota, CreadoPor = existente.CreadoPor };
            // The type choices are the distinct types of the machines already loaded, sorted; the
            // label invites typing a new one.
            var tipos = lista.Select(x => x.Tipo).Distinct().OrderBy(x => x).ToList();
            var f = new Ficha(Dueño, existente == null ? "Nueva máquina" : m.Nombre, 480);
            var nombre = f.Texto("Nombre *", m.Nombre);
            var tipo = f.Lista("Tipo de maquinaria * (escriba uno nuevo o elija)", tipos, "", null, true);
            // Text is set after creation because a new or unlisted type has no matching item to
            // select.
            tipo.Text = m.Tipo;
            var marca = f.Texto("Marca", m.Marca);
            var serie = f.Texto("N.º de serie", m.Serie);
            var capacidad = f.Texto("Capacidad (p. ej. 60 kg/h, 20 bandejas)", m.Capacidad);
            // Each pair keeps the stored code in Item1 and the display name in Item2; the list
            // shows Item2 and the save writes Item1 back.
            var estados = EstadoMaquina.Todos.Select(x => new Tuple<string, string>(x.Item1, x.Item2)).ToList();
            var estado = f.Lista("Estado", estados, "Item2", estados.FirstOrDefault(x => x.Item1 == m.Estado), false);
            // The DateOnly is shown as midnight of that day in the date picker and converted back
            // to DateOnly on save; an empty picker stores null.
            var mantenimiento = f.Fecha("Próximo mantenimiento", m.ProximoMantenimiento?.ToDateTime(TimeOnly.MinValue));
            var nota = f.Texto("Nota", m.Nota);
            if (f.Mostrar(async () =>
            {
                m.Nombre = nombre.Text; m.Tipo = tipo.Text; m.Marca = marca.Text; m.Serie = serie.Text;
                m.Capacidad = capacidad.Text; m.Estado = ((Tuple<string, string>)estado.SelectedItem).Item1;
                m.ProximoMantenimiento = mantenimiento.SelectedDate is { } fmt
                    ? DateOnly.FromDateTime(fmt) : null;
                m.Nota = nota.Text;
                await using var d = Sesion.NuevoContexto();
                // GuardarMaquinaAsync reports a problem as a returned message, and null means
                // saved; the message is rethrown so the dialog reports it.
                var error = await new ServicioProduccion(d).GuardarMaquinaAsync(m);
                if (error != null) throw new InvalidOperationException(error);
                return true;
            }, nombre)) await Vista();
        }

        Contenido.Content = ConPie(_extra,
            Piezas.Accion("\uE710", "Nueva máquina", async (_, _) => await Editar(null), primario: true),
            Piezas.Accion("\uE70F", "Editar", async (_, _) =>
            {
                if (_extra.SelectedItem is Maquina m) await Editar(m);
            }, primario: false));

        // This list has no period, so the report is labelled with the current local date instead.
        Tabla_ = new TablaReporte("Maquinaria", DateTime.Now.ToString("dd/MM/yyyy"),
        [
            new ColumnaReporte("Tipo"), new ColumnaReporte("Máquina", Ancho: 2), new ColumnaReporte("Marca"),
            new ColumnaReporte("Serie"), new ColumnaReporte("Capacidad"), new ColumnaReporte("Estado"),
        ]);
        // The report converts the state code with EstadoMaquina.Nombre, while the grid binds to
        // EstadoNombre.
        foreach (var m in lista) Tabla_.Agregar(m.Tipo, m.Nombre, m.Marca, m.Serie, m.Capacidad, EstadoMaquina.Nombre(m.Estado));
    }

    // ---- operarios ----

    private async Task OperariosAsync()
    {
        Subtitulo.Text = "Operarios";
        OcultarFechas();
        await using var db = Sesion.NuevoContexto();
        // Inactive operators are included here so they can be edited and reactivated; the order
        // and packaging dialogs call OperariosAsync without this argument.
        var lista = await new ServicioProduccion(db).OperariosAsync(incluirInactivos: true);

        _extra = Piezas.Tabla();
        Piezas.Columna(_extra, "Nombre", nameof(Operario.Nombre), 0);
        Piezas.Columna(_extra, "Documento", nameof(Operario.NumDoc), 130);
        Piezas.Columna(_extra, "Cargo", nameof(Operario.Cargo), 170);
        Piezas.Columna(_extra, "Celular", nameof(Operario.Telefono), 130);
        Piezas.Columna(_extra, "Activo", nameof(Operario.Activo), 80);
        _extra.ItemsSource = lista;

        async Task Editar(Operario? existente)
        {
            // Works on a copy for the same reason as the machine editor: the grid row stays
            // unchanged unless the save succeeds and the view reloads.
            var o = existente == null
                ? new Operario()
                : new Operario { Id = existente.Id, Nombre = existente.Nombre, NumDoc = existente.NumDoc, Cargo = existente.Cargo,
                    Telefono = existente.Telefono, Activo = existente.Activo, CreadoPor = existente.CreadoPor };
            var f = new Ficha(Dueño, existente == null ? "Nuevo operario" : o.Nombre, 460);
            var nombre = f.Texto("Nombre completo *", o.Nombre);
            var doc = f.Texto("DNI", o.NumDoc, 160);
            var cargo = f.Texto("Cargo (panadero, envasador, jefe de turno…)", o.Cargo);
            var tel = f.Texto("Celular", o.Telefono, 160);
            var activo = new CheckBox { Content = "Activo", IsChecked = o.Activo, Margin = new Thickness(0, 8, 0, 0) };
            f.Panel.Children.Add(activo);
            if (f.Mostrar(async () =>
            {
                o.Nombre = nombre.Text; o.NumDoc = doc.Text; o.Cargo = cargo.Text;
                // A CheckBox can be indeterminate; comparing with true turns null into false.
                o.Telefono = tel.Text; o.Activo = activo.IsChecked == true;
                await using var d = Sesion.NuevoContexto();
                var error = await new ServicioProduccion(d).GuardarOperarioAsync(o);
                if (error != null) throw new InvalidOperationException(error);
                return true;
            }, nombre)) await Vista();
        }

        Contenido.Content = ConPie(_extra,
            Piezas.Accion("\uE710", "Nuevo operario", async (_, _) => await Editar(null), primario: true),
            Piezas.Accion("\uE70F", "Editar", async (_, _) =>
            {
                if (_extra.SelectedItem is Operario o) await Editar(o);
            }, primario: false));

        Tabla_ = new TablaReporte("Operarios", DateTime.Now.ToString("dd/MM/yyyy"),
        [
            new ColumnaReporte("Nombre", Ancho: 2), new ColumnaReporte("Documento"),
            new ColumnaReporte("Cargo"), new ColumnaReporte("Celular"),
        ]);
        foreach (var o in lista) Tabla_.Agregar(o.Nombre, o.NumDoc, o.Cargo, o.Telefono);
    }

    // ---- zona de embalaje ----

    private async Task EmbalajeAsync()
    {
        Subtitulo.Text = "Zona de embalaje";
        // Packaging records are listed for the Desde..Hasta period, so the date filter is shown.
        MostrarFechas();
        await using var db = Sesion.NuevoContexto();
        var lista = (await new ServicioProduccion(db).EmbalajesAsync(Desde, Hasta))
            .Select(e => new FilaEmbalaje(e)).ToList();

        _extra = Piezas.Tabla();
        // Packaging records carry a time, so both the grid and the report show date and time.
        Piezas.Columna(_extra, "Fecha", nameof(FilaEmbalaje.Fecha), 130, "dd/MM/yyyy HH:mm");
        Piezas.Columna(_extra, "Orden / lote", nameof(FilaEmbalaje.Orden), 160);
        Piezas.Columna(_extra, "Producto", nameof(FilaEmbalaje.Producto), 0);
        Piezas.Columna(_extra, "Empaque", nameof(FilaEmbalaje.Empaque), 150);
        Piezas.Columna(_extra, "Bultos", nameof(FilaEmbalaje.Bultos), 80, derecha: true, negrita: true);
        Piezas.Columna(_extra, "Und./bulto", nameof(FilaEmbalaje.PorBulto), 90, "0.###", derecha: true);
        Piezas.Columna(_extra, "Unidades", nameof(FilaEmbalaje.Unidades), 90, "0.###", derecha: true);
        Piezas.Columna(_extra, "Operario", nameof(FilaEmbalaje.Operario), 150);
        _extra.ItemsSource = lista;

        Contenido.Content = ConPie(_extra,
            Piezas.Accion("\uE7B8", "Registrar embalaje", async (_, _) => await RegistrarEmbalajeAsync(), primario: true));

        Tabla_ = new TablaReporte("Embalaje de producción", Periodo,
        [
            new ColumnaReporte("Fecha", Tipo: TipoDato.FechaHora), new ColumnaReporte("Orden"),
            new ColumnaReporte("Producto", Ancho: 2), new ColumnaReporte("Empaque"),
            new ColumnaReporte("Bultos", Tipo: TipoDato.Entero),
            new ColumnaReporte("Unidades", Tipo: TipoDato.Cantidad), new ColumnaReporte("Operario"),
        ]);
        foreach (var f in lista)
            Tabla_.Agregar(f.Fecha, f.Orden, f.Producto, f.Empaque, f.Bultos, f.Unidades, f.Operario);
    }

    /// <summary>
    /// Offers only orders in state "terminada" dated within the last 30 days, counted from the
    /// local DateTime.Today rather than Lima time.
    /// </summary>
    private async Task RegistrarEmbalajeAsync()
    {
        List<OrdenProduccion> terminadas;
        List<Operario> operarios;
        await using (var db = Sesion.NuevoContexto())
        {
            var sp = new ServicioProduccion(db);
            var hoy = DateOnly.FromDateTime(DateTime.Today);
            terminadas = (await sp.OrdenesAsync(hoy.AddDays(-30), hoy)).Where(o => o.Estado == "terminada").ToList();
            operarios = new[] { new Operario { Id = 0, Nombre = "(sin asignar)" } }.Concat(await sp.OperariosAsync()).ToList();
        }
        // Returning here also guarantees that ordenes[0] exists for the default selection.
        if (terminadas.Count == 0)
        {
            MessageBox.Show(Dueño, "No hay órdenes terminadas en los últimos 30 días.", Titulo);
            return;
        }

        var f = new Ficha(Dueño, "Registrar embalaje", 500);
        // Each order is paired with its label "number · product · produced quantity und."; the
        // list shows Item2 and the save uses Item1.
        var ordenes = terminadas.Select(o => Tuple.Create(o, $"{o.NumeroTexto} · {o.Producto?.Nombre} · {o.CantidadProducida:0.###} und.")).ToList();
        var orden = f.Lista("Orden terminada", ordenes, "Item2", ordenes[0], false);
        var empaque = f.Texto("Empaque * (caja x 12, bolsa x 10, saco 50 kg…)");
        var bultos = f.Texto("Bultos *", "1", 120);
        // Defaults are one bundle of 12 units; both fields must be filled in.
        var porBulto = f.Texto("Unidades por bulto *", "12", 120);
        var operario = f.Lista("Operario", operarios, "Nombre", operarios[0], false);
        var nota = f.Texto("Nota");

        if (f.Mostrar(async () =>
        {
            // Bundles must be a whole number parsed by int.TryParse after trimming, while units
            // per bundle go through Numeros.TryLeer and may have decimals.
            if (!int.TryParse(bultos.Text.Trim(), out var b)) throw new InvalidOperationException("Bultos no válido.");
            if (!Numeros.TryLeer(porBulto.Text, out var pb)) throw new InvalidOperationException("Unidades por bulto no válido.");
            await using var d = Sesion.NuevoContexto();
            // The order Id comes from the selected pair, and the operator Id 0 placeholder becomes
            // null.
            await new ServicioProduccion(d).RegistrarEmbalajeAsync(
                ((Tuple<OrdenProduccion, string>)orden.SelectedItem).Item1.Id, empaque.Text, b, pb,
                operario.SelectedItem is Operario o && o.Id > 0 ? o.Id : null,
                nota.Text, Sesion.Usuario.Id);
            return true;
        }, empaque)) await Vista();
    }

    // ---- recetas ----

    private async Task RecetasAsync()
    {
        Subtitulo.Text = "Recetas y fórmulas";
        OcultarFechas();
        await using var db = Sesion.NuevoContexto();
        // Recipes are wrapped in FilaReceta so the ingredient list and today's unit cost are
        // computed for display.
        var lista = (await new ServicioProduccion(db).RecetasAsync()).Select(r => new FilaReceta(r)).ToList();

        _recetas = Piezas.Tabla();
        Piezas.Columna(_recetas, "Receta", nameof(FilaReceta.Nombre), 220);
        Piezas.Columna(_recetas, "Produce", nameof(FilaReceta.Producto), 200);
        Piezas.Columna(_recetas, "Rinde", nameof(FilaReceta.Rendimiento), 80, "0.###", derecha: true);
        Piezas.Columna(_recetas, "Insumos", nameof(FilaReceta.Insumos), 0);
        // No zero section here, so a recipe with zero cost shows 0.0000 rather than a blank cell.
        Piezas.Columna(_recetas, "Costo unit. hoy", nameof(FilaReceta.CostoUnitario), 120, "#,##0.0000", derecha: true, negrita: true);
        _recetas.ItemsSource = lista;

        Contenido.Content = ConPie(_recetas,
            Piezas.Accion("\uE710", "Nueva receta", async (_, _) => await EditarRecetaAsync(), "INS"),
            Piezas.Accion("\uE70F", "Editar", async (_, _) =>
            {
                if (_recetas.SelectedItem is FilaReceta f) await EditarRecetaAsync(f.R);
            }, primario: false));

        // Recipes are not dated, so the report gets an empty period label.
        Tabla_ = new TablaReporte("Recetas", "", [
            new ColumnaReporte("Receta"), new ColumnaReporte("Produce"), new ColumnaReporte("Rinde", Tipo: TipoDato.Cantidad),
            new ColumnaReporte("Insumos", Ancho: 3), new ColumnaReporte("Costo unitario", Tipo: TipoDato.Moneda)]);
        foreach (var f in lista) Tabla_.Agregar(f.Nombre, f.Producto, f.Rendimiento, f.Insumos, f.CostoUnitario);
    }

    private async Task EditarRecetaAsync(Receta? existente = null)
    {
        List<Producto> productos;
        // The same filtered product list feeds both the finished-product choice and the ingredient
        // picker: only products that control stock, do not use lots, and are neither EsVarios nor
        // EsBolsaIcbper.
        await using (var db = Sesion.NuevoContexto())
            productos = (await new ServicioProductos(db).ListarAsync(null, false, 3000))
                .Where(p => p.ControlaStock && !p.UsaLote && !p.EsVarios && !p.EsBolsaIcbper).ToList();

        var f = new Ficha(Dueño, existente == null ? "Nueva receta" : "Editar receta", 680);
        // For a new recipe existente is null, no product matches and nothing is preselected.
        var producto = f.Lista("Producto terminado", productos, "Nombre",
            productos.FirstOrDefault(p => p.Id == existente?.ProductoId), true);
        var nombre = f.Texto("Nombre de la receta (opcional)", existente?.Nombre);
        // A new recipe starts with a yield of 1.
        var rendimiento = f.Texto("Rendimiento (unidades que salen)", Numeros.Cantidad(existente?.Rendimiento ?? 1), 160);

        f.Panel.Children.Add(Ui.Etiqueta("Insumos"));
        // An ObservableCollection makes Add and Remove from the buttons show in the grid at once;
        // quantities stay as text until saved.
        var insumos = new System.Collections.ObjectModel.ObservableCollection<InsumoEditable>(
            (existente?.Insumos ?? []).Select(i => new InsumoEditable
            {
                ProductoId = i.ProductoId, Nombre = i.Producto?.Nombre ?? "",
                Cantidad = Numeros.Cantidad(i.Cantidad),
            }));
        // CanUserAddRows is off, so ingredients can only be added with the button; only the
        // quantity column is editable.
        var grid = new DataGrid
        {
            AutoGenerateColumns = false, CanUserAddRows = false, ItemsSource = insumos,
            Height = 200, RowHeight = 30, HeadersVisibility = DataGridHeadersVisibility.Column, FontSize = 14
        };
        grid.Columns.Add(new DataGridTextColumn { Header = "Insumo", Binding = new System.Windows.Data.Binding("Nombre"), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Cantidad", Binding = new System.Windows.Data.Binding("Cantidad"), Width = 120 });
        f.Panel.Children.Add(grid);

        var agregar = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        var elegir = new ComboBox
        {
            ItemsSource = productos, DisplayMemberPath = nameof(Producto.Nombre),
            IsEditable = true, IsTextSearchEnabled = true, Width = 360, FontSize = 14
        };
        var btnAgregar = new Button { Content = "Agregar insumo", Margin = new Thickness(8, 0, 8, 0) };
        var btnQuitar = new Button { Content = "Quitar seleccionado" };
        btnAgregar.Click += (_, _) =>
        {
            // A product already in the list is not added again, and text typed in the picker that
            // matches no product adds nothing; a new row starts with the quantity "1" from
            // InsumoEditable.
            if (elegir.SelectedItem is Producto p && insumos.All(i => i.ProductoId != p.Id))
                insumos.Add(new InsumoEditable { ProductoId = p.Id, Nombre = p.Nombre });
        };
        btnQuitar.Click += (_, _) =>
        {
            if (grid.SelectedItem is InsumoEditable i) insumos.Remove(i);
        };
        agregar.Children.Add(elegir); agregar.Children.Add(btnAgregar); agregar.Children.Add(btnQuitar);
        f.Panel.Children.Add(agregar);
        f.Panel.Children.Add(Ui.Pista("Solo productos con control de stock y sin lotes. Ej.: 50 panes (rendimiento) con 2 kg de harina."));

        if (f.Mostrar(async () =>
        {
            // Commits a cell still in edit mode so its typed quantity reaches
            // InsumoEditable.Cantidad before it is read; without it the last edit could be lost.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            if (producto.SelectedItem is not Producto p) throw new InvalidOperationException("Elija el producto terminado.");
            if (!Numeros.TryLeer(rendimiento.Text, out var rend)) throw new InvalidOperationException("Rendimiento no válido.");
            var lista = new List<InsumoIngresado>();
            foreach (var i in insumos)
            {
                // One unreadable quantity stops the whole save and names the ingredient in the
                // message.
                if (!Numeros.TryLeer(i.Cantidad, out var cant)) throw new InvalidOperationException($"{i.Nombre}: cantidad no válida.");
                lista.Add(new InsumoIngresado(i.ProductoId, cant));
            }
            await using var d = Sesion.NuevoContexto();
            // A null recipe Id means create; the existing instructions are passed through
            // unchanged because this form does not edit them.
            await new ServicioProduccion(d).GuardarRecetaAsync(existente?.Id, p.Id, nombre.Text, rend, lista, instrucciones: existente?.Instrucciones, usuarioId: Sesion.Usuario.Id);
            return true;
        })) await Vista();
    }

    /// <summary>
    /// Editable grid row for an ingredient; only Cantidad can change after creation, and it stays a
    /// string so bad input is caught at save.
    /// </summary>
    private sealed class InsumoEditable
    {
        public long ProductoId { get; init; }
        public string Nombre { get; init; } = "";
        public string Cantidad { get; set; } = "1";
    }

    /// <summary>
    /// Display adapter that the orders grid binds to by property name.
    /// </summary>
    private sealed record FilaOrden(OrdenProduccion O)
    {
        /// <summary>
        /// Appends the production lot when present: number "OP-7" with lot "L1" gives "OP-7 · L1".
        /// </summary>
        public string Numero => O.NumeroTexto + (O.LoteProduccion == null ? "" : " · " + O.LoteProduccion);
        /// <summary>
        /// Converts the DateOnly to midnight so the grid's dd/MM/yyyy format applies.
        /// </summary>
        public DateTime Fecha => O.Fecha.ToDateTime(TimeOnly.MinValue);
        public string Producto => O.Producto?.Nombre ?? "";
        /// <summary>
        /// Joins only the names that exist: with just an operator the cell shows that name, and
        /// with neither it is empty.
        /// </summary>
        public string Recursos => string.Join(" · ", new[] { O.Maquina?.Nombre, O.Operario?.Nombre }.Where(x => x != null));
        public decimal Planificada => O.CantidadPlanificada;
        public decimal Producida => O.CantidadProducida;
        public string Estado => EstadoOrdenProduccion.Nombre(O.Estado);
        public decimal Costo => O.CostoTotal;
        public decimal Unitario => O.CostoUnitario;
    }

    private sealed record FilaEmbalaje(EmbalajeProduccion E)
    {
        public DateTime Fecha => E.Fecha;
        /// <summary>
        /// Concatenating a null number with "" yields "", so a missing order shows an empty cell.
        /// </summary>
        public string Orden => E.OrdenProduccion?.NumeroTexto + (E.OrdenProduccion?.LoteProduccion is { } l ? " · " + l : "");
        public string Producto => E.OrdenProduccion?.Producto?.Nombre ?? "";
        public string Empaque => E.Empaque;
        public int Bultos => E.Bultos;
        public decimal PorBulto => E.UnidadesPorBulto;
        public decimal Unidades => E.Unidades;
        public string Operario => E.Operario?.Nombre ?? "";
    }

    /// <summary>
    /// Recipe row for the grid and the report; the ingredient text uses up to three decimals per
    /// amount, such as "2 Harina, 0.1 Sal".
    /// </summary>
    private sealed record FilaReceta(Receta R)
    {
        public string Nombre => R.Nombre;
        public string Producto => R.Producto?.Nombre ?? "";
        public decimal Rendimiento => R.Rendimiento;
        public string Insumos => string.Join(", ", R.Insumos.Select(i => $"{i.Cantidad:0.###} {i.Producto?.Nombre}"));
        public decimal CostoUnitario
        {
            get
            {
                // A zero yield returns 0 to avoid dividing by zero.
                if (R.Rendimiento == 0) return 0;
                // Costs each ingredient at its product's CostoPromedio, and a missing product
                // counts as 0: 2 kg at 3.50 plus 0.1 kg at 1.00 is 7.10, and with a yield of 50
                // the result is 0.142, rounded to four decimals.
                var costo = R.Insumos.Sum(i => i.Cantidad * (i.Producto?.CostoPromedio ?? 0));
                return Math.Round(costo / R.Rendimiento, 4);
            }
        }
    }
}
