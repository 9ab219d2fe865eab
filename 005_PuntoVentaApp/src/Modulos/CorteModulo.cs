using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Data.Servicios;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Corte de caja. Dos modos, como en la ferretería de siempre:
///  · Corte parcial (la F5 en otros países): el DUEÑO o un supervisor ve aquí cuánto debe haber en
///    caja AHORITA, sin cerrar nada. Lo usan a cada rato para vigilar la caja. Solo lo ve quien
///    tiene permiso de reportes.
///  · Corte de hoy (la F12 en otros países): el cajero, al terminar SU turno, dice cuánto efectivo
///    hay en el cajón; el sistema le dice si cuadra. El corte se cierra y se abre un turno nuevo.
/// Así hay siempre caja activa para el que sigue, y nadie pierde ventas porque el de atrás haga corte.
/// </summary>
public sealed class CorteModulo : UserControl, IModulo
{
    private const string ColorModulo = "#155C7A";
    public string Titulo => "Corte";
    /// <summary>
    /// This is valid only while the control is inside a window. GetWindow returns null before it is
    /// attached.
    /// </summary>
    private Window Dueño => Window.GetWindow(this)!;
    private readonly StackPanel _contenido = new() { Margin = new Thickness(14, 8, 14, 14) };
    private ResumenCorte? _resumen;

