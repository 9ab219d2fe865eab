/*
 * The module screen for recurring subscriptions, built from four views registered with Construir.
 * Each view opens a new context from Sesion.NuevoContexto, loads data through
 * ServicioSuscripciones, and sets Contenido and the exportable Tabla_. The subscription lists
 * share the _grid field. The action handlers read the selected row from that field, so they act on
 * whichever grid was built last. Charging hands the selected subscription to PrincipalWindow's
 * sales flow. The edit forms use Ficha save delegates that throw InvalidOperationException to show
 * validation messages, and a successful save reloads the current view through Vista.
 */
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PuntoVenta.App;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Reportes;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>Suscripciones recurrentes: mensualidades de colegios, pensiones, servicios y cuotas.
/// El cobro pasa por Ventas.</summary>
public sealed class SuscripcionesModulo : ModuloPeriodo
{
	/// <summary>
	/// Holds the grid from the latest GridSuscripciones call and is replaced each time a list view
	/// is built. It stays null until then, which is why the handlers test it with ?. or a pattern.
	/// </summary>
	private DataGrid _grid = null!;

	public override string Titulo => "Suscripciones";

	public SuscripcionesModulo()
	{
		// Each tuple is an icon glyph, a label and the loader for that view. The date filters are
		// hidden because none of these views uses a period range.
		Construir("SUSCRIPCIONES",
			("\uE823", "Por cobrar", PorCobrarAsync),
			("\uE716", "Suscriptores", SuscriptoresAsync),
			("\uE8EC", "Planes", PlanesAsync),
			("\uE8B7", "Escolar: grados y secciones", GradosAsync));
		OcultarFechas();
	}

	/// <summary>
	/// Row wrapper for data binding: the grid columns bind to these property names. The client and
	/// plan navigations may be null, in which case the text becomes "".
	/// </summary>
	private sealed record Fila(Suscripcion S)
	{
		public string Cliente => S.Cliente?.NombreRazonSocial ?? "";
		public string Documento => S.Cliente?.NumDoc ?? "";
		public string Plan => S.Plan?.Nombre ?? "";
		/// <summary>
		/// For Referencia "Ana", Grado "3ro" and Seccion "B" this gives "Ana (3ro B)". Without a
		/// grado it is just "Ana", and without a sección it is "Ana (3ro)".
		/// </summary>
		public string Referencia => S.Referencia + (S.Grado is null ? "" : $" ({S.Grado}{(S.Seccion is null ? "" : " " + S.Seccion)})");
		public decimal Precio => S.Precio;
		/// <summary>
		/// DateOnly is turned into a midnight DateTime so the column's dd/MM/yyyy format can apply.
		/// </summary>
		public DateTime Proximo => S.ProximoCobro.ToDateTime(TimeOnly.MinValue);
		/// <summary>
		/// The VENCIDA mark goes only on active subscriptions whose next charge falls before
		/// today's Lima date. A charge due today is not marked.
		/// </summary>
		public string Estado => EstadoSuscripcion.Nombre(S.Estado) + (S.Estado == "activa" && S.ProximoCobro < DateOnly.FromDateTime(ConfiguracionRegional.AhoraLima()) ? " · VENCIDA" : "");
		public string Telefono => S.Cliente?.Telefono ?? "";
	}

	private DataGrid GridSuscripciones(List<Fila> filas)
	{
		_grid = Piezas.Tabla(34, 13.5);
		Piezas.Columna(_grid, "Cliente", "Cliente", 0);
		Piezas.Columna(_grid, "Documento", "Documento", 110);
		Piezas.Columna(_grid, "Plan", "Plan", 180);
		Piezas.Columna(_grid, "Referencia", "Referencia", 140);
		Piezas.Columna(_grid, "Precio", "Precio", 90, formato: "#,##0.00", derecha: true);
		Piezas.Columna(_grid, "Próximo cobro", "Proximo", 120, formato: "dd/MM/yyyy");
		Piezas.Columna(_grid, "Estado", "Estado", 130);
		Piezas.Columna(_grid, "Teléfono", "Telefono", 110);
		// The binding paths given above must match Fila's property names, or those cells stay
		// empty.
		_grid.ItemsSource = filas;
		return _grid;
	}

