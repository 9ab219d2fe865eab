/*
 * Shows a modal keyboard-driven checkout window in which the cashier types an amount for cash and
 * for each other payment method, and returns the entered payments or null if cancelled. Every text
 * change runs Calcular, which parses all boxes through Leer, evaluates them with CalculadoraCobro
 * and repaints the summary on the right. Function keys fill boxes: F1 to F5 put a fixed note value
 * in cash, F6 and F7 to F11 put the remaining amount in one box, and Ctrl+M fills the wallet up to
 * its balance. Enter validates again and, only if accepted, stores the list in resultado before
 * closing with a true dialog result.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PuntoVenta.Core;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Core.Ventas;
using Key = System.Windows.Input.Key;

namespace PuntoVenta.App;

/// <summary>
/// Cobro por teclado: a la izquierda se tipean los montos de cada medio; a la derecha el
/// resumen se va calculando al vuelo.
/// </summary>
internal static class CobroDialog
{
    /// <summary>Cobro de la venta: el monedero y el fiado dependen del cliente asignado (fiado solo con límite de crédito).</summary>
    public static IReadOnlyCollection<PagoIngresado>? Cobrar(Window owner, decimal total, ClienteVenta? cliente) =>
        Pedir(owner, total, cliente?.SaldoMonedero ?? 0, cliente is { LimiteCredito: > 0 });

    /// <summary>
    /// Opens the window and blocks until it closes; the wallet limit and the credit flag are
    /// captured by the handlers below and checked both while typing and again on Enter.
    /// </summary>
    public static IReadOnlyCollection<PagoIngresado>? Pedir(
        Window owner, decimal total, decimal saldoMonedero, bool puedeFiar = false)
    {
        var v = new Window
        {
            Title = "Cobro",
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Ui.Recurso("Lienzo"),
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
        };

        // Each method links its payment code, visible label and fill key; the F7 to F11 handler
        // finds the box by searching this table for the pressed key.
        var medios = new (string Codigo, string Etiqueta, Key Tecla)[]
        {
            ("tarjeta", "Tarjeta", Key.F7),
            ("yape", "Yape / Plin", Key.F8),
            ("transferencia", "Transferencia", Key.F9),
            ("monedero", "Monedero", Key.F10),
            (MedioPago.Credito, "Fiado", Key.F11),
        };

        var efectivo = new TextBox { MinWidth = 170 };
        // One box per method code, created for every method even when credit is not allowed, so
        // lookups by code such as cajas["monedero"] always find an entry.
        var cajas = new Dictionary<string, TextBox>();
        foreach (var (codigo, _, _) in medios)
        {
            cajas[codigo] = new TextBox
            {
                MinWidth = 170,
            };
        }

        var errorTexto = new TextBlock();
        // Error panel stays hidden until Ui.MostrarError fills it; Calcular collapses it again on
        // every edit, so a message lasts only until the next keystroke.
        var error = Ui.Panel(errorTexto, "Alerta", new Thickness(12, 8, 12, 8));
        error.Visibility = Visibility.Collapsed;

        decimal MontoDe(PagoIngresado p) => p.Monto; // Nombre corto dentro de consultas LINQ.

        (List<PagoIngresado> Lista, string? Error) Leer()
        {
            var pagos = new List<PagoIngresado>();
            var problema = false;
            // Cash is prepended so it is always the first payment in the list; blank boxes are
            // skipped rather than treated as zero.
            foreach (var (codigo, caja) in cajas.Prepend(new KeyValuePair<string, TextBox>("efectivo", efectivo)))
            {
                if (string.IsNullOrWhiteSpace(caja.Text)) continue;
                // An unparsable box sets the problem flag but the loop keeps going, so valid
                // amounts are still returned alongside the message.
                if (Numeros.TryLeer(caja.Text, out var monto)) pagos.Add(new PagoIngresado(codigo, monto));
                else problema = true;
            }
            return (pagos, problema ? "Revise los montos: solo números." : null);
        }

        // Remaining amount if the given box were empty: total minus every other box, floored at
        // zero. Example: total 50, cash 20, card 10, asking for card gives 50 minus 20 = 30.
        decimal QueFalta(TextBox excepto)
        {
            var (pagos, _) = Leer();
            // Cash has no entry in cajas, so it is matched against the efectivo box directly;
            // other payments are matched through their code in the dictionary.
            return Math.Max(0, total - pagos
                .Where(p => !(p.Medio == "efectivo" ? excepto == efectivo : cajas.TryGetValue(p.Medio, out var c) && c == excepto))
                .Sum(MontoDe));
        }

        var faltaTexto = Ui.Texto("", Ui.Recurso("Tinta"), fontSize: 12, medium: true);
        var vueltoTexto = Ui.Texto("", Ui.Recurso("Tinta"), fontSize: 12, medium: true);
        var resumen = Ui.Panel(new StackPanel
        {
            Children = { faltaTexto, new Border { Margin = new Thickness(0, 4, 0, 4) }, vueltoTexto },
        }, "Lienzo", new Thickness(12, 10, 12, 12));

        // Runs on every text change and once on load; it writes only to the summary and never
        // closes the window or stores a result.
        void Calcular()
        {
            error.Visibility = Visibility.Collapsed;
            var (pagos, problema) = Leer();
            if (problema is not null)
            {
                faltaTexto.Text = problema;
                vueltoTexto.Text = "";
                return;
            }
            var res = CalculadoraCobro.Evaluar(total, pagos);
            // The wallet balance is checked only when the calculator reports no error of its own,
            // so its message never hides a calculator error.
            if (res.Error is null)
            {
                var monederoUsado = pagos.Where(p => p.Medio == "monedero").Sum(MontoDe);
                if (monederoUsado > saldoMonedero)
                    res = res with { Error = $"El monedero del cliente tiene S/ {saldoMonedero:0.00}." };
            }
            if (res.Error is not null)
            {
                resumen.Background = Ui.Recurso("AlertaSuave");
                faltaTexto.Text = res.Error;
                faltaTexto.TextWrapping = TextWrapping.Wrap;
                vueltoTexto.Text = "";
                return;
            }
            var sinPagos = pagos.Count == 0;
            // The warning background is used only when something was typed and money is still
            // missing; with no payments the summary shows the Enter hint in the normal colour.
            resumen.Background = res.Falta > 0 && !sinPagos ? Ui.Recurso("AlertaSuave") : Ui.Recurso("AcentoSuave");
            faltaTexto.Text = sinPagos
                ? "Enter = pago exacto en efectivo"
                : res.Falta > 0 ? "Falta " + ConfiguracionRegional.FormatearMonto(res.Falta) : "Pagado " + ConfiguracionRegional.FormatearMonto(res.Pagado);
            vueltoTexto.Text = "Vuelto " + ConfiguracionRegional.FormatearMonto(res.Vuelto);
            vueltoTexto.Foreground = res.Vuelto > 0 ? Ui.Recurso("Acento") : Ui.Recurso("Tinta");
        }

        // Any edit in any box recalculates the whole summary, because QueFalta and the totals
        // depend on every box at once.
        foreach (var b in cajas.Values) b.TextChanged += (_, _) => Calcular();
        efectivo.TextChanged += (_, _) => Calcular();

        // Set only in the Enter branch after all checks pass; Escape or closing the window leaves
        // it null.
        IReadOnlyCollection<PagoIngresado>? resultado = null;

        // Atajos: cada billete fija el efectivo; "Exacto" pone lo que falta.
        var exacto = new Button
        {
            Content = "Exacto",
            Height = 30,
            Background = Ui.Recurso("SuperficieAlta"),
            BorderBrush = Ui.Recurso("Borde"),
        };
        exacto.Click += (_, _) =>
        {
            // Excludes the cash box's own content, so pressing Exacto twice gives the same value
            // instead of zero.
            var monto = QueFalta(efectivo);
            efectivo.Text = monto.ToString("0.00", CultureInfo.InvariantCulture);
            efectivo.Focus();
        };

        var teclasBillete = new[]
        {
            Key.F1, Key.F2, Key.F3, Key.F4, Key.F5,
        };
        // Previewing at window level catches shortcut keys whichever box has focus; handled keys
        // are marked so the focused box does not also receive them.
        v.PreviewKeyDown += (_, e) =>
        {
            // WPF reports F10 and Alt combinations as Key.System with the real key in SystemKey,
            // so without this F10 would never reach its case.
            var tecla = e.Key == Key.System ? e.SystemKey : e.Key;
            var billete = Array.IndexOf(teclasBillete, tecla);
            if (billete >= 0)
            {
                e.Handled = true;
                // F1 picks BilletesPeru[0] and F5 picks BilletesPeru[4]; the amount replaces any
                // cash already typed rather than adding to it.
                efectivo.Text = CalculadoraCobro.BilletesPeru[billete].ToString("0.00", CultureInfo.InvariantCulture);
                efectivo.Focus();
                efectivo.CaretIndex = efectivo.Text.Length;
                return;
            }
            switch (tecla)
            {
                case Key.F6:
                    e.Handled = true;
                    exacto.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    break;
                // Ctrl+M: lo que falta, hasta el saldo del monedero.
                case Key.M when Keyboard.Modifiers == ModifierKeys.Control && saldoMonedero > 0:
                    e.Handled = true;
                    var monederoBox = cajas["monedero"];
                    // Example: balance 15, total 40, cash 10 gives QueFalta 30, so the wallet box
                    // gets 15; with the balance above what is missing, it gets what is missing.
                    monederoBox.Text = Math.Min(saldoMonedero, QueFalta(monederoBox))
                        .ToString("0.00", CultureInfo.InvariantCulture);
                    monederoBox.Focus();
                    monederoBox.SelectAll();
                    break;
                case Key.Escape:
                    e.Handled = true;
                    v.DialogResult = false;
                    break;
                // F7 a F11: lo que falta, en la caja de ese medio.
                case Key.F11 when puedeFiar:
                case Key.F7:
                case Key.F8:
                case Key.F9:
                case Key.F10:
                    e.Handled = true;
                    // The guarded F11 case falls through here only when credit is allowed, so the
                    // credit box is filled with what the other boxes leave unpaid.
                    var caja = cajas[medios.First(m => m.Tecla == tecla).Codigo];
                    caja.Text = QueFalta(caja).ToString("0.00", CultureInfo.InvariantCulture);
                    caja.Focus();
                    caja.SelectAll();
                    break;
                // Reached only when credit is not allowed, because the guarded F11 case above
                // takes the key otherwise.
                case Key.F11:
                    e.Handled = true;
                    Ui.MostrarError(error, errorTexto, "Para fiar, asigne un cliente con límite de crédito: Esc, luego F4 Cliente.");
                    break;
                // Enter cobra: lo que se tipeó, o el exacto en efectivo si no se tocó nada.
                case Key.Enter:
                    e.Handled = true;
                    var (pagos, problema) = Leer();
                    if (problema is not null)
                    {
                        Ui.MostrarError(error, errorTexto, problema);
                        return;
                    }
                    // Pressing Enter with every box blank charges the exact total in cash as a
                    // single payment.
                    if (pagos.Count == 0) pagos.Add(new PagoIngresado("efectivo", total)); // Sin tipear: pago exacto.
                    var res = CalculadoraCobro.Evaluar(total, pagos);
                    // The wallet check comes before PuedeConfirmar, so an overspent wallet shows
                    // its own message even when the amounts otherwise add up.
                    var monederoUsado = pagos.Where(p => p.Medio == "monedero").Sum(MontoDe);
                    if (monederoUsado > saldoMonedero)
                    {
                        Ui.MostrarError(error, errorTexto, $"El monedero del cliente tiene S/ {saldoMonedero:0.00}.");
                        return;
                    }
                    if (!res.PuedeConfirmar)
                    {
                        Ui.MostrarError(error, errorTexto,
                            res.Error ?? "Falta cobrar " + ConfiguracionRegional.FormatearMonto(res.Falta) + ".");
                        return;
                    }
                    // The window closes only after every check passes; any failure returns earlier
                    // and keeps the dialog open.
                    resultado = pagos;
                    v.DialogResult = true;
                    break;
            }
        };

        var lado = new StackPanel { Width = 340, Children = { error, resumen } };

        // Three columns: fields on the left, a stretching spacer in the middle and the summary
        // panel on the right.
        var columnas = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        Grid.SetColumn(lado, 2);
        columnas.Children.Add(lado);
        int fila = 0;
        // Each field adds two auto-height rows, the labelled box and an 8-pixel spacer, advancing
        // the shared row counter fila.
        void Campo(string etiqueta, TextBox caja)
        {
            foreach (var hijo in new UIElement[] { Ui.Campo(etiqueta, caja), new Border { Height = 8 } })
            {
                columnas.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(hijo, fila++);
                columnas.Children.Add(hijo);
            }
        }

        int concepto = 0;
        foreach (var texto in new[]
        {
            "Total de la venta", $"S/ {total:0.00}", "",
            "Enter: cobrar (sin tipear: exacto en efectivo)", "Esc: cancelar",
        })
        {
            // Only the first text, the total label, is shown in full colour; the amount, the blank
            // spacer row and the help lines are muted.
            var etiqueta = Ui.Etiqueta(texto, muted: concepto++ > 0);
            columnas.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(etiqueta, fila++);
            columnas.Children.Add(etiqueta);
        }
        Campo("Efectivo (F6: exacto)", efectivo);
        foreach (var (codigo, etiqueta, tecla) in medios)
        {
            // The credit box is left out of the layout when credit is not allowed, although it
            // still exists in cajas and stays blank.
            if (codigo is MedioPago.Credito && !puedeFiar)
            {
                continue;
            }
            // The wallet label also lists Ctrl+M because it is the only method with a second
            // shortcut; for example F10 gives "Monedero (F10, Ctrl+M)".
            Campo(etiqueta + (codigo is "monedero" ? $" ({tecla}, Ctrl+M)" : $" ({tecla})"), cajas[codigo]);
        }

        var culata = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var botones = Ui.Apilar();
        foreach (var monto in CalculadoraCobro.BilletesPeru)
        {
            // "0.##" drops trailing zeros for the button caption, for example 10 shows "S/10",
            // while the click writes "10.00" into the cash box.
            var texto = "S/" + monto.ToString("0.##", CultureInfo.InvariantCulture);
            var boton = new Button
            {
                Content = texto,
                Width = 56,
                Height = 26,
                Margin = new Thickness(0, 0, 4, 4),
                Background = Ui.Recurso("SuperficieAlta"),
                BorderBrush = Ui.Recurso("Borde"),
            };
            boton.Click += (_, _) =>
            {
                efectivo.Text = monto.ToString("0.00", CultureInfo.InvariantCulture);
                efectivo.Focus();
            };
            botones.Children.Add(boton);
        }
        var atajos = Ui.Apilar();
        atajos.Children.Add(new Border { Height = 4 });
        atajos.Children.Add(exacto);
        var lateral = Ui.Apilar([botones, new Border { Width = 8 }, atajos]);
        lateral.VerticalAlignment = VerticalAlignment.Bottom;
        DockPanel.SetDock(lateral, Dock.Right);
        culata.Children.Add(lateral);

        var ayuda = Ui.Pastilla("Contado: tipee · F6 exacto · F1 a F5 billetes · Ctrl+M monedero");
        DockPanel.SetDock(ayuda, Dock.Bottom);
        ayuda.HorizontalAlignment = HorizontalAlignment.Left;
        culata.Children.Add(ayuda);
        columnas.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(culata, fila++);
        columnas.Children.Add(culata);
        // Spanning is set only after the last row is added, so the summary panel covers every row
        // created above.
        Grid.SetRowSpan(lado, fila);

        var interfaz = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 0),
            BorderBrush = Ui.Recurso("Borde"),
            Background = Ui.Recurso("Lienzo"),
            Child = columnas,
        };
        v.Content = interfaz;

        // Focusing cash and calculating once on load makes the summary show the Enter hint before
        // anything is typed.
        v.Loaded += (_, _) =>
        {
            efectivo.Focus();
            Calcular();
        };
        // ShowDialog returns null or false on cancel or close, and both give null here.
        return v.ShowDialog() == true ? resultado : null;
    }
}
