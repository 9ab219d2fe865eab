/*
 * Implements the document-processing module: registering numbered case files (expedientes), moving
 * them between areas and states, editing the catalogue of procedure types, and showing per-period
 * statistics. Each of the three views is registered through Construir and rebuilds its grid,
 * footer actions and printable TablaReporte on every call, using a fresh database context and a
 * new ServicioTramite. Filter controls are fields, so their values survive view changes. Edit
 * dialogs are Ficha forms whose save callback opens its own context, and a successful save re-runs
 * the current view through Vista. _grid holds the expediente grid so that moving a file and the
 * routing sheet act on its selected row.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Reportes;
using PuntoVenta.Data.Servicios;
using PuntoVenta.Hardware;

namespace PuntoVenta.App.Modulos;

/// <summary>Trámite documentario: los expedientes con número único que llegan a la corporación y
/// por dónde va cada uno. Flujo habitual: mesa de partes registra → deriva a un área → el área
/// proyecta/atiende → archiva.</summary>
public sealed class TramiteModulo : ModuloPeriodo
{
    /// <summary>
    /// Filter controls live as fields rather than per-view locals, so the search text, area and
    /// state are kept when the Expedientes view is rebuilt.
    /// </summary>
    private readonly TextBox _buscar = new() { Width = 160, FontSize = 14 };
    private readonly ComboBox _area = new() { Width = 140 };
    /// <summary>
    /// Items are (value, display) tuples. Item1 is what reaches the search as the state filter, and
    /// Item2 is what the user sees.
    /// </summary>
    private readonly ComboBox _estado = new() { Width = 120, DisplayMemberPath = "Item2", SelectedValuePath = "Item1" };
    /// <summary>
    /// Only the grid from the latest Expedientes call; MoverAsync and HojaDeRutaAsync read its
    /// SelectedItem.
    /// </summary>
    private DataGrid? _grid;

    public override string Titulo => "Trámite documentario";

    public TramiteModulo()
    {
        Construir("TRÁMITE DOCUMENTARIO",
            ("\uE8B7", "Expedientes", ExpedientesAsync),
            ("\uE8FD", "Tipos de trámite", TiposAsync),
            ("\uE9D9", "Estadísticas", EstadisticasAsync));

        _estado.Items.Add(Tuple.Create("", "Todos"));
        foreach (var (valor, nombre) in EstadoExpediente.Todos) _estado.Items.Add(Tuple.Create(valor, nombre));
        _estado.SelectedIndex = 0;
        _buscar.TextChanged += async (_, _) => await Vista.Invoke();
        // The IsLoaded guard skips the reload that setting SelectedIndex fires while the module is
        // still being built. The search box has no such guard because its text only changes from
        // typing.
        _area.SelectionChanged += async (_, _) => { if (IsLoaded) await Vista.Invoke(); };
        _estado.SelectionChanged += async (_, _) => { if (IsLoaded) await Vista.Invoke(); };
    }

    private async Task ExpedientesAsync()
    {
        Subtitulo.Text = "Expedientes";
        MostrarFechas();
        FiltroExtra.Children.Clear();
        Subtitulo.Visibility = Visibility.Collapsed;
        FiltroExtra.Children.Add(new TextBlock { Text = "Buscar ", VerticalAlignment = VerticalAlignment.Center });
        FiltroExtra.Children.Add(_buscar);
        FiltroExtra.Children.Add(new TextBlock { Text = "  Área ", VerticalAlignment = VerticalAlignment.Center });
        FiltroExtra.Children.Add(_area);
        FiltroExtra.Children.Add(new TextBlock { Text = "  Estado ", VerticalAlignment = VerticalAlignment.Center });
        FiltroExtra.Children.Add(_estado);

        await using var db = Sesion.NuevoContexto();
        var servicio = new ServicioTramite(db, Sesion.Configuracion);

        // The area catalogue is filled only on the first visit. After that, the items and the
        // user's selection persist for the life of the module.
        if (_area.Items.Count == 0)   // primera entrada: llenar el catálogo de áreas
        {
            _area.Items.Add("Todas");
            foreach (var a in servicio.Areas) _area.Items.Add(a);
            _area.SelectedIndex = 0;
        }
        // Index 0 is the "Todas" entry, which becomes null so that no area filter is applied. A
        // negative index, meaning nothing selected, is treated the same way.
        var area = _area.SelectedIndex <= 0 ? null : (string?)_area.SelectedItem;
        var lista = await servicio.BuscarAsync(_buscar.Text, area, (string?)_estado.SelectedValue, Desde, Hasta);
        // Each Expediente is wrapped in Fila, which provides the display-ready strings the columns
        // bind to.
        var filas = lista.Select(e => new Fila(e)).ToList();

        _grid = Piezas.Tabla(altoFila: 34);
        Piezas.Columna(_grid, "Expediente", nameof(Fila.Numero), 140);
        Piezas.Columna(_grid, "Fecha", nameof(Fila.Fecha), 120, formato: "dd/MM/yyyy HH:mm", derecha: false);
        Piezas.Columna(_grid, "Remitente", nameof(Fila.Remitente), 170);
        Piezas.Columna(_grid, "Asunto", nameof(Fila.Asunto), 0);
        Piezas.Columna(_grid, "Documento", nameof(Fila.Documento), 110);
        Piezas.Columna(_grid, "Área actual", nameof(Fila.Area), 130);
        Piezas.Columna(_grid, "Estado", nameof(Fila.Estado), 160);
        Piezas.Columna(_grid, "Límite", nameof(Fila.Limite), 100);
        _grid.ItemsSource = filas;
        // A new grid is created on every call, so this handler is attached once per grid rather
        // than piling up on a shared one.
        _grid.MouseDoubleClick += async (_, _) => await HojaDeRutaAsync();

        Contenido.Content = ConPie(_grid,
            Piezas.Accion("\uE710", "Registrar expediente", async (_, _) => await RegistrarAsync(), "INS", true),
            Piezas.Accion("\uE8AB", "Derivar / cambiar estado", async (_, _) => await MoverAsync(), "F9"),
            Piezas.Accion("\uE8FD", "Hoja de ruta", async (_, _) => await HojaDeRutaAsync(), "ENTER"));

        // The printable report repeats the on-screen rows but drops the Documento and Límite
        // columns.
        Tabla_ = new TablaReporte("Expedientes", Periodo,
            new[] { new ColumnaReporte("Expediente"), new ColumnaReporte("Fecha", TipoDato.Fecha), new ColumnaReporte("Remitente", Ancho: 1.5),
                    new ColumnaReporte("Asunto", Ancho: 2), new ColumnaReporte("Área"), new ColumnaReporte("Estado") });
        foreach (var f in filas) Tabla_.Agregar([f.Numero, f.Fecha, f.Remitente, f.Asunto, f.Area, f.Estado]);
    }

    private async Task TiposAsync()
    {
        Subtitulo.Text = "Tipos de trámite";
        OcultarFechas();
        Subtitulo.Visibility = Visibility.Visible;

        await using var db = Sesion.NuevoContexto();
        var servicio = new ServicioTramite(db, Sesion.Configuracion);
        // Passes true here, while the registration form passes false when it loads types for
        // selection.
        var tipos = await servicio.TiposAsync(true);
        var areas = servicio.Areas;

        var grid = Piezas.Tabla(altoFila: 34);
        Piezas.Columna(grid, "Trámite", nameof(TipoTramite.Nombre), 240);
        Piezas.Columna(grid, "Área inicial", nameof(TipoTramite.AreaInicial), 150);
        Piezas.Columna(grid, "Plazo (días)", nameof(TipoTramite.PlazoDias), 100, derecha: true);
        // In the three-section number format, the empty third section prints zero as blank: a cost
        // of 12.5 shows as "12.50", and a free procedure shows an empty cell.
        Piezas.Columna(grid, "Costo", nameof(TipoTramite.Costo), 90, "#,##0.00;;''", derecha: true);
        Piezas.Columna(grid, "Requisitos", nameof(TipoTramite.Requisitos), 0);
        Piezas.Columna(grid, "Activo", nameof(TipoTramite.Activo), 70);
        grid.ItemsSource = tipos;

        // async void wrappers let these be called from the plain click handlers below. Editing
        // does nothing when no row is selected.
        async void nuevo() => await Editar(null);
        async void editar() { if (grid.SelectedItem is TipoTramite t) await Editar(t); }

        async Task Editar(TipoTramite? existente)
        {
            // Edits go to a copy, so the row bound in the grid is not touched if the dialog is
            // cancelled or saving fails. New types start with a 15-day term.
            var t = existente == null
                ? new TipoTramite { PlazoDias = 15 }
                : new TipoTramite { Id = existente.Id, Nombre = existente.Nombre, AreaInicial = existente.AreaInicial,
                                    PlazoDias = existente.PlazoDias, Requisitos = existente.Requisitos, Costo = existente.Costo,
                                    Activo = existente.Activo, CreadoPor = existente.CreadoPor };
            var f = new Ficha(Dueño, existente == null ? "Nuevo tipo de trámite" : t.Nombre, 520, "Guardar (F12)");
            var nombre = f.Texto("Nombre del trámite *", t.Nombre);
            // Falls back to the first area when the stored initial area is null or no longer in
            // the catalogue.
            var area = f.Lista("Área donde empieza", areas, "", areas.FirstOrDefault(a => a == t.AreaInicial) ?? areas.FirstOrDefault());
            var plazo = f.Texto("Plazo de atención (días calendario)", t.PlazoDias.ToString(), 120);
            // La corporación puede cobrar por el trámite (derechos administrativos); 0 = gratuito.
            var costo = f.Texto("Costo / derecho de trámite (S/)", t.Costo == 0 ? "" : t.Costo.ToString("0.00"), 120);
            f.Panel.Children.Add(Ui.Etiqueta("Requisitos (uno por línea)"));
            var requisitos = new TextBox { Text = t.Requisitos ?? "", AcceptsReturn = true, Height = 130, FontSize = 14, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            f.Panel.Children.Add(requisitos);
            var activo = new CheckBox { Content = "Activo", IsChecked = t.Activo, Margin = new Thickness(0, 8, 0, 0) };
            f.Panel.Children.Add(activo);

            if (!f.Mostrar(async () =>
            {
                // Validation failures are raised as InvalidOperationException with the message
                // text. The values are copied into t only after both numbers parse.
                if (!int.TryParse(plazo.Text.Trim(), out var dias)) throw new InvalidOperationException("Plazo no válido.");
                if (!Numeros.TryLeer(string.IsNullOrWhiteSpace(costo.Text) ? "0" : costo.Text, out var deCosto)) throw new InvalidOperationException("Costo no válido.");
                t.Nombre = nombre.Text; t.AreaInicial = (string?)area.SelectedItem; t.PlazoDias = dias; t.Costo = deCosto; t.Requisitos = requisitos.Text; t.Activo = activo.IsChecked == true;
                await using var dbGuardar = Sesion.NuevoContexto();
                // The save uses its own context because the view's context is disposed once
                // TiposAsync returns. A non-null result is an error message from the service.
                var error = await new ServicioTramite(dbGuardar, Sesion.Configuracion).GuardarTipoAsync(t);
                if (error != null) throw new InvalidOperationException(error);
                return true;
            }, nombre)) return;
            await Vista.Invoke();
        }

        Contenido.Content = ConPie(grid,
            Piezas.Accion("\uE710", "Nuevo tipo", (_, _) => nuevo(), null, true),
            Piezas.Accion("\uE70F", "Editar", (_, _) => editar()));

        Tabla_ = new TablaReporte("Tipos de trámite (TUPA)", DateTime.Now.ToString("dd/MM/yyyy"),
            new[] { new ColumnaReporte("Trámite", Ancho: 1.5), new ColumnaReporte("Área"), new ColumnaReporte("Plazo", TipoDato.Entero), new ColumnaReporte("Costo", TipoDato.Numero), new ColumnaReporte("Requisitos", Ancho: 3) });
        // Multi-line requirement lists are flattened with " · " so that each type fits on one
        // report row.
        foreach (var t in tipos) Tabla_.Agregar([t.Nombre, t.AreaInicial, t.PlazoDias, t.Costo, t.Requisitos?.Replace("\n", " · ")]);
    }

    private async Task EstadisticasAsync()
    {
        Subtitulo.Text = "Estadísticas de trámites";
        MostrarFechas();
        Subtitulo.Visibility = Visibility.Visible;

        await using var db = Sesion.NuevoContexto();
        // Returns three groupings. Counts by state become cards, while the type and area groupings
        // become tables.
        var (porTipo, porArea, porEstado) = await new ServicioTramite(db, Sesion.Configuracion).EstadisticasAsync(Desde, Hasta);

        var tarjetas = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        foreach (var (nombre, total) in porEstado)
        {
            var t = Piezas.Tarjeta(nombre, out var valor);
            valor.Text = total.ToString();
            t.Margin = new Thickness(0, 0, 10, 0);
            tarjetas.Children.Add(t);
        }

        var panel = new StackPanel();
        panel.Children.Add(tarjetas);
        // Adds a bold title plus a capped-height grid to the shared panel. The first column header
        // comes from the title: "Por tipo de trámite" becomes "TIPO DE TRÁMITE".
        DataGrid Seccion(string titulo, List<ServicioTramite.Conteo> filas)
        {
            panel.Children.Add(new TextBlock { Text = titulo, FontWeight = FontWeights.Bold, Foreground = Ui.Recurso("MarcaTexto"), Margin = new Thickness(0, 8, 0, 4) });
            var g = Piezas.Tabla(altoFila: 28);
            Piezas.Columna(g, titulo.Replace("Por ", "").ToUpperInvariant(), nameof(ServicioTramite.Conteo.Grupo), 0);
            Piezas.Columna(g, "Total", nameof(ServicioTramite.Conteo.Total), 80, derecha: true, negrita: true);
            Piezas.Columna(g, "Pendientes", nameof(ServicioTramite.Conteo.Pendientes), 100, derecha: true);
            Piezas.Columna(g, "Atendidos", nameof(ServicioTramite.Conteo.Atendidos), 100, derecha: true);
            Piezas.Columna(g, "Vencidos", nameof(ServicioTramite.Conteo.Vencidos), 90, derecha: true);
            Piezas.Columna(g, "Días prom. de atención", nameof(ServicioTramite.Conteo.DiasPromedioAtencion), 170, "0.0", derecha: true);
            g.ItemsSource = filas;
            g.MaxHeight = 220;
            panel.Children.Add(g);
            return g;
        }
        Seccion("Por tipo de trámite", porTipo);
        Seccion("Por área actual", porArea);

        Contenido.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // The report merges the type and area groupings into one table, using the "Tipo"/"Área"
        // label in the first column to tell them apart. The per-state counts appear only as cards.
        Tabla_ = new TablaReporte("Estadísticas de trámites", Periodo,
            new[] { new ColumnaReporte("Grupo"), new ColumnaReporte("Nombre", Ancho: 2), new ColumnaReporte("Total", TipoDato.Entero),
                    new ColumnaReporte("Pendientes", TipoDato.Entero), new ColumnaReporte("Atendidos", TipoDato.Entero),
                    new ColumnaReporte("Vencidos", TipoDato.Entero), new ColumnaReporte("Días prom.") });
        // The average days can be null, which leaves the report cell empty instead of showing 0.0.
        foreach (var c in porTipo) Tabla_.Agregar(["Tipo", c.Grupo, c.Total, c.Pendientes, c.Atendidos, c.Vencidos, c.DiasPromedioAtencion?.ToString("0.0")]);
        foreach (var c in porArea) Tabla_.Agregar(["Área", c.Grupo, c.Total, c.Pendientes, c.Atendidos, c.Vencidos, c.DiasPromedioAtencion?.ToString("0.0")]);
    }

    public override async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
    {
        // Shortcuts apply only without modifiers, only in the Expedientes view, and not while
        // typing in the search box, so Enter or Insert there keep their normal meaning. Every
        // other key falls through to the base module.
        if (mod == ModifierKeys.None && !_buscar.IsKeyboardFocused && EsVista(ExpedientesAsync))
        {
            switch (tecla)
            {
                case Key.Insert: await RegistrarAsync(); return true;
                case Key.F9: await MoverAsync(); return true;
                case Key.Enter: await HojaDeRutaAsync(); return true;
            }
        }
        return await base.TeclaAsync(tecla, mod);
    }

    private async Task RegistrarAsync()
    {
        await using var db0 = Sesion.NuevoContexto();
        var servicio = new ServicioTramite(db0, Sesion.Configuracion);
        var areas = servicio.Areas;
        // El tipo es opcional: si no eligen uno, queda el tramiteo libre de siempre.
        List<TipoTramite> tipos = [new TipoTramite { Nombre = "(sin tipo)" }, .. await servicio.TiposAsync(false)];
        var f = new Ficha(Dueño, "Registrar expediente", 600, "Registrar (F12)");
        var tipoTramite = f.Lista("Tipo de trámite", tipos, "Nombre", tipos[0]);
        var requisitosTexto = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Ui.Recurso("TintaSuave"), Margin = new Thickness(0, 4, 0, 0) };
        f.Panel.Children.Add(requisitosTexto);
        var tipo = f.Lista("Tipo de documento", ServicioTramite.TiposDocumento, "", ServicioTramite.TiposDocumento[0]);
        var numeroDoc = f.Texto("N.º del documento (opcional)");
        var dni = f.Texto("DNI / RUC del remitente", null, 200);
        var nombre = f.Texto("Nombre o razón social del remitente *");
        // Enter en el DNI / RUC consulta el documento y pone el nombre del remitente.
        dni.KeyDown += async (_, e) =>
        {
            // A lookup is attempted only for an 8- or 11-character trimmed document. e.Handled
            // stops Enter from reaching the form's own handling.
            if (e.Key != Key.Enter || dni.Text.Trim().Length is not (8 or 11)) return;
            e.Handled = true;
            var res = await new ServicioConsultaDocumento(Comprobantes.Http, Sesion.Configuracion).ConsultarAsync(dni.Text);
            // On success the remitter name is overwritten; otherwise the service's error (or an
            // empty one) is shown in the form.
            if (res.Datos != null) nombre.Text = res.Datos.Nombre; else f.Error(res.Error ?? "");
        };
        var telefono = f.Texto("Teléfono");
        var correo = f.Texto("Correo");
        var asunto = f.Texto("Asunto *");
        var folios = f.Texto("Folios", "1", 100);
        var area = f.Lista("Área de destino", areas, "", areas.FirstOrDefault());
        var alta = new CheckBox { Content = "Prioridad alta", Margin = new Thickness(0, 8, 0, 0) };
        f.Panel.Children.Add(alta);
        var limite = f.Fecha("Fecha límite de atención (opcional)", null);
        // Eligiendo el trámite, el área inicial del TUPA y el plazo se llenan solos.
        tipoTramite.SelectionChanged += (_, _) =>
        {
            // Going back to "(sin tipo)" clears only the requirements text. The area, deadline and
            // subject set by an earlier choice stay as they are.
            if (tipoTramite.SelectedItem is not TipoTramite t || t.Id <= 0)
            {
                requisitosTexto.Text = "";
                return;
            }
            if (t.AreaInicial != null && areas.Contains(t.AreaInicial)) area.SelectedItem = t.AreaInicial;
            // The deadline counts calendar days from today in Lima time: a 15-day term chosen on
            // the 10th gives the 25th of the same month.
            if (t.PlazoDias > 0) limite.SelectedDate = ConfiguracionRegional.AhoraLima().Date.AddDays(t.PlazoDias);
            // El asunto solo lo pone el trámite si quedó vacío: no pisar lo escrito a mano.
            if (string.IsNullOrWhiteSpace(asunto.Text)) asunto.Text = t.Nombre;
            // Builds for example "Requisitos: DNI · Solicitud   Derecho: " plus the formatted
            // amount. Each part is omitted when there are no requirements or the cost is zero.
            requisitosTexto.Text = (t.Requisitos != null ? "Requisitos: " + t.Requisitos.Replace("\n", " · ") : "")
                + (t.Costo > 0 ? "   Derecho: " + ConfiguracionRegional.FormatearMonto(t.Costo) : "");
        };
        // Set inside the save callback, so it stays null when the dialog is cancelled and the
        // success message is skipped.
        Expediente? creado = null;

        if (!f.Mostrar(async () =>
        {
            // Folios is parsed without trimming, so surrounding spaces make it invalid.
            if (!int.TryParse(folios.Text, out var numeroFolios)) throw new InvalidOperationException("Folios no válido.");
            var documento = dni.Text.Trim();
            await using var db = Sesion.NuevoContexto();
            var e = new Expediente
            {
                TipoTramite = tipoTramite.SelectedItem is TipoTramite ttSel && ttSel.Id > 0 ? ttSel.Nombre : null,
                TipoDocumento = (string)tipo.SelectedItem!, NumeroDocumento = numeroDoc.Text,
                RemitenteTipoDoc = documento.Length == 11 ? "6" : "1",
                RemitenteNumDoc = documento, RemitenteNombre = nombre.Text, RemitenteTelefono = telefono.Text,
                RemitenteCorreo = correo.Text, Asunto = asunto.Text, Folios = numeroFolios,
                AreaActual = (string?)area.SelectedItem ?? "", Prioridad = alta.IsChecked == true ? "alta" : "normal",
                FechaLimite = limite.SelectedDate is DateTime dl ? DateOnly.FromDateTime(dl) : null
            };
            // The service receives the logged-in user's id, so a session user is required here.
            // Its result provides the number to hand to the remitter.
            creado = await new ServicioTramite(db, Sesion.Configuracion).RegistrarAsync(e, Sesion.Usuario!.Id);
            return true;
        }, dni)) return;
        if (creado != null)
        {
            MessageBox.Show(Dueño, $"Expediente {creado.NumeroTexto} registrado. Entregue el número al remitente para su seguimiento.", Titulo, MessageBoxButton.OK, MessageBoxImage.Information);
            await Vista.Invoke();
        }
    }

    private async Task MoverAsync()
    {
        // Only the grid's current selection can be moved. With no selection, a notice is shown and
        // no dialog opens.
        if (_grid?.SelectedItem is not Fila fila) { MessageBox.Show(Dueño, "Elija un expediente.", Titulo); return; }
        await using var db0 = Sesion.NuevoContexto();
        var areas = new ServicioTramite(db0, Sesion.Configuracion).Areas;

        var f = new Ficha(Dueño, "Derivar " + fila.Numero, 560, "Registrar (F12)");
        f.Panel.Children.Add(new TextBlock { Text = $"{fila.Asunto}\nÁrea actual: {fila.Area} · {fila.Estado}", TextWrapping = TextWrapping.Wrap, Foreground = Ui.Recurso("TintaSecundaria") });
        // Preselects the current area when it is still in the catalogue, otherwise the first area.
        var area = f.Lista("Área de destino", areas, "", areas.Contains(fila.Area) ? fila.Area : areas.FirstOrDefault());
        // "registrado" is excluded, so a move can never put a file back into the initial state.
        // The first remaining state is the default.
        var estados = EstadoExpediente.Todos.Where(e => e.Item1 != "registrado").Select(e => Tuple.Create(e.Item1, e.Item2)).ToList();
        var estado = f.Lista("Estado", estados, "Item2", estados[0]);
        var comentario = f.Texto("Comentario / proveído");

        // Adjuntar el documento escaneado o la resolución firmada (opcional).
        var adjunto = new TextBlock { Foreground = Ui.Recurso("TintaSuave"), Margin = new Thickness(0, 6, 0, 0) };
        var boton = new Button { Content = "Adjuntar archivo…", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
        // Only the chosen path is remembered here. The file is copied when the dialog is saved,
        // not when it is picked.
        string? origenAdjunto = null;
        boton.Click += (_, _) =>
        {
            var dlg = new OpenFileDialog { Title = "Adjuntar documento", Filter = "Documentos (*.pdf;*.jpg;*.png;*.docx;*.xlsx)|*.pdf;*.jpg;*.jpeg;*.png;*.docx;*.xlsx|Todos|*.*" };
            if (dlg.ShowDialog(f.Ventana) == true) { origenAdjunto = dlg.FileName; adjunto.Text = Path.GetFileName(dlg.FileName); }
        };
        f.Panel.Children.Add(boton);
        f.Panel.Children.Add(adjunto);

        if (f.Mostrar(async () =>
        {
            string? rutaAdjunto = null;
            if (origenAdjunto != null)
            {
                // Attachments are grouped per expediente number under the data folder.
                var carpeta = Path.Combine(Sesion.CarpetaDatos, "tramite", fila.Numero);
                Directory.CreateDirectory(carpeta);
                // The seconds-resolution timestamp prefix keeps repeated attachments with the same
                // name apart. File.Copy without overwrite throws if the exact target already
                // exists.
                rutaAdjunto = Path.Combine(carpeta, $"{DateTime.Now:yyyyMMddHHmmss}-{Path.GetFileName(origenAdjunto)}");
                File.Copy(origenAdjunto, rutaAdjunto);   // copia, no referencia: sobrevive aunque muevan el original
            }
            await using var db = Sesion.NuevoContexto();
            // The copy happens before this call, and the stored path points at the copy.
            await new ServicioTramite(db, Sesion.Configuracion).MoverAsync(fila.E.Id, (string)area.SelectedItem!, ((Tuple<string, string>)estado.SelectedItem!).Item1, comentario.Text, rutaAdjunto, Sesion.Usuario!.Id);
            return true;
        }, comentario)) await Vista.Invoke();
    }

    private async Task HojaDeRutaAsync()
    {
        if (_grid?.SelectedItem is not Fila fila) return;
        await using var db = Sesion.NuevoContexto();
        // Reloads the expediente by id so that its movements and their users are available, rather
        // than relying on the list row.
        var e = await new ServicioTramite(db, Sesion.Configuracion).ObtenerAsync(fila.E.Id);

        var v = Piezas.Ventana(Dueño, "Hoja de ruta " + e.NumeroTexto, 1000, 600);
        var panel = new DockPanel { Margin = new Thickness(16) };
        var cabecera = new TextBlock
        {
            Text = $"{e.TipoDocumento} {e.NumeroDocumento} · {e.Folios} folio(s) · {e.RemitenteNombre} {e.RemitenteNumDoc}\n{e.Asunto}\nEstado: {EstadoExpediente.Nombre(e.Estado)} en {e.AreaActual}",
            FontSize = 15, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
        };
        DockPanel.SetDock(cabecera, Dock.Top);
        panel.Children.Add(cabecera);

        // Movements are shown oldest first. A missing origin area, as in the initial registration,
        // is shown as "—", and Ruta keeps the full attachment path for opening.
        var movs = e.Movimientos.OrderBy(m => m.Fecha).Select(m => new
        {
            m.Fecha, De = m.AreaOrigen ?? "—", A = m.AreaDestino, Estado = EstadoExpediente.Nombre(m.Estado), m.Comentario,
            Usuario = m.Usuario?.Nombre ?? "", Adjunto = m.Adjunto == null ? "" : Path.GetFileName(m.Adjunto), Ruta = m.Adjunto
        }).ToList();
        var grid = Piezas.Tabla(altoFila: 30);
        // The binding path is Fila.Fecha's name, which matches the Fecha property of the anonymous
        // rows.
        Piezas.Columna(grid, "Fecha", nameof(Fila.Fecha), 120, formato: "dd/MM/yyyy HH:mm", derecha: false);
        Piezas.Columna(grid, "De", "De", 130);
        Piezas.Columna(grid, "A", "A", 130);
        Piezas.Columna(grid, "Estado", "Estado", 100);
        Piezas.Columna(grid, "Comentario", "Comentario", 0);
        Piezas.Columna(grid, "Usuario", "Usuario", 110);
        Piezas.Columna(grid, "Adjunto", "Adjunto", 160);
        grid.ItemsSource = movs;
        grid.MouseDoubleClick += (_, _) =>
        {
            // The rows are anonymous objects, so dynamic is used to read Ruta. The file is opened
            // with the shell only when a path is stored and the file still exists.
            var ruta = ((dynamic?)grid.SelectedItem)?.Ruta as string;
            if (ruta != null && File.Exists(ruta)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true });
        };
        panel.Children.Add(grid);
        v.Content = panel;
        v.PreviewKeyDown += (_, ev) => { if (ev.Key == Key.Escape) { ev.Handled = true; v.Close(); } };
        v.ShowDialog();
    }

    /// <summary>
    /// Display wrapper over one Expediente. Each property is recomputed on read, so the warning in
    /// Limite reflects the current date.
    /// </summary>
    private sealed record Fila(Expediente E)
    {
        public string Numero => E.NumeroTexto;
        public DateTime Fecha => E.Fecha;
        public string Remitente => E.RemitenteNombre;
        public string Asunto => E.Asunto;
        /// <summary>
        /// Joins the procedure type (when present), document type and number: "Licencia · Solicitud
        /// 045", or just "Solicitud" with neither extra present.
        /// </summary>
        public string Documento => (E.TipoTramite == null ? "" : E.TipoTramite + " · ") + E.TipoDocumento + (E.NumeroDocumento == null ? "" : " " + E.NumeroDocumento);
        public string Area => E.AreaActual;
        public string Estado => EstadoExpediente.Nombre(E.Estado) + (E.Prioridad == "alta" ? " · ALTA" : "");
        /// <summary>
        /// Shows dd/MM/yyyy and appends "⚠" when the deadline is before today in Lima and the file
        /// is neither attended nor archived. A file due yesterday and still pending therefore gets
        /// the mark.
        /// </summary>
        public string Limite => E.FechaLimite is DateOnly f ? f.ToString("dd/MM/yyyy") + (f < DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima()) && E.Estado is not ("atendido" or "archivado") ? " ⚠" : "") : "";
    }
}