    public CorteModulo()
    {
        var borde = new DockPanel();
        var banda = Piezas.Banda("CORTE DE CAJA", ColorModulo, out _);
        DockPanel.SetDock(banda, Dock.Top);
        borde.Children.Add(banda);

        var acciones = Piezas.BarraAcciones(
            Piezas.Accion("\uE72C", "Corte parcial (X)", async (_, _) => await MostrarParcialAsync(), "F5", false),
            Piezas.Accion("\uE7B8", "Hacer corte de hoy (Z)", async (_, _) => await CorteZAsync(), "F12", true),
            Piezas.Accion("\uE749", "Imprimir corte", (_, _) => Imprimir(), "CTRL+P", false));
        DockPanel.SetDock(acciones, Dock.Top);
        borde.Children.Add(acciones);

        // El contenido del corte es alto (notas de crédito, pagos de clientes, formas de pago, caja
        // y los dos cajones) — sin esto, en pantallas bajas se cortaba y no se veía todo.
        borde.Children.Add(new ScrollViewer { Content = _contenido, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = borde;
    }

    public async Task AlMostrarAsync()
    {
        // Quien tiene permiso de reportes es el dueño/supervisor: para él, ver la caja al día es
        // lo más útil al entrar. El cajero, en cambio, no tiene nada que vigilar todavía — su turno
        // recién está abriéndose — así que se le muestran las instrucciones, no el corte parcial.
        if (Sesion.Puede("reportes_ver")) await MostrarParcialAsync();
        else
        {
            // The old summary is discarded so Ctrl+P answers "Primero haga el corte" instead of
            // printing a summary loaded earlier in this control.
            _resumen = null;
            _contenido.Children.Clear();
            _contenido.Children.Add(new TextBlock
            {
                Text = "Al terminar su turno presione F12 \"Hacer corte de hoy\".\n" +
                       "Primero contará el efectivo del cajón; después el sistema le mostrará el resultado.",
                FontSize = 17, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 20, 0, 0),
            });
        }
    }

    public async Task<bool> TeclaAsync(Key tecla, ModifierKeys mod)
    {
        switch (tecla)
        {
            case Key.F5:
                await MostrarParcialAsync();
                return true;
            case Key.F12:
                await CorteZAsync();
                return true;
            // HasFlag also accepts Ctrl+Shift+P or Ctrl+Alt+P. Any key not handled returns false
            // so the caller can process it.
            case Key.P when mod.HasFlag(ModifierKeys.Control):
                Imprimir();
                return true;
        }
        return false;
    }

    /// <summary>Corte X — foto de caja en mitad del turno, sin cerrar nada. Solo supervisores.</summary>
    private async Task MostrarParcialAsync()
    {
        // The check has to live here and not only in AlMostrarAsync. The F5 key and the toolbar
        // button reach this method directly, without passing through that check.
        if (!Sesion.Puede("reportes_ver"))
        {
            MessageBox.Show(Dueño, "El corte parcial es solo para supervisores. Use \"Hacer corte de hoy\" al terminar su turno.", Titulo);
            return;
        }
        await using var db = Sesion.NuevoContexto();
        // Each call opens its own context, so the partial cut always reflects what is in the
        // database at that moment.
        _resumen = await new ServicioCaja(db).ResumenAsync(Sesion.CajaSesionId);
        Pintar(_resumen);
    }

    /// <summary>Corte Z — el cajero cierra su turno dejando constancia del efectivo contado.</summary>
    private async Task CorteZAsync()
    {
        var contado = EntradaNumeroDialog.Pedir(Dueño, "Corte de caja (Z)",
            "Cuente el EFECTIVO que hay en el cajón (billetes y monedas) y escriba el total.\n" +
            "El sistema le mostrará después cuánto debía haber.",
            valorInicial: 0, decimales: 2, minimo: 0, maximo: 9_999_999);
        // Null means the cashier cancelled. Nothing has been written yet, so the shift stays open.
        if (contado is null) return;

        var ok = MessageBox.Show(Dueño,
            $"Efectivo contado: {ConfiguracionRegional.FormatearMonto(contado.Value)}\n\n" +
            $"Se cerrará el turno de {Sesion.Usuario.Nombre}. ¿Confirmar?",
            "Corte de caja", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        // No is the default button, so pressing Enter by reflex does not close the shift.
        if (ok != MessageBoxResult.Yes) return;

        ResumenCorte corte;
        await using (var db = Sesion.NuevoContexto())
        {
            // Antes de cerrar el turno se guarda el respaldo del día: es el punto natural ("la caja
            // quedó bien"), y al día siguiente ya hay una copia hecha. Si falla, el corte de todas
            // formas se cierra — el respaldo nunca frena la operación.
            try { ServicioRespaldo.Respaldar(Sesion.RutaBaseDatos, Path.Combine(Sesion.CarpetaDatos, "respaldos")); }
            catch (Exception ex) { Registro.Error("Respaldo al cerrar turno", ex); }

            // CajaSesionId still points at the session being closed. It is replaced only after the
            // new shift opens below.
            corte = await new ServicioCaja(db).CerrarAsync(Sesion.CajaSesionId, Sesion.Usuario.Id, contado.Value);
            _resumen = corte;
        }
        // Passing contado adds the counted and difference cards, which the partial view never
        // shows.
        Pintar(_resumen, contado.Value);
        Imprimir();

        // A positive Diferencia means surplus and a negative one means shortage. A null Diferencia
        // falls through to "cuadra", the same as zero.
        string cuadre = corte.Sesion.Diferencia is { } d && d > 0
            ? $"Sobran {ConfiguracionRegional.FormatearMonto(d)} en caja."
            : corte.Sesion.Diferencia is { } d2 && d2 < 0
                ? $"Faltan {ConfiguracionRegional.FormatearMonto(-d2)} en caja."
                : "La caja cuadra exactamente.";
        MessageBox.Show(Dueño, cuadre + "\n\nTurno cerrado. Ahora se abrirá un turno nuevo.",
            "Corte de caja", MessageBoxButton.OK,
            (corte.Sesion.Diferencia ?? 0) == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);

        var inicial = DineroInicialDialog.Pedir(Dueño, Sesion.Usuario.Nombre);
        await using var db2 = Sesion.NuevoContexto();
        // From here on, F5 and new sales use the new shift. _resumen still holds the closed Z cut,
        // so Ctrl+P keeps reprinting it until F5 replaces it.
        Sesion.CajaSesionId = (await new ServicioCaja(db2).AbrirAsync(Sesion.Usuario.Id, inicial)).Id;
    }

    // --------------------------------------------------------- dibujo del corte

    private void Pintar(ResumenCorte r, decimal? contado = null)
    {
        string M(decimal v) => ConfiguracionRegional.FormatearMonto(v);
        _contenido.Children.Clear();

        // Encabezado: quién hizo el corte y cuándo fue
        _contenido.Children.Add(new TextBlock
        {
            Text = $"Turno de {r.Cajero} · abierto {r.Sesion.AbiertaEn:dd/MM/yyyy HH:mm}" +
                   (r.Sesion.CerradaEn is { } fin ? $" · cerrado {fin:HH:mm}" : " · EN CURSO"),
            FontSize = 15, Foreground = Ui.Recurso("TintaSuave"), Margin = new Thickness(0, 0, 0, 10),
        });

        // ---- Resumen superior ----
        var fila = new WrapPanel();
        fila.Children.Add(Piezas.Tarjeta("Ventas", out var tV, color: null));
        tV.Text = $"{r.CantidadVentas} · {M(r.VentasTotales)}";
        // The credit-note card appears only when there is something to subtract.
        if (r.NotasCredito > 0)
        {
            fila.Children.Add(Piezas.Tarjeta("Notas de crédito", out var tN, "#B3261E"));
            tN.Text = "−" + M(r.NotasCredito);
        }
        fila.Children.Add(Piezas.Tarjeta("Ganancia estimada", out var tG, "#0F6E56"));
        tG.Text = M(r.Ganancia);
        fila.Children.Add(Piezas.Tarjeta("Efectivo que debe haber", out var tE, "#2F6FD6"));
        tE.Text = M(r.EfectivoEsperado);
        if (contado is not null)
        {
            fila.Children.Add(Piezas.Tarjeta("Efectivo contado", out var tC, null));
            tC.Text = M(contado.Value);
            var dif = r.Sesion.Diferencia ?? 0;
            fila.Children.Add(Piezas.Tarjeta("Diferencia", out var tD, dif == 0 ? "#0F6E56" : "#B3261E"));
            // Only a surplus gets an explicit "+"; zero and shortages are shown as formatted.
            tD.Text = (dif > 0 ? "+" : "") + M(dif);
        }
        _contenido.Children.Add(fila);

        // ---- Conciliación del efectivo + formas de pago + entradas y salidas + departamentos ----
        var bloques = new WrapPanel();

        // The sign column shows how the rows make up the total, e.g. 100 + 500 + 20 + 30 − 50 − 10
        // = 590. The TOTAL value is EfectivoEsperado as received. Cuadro never adds the rows
        // itself.
        bloques.Children.Add(Cuadro("Dinero en caja", 360,
            ("Dinero inicial en caja", r.DineroInicial, "+"),
            ("Ventas en efectivo", r.VentasEfectivo, "+"),
            ("Entradas de efectivo", r.Entradas, "+"),
            ("Pagos de clientes (fiado)", r.AbonosClientesEfectivo, "+"),
            ("Salidas / pagos a proveedores", r.Salidas, "−"),
            ("Devoluciones", r.Devoluciones, "−"),
            ("TOTAL", r.EfectivoEsperado, "="))); // "=" para destacarlo

        bloques.Children.Add(Cuadro("Ventas por forma de pago", 320,
            r.VentasPorMedio.Select(l => (l.Concepto, l.Monto, "")).ToArray()));

        bloques.Children.Add(Cuadro("Ventas por departamento", 320,
            r.VentasPorDepartamento.Select(l => (l.Concepto, l.Monto, "")).ToArray()));

        if (r.MovimientosManuales.Count > 0)
        {
            bloques.Children.Add(Cuadro("Entradas y salidas", 360,
                r.MovimientosManuales.Select(m => ($"{m.CreadoEn:HH:mm} {m.Concepto}", m.Monto,
                    m.Tipo == "ingreso" ? "+" : "−")).ToArray()));
        }
        _contenido.Children.Add(bloques);

        // Credit sales are listed apart because they are not part of the cash that should be in
        // the drawer.
        if (r.VentasCredito > 0)
            _contenido.Children.Add(new TextBlock
            {
                Text = $"Vendido al fiado en el turno: {M(r.VentasCredito)} (no entra a caja).",
                FontSize = 15, Margin = new Thickness(0, 6, 0, 0),
            });
    }

    /// <summary>Tarjeta con filas concepto-monto; la fila marcada con "=" se resalta como total.</summary>
    private static Border Cuadro(string titulo, double ancho, params (string concepto, decimal monto, string signo)[] lineas)
    {
        var grid = new Grid { Width = ancho };
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(18) }); // signo
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var t = new TextBlock { Text = titulo, FontSize = 18, Margin = new Thickness(0, 0, 0, 6) };
        Grid.SetColumnSpan(t, 3);
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.Children.Add(t);

        // An empty list becomes a single "Sin movimientos" row at 0, so the box never shows only
        // its title.
        if (lineas.Length == 0)
            lineas = [("Sin movimientos", 0m, "")];

        foreach (var (concepto, monto, signo) in lineas)
        {
            // Row 0 holds the title, so each line takes the next free row index.
            int fila = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            // The "=" row hides its sign, right-aligns the label in bold and underlines the
            // amount.
            bool total = signo == "=";
            var fondo = new Border
            {
                Background = total ? Brushes.Transparent : Piezas.Color("#EEF6F5"),
                BorderBrush = Ui.Recurso("Borde"), BorderThickness = new Thickness(0, 0, 0, 1),
            };
            Grid.SetRow(fondo, fila); Grid.SetColumnSpan(fondo, 3);
            grid.Children.Add(fondo);

            var sg = new TextBlock { Text = signo == "=" ? "" : signo, FontWeight = FontWeights.Bold, Margin = new Thickness(4, 3, 0, 3) };
            var co = new TextBlock
            {
                Text = concepto, Margin = new Thickness(2, 3, 8, 3),
                FontWeight = total ? FontWeights.Bold : FontWeights.Normal,
                HorizontalAlignment = total ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left,
            };
            var mo = new TextBlock
            {
                Text = ConfiguracionRegional.FormatearMonto(monto), Margin = new Thickness(0, 3, 6, 3),
                FontWeight = total ? FontWeights.Bold : FontWeights.SemiBold,
                Foreground = Piezas.Color("#1F6B66"),
                TextDecorations = total ? TextDecorations.Underline : null,
            };
            Grid.SetRow(sg, fila); Grid.SetRow(co, fila); Grid.SetRow(mo, fila);
            Grid.SetColumn(co, 1); Grid.SetColumn(mo, 2);
            grid.Children.Add(sg); grid.Children.Add(co); grid.Children.Add(mo);
        }

        return new Border
        {
            Background = System.Windows.Media.Brushes.White, BorderBrush = Ui.Recurso("Borde"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(12), Margin = new Thickness(0, 0, 12, 12),
            Child = grid,
        };
    }

    private void Imprimir()
    {
        var r = _resumen;
        if (r is null) { MessageBox.Show(Dueño, "Primero haga el corte.", Titulo); return; }

        int ancho = Sesion.Configuracion.ColumnasTicket;
        var t = new System.Text.StringBuilder();
        void Q(string s = "") => t.AppendLine(s);
        // The label is padded and then cut to exactly ancho − 12 characters, and the amount is
        // right-aligned in the last 12. With 40 columns that gives a 28-character label plus a
        // 12-character amount. ColumnasTicket must be at least 12 or the range throws. PadLeft
        // never truncates, so an amount longer than 12 characters widens that line past the ticket
        // width.
        void Renglon(string izq, decimal v) => Q(izq.PadRight(ancho - 12)[..(ancho - 12)] + v.ToString("#,##0.00").PadLeft(12));

        Q(Sesion.Configuracion.RazonSocial);
        // The ticket title depends only on Estado being "cerrada". Any other state prints as a
        // partial X cut.
        Q(r.Sesion.Estado == "cerrada" ? "CORTE DE CAJA (Z)" : "CORTE PARCIAL (X)");
        Q($"Cajero: {r.Cajero}");
        Q($"Apertura: {r.Sesion.AbiertaEn:dd/MM/yyyy HH:mm}");
        if (r.Sesion.CerradaEn is { } cierre) Q($"Cierre:   {cierre:dd/MM/yyyy HH:mm}");
        Q(new string('-', ancho));
        Renglon($"Ventas ({r.CantidadVentas})", r.VentasTotales);
        if (r.NotasCredito > 0) Renglon("Notas de crédito", -r.NotasCredito);
        foreach (var l in r.VentasPorMedio) Renglon($"  {l.Concepto}", l.Monto);
        Q(new string('-', ancho));
        Renglon("Dinero inicial", r.DineroInicial);
        Renglon("+ Ventas efectivo", r.VentasEfectivo);
        Renglon("+ Entradas", r.Entradas);
        Renglon("+ Pagos de clientes", r.AbonosClientesEfectivo);
        Renglon("- Salidas", r.Salidas);
        Renglon("- Devoluciones", r.Devoluciones);
        Renglon("= EFECTIVO ESPERADO", r.EfectivoEsperado);
        // MontoDeclarado is set only after a Z cut, so a partial printout has no counted or
        // difference lines.
        if (r.Sesion.MontoDeclarado is { } contado)
        {
            Renglon("Efectivo contado", contado);
            Renglon("DIFERENCIA", r.Sesion.Diferencia ?? 0);
        }
        Q(new string('-', ancho));
        foreach (var l in r.VentasPorDepartamento) Renglon(l.Concepto, l.Monto);
        Q();
        Q("Firma cajero: ____________________");

        string? error = Comprobantes.ImprimirTexto(t.ToString());
        // A print error is shown as a warning. In "vista" mode the ticket text is shown on screen
        // instead.
        if (error is not null)
            MessageBox.Show(Dueño, error, Titulo, MessageBoxButton.OK, MessageBoxImage.Warning);
        else if (Sesion.Configuracion.ModoImpresion == "vista")
            MessageBox.Show(Dueño, t.ToString(), "Corte (sin impresora configurada)");
    }
}
