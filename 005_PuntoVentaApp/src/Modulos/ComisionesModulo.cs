/*
 * Shows sales commissions for the selected period in three views: what each seller earned, the
 * commission rules, and past payouts. Each view opens its own short-lived database context from
 * Sesion, gets its data from ServicioComisiones, and shows it in a DataGrid. The commission and
 * payout views also fill Tabla_ with the same figures as a TablaReporte, while the rules view
 * clears it. The commission view keeps its grid in _grid so that the detail and payout actions,
 * Enter and double-click can read the selected seller. Editing rules and paying commissions both
 * need the "config_empresa" permission, and their dialogs refresh the current view through Vista
 * only when they close with a true result.
 */
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Reportes;
using PuntoVenta.Data.Servicios;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Comisiones sobre la venta sin IGV; reglas, lo justo calculado y pago con egreso en Finanzas.
/// </summary>
public sealed class ComisionesModulo : ModuloPeriodo
{
    /// <summary>
    /// Grid of the most recently built commission view; it stays null until CalculoAsync runs, and
    /// DetalleAsync and LiquidarAsync return early when it has no FilaComision selected.
    /// </summary>
    private DataGrid? _grid;

    public override string Titulo => "Comisiones";

    /// <summary>
    /// Each tuple pairs a glyph and a caption with the method that builds that view; EsVista later
    /// compares the active view against these same method groups.
    /// </summary>
    public ComisionesModulo()
        => Construir("COMISIONES DE VENDEDORES",
            ("\uE8C7", "Comisiones del periodo", CalculoAsync),
            ("\uE8FD", "Reglas", ReglasAsync),
            ("\uE8A5", "Liquidaciones", LiquidacionesAsync));

    /// <summary>Lo que toca a cada vendedor en el periodo, con lo ya pagado y lo que falta.</summary>
    private async Task CalculoAsync()
    {
        Subtitulo.Text = "Comisiones del periodo";
        await using var db = Sesion.NuevoContexto();
        // Rows come from the service for the Desde–Hasta range of the base class and feed both the
        // grid and the report table below.
        var filas = await new ServicioComisiones(db).CalcularAsync(Desde, Hasta);
        _grid = Piezas.Tabla(34, 13.5);
        Piezas.Columna(_grid, "Vendedor", nameof(FilaComision.Vendedor));
        Piezas.Columna(_grid, "Tickets", nameof(FilaComision.Tickets), 90, null, true);
        Piezas.Columna(_grid, "Ventas netas (sin IGV)", nameof(FilaComision.VentasNetas), 170, "#,##0.00", true);
        Piezas.Columna(_grid, "Comisión", nameof(FilaComision.Comision), 120, "#,##0.00", true, true);
        Piezas.Columna(_grid, "Liquidado", nameof(FilaComision.Liquidado), 110, "#,##0.00", true);
        Piezas.Columna(_grid, "Por pagar", nameof(FilaComision.PorPagar), 110, "#,##0.00", true, true);
        _grid.ItemsSource = filas;
        // Every run builds a new grid, so this handler is attached once per grid and does not
        // stack up on reloads.
        _grid.MouseDoubleClick += async (_, _) => await DetalleAsync();

        var acciones = new[]
        {
            Piezas.Accion("\uE8FD", "Ver detalle", async (_, _) => await DetalleAsync(), "ENTER", true),
            Piezas.Accion("\uE8C7", "Liquidar (pagar)", async (_, _) => await LiquidarAsync())
        };
        // With no rows a message replaces the grid, but the footer actions stay; they then find no
        // selected seller and do nothing, or ask the user to choose one.
        Contenido.Content = ConPie(filas.Count > 0 ? _grid : new TextBlock
        {
            Text = "Sin ventas en el periodo.", FontSize = 16, Margin = new(10)
        }, acciones);
        // The report repeats the six grid figures per seller so the screen and the report output
        // show the same numbers.
        Tabla_ = new TablaReporte("Comisiones de vendedores", Periodo, new[]
        {
            new ColumnaReporte("Vendedor", TipoDato.Texto, 1.5), new ColumnaReporte("Tickets", TipoDato.Entero),
            new ColumnaReporte("Ventas netas", TipoDato.Moneda), new ColumnaReporte("Comisión", TipoDato.Moneda),
            new ColumnaReporte("Liquidado", TipoDato.Moneda), new ColumnaReporte("Por pagar", TipoDato.Moneda)
        });
        foreach (FilaComision f in filas)
            Tabla_.Agregar(f.Vendedor, f.Tickets, f.VentasNetas, f.Comision, f.Liquidado, f.PorPagar);
        // The totals row sums each numeric column; for example, sellers with 3 and 5 tickets give
        // a total of 8.
        Tabla_.Totales = new object[] { "TOTAL", filas.Sum(f => f.Tickets), filas.Sum(f => f.VentasNetas),
            filas.Sum(f => f.Comision), filas.Sum(f => f.Liquidado), filas.Sum(f => f.PorPagar) };
    }