	private async Task PorCobrarAsync()
	{
		Subtitulo.Text = "Cobros vencidos y de los próximos 7 días";
		await using var db = Sesion.NuevoContexto();
		// The argument 7 matches the subtitle: overdue charges plus those due within the next
		// seven days.
		var filas = (await new ServicioSuscripciones(db).PendientesAsync(7)).Select(s => new Fila(s)).ToList();
		// With no rows a message replaces the grid. _grid then still points at the earlier,
		// undisplayed grid, which is why CobrarAsync also checks IsVisible.
		Contenido.Content = ConPie(filas.Count == 0
			? (FrameworkElement)new TextBlock { Text = "No hay cobros pendientes.", FontSize = 16, Margin = new Thickness(10) } : GridSuscripciones(filas),
			Piezas.Accion("\uE8C7", "Cobrar en Ventas", async (_, _) => await CobrarAsync(), "F12", primario: true),
			Piezas.Accion("\uE8BD", "Recordar por WhatsApp", (_, _) => Recordar()));
		// The export table is built from the same rows, even when the list is empty.
		Tabla_ = TablaDe("Suscripciones por cobrar", filas);
	}

	private static TablaReporte TablaDe(string titulo, List<Fila> filas)
	{
		// The report is stamped with today's Lima date, and the third ColumnaReporte argument sets
		// a relative column width.
		var tabla = new TablaReporte(titulo, ConfiguracionRegional.AhoraLima().ToString("dd/MM/yyyy"),
			[new ColumnaReporte("Cliente", TipoDato.Texto, 1.6), new ColumnaReporte("Documento"), new ColumnaReporte("Plan"),
			new ColumnaReporte("Referencia"), new ColumnaReporte("Precio", TipoDato.Monto), new ColumnaReporte("Próximo cobro", TipoDato.Fecha, 1),
			new ColumnaReporte("Estado")]);
		foreach (var f in filas)
			tabla.Agregar(f.Cliente, f.Documento, f.Plan, f.Referencia, f.Precio, f.S.ProximoCobro, f.Estado);
		return tabla;
	}

	public override async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
	{
		// F12 with no modifier keys charges the selection on every view except Planes, which has
		// no subscription grid. All other keys go to the base class.
		if (mod == ModifierKeys.None && tecla == Key.F12 && !EsVista(PlanesAsync))
		{
			await CobrarAsync();
			return true;
		}
		return await base.TeclaAsync(tecla, mod);
	}

	private async Task CobrarAsync()
	{
		// This needs a visible grid with a Fila selected. A grid left over from an earlier view,
		// or one hidden behind the "no pending charges" message, fails this test.
		if (_grid is not { IsVisible: true, SelectedItem: Fila f }) { MessageBox.Show(Dueño, "Elija una suscripción.", Titulo); return; }
		// The window receives a tag, the subscription id, and a loader that fills the cart through
		// a context the window supplies. If the owner is not a PrincipalWindow, nothing happens.
		if (Dueño is PrincipalWindow w)
			await w.CobrarEnVentasAsync("suscripcion", f.S.Id, (db, carrito) => new ServicioSuscripciones(db).CargarEnCarritoAsync(f.S.Id, carrito));
	}

