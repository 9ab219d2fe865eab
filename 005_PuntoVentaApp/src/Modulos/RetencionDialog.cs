/*
 * Lists the suppliers whose RUC is valid and shows a modal window for picking one, setting a
 * payment date and marking that supplier's retainable purchase invoices with an editable paid
 * amount. Any change to a row re-reads the rows through LeerPlan to show the 3 % retention and the
 * net to pay. Emitting, by button or F12, reads the same plan, asks for confirmation and calls
 * ServicioRetenciones.EmitirRetencionAsync. Each database step opens its own context from Sesion
 * and disposes it when done. The result is the `listo` flag, which the emit closure sets and which
 * is read after ShowDialog returns.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Core.Peru;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;
using PuntoVenta.Sunat;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Alta de un comprobante de retención (3 %) sobre el pago de facturas de compra de un proveedor con RUC.
/// </summary>
internal static class RetencionDialog
{
    public static async Task<bool> MostrarAsync(Window owner)
    {
        // This context serves only the supplier list and is disposed before the window opens;
        // later steps each open a fresh one.
        PuntoVentaDbContext db = Sesion.NuevoContexto();
        List<Proveedor> proveedores;
        try
        {
            var lista = await new ServicioCompras(db, Sesion.Configuracion).ProveedoresAsync("");
            proveedores = lista.Where(p => ValidadorDocumento.EsRucValido(p.Ruc)).ToList();
        }
        finally { await db.DisposeAsync(); }
        // With no supplier left after the RUC filter, no window is shown and the method returns
        // false.
        if (proveedores.Count == 0)
        {
            MessageBox.Show(owner, "No hay proveedores con RUC registrados.", "Nueva retención");
            return false;
        }

        var v = Piezas.Ventana(owner, "Nueva retención (3 %)", 860, 620);
        var raiz = new DockPanel { Margin = new Thickness(18) };

        var cabecera = new StackPanel();
        cabecera.Children.Add(Ui.Titulo("Comprobante de retención"));
        cabecera.Children.Add(Ui.Etiqueta("Proveedor"));
        ComboBox proveedor = new()
        {
            ItemsSource = proveedores,
            DisplayMemberPath = nameof(Proveedor.RazonSocial),
            FontSize = 15,
            IsEditable = true,
            IsTextSearchEnabled = true,
        };
        cabecera.Children.Add(proveedor);
        cabecera.Children.Add(Ui.Etiqueta("Fecha de pago"));
        DatePicker fecha = new()
        {
            SelectedDate = ConfiguracionRegional.AhoraLima().Date,
            Width = 160,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        cabecera.Children.Add(fecha);
        DockPanel.SetDock(cabecera, Dock.Top);
        raiz.Children.Add(cabecera);

        ObservableCollection<FilaPago> filas = [];
        DataGrid grid = new()
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            RowHeight = 32,
            FontSize = 14,
            ItemsSource = filas,
            Margin = new Thickness(0, 12, 0, 0),
            SelectionUnit = DataGridSelectionUnit.Cell,
        };
        // PropertyChanged as trigger pushes the checkbox value at once, so the totals refresh on
        // click instead of when the cell loses focus.
        grid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = "Retener", Width = 70,
            Binding = new System.Windows.Data.Binding(nameof(FilaPago.Incluir)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
        });
        // Adds a text column bound to property p. A width of zero or less becomes a star width
        // that fills the remaining space, Total and Pendiente get two-decimal thousands
        // formatting, and only columns marked editable bind TwoWay.
        void Col(string t, string p, double w, bool editable = false)
        {
            bool monto = p is nameof(FilaPago.Total) or nameof(FilaPago.Pendiente);
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = t,
                Binding = new System.Windows.Data.Binding(p)
                {
                    StringFormat = monto ? "#,##0.00" : null,
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged,
                    Mode = editable ? System.Windows.Data.BindingMode.TwoWay : System.Windows.Data.BindingMode.OneWay,
                },
                IsReadOnly = !editable,
                Width = w <= 0 ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(w),
            });
        }
        Col("Factura", nameof(FilaPago.Documento), 0);
        Col("Emisión", nameof(FilaPago.FechaTexto), 100);
        Col("Total", nameof(FilaPago.Total), 110);
        Col("Sin retener", nameof(FilaPago.Pendiente), 110);
        Col("Importe pagado", nameof(FilaPago.Pago), 130, editable: true);

        StackPanel pie = new();
        DockPanel.SetDock(pie, Dock.Bottom);
        TextBlock total = new()
        {
            FontSize = 18, FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 10, 0, 0),
        };
        pie.Children.Add(total);
        Border error = Ui.CajaMensaje(out TextBlock errorTexto);
        pie.Children.Add(error);
        Button emitir = new() { Content = "Emitir retención (F12)", Style = (Style)Application.Current.FindResource("Primario"), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        pie.Children.Add(emitir);
        raiz.Children.Add(pie);
        // The grid is added last so the DockPanel fills the space between header and footer with
        // it.
        raiz.Children.Add(grid);
        v.Content = raiz;

        bool listo = false;

        List<PagoRetenido>? PlanLeido(out string? problema) => LeerPlan(filas, out problema);

        // Shows either the plan's problem or the totals. Each paid amount goes through
        // CalculoRetencionPercepcion.Retencion at rate 3, and the sum of Item1 is the retention.
        // The net is total paid minus that sum: 1,500.00 paid with 45.00 retained shows 1,455.00.
        void Recalcular()
        {
            List<PagoRetenido>? plan = PlanLeido(out string? problema);
            // LeerPlan returns an empty list plus a message when nothing is checked, so this
            // branch also covers the "mark at least one invoice" case.
            if (plan is null || problema is not null) { total.Text = problema ?? ""; return; }
            decimal retenido = plan.Sum(p => CalculoRetencionPercepcion.Retencion(p.ImportePago, 3m).Item1);
            total.Text = "Retención: " + ConfiguracionRegional.FormatearMonto(retenido)
                       + " · Neto a pagar: " + ConfiguracionRegional.FormatearMonto(plan.Sum(p => p.ImportePago) - retenido);
        }

        // Each selection change takes a new number. A load whose number is no longer current after
        // the await drops its results, so a slower earlier query can't add rows for the wrong
        // supplier.
        int cargaActual = 0;
        proveedor.SelectionChanged += async (_, _) =>
        {
            // Rows are cleared before the type check, so an empty or typed-over selection leaves
            // the grid empty.
            filas.Clear();
            int carga = ++cargaActual;
            if (proveedor.SelectedItem is not Proveedor p) return;
            PuntoVentaDbContext contexto = Sesion.NuevoContexto();
            try
            {
                var retenibles = await new ServicioRetenciones(contexto, Sesion.Configuracion).FacturasRetenibles(p.Id);
                if (carga != cargaActual) return;
                foreach (var (doc, pendiente) in retenibles)
                {
                    FilaPago fila = new()
                    {
                        CompraId = doc.Id,
                        Documento = doc.Serie + "-" + doc.Numero,
                        Fecha = doc.Fecha,
                        Total = doc.Total,
                        Pendiente = pendiente,
                        Pago = Numeros.Monto(pendiente),
                    };
                    // Any row change, whether the checkbox or the amount, recomputes the totals.
                    fila.PropertyChanged += (_, _) => Recalcular();
                    filas.Add(fila);
                }
                Recalcular();
            }
            finally { await contexto.DisposeAsync(); }
        };
        listo = false;

        async Task EmitirAsync()
        {
            error.Visibility = Visibility.Collapsed;
            if (proveedor.SelectedItem is not Proveedor p)
            {
                Ui.MostrarError(error, errorTexto, "Elija el proveedor.");
                return;
            }
            List<PagoRetenido>? plan = PlanLeido(out string? problema);
            // `problema` is set both for an invalid amount and for no checked row. When it is null
            // the plan is non-null, which is why `plan!` is used below.
            if (problema is not null)
            {
                Ui.MostrarError(error, errorTexto, problema);
                return;
            }
            // The confirmation defaults to No, and any answer other than Yes leaves the window
            // open with nothing emitted.
            if (MessageBox.Show(v, "La retención es un comprobante electrónico: no se puede deshacer. ¿Emitirla?",
                    v.Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

            // The F12 handler checks IsEnabled, so pressing it again during the await does not
            // start a second emission.
            emitir.IsEnabled = false;
            try
            {
                PuntoVentaDbContext cx = Sesion.NuevoContexto();
                try
                {
                    ComprobanteRetencion c = await new ServicioRetenciones(cx, Sesion.Configuracion)
                        .EmitirRetencionAsync(p.Id, plan!, DateOnly.FromDateTime(fecha.SelectedDate ?? DateTime.Today),
                            null, Sesion.Usuario.Id);
                    // Set as soon as the service returns, so the caller gets true even if the
                    // window is then closed another way.
                    listo = true;
                    // Called without await, so the dialog does not wait for background processing.
                    ServicioSunatSegundoPlano.ProcesarAhoraAsync();
                    MessageBox.Show(v,
                        $"Retención {c.NumeroTexto} emitida: retenido {ConfiguracionRegional.FormatearMonto(c.TotalImpuesto)}, pague al proveedor {ConfiguracionRegional.FormatearMonto(c.TotalNeto)}.",
                        v.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    // Setting DialogResult closes the modal window and lets ShowDialog return.
                    v.DialogResult = true;
                }
                finally { await cx.DisposeAsync(); }
            }
            catch (InvalidOperationException ex) { Ui.MostrarError(error, errorTexto, ex.Message); }
            finally { emitir.IsEnabled = true; }
        }

        emitir.Click += async (_, _) => await EmitirAsync();
        v.PreviewKeyDown += async (_, e) =>
        {
            // Esc closes the window only while the grid lacks keyboard focus, so inside the grid
            // it can cancel a cell edit instead.
            if (e.Key == Key.Escape && !grid.IsKeyboardFocusWithin) { e.Handled = true; v.DialogResult = false; }
            else if (e.Key == Key.F12) { e.Handled = true; if (emitir.IsEnabled) await EmitirAsync(); }
        };
        Ui.EnfocarAlCargar(v, proveedor);
        v.ShowDialog();
        return listo;
    }

    /// <summary>Una factura seleccionada con su importe editable.</summary>
    private sealed class FilaPago : INotifyPropertyChanged
    {
        /// <summary>
        /// The identity fields are init-only; only Incluir and Pago raise change notifications, and
        /// those drive Recalcular.
        /// </summary>
        public required long CompraId { get; init; }
        public required string Documento { get; init; }
        public required DateOnly Fecha { get; init; }
        public required decimal Total { get; init; }
        public required decimal Pendiente { get; init; }
        public string FechaTexto => Fecha.ToString("dd/MM/yyyy");
        private bool _incluir;
        public bool Incluir { get => _incluir; set { _incluir = value; Avisar(nameof(Incluir)); } }
        private string _pago = "";
        /// <summary>
        /// Kept as text so partial or invalid input stays in the cell; LeerPlan parses it.
        /// </summary>
        public string Pago { get => _pago; set { _pago = value; Avisar(nameof(Pago)); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Avisar([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>Importes pagados de las facturas marcadas.</summary>
    private static List<PagoRetenido>? LeerPlan(IEnumerable<FilaPago> filas, out string? problema)
    {
        // Returns null at the first checked row whose amount fails to parse or is zero or
        // negative. Valid amounts are rounded to two decimals, e.g. 123.456 becomes 123.46.
        problema = null;
        var plan = new List<PagoRetenido>();
        foreach (FilaPago f in filas.Where(f => f.Incluir))
        {
            if (!Numeros.TryLeer(f.Pago, out decimal pago) || pago <= 0)
            {
                problema = $"{f.Documento}: importe pagado no válido.";
                return null;
            }
            plan.Add(new PagoRetenido(f.CompraId, Math.Round(pago, 2)));
        }
        // An empty plan comes back non-null with a message, so callers must test `problema`, not
        // only null.
        if (plan.Count == 0) problema = "Marque al menos una factura.";
        return plan;
    }
}