    /// <summary>
    /// Enter opens the detail only while the commission view is active; every other key, and Enter
    /// in the other views, goes to the base handler.
    /// </summary>
    public override async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
    {
        if (tecla == Key.Enter && EsVista(CalculoAsync))
        {
            await DetalleAsync();
            return true;
        }
        return await base.TeclaAsync(tecla, mod);
    }

    /// <summary>Cada venta que sumó al vendedor: sin ella no se justifica la comisión.</summary>
    private async Task DetalleAsync()
    {
        if (_grid?.SelectedItem is not FilaComision fila) return;
        await using var db = Sesion.NuevoContexto();
        // Asks for the line-by-line breakdown for the row's seller id over the same period used to
        // compute the row.
        var detalle = await new ServicioComisiones(db).DetalleAsync(fila.UsuarioId, Desde, Hasta);
        var ventana = Piezas.Ventana(Dueño, "Comisión de " + fila.Vendedor, 1000, 640);
        var grid = Piezas.Tabla(30, 13.5);
        Piezas.Columna(grid, "Fecha", "Fecha", 120, "dd/MM/yyyy HH:mm");
        Piezas.Columna(grid, "Documento", "Documento", 130);
        Piezas.Columna(grid, "Producto", "Producto");
        Piezas.Columna(grid, "Cant.", "Cantidad", 70, "0.###", true);
        Piezas.Columna(grid, "Base", "Base", 90, "#,##0.00", true);
        Piezas.Columna(grid, "Regla", "Regla", 190);
        Piezas.Columna(grid, "Comisión", "Comision", 90, "#,##0.00", true, true);
        grid.ItemsSource = detalle;
        grid.Margin = new(14);
        ventana.Content = grid;
        // Escape is marked handled before closing so the key does not also reach the owner window.
        ventana.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; ventana.Close(); } };
        ventana.ShowDialog();
    }

    private async Task LiquidarAsync()
    {
        if (_grid?.SelectedItem is not FilaComision fila)
        {
            MessageBox.Show(Dueño, "Elija un vendedor.", Titulo);
            return;
        }
        // The seller is checked first, so a user without permission still gets the "choose a
        // seller" message when nothing is selected.
        if (!Sesion.Puede("config_empresa"))
        {
            MessageBox.Show(Dueño, "Solo un administrador liquida comisiones.", Titulo);
            return;
        }
        // El egreso se registra en Finanzas si hay cuenta elegida.
        List<CuentaFinanciera> cuentas;
        // Accounts are read in a context that is disposed before the modal dialog opens, so no
        // context stays open while the user decides.
        await using (var db = Sesion.NuevoContexto())
            cuentas = await new ServicioFinanzas(db).CuentasAsync();
        var ventana = Ui.Ventana(Dueño, "Liquidar comisión", 480);
        var panel = new StackPanel { Margin = new(24, 18, 24, 18) };
        panel.Children.Add(Ui.Titulo(fila.Vendedor));
        panel.Children.Add(new TextBlock
        {
            Text = Periodo + "\nComisión: " + ConfiguracionRegional.FormatearMonto(fila.Comision),
            FontSize = 15, Margin = new(0, 0, 0, 8)
        });
        panel.Children.Add(Ui.Etiqueta("Pagar desde la cuenta (Finanzas)"));
        var cuenta = new ComboBox { FontSize = 15, DisplayMemberPath = nameof(CuentaFinanciera.Nombre) };
        // This placeholder account leaves Id unset, and ConfirmarAsync turns Id 0 into no account,
        // so choosing it pays the commission without a cash movement.
        cuenta.Items.Add(new CuentaFinanciera { Nombre = "(no registrar salida de dinero)" });
        foreach (var c in cuentas) cuenta.Items.Add(c);
        // When real accounts exist the first one (index 1, after the placeholder) is preselected;
        // otherwise the placeholder is.
        cuenta.SelectedIndex = cuentas.Count > 0 ? 1 : 0;
        panel.Children.Add(cuenta);
        var error = Ui.CajaMensaje(out var errorTexto);
        panel.Children.Add(error);
        var liquidar = new Button
        {
            Content = "Liquidar (F12)", Style = (Style)Application.Current.FindResource("Primario"),
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 12, 0, 0)
        };
        panel.Children.Add(liquidar);
        ventana.Content = panel;

        async Task ConfirmarAsync()
        {
            try
            {
                // The liquidation covers the selected seller and the period on screen; the service
                // works out the base and the commission. Id 0 ("no registrar salida") is sent as null.
                await using var db = Sesion.NuevoContexto();
                await new ServicioComisiones(db).LiquidarAsync(fila.UsuarioId, Desde, Hasta,
                    cuenta.SelectedItem is CuentaFinanciera { Id: not 0 } elegida ? elegida.Id : null, Sesion.Usuario.Id);
                // A true DialogResult closes the window and makes ShowDialog return true, which
                // triggers the refresh below.
                ventana.DialogResult = true;
            }
            catch (InvalidOperationException ex) { Ui.MostrarError(error, errorTexto, ex.Message); }
        }
        liquidar.Click += async (_, _) => await ConfirmarAsync();
        // F12 runs the same confirmation as the button, and Escape cancels with a false result.
        ventana.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; ventana.DialogResult = false; }
            else if (e.Key == Key.F12) { e.Handled = true; await ConfirmarAsync(); }
        };
        // The view is rebuilt only after a confirmed payout so the Liquidado and Por pagar columns
        // include the new payment.
        if (ventana.ShowDialog() == true) await Vista.Invoke();
    }

    /// <summary>Reglas: el más específico gana (producto, departamento, vendedor, todos).</summary>
    private async Task ReglasAsync()
    {
        Subtitulo.Text = "Reglas de comisión";
        await using var db = Sesion.NuevoContexto();
        // Each rule is wrapped in FilaRegla so the grid can bind to readable seller, target and
        // status texts.
        var reglas = (await new ServicioComisiones(db).ReglasAsync()).Select(r => new FilaRegla(r)).ToList();
        var grid = Piezas.Tabla(34, 13.5);
        Piezas.Columna(grid, "Vendedor", "Vendedor", 200);
        Piezas.Columna(grid, "Aplica a", "Aplica");
        Piezas.Columna(grid, "%", "Porcentaje", 80, "0.##", true, true);
        Piezas.Columna(grid, "S/ por unidad", "PorUnidad", 120, "#,##0.00", true);
        Piezas.Columna(grid, "Estado", "Estado", 90);
        grid.ItemsSource = reglas;

        var ayuda = new TextBlock
        {
            Text = "Gana la regla más específica: producto, luego departamento, luego vendedor, " +
                   "luego la general. La comisión se calcula sobre el valor de venta sin IGV.",
            Foreground = Ui.Recurso("TintaSuave"), TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 0, 0, 8)
        };
        var panel = new DockPanel();
        // The help text is docked to the top, and the grid, added last, fills the remaining space.
        DockPanel.SetDock(ayuda, Dock.Top);
        panel.Children.Add(ayuda);
        panel.Children.Add(grid);
        Contenido.Content = ConPie(panel, new[]
        {
            Piezas.Accion("\uE710", "Nueva regla", async (_, _) => await EditarReglaAsync(null), null, true),
            Piezas.Accion("\uE70F", "Editar", async (_, _) =>
            {
                // Without a selection Editar does nothing; the permission check happens inside
                // EditarReglaAsync.
                if (grid.SelectedItem is FilaRegla f) await EditarReglaAsync(f.Regla);
            }),
            Piezas.Accion("\uE8AB", "Activar / desactivar", async (_, _) =>
            {
                if (grid.SelectedItem is not FilaRegla f) return;
                if (!Sesion.Puede("config_empresa"))
                {
                    MessageBox.Show(Dueño, "Solo un administrador edita las reglas.", Titulo);
                    return;
                }
                // The flag is flipped on the entity loaded for the grid and saved through a new
                // context; GuardarReglaAsync returns an error text or null, and the view is
                // reloaded in either case.
                f.Regla.Activa = !f.Regla.Activa;
                await using var db = Sesion.NuevoContexto();
                var error = await new ServicioComisiones(db).GuardarReglaAsync(f.Regla);
                if (error != null) MessageBox.Show(Dueño, error, Titulo);
                await Vista.Invoke();
            })
        });
        // This view has no report, so the previous view's table is cleared rather than left in
        // place.
        Tabla_ = null;
    }

    private async Task EditarReglaAsync(ReglaComision? existente)
    {
        // Permission is checked before any data is loaded, so unauthorized users never see the
        // editor.
        if (!Sesion.Puede("config_empresa"))
        {
            MessageBox.Show(Dueño, "Solo un administrador edita las reglas.", Titulo);
            return;
        }
        List<Usuario> usuarios;
        List<Categoria> categorias;
        List<Producto> productos;
        await using (var db = Sesion.NuevoContexto())
        {
            // Only active users are offered as sellers; the lists are read without tracking
            // because they only fill combo boxes.
            usuarios = await db.Usuarios.AsNoTracking().Where(u => u.Activo).OrderBy(u => u.Nombre).ToListAsync();
            categorias = await new ServicioProductos(db).CategoriasAsync();
            productos = await new ServicioProductos(db).ListarAsync(null, false, 2000);
        }
        // A null argument starts a new rule; otherwise the existing instance is edited in place
        // when the user saves.
        var regla = existente ?? new ReglaComision();
        var ventana = Ui.Ventana(Dueño, "Regla de comisión", 520);
        var panel = new StackPanel { Margin = new(24, 18, 24, 18) };
        panel.Children.Add(Ui.Titulo("Regla de comisión"));

        panel.Children.Add(Ui.Etiqueta("Vendedor"));
        // Item1 is the user id and Item2 the name shown; 0 stands for all sellers, which a rule
        // stores as a null UsuarioId.
        var vendedor = new ComboBox { FontSize = 15, DisplayMemberPath = "Item2", SelectedValuePath = "Item1" };
        vendedor.Items.Add(Tuple.Create(0L, "Todos los vendedores"));
        foreach (var u in usuarios) vendedor.Items.Add(Tuple.Create(u.Id, u.Nombre));
        vendedor.SelectedValue = regla.UsuarioId ?? 0;
        panel.Children.Add(vendedor);

        panel.Children.Add(Ui.Etiqueta("Aplica a"));
        var aplica = new ComboBox { FontSize = 15, DisplayMemberPath = "Item2",
            SelectedValuePath = "Item1", IsEditable = true, IsTextSearchEnabled = true };
        aplica.Items.Add(Tuple.Create("", "Todas las ventas"));
        // The value prefixes the id with the kind of target, so category 7 becomes "c7" and
        // product 15 becomes "p15", while "" means all sales.
        foreach (var c in categorias) aplica.Items.Add(Tuple.Create("c" + c.Id, "Departamento: " + c.Nombre));
        foreach (var p in productos) aplica.Items.Add(Tuple.Create("p" + p.Id, "Producto: " + p.Nombre));
        // When both ids are set, the product wins, matching the order in which rules take
        // precedence.
        aplica.SelectedValue = regla.ProductoId != null ? "p" + (long)regla.ProductoId
            : regla.CategoriaId != null ? "c" + (long)regla.CategoriaId : "";
        panel.Children.Add(aplica);

        panel.Children.Add(Ui.Etiqueta("Porcentaje sobre la venta sin IGV"));
        var porcentaje = new TextBox { FontSize = 16, Width = 120, HorizontalAlignment = HorizontalAlignment.Left,
            Text = Numeros.Monto(regla.Porcentaje) };
        panel.Children.Add(porcentaje);

        panel.Children.Add(Ui.Etiqueta("Monto fijo por unidad vendida (S/)"));
        var unidad = new TextBox { FontSize = 16, Width = 120, HorizontalAlignment = HorizontalAlignment.Left,
            Text = Numeros.Monto(regla.MontoPorUnidad) };
        panel.Children.Add(unidad);

        var error = Ui.CajaMensaje(out var errorTexto);
        panel.Children.Add(error);
        var guardar = new Button
        {
            Content = "Guardar (F12)", Style = (Style)Application.Current.FindResource("Primario"),
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 12, 0, 0)
        };
        panel.Children.Add(guardar);
        ventana.Content = panel;

        async Task GuardarAsync()
        {
            // Both fields must parse before any property of the rule is changed; otherwise the
            // error is shown and the dialog stays open.
            if (!Numeros.TryLeer(porcentaje.Text, out decimal pct) || !Numeros.TryLeer(unidad.Text, out decimal uni))
            {
                Ui.MostrarError(error, errorTexto, "Números no válidos.");
                return;
            }
            // With the editable combo, typed text that matches no item leaves SelectedValue null,
            // and that falls back to all sales.
            var eleccion = (string?)aplica.SelectedValue ?? "";
            regla.UsuarioId = (long)vendedor.SelectedValue == 0 ? null : (long)vendedor.SelectedValue;
            // The prefix decides which id is kept: "p15" gives ProductoId 15 and a null
            // CategoriaId, and "" clears both.
            regla.ProductoId = eleccion.StartsWith('p') ? long.Parse(eleccion[1..]) : null;
            regla.CategoriaId = eleccion.StartsWith('c') ? long.Parse(eleccion[1..]) : null;
            // Values are stored with two decimals using default decimal rounding, so 2.345 becomes
            // 2.34 and 2.355 becomes 2.36.
            regla.Porcentaje = Math.Round(pct, 2);
            regla.MontoPorUnidad = Math.Round(uni, 2);
            // CreadoPor is set to the current user on every save, edits included.
            regla.CreadoPor = Sesion.Usuario.Id;
            await using var db = Sesion.NuevoContexto();
            var problema = await new ServicioComisiones(db).GuardarReglaAsync(regla);
            // A non-null text from the service is a validation message shown in the dialog, which
            // stays open.
            if (problema != null) Ui.MostrarError(error, errorTexto, problema);
            else ventana.DialogResult = true;
        }
        guardar.Click += async (_, _) => await GuardarAsync();
        ventana.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; ventana.DialogResult = false; }
            else if (e.Key == Key.F12) { e.Handled = true; await GuardarAsync(); }
        };
        if (ventana.ShowDialog() == true) await Vista.Invoke();
    }

    /// <summary>Lo liquidado antes, con su respaldo en Finanzas cuando lo hubo.</summary>
    private async Task LiquidacionesAsync()
    {
        Subtitulo.Text = "Liquidaciones pagadas";
        await using var db = Sesion.NuevoContexto();
        var liquidaciones = await new ServicioComisiones(db).LiquidacionesAsync();
        // The rows are projected into display fields: a payout with no loaded user shows an empty
        // name, and Salida shows whether a financial movement id is linked.
        var filas = liquidaciones.Select(l => new
        {
            l.PagadaEn,
            Vendedor = l.Usuario?.Nombre ?? "",
            Periodo = $"{l.Desde:dd/MM/yyyy} – {l.Hasta:dd/MM/yyyy}",
            l.BaseVentas, l.Comision,
            Salida = l.MovimientoFinancieroId == null ? "Sin registro en Finanzas" : "Egreso en Finanzas"
        }).ToList();
        var grid = Piezas.Tabla(34, 13.5);
        Piezas.Columna(grid, "Pagada", "PagadaEn", 130, "dd/MM/yyyy HH:mm");
        Piezas.Columna(grid, "Vendedor", "Vendedor");
        Piezas.Columna(grid, "Periodo", "Periodo", 200);
        Piezas.Columna(grid, "Base", "BaseVentas", 110, "#,##0.00", true);
        Piezas.Columna(grid, "Comisión", "Comision", 110, "#,##0.00", true, true);
        Piezas.Columna(grid, "Salida", "Salida", 180);
        grid.ItemsSource = filas;
        Contenido.Content = grid;
        // The report keeps the same columns as the grid except Salida.
        Tabla_ = new TablaReporte("Liquidaciones de comisiones", "Últimas 300", new[]
        {
            new ColumnaReporte("Pagada", TipoDato.Fecha), new ColumnaReporte("Vendedor", TipoDato.Texto, 1.4),
            new ColumnaReporte("Periodo"), new ColumnaReporte("Base", TipoDato.Moneda),
            new ColumnaReporte("Comisión", TipoDato.Moneda)
        });
        foreach (var f in filas) Tabla_.Agregar(f.PagadaEn, f.Vendedor, f.Periodo, f.BaseVentas, f.Comision);
    }

    private sealed record FilaRegla(ReglaComision Regla)
    {
        public string Vendedor => Regla.Usuario?.Nombre ?? "Todos";
        public string Aplica => Regla.Producto?.Nombre is string p ? "Producto: " + p
            : Regla.Categoria?.Nombre is string c ? "Departamento: " + c : "Todas las ventas";
        public decimal Porcentaje => Regla.Porcentaje;
        public decimal PorUnidad => Regla.MontoPorUnidad;
        public string Estado => Regla.Activa ? "Activa" : "Inactiva";
    }
}