	/// <summary>Abre WhatsApp con el recordatorio del cobro (celular peruano de 9 dígitos).</summary>
	private void Recordar()
	{
		if (_grid?.SelectedItem is not Fila f) return;
		// Only ASCII digits are kept. For example, "+51 987 654 321" becomes "51987654321", and
		// its last nine digits, "987654321", are appended after the 51 prefix.
		var celular = new string(f.Telefono.Where(char.IsAsciiDigit).ToArray());
		if (celular.Length < 9) { MessageBox.Show(Dueño, "El cliente no tiene celular registrado.", Titulo); return; }
		var mensaje = $"Hola {f.Cliente}, le recordamos que su {f.Plan} vence el {f.S.ProximoCobro:dd/MM/yyyy} por {ConfiguracionRegional.FormatearMonto(f.Precio)}. {Sesion.Empresa.RazonSocial}";
		// UseShellExecute lets the operating system open the URL with its default handler. The
		// message is escaped with Uri.EscapeDataString so spaces and accents survive in the query
		// string.
		System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
			"https://wa.me/51" + celular[^9..] + "?text=" + Uri.EscapeDataString(mensaje)) { UseShellExecute = true });
	}

	private async Task SuscriptoresAsync()
	{
		Subtitulo.Text = "Suscriptores";
		await using var db = Sesion.NuevoContexto();
		var svc = new ServicioSuscripciones(db);
		var filas = (await svc.ListarAsync(true)).Select(s => new Fila(s)).ToList();
		Contenido.Content = ConPie(GridSuscripciones(filas),
			Piezas.Accion("\uE710", "Nueva suscripción", async (_, _) => await NuevaAsync(), "INS", primario: true),
			Piezas.Accion("\uE8C7", "Cobrar", async (_, _) => await CobrarAsync(), "F12"),
			Piezas.Accion("\uE8FD", "Historial de cobros", async (_, _) => await HistorialAsync()),
			Piezas.Accion("\uE823", "Pausar", async (_, _) => await EstadoAsync("pausada")),
			Piezas.Accion("\uE72C", "Reanudar", async (_, _) => await EstadoAsync("activa")),
			Piezas.Accion("\uE74D", "Cancelar", async (_, _) => await EstadoAsync("cancelada")));
		Tabla_ = TablaDe("Suscriptores", filas);
	}

	private async Task HistorialAsync()
	{
		if (_grid?.SelectedItem is not Fila f) return;
		await using var db = Sesion.NuevoContexto();
		var cobros = await new ServicioSuscripciones(db).CobrosAsync(f.S.Id);
		// Shows one line per charge with the covered period, the amount and the payment date.
		MessageBox.Show(Dueño, cobros.Count == 0 ? "Sin cobros todavía."
			: string.Join("\n", cobros.Select(c => $"{c.PeriodoDesde:dd/MM/yyyy} – {c.PeriodoHasta:dd/MM/yyyy}   {ConfiguracionRegional.FormatearMonto(c.Monto)}   (pagado {c.Fecha:dd/MM/yyyy})")),
			"Cobros de " + f.Cliente + " · " + f.Plan);
	}

	private async Task NuevaAsync()
	{
		ClienteVenta? cliente;
		List<PlanSuscripcion> planes;
		// Plans are loaded in a short-lived context that is disposed before any dialog opens.
		// Without plans the method stops before a client is asked for.
		await using (var db = Sesion.NuevoContexto()) planes = await new ServicioSuscripciones(db).PlanesAsync();
		if (planes.Count == 0) { MessageBox.Show(Dueño, "Primero cree un plan (Alt+3).", Titulo); return; }
		cliente = ClienteDialog.Mostrar(Dueño)?.Cliente;
		if (cliente is null) return;
		var f = new Ficha(Dueño, "Suscribir a " + cliente.Nombre, 520);
		var plan = f.Lista("Plan", planes, "Nombre", planes[0]);
		var precio = f.Texto("Precio por periodo", Numeros.Monto(planes[0].Precio), 160);
		// Picking another plan overwrites the price with that plan's price. The user can still
		// edit it afterwards.
		plan.SelectionChanged += (_, _) => { if (plan.SelectedItem is PlanSuscripcion p) precio.Text = Numeros.Monto(p.Precio); };
		var inicio = f.Fecha("Inicio (primer cobro)", ConfiguracionRegional.AhoraLima().Date);
		var referencia = f.Texto("Referencia (alumno, placa, medidor…)");
		var grado = f.Texto("Grado (solo colegios, p. ej. 3ro primaria)", null, 220);
		var seccion = f.Texto("Sección", null, 100);
		// If the form is closed without a successful save, the method returns without reloading
		// the view.
		if (!f.Mostrar(async () =>
		{
			await using var db = Sesion.NuevoContexto();
			// The service raises its validation messages as InvalidOperationException, which the
			// form shows without closing.
			await new ServicioSuscripciones(db).SuscribirAsync(cliente.Id, ((PlanSuscripcion)plan.SelectedItem).Id,
				DateOnly.FromDateTime(inicio.SelectedDate ?? ConfiguracionRegional.AhoraLima()), Numeros.Leer(precio.Text), referencia.Text,
				nota: null, Sesion.Usuario!.Id, grado.Text, seccion.Text);
			return true;
		}, referencia))
			return;
		await Vista();
	}

	/// <summary>Escolar: alumnos por grado y sección (el cliente es el apoderado; la referencia, el alumno).</summary>
	private async Task GradosAsync()
	{
		Subtitulo.Text = "Alumnos por grado y sección (suscripciones activas con grado)";
		await using var db = Sesion.NuevoContexto();
		var filas = await new ServicioSuscripciones(db).PorGradoAsync();
		var grid = Piezas.Tabla(34, 13.5);
		Piezas.Columna(grid, "Grado", "Grado", 0);
		Piezas.Columna(grid, "Sección", "Seccion", 100);
		Piezas.Columna(grid, "Alumnos", "Alumnos", 100, derecha: true);
		// The positional arguments are null for the format and true to right-align the column.
		Piezas.Columna(grid, "Al día", "AlDia", 100, null, true);
		Piezas.Columna(grid, "Con deuda", "Vencidos", 100, null, true);
		Piezas.Columna(grid, "Monto vencido", "MontoVencido", 140, formato: "#,##0.00", derecha: true);
		grid.ItemsSource = filas;
		var nota = new TextBlock
		{
			Text = filas.Count == 0
				? "Registre el grado y la sección al suscribir a cada alumno (Suscriptores → Nueva suscripción). "
					+ "El cliente es el padre o apoderado y la referencia, el alumno."
				: $"{filas.Sum(x => x.Alumnos)} alumnos · deuda vencida {ConfiguracionRegional.FormatearMonto(filas.Sum(x => x.MontoVencido))}. Cobre desde \"Por cobrar\".",
			Foreground = Ui.Recurso("TintaSuave"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
		};
		var panel = new DockPanel();
		// The note is docked at the top, and the grid, added last, takes the remaining space.
		DockPanel.SetDock(nota, Dock.Top);
		panel.Children.Add(nota);
		panel.Children.Add(grid);
		Contenido.Content = panel;
		Tabla_ = new TablaReporte("Alumnos por grado y sección", ConfiguracionRegional.AhoraLima().ToString("dd/MM/yyyy"),
			[new ColumnaReporte("Grado", TipoDato.Texto, 1.5), new ColumnaReporte("Sección"),
			new ColumnaReporte("Alumnos", TipoDato.Numero), new ColumnaReporte("Al día", TipoDato.Numero),
			new ColumnaReporte("Con deuda", TipoDato.Numero), new ColumnaReporte("Monto vencido", TipoDato.Monto)]);
		foreach (var x in filas)
			Tabla_.Agregar(x.Grado, x.Seccion, x.Alumnos, x.AlDia, x.Vencidos, x.MontoVencido);
	}

	private async Task PlanesAsync()
	{
		Subtitulo.Text = "Planes";
		await using var db = Sesion.NuevoContexto();
		// The projection keeps the entity in Plan so Editar can recover it. Anonymous types cannot
		// be cast, so Editar reads the property by reflection.
		var filas = (await new ServicioSuscripciones(db).PlanesAsync(true)).Select(p => new
		{
			p.Nombre, Periodicidad = PeriodicidadSuscripcion.Nombre(p.Periodicidad), p.Precio,
			Estado = p.Activo ? "Activo" : "Inactivo", p.Descripcion, Plan = p
		}).ToList();
		var grid = Piezas.Tabla(34, 13.5);
		Piezas.Columna(grid, "Plan", "Nombre", 0);
		Piezas.Columna(grid, "Periodicidad", "Periodicidad", 130);
		Piezas.Columna(grid, "Precio", "Precio", 110, formato: "#,##0.00", derecha: true);
		Piezas.Columna(grid, "Estado", "Estado", 90);
		grid.ItemsSource = filas;
		Contenido.Content = ConPie(grid,
			Piezas.Accion("\uE710", "Nuevo plan", async (_, _) => await PlanEditarAsync(), primario: true),
			Piezas.Accion("\uE70F", "Editar", async (_, _) => { if (grid.SelectedItem != null) await PlanEditarAsync((PlanSuscripcion)grid.SelectedItem.GetType().GetProperty("Plan")!.GetValue(grid.SelectedItem)!); }));
		// The Planes view offers no export table.
		Tabla_ = null;
	}

	private async Task PlanEditarAsync(PlanSuscripcion? existente = null)
	{
		// When editing, the values are written into the passed instance before it is saved.
		var p = existente ?? new PlanSuscripcion();
		var f = new Ficha(Dueño, existente is null ? "Nuevo plan" : "Editar plan", 480);
		var nombre = f.Texto("Nombre *", p.Nombre);
		var periodicidades = PeriodicidadSuscripcion.Todas.Select(x => Tuple.Create(x.Codigo, x.Nombre)).ToList();
		// The plan's Periodicidad must equal one of the codes in Todas, including a new plan's
		// default; otherwise First throws.
		var periodicidad = f.Lista("Periodicidad", periodicidades, "Item2", periodicidades.First(x => x.Item1 == p.Periodicidad));
		var precio = f.Texto("Precio *", Numeros.Monto(p.Precio), 160);
		var descripcion = f.Texto("Descripción", p.Descripcion);
		var activo = new CheckBox { Content = "Activo", IsChecked = p.Activo, Margin = new Thickness(0, 8, 0, 0) };
		f.Panel.Children.Add(activo);
		if (!f.Mostrar(async () =>
		{
			// Throwing here keeps the form open and shows the message.
			if (!Numeros.TryLeer(precio.Text, out var monto)) throw new InvalidOperationException("Precio no válido.");
			p.Nombre = nombre.Text;
			p.Periodicidad = ((Tuple<string, string>)periodicidad.SelectedItem).Item1;
			// Math.Round on decimal rounds half to even, so 12.345 is stored as 12.34 and 12.355
			// as 12.36.
			p.Precio = Math.Round(monto, 2);
			// A blank description is stored as null, and any other description is trimmed.
			p.Descripcion = string.IsNullOrWhiteSpace(descripcion.Text) ? null : descripcion.Text.Trim();
			p.Activo = activo.IsChecked == true;
			await using var db = Sesion.NuevoContexto();
			// GuardarPlanAsync returns an error text or null. The error is rethrown so Ficha
			// displays it.
			var error = await new ServicioSuscripciones(db).GuardarPlanAsync(p);
			if (error is not null) throw new InvalidOperationException(error);
			return true;
		}, nombre))
			return;
		await Vista();
	}

	private async Task EstadoAsync(string estado)
	{
		if (_grid?.SelectedItem is not Fila f) return;
		// Only cancelling asks for confirmation; pausing and resuming apply at once.
		if (estado == "cancelada" && MessageBox.Show(Dueño, $"¿Cancelar la suscripción de {f.Cliente}?", Titulo,
			MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
		try
		{
			// Errors the service reports as InvalidOperationException are shown, and the view is
			// reloaded either way.
			await using (var db = Sesion.NuevoContexto()) await new ServicioSuscripciones(db).CambiarEstadoAsync(f.S.Id, estado);
		}
		catch (InvalidOperationException ex) { MessageBox.Show(Dueño, ex.Message, Titulo); }
		await Vista();
	}
}
