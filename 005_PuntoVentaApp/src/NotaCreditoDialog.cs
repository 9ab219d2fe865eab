/*
 * Loads the part of an issued receipt that can still be returned, lets the cashier choose a full
 * cancellation or per-line quantities plus a catalog code, a written reason and stock and cash
 * options, and then issues a credit note through ServicioNotasCredito. The local functions share
 * the window's controls and the filas collection. Recalcular refreshes the grid state, the
 * proposed code and the summary. CantidadesADevolver validates the input for both Recalcular and
 * Emitir. Emitir stores the result in emitida and closes the window. Once the dialog closes with a
 * note, it is signed when electronic invoicing is on, its ticket is saved and optionally printed,
 * and a summary message is shown.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using PuntoVenta.App.Modulos;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Tributos;
using PuntoVenta.Core.Ventas;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App;

/// <summary>Hace una devolución sobre un comprobante ya emitido: total o parcial.
/// Lo que se pide a SUNAT no se corrige: se hace una NOTA DE CRÉDITO (catálogo 09) que el XML anexa.</summary>
internal static class NotaCreditoDialog
{
    /// <summary>
    /// One grid row per returnable line. The read-only columns are formatted again from Linea on
    /// every read. Devolver holds the cashier's raw text and is parsed only in CantidadesADevolver,
    /// so a bad entry stays visible and is reported instead of being rejected by the binding.
    /// </summary>
    private sealed class FilaDevolucion : INotifyPropertyChanged
    {
        public required LineaDevolvible Linea { get; init; }
        public string Descripcion => Linea.Descripcion;
        public string Vendido => Numeros.Cantidad(Linea.CantidadVendida);
        public string YaDevuelto => Numeros.Cantidad(Linea.CantidadDevuelta);
        public string Disponible => Numeros.Cantidad(Linea.Disponible);
        public string Precio => Numeros.Monto(Linea.PrecioUnitario);

        private string _devolver = "0";
        public string Devolver
        {
            get => _devolver;
            // The dialog subscribes to this notification to recalculate the summary. It fires on
            // every assignment, even when the text is unchanged.
            set { _devolver = value; Avisar(nameof(Devolver)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Avisar([System.Runtime.CompilerServices.CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// Returns null when the service refuses the receipt, when nothing is left to return, or when
    /// the dialog is cancelled. Otherwise it returns the issued note after signing, ticket output
    /// and the confirmation message.
    /// </summary>
    public static async Task<NotaCreditoEmitida?> MostrarAsync(Window owner, long comprobanteId)
    {
        // This context serves only the read and is disposed in the finally block before the window
        // opens, so no context stays open while the cashier works.
        PuntoVentaDbContext db = Sesion.NuevoContexto();
        Comprobante comp;
        List<LineaDevolvible> lineas;
        try
        {
            (comp, lineas) = await new ServicioNotasCredito(db, Sesion.Configuracion).DevolvibleAsync(comprobanteId);
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is turned into a message here. Any other exception
            // from the read goes to the caller.
            MessageBox.Show(owner, ex.Message, "Nota de crédito", MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }
        finally { await db.DisposeAsync(); }

        // A line sold 2 and already returned 2 has Disponible 0. When every line is like that,
        // there is nothing to credit. All is also true for an empty list, so a receipt with no
        // lines gets the same message.
        if (lineas.All(l => l.Disponible <= 0))
        {
            MessageBox.Show(owner, "Este comprobante ya fue devuelto por completo.", "Nota de crédito",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        Window v = Piezas.Ventana(owner, "Nota de crédito", 900, 700);
        DockPanel raiz = new() { Margin = new Thickness(18) };

        StackPanel arriba = new();
        arriba.Children.Add(Ui.Titulo(
            $"Nota de crédito sobre {TipoComprobante.Nombre(comp.Tipo)} {comp.Serie}-{comp.Correlativo:D8}"));
        arriba.Children.Add(new TextBlock
        {
            Text = $"Cliente: {comp.ClienteNombre ?? "Público general"} · Emitida {comp.FechaEmision:dd/MM/yyyy HH:mm}",
            Foreground = Ui.Recurso("TintaSuave")
        });

        // Qué se devuelve: total o parcial. Si es parcial, una fila por producto.
        RadioButton total = new()
        {
            Content = "Anular todo (devolución total)", IsChecked = true, GroupName = "tipo",
            Margin = new Thickness(0, 10, 18, 0), FontSize = 15
        };
        RadioButton parcial = new()
        {
            Content = "Devolver algunos productos", GroupName = "tipo", Margin = new Thickness(0, 10, 0, 0), FontSize = 15
        };
        StackPanel tipos = new StackPanel { Orientation = Orientation.Horizontal };
        tipos.Children.Add(total);
        tipos.Children.Add(parcial);
        arriba.Children.Add(tipos);
        DockPanel.SetDock(arriba, Dock.Top);
        raiz.Children.Add(arriba);

        ObservableCollection<FilaDevolucion> filas =
            new(lineas.Select(l => new FilaDevolucion { Linea = l, Devolver = Numeros.Cantidad(l.Disponible) }));
        DataGrid grid = new()
        {
            AutoGenerateColumns = false, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column,
            RowHeight = 32, FontSize = 14, ItemsSource = filas, Margin = new Thickness(0, 10, 0, 0),
            IsEnabled = false, SelectionUnit = DataGridSelectionUnit.Cell
        };

        // A width of zero or less becomes a star width, so Producto takes the leftover space. Only
        // the editable column binds TwoWay, and the PropertyChanged trigger pushes each keystroke
        // into Devolver.
        void Columna(string t, string p, double w, bool editable = false) =>
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = t,
                Binding = new Binding(p) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                    Mode = editable ? BindingMode.TwoWay : BindingMode.OneWay },
                IsReadOnly = !editable,
                Width = w <= 0 ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(w)
            });
        Columna("Producto", nameof(FilaDevolucion.Descripcion), 0);
        Columna("Vendido", nameof(FilaDevolucion.Vendido), 80);
        Columna("Ya devuelto", nameof(FilaDevolucion.YaDevuelto), 95);
        Columna("Disponible", nameof(FilaDevolucion.Disponible), 90);
        Columna("Precio", nameof(FilaDevolucion.Precio), 80);
        Columna("A devolver", nameof(FilaDevolucion.Devolver), 100, editable: true);

        // Abajo: motivo, efectivo, total y el botón de emitir.
        StackPanel abajo = new();
        DockPanel.SetDock(abajo, Dock.Bottom);

        ComboBox motivo = new()
        {
            DisplayMemberPath = "Item2", SelectedValuePath = "Item1", FontSize = 15,
            Width = 320, HorizontalAlignment = HorizontalAlignment.Left
        };
        // El catálogo SUNAT 09: anulación de la operación o devolución total / parcial. Es lo que va en el XML.
        foreach ((string codigo, string nombre) in MotivoNotaCredito.Todos) motivo.Items.Add(Tuple.Create(codigo, nombre));
        // Code "01" matches total mode, which is selected by default.
        motivo.SelectedValue = "01";

        TextBox descripcion = new() { FontSize = 15 };
        CheckBox reponer = new()
        {
            Content = "Reponer los productos al inventario", IsChecked = true, Margin = new Thickness(0, 10, 0, 0)
        };
        CheckBox efectivo = new()
        {
            Content = "Devolver el dinero en efectivo de la caja (si la venta fue al fiado, primero se descuenta la deuda)",
            IsChecked = true, Margin = new Thickness(0, 6, 0, 0)
        };
        TextBlock resumen = new()
        {
            FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 0)
        };

        abajo.Children.Add(Ui.Etiqueta("Tipo de nota (catálogo SUNAT)"));
        abajo.Children.Add(motivo);
        abajo.Children.Add(Ui.Etiqueta("Motivo (va en el XML y en el ticket) *"));
        abajo.Children.Add(descripcion);
        abajo.Children.Add(reponer);
        abajo.Children.Add(efectivo);
        abajo.Children.Add(resumen);

        Border error = Ui.CajaMensaje(out TextBlock errorTexto);
        abajo.Children.Add(error);

        DockPanel barra = new() { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
        barra.Children.Add(new TextBlock
        {
            Text = "F12 emitir nota de crédito · Esc cancelar",
            Foreground = Ui.Recurso("TintaSuave"), VerticalAlignment = VerticalAlignment.Center
        });
        Button emitir = new() { Content = "Emitir nota de crédito (F12)", Style = (Style)Application.Current.FindResource("Primario") };
        DockPanel.SetDock(emitir, Dock.Right);
        barra.Children.Add(emitir);
        abajo.Children.Add(barra);

        raiz.Children.Add(abajo);

        // The grid is added last so that the DockPanel's default LastChildFill gives it the space
        // between the top and bottom panels.
        raiz.Children.Add(grid);
        v.Content = raiz;

        // Lo que hay que devolver, línea por línea. null = devolución total.
        Dictionary<long, decimal>? CantidadesADevolver(out string? problema)
        {
            // In total mode this returns null with no problem. In partial mode it stops at the
            // first bad row and returns the dictionary built so far with problema set, so callers
            // must check problema before using the result. For rows typed 1, 0, 2 with 3, 1, 1
            // available, the second row is skipped and the third fails with "solo quedan 1".
            problema = null;
            if (total.IsChecked == true) return null;
            Dictionary<long, decimal> cant = new();
            foreach (FilaDevolucion f in filas)
            {
                if (!Numeros.TryLeer(f.Devolver, out decimal c) || c < 0)
                {
                    problema = $"\"{f.Descripcion}\": cantidad no válida."; return cant;
                }
                if (c > f.Linea.Disponible)
                {
                    problema = $"\"{f.Descripcion}\": solo quedan {f.Disponible} por devolver."; return cant;
                }
                // Rows left at zero are left out, so the dictionary only carries detail ids that
                // are actually returned.
                if (c > 0) cant[f.Linea.VentaDetalleId] = c;
            }
            // All rows at zero is treated as an input problem, not as a request for an empty note.
            if (cant.Count == 0) problema = "Escriba al menos una cantidad a devolver.";
            return cant;
        }

        void Recalcular()
        {
            // Reading the grid state before changing it records the previous mode, which tells a
            // switch into partial mode apart from an edit while already partial.
            bool eraParcial = grid.IsEnabled;
            grid.IsEnabled = parcial.IsChecked == true;
            // La anulación total es catálogo 01; una parcial, 07. Si se cambia la forma, se propone el código que corresponde.
            if (total.IsChecked == true && (string?)motivo.SelectedValue == "07")
                motivo.SelectedValue = "01";
            // Switching to partial proposes code 07. Later recalculations, such as each
            // keystroke in the grid, keep the code the cashier chose.
            if (parcial.IsChecked == true && !eraParcial) motivo.SelectedValue = "07";

            Dictionary<long, decimal>? cant = CantidadesADevolver(out string? p);
            // In total mode, a line never partly returned uses its stored Importe. Otherwise the
            // figure is price times remaining quantity, rounded to two decimals: 3.50 × 3 = 10.50.
            // In partial mode each row adds price times its typed quantity, and rows not in the
            // dictionary add 0.
            decimal devuelto = total.IsChecked == true
                ? lineas.Sum(l => l.Disponible == l.CantidadVendida ? l.Importe : Math.Round(l.PrecioUnitario * l.Disponible, 2))
                : lineas.Sum(l => cant is not null && cant.TryGetValue(l.VentaDetalleId, out decimal c) ? Math.Round(l.PrecioUnitario * c, 2) : 0m);
            // When validation finds a problem, the summary shows that problem instead of an
            // amount. The amount shown is only an estimate; the message at the end reports
            // emitida.Total.
            resumen.Text = p is null
                ? $"Total de la nota de crédito: aprox. {PuntoVenta.Core.Peru.ConfiguracionRegional.FormatearMonto(devuelto)} (más ICBPER si incluye bolsas)"
                : p;
        }
        // Only Checked is handled. Both radios share a group, so checking one unchecks the other
        // and a switch triggers a single recalculation.
        total.Checked += (_, _) => Recalcular();
        parcial.Checked += (_, _) => Recalcular();
        // The column binds on every keystroke, so each edit recalculates the summary.
        foreach (FilaDevolucion f in filas) f.PropertyChanged += (_, _) => Recalcular();

        NotaCreditoEmitida? emitida = null;

        async Task Emitir()
        {
            // The previous error is hidden first so that only the current validation result is
            // shown.
            error.Visibility = Visibility.Collapsed;
            Dictionary<long, decimal>? cantidades = CantidadesADevolver(out string? problema);
            if (problema is not null) { Ui.MostrarError(error, errorTexto, problema); return; }
            if (string.IsNullOrWhiteSpace(descripcion.Text))
            {
                Ui.MostrarError(error, errorTexto, "Escriba el motivo."); descripcion.Focus(); return;
            }
            // No is the default button, so pressing Enter by accident does not issue an
            // irreversible note.
            if (MessageBox.Show(v,
                    "La nota de crédito es un comprobante electrónico: no se puede deshacer.\n¿Emitirla?",
                    v.Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            // Disabling the button also blocks F12 and Esc in PreviewKeyDown, so the note cannot
            // be issued twice or the window closed while the call is pending.
            emitir.IsEnabled = false;
            try
            {
                // Each attempt gets a new context, so nothing tracked by a failed attempt is
                // carried into a retry.
                PuntoVentaDbContext db2 = Sesion.NuevoContexto();
                try
                {
                    emitida = await new ServicioNotasCredito(db2, Sesion.Configuracion).EmitirAsync(
                        comprobanteId, cantidades, (string?)motivo.SelectedValue, descripcion.Text,
                        reponer.IsChecked == true, efectivo.IsChecked == true, Sesion.CajaSesionId, Sesion.Usuario.Id);
                    // emitida is set before DialogResult, which closes the window, so the check
                    // after ShowDialog sees the note.
                    v.DialogResult = true;
                }
                finally { await db2.DisposeAsync(); }
            }
            catch (InvalidOperationException ex)
            {
                // Service rejections stay inside the dialog so the cashier can correct the input
                // and try again. Other exceptions are not caught here.
                Ui.MostrarError(error, errorTexto, ex.Message);
            }
            finally { emitir.IsEnabled = true; }
        }

        emitir.Click += async (_, _) => await Emitir();

        v.PreviewKeyDown += async (_, e) =>
        {
            // Esc is left to the grid while it has focus, so cancelling a cell edit does not close
            // the dialog, and it does nothing while the note is being issued.
            if (e.Key == Key.Escape && !grid.IsKeyboardFocusWithin && emitir.IsEnabled)
            {
                e.Handled = true; v.DialogResult = false;
            }
            else if (e.Key == Key.F12)
            {
                e.Handled = true;
                if (emitir.IsEnabled) await Emitir();
            }
        };
        // The radios are checked before their handlers are attached, so Loaded runs the first
        // recalculation to set the initial summary and grid state.
        v.Loaded += (_, _) => { Recalcular(); descripcion.Focus(); };

        // Both conditions are needed: the window can close with true only through Emitir, but
        // emitida is what carries the result.
        if (v.ShowDialog() != true || emitida is null) return null;

        // Se le da salida: el XML firmado y el ticket para entregarle al cliente.
        if (Sesion.Configuracion.FacturacionElectronicaActiva)
            await Comprobantes.FirmarAsync(emitida.ComprobanteId);

        // Failures in ticket generation, saving or printing are only logged. The note is already
        // issued and is still returned. Signing above sits outside this try, so its exceptions
        // reach the caller.
        try
        {
            (DatosTicket tk, Comprobante c) = await Comprobantes.DatosTicketAsync(emitida.ComprobanteId, false);
            TicketPartes partes = GeneradorTicket.Partes(tk, Sesion.Configuracion.ColumnasTicket);
            await Comprobantes.GuardarArchivosAsync(partes, c);
            // The second argument is true only when cash was handed back.
            if (Sesion.Configuracion.ImprimirAlCobrar)
                Comprobantes.Imprimir(partes, emitida.EfectivoDevuelto > 0);
        }
        catch (Exception ex) { Registro.Error("Ticket de nota de crédito", ex); }

        // Se pide al proceso de SUNAT en segundo plano que mande la nota sin esperar su turno.
        if (emitida.Serie.StartsWith('F')) _ = ServicioSunatSegundoPlano.ProcesarAhoraAsync();

        // Each optional line appears only when it applies: cash to hand over, debt reduced, sale
        // annulled. The last line depends on whether the series starts with 'B'.
        MessageBox.Show(owner,
            $"Nota de crédito {emitida.Numero} emitida por {PuntoVenta.Core.Peru.ConfiguracionRegional.FormatearMonto(emitida.Total)}." +
            (emitida.EfectivoDevuelto > 0 ? $"\nEntregue {PuntoVenta.Core.Peru.ConfiguracionRegional.FormatearMonto(emitida.EfectivoDevuelto)} en efectivo." : "") +
            (emitida.CreditoRevertido > 0 ? $"\nSe descontaron {PuntoVenta.Core.Peru.ConfiguracionRegional.FormatearMonto(emitida.CreditoRevertido)} de la deuda del cliente." : "") +
            (emitida.VentaAnulada ? "\nLa venta quedó anulada." : "") +
            (emitida.Serie.StartsWith('B') ? "\nSe informará a SUNAT en el resumen diario." : "\nSe envía a SUNAT ahora."),
            "Nota de crédito", MessageBoxButton.OK, MessageBoxImage.Information);
        return emitida;
    }
}
