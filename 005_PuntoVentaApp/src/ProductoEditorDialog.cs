/*
 * Builds and runs a modal WPF form to create or edit a Producto, returning the saved product, or
 * null when the form is cancelled. Mostrar creates every control from the passed product and
 * places it through the local Campo layout helper. Pharmacy sections are laid out only in pharmacy
 * mode; in other modes their stored values are carried over unchanged. On Loaded the form fills
 * categories, brands, pharmaceutical forms, kit components and sale presentations from the
 * database. GuardarAsync validates the text, builds a fresh Producto copy, then saves the product,
 * its presentations and, when needed, its kit, closing the window only when every step succeeds.
 */
namespace PuntoVenta.App;

using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Data.Servicios;

/// <summary>Alta y edición de producto. Devuelve el producto guardado o null.</summary>
internal static class ProductoEditorDialog
{
    /// <summary>
    /// Blocks on ShowDialog until the window closes. datos supplies the initial values and is never
    /// edited, except that its Id is overwritten after a partial save.
    /// </summary>
    public static Producto? Mostrar(Window owner, Producto datos)
    {
        // Formats a price for a text box: null, zero or negative gives an empty box, and 12.5
        // gives "12.50" with a dot whatever the machine culture.
        static string TextoMonto(decimal? valor)
            => valor is { } x && x > 0 ? x.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "";

        // Id 0 marks a product not yet stored; this flag picks titles, labels, focus and whether
        // the stock box is editable.
        var nuevo = datos.Id == 0;
        var v = Ui.Ventana(owner, nuevo ? "Nuevo producto" : "Modificar producto", 760);

        var panel = new StackPanel { Margin = new Thickness(26, 18, 26, 18) };
        panel.Children.Add(Ui.Titulo(nuevo ? "NUEVO PRODUCTO" : "MODIFICAR PRODUCTO"));

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var fila = -1;
        var usada = 2;
        // Lays out a two-column form row by row. A column-0 call always starts a new row. A
        // column-1 call joins the current row only when the previous call was a narrow column-0
        // one (usada 0). usada starts at 2, so the first call opens row 0. Example: Campo(0,a);
        // Campo(1,b); Campo(1,c) puts a and b on row 0, and c alone on the right of row 1.
        void Campo(int columna, string etiqueta, UIElement control, bool ancho = false)
        {
            // A column-0 call, or a column-1 call arriving when the row is already closed (usada 1
            // or 2), appends an auto-height row and moves fila to it.
            if (columna == 0 || usada >= columna)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                fila++;
            }
            var caja = new StackPanel();
            // An empty label adds no caption, so checkboxes, buttons and headings sit directly in
            // the cell.
            if (etiqueta.Length > 0) caja.Children.Add(Ui.Etiqueta(etiqueta));
            caja.Children.Add(control);
            Grid.SetRow(caja, fila);
            // Logical column 1 maps to grid column 2 because grid column 1 is the fixed 18-pixel
            // gap.
            Grid.SetColumn(caja, columna == 0 ? 0 : 2);
            // A span of 3 covers both field columns and the gap between them.
            if (ancho) Grid.SetColumnSpan(caja, 3);
            grid.Children.Add(caja);
            // A wide field leaves usada at 2, so the next call, even a column-1 one, starts a
            // fresh row.
            usada = ancho ? 2 : columna;
            // Only text boxes and combo boxes get the Enter-to-advance behaviour; checkboxes,
            // buttons and grids keep their normal keys.
            if (control is TextBox or ComboBox) Ui.EnterAvanza(control);
        }

        // Section headings are wide column-0 rows, so they always begin a new row and close it for
        // the next field.
        void Seccion(string titulo) => Campo(0, "", new TextBlock
        {
            Text = titulo,
            FontWeight = FontWeights.Bold,
            Foreground = Ui.Recurso("Acento"),
            Margin = new Thickness(0, 16, 0, 0)
        }, ancho: true);

        // Shared factory for the plain pharmacy checkboxes, so they all get the same top margin.
        static CheckBox Check(string texto, bool valor) => new()
        {
            Content = texto,
            IsChecked = valor,
            Margin = new Thickness(0, 8, 0, 0)
        };

        // ── CÓDIGOS ──
        var codigoBarras = new TextBox { Text = datos.CodigoBarras ?? "", FontSize = 17 };
        // Null codes show as empty boxes; what is typed is saved as is at save time, so a cleared
        // code is stored as an empty string rather than null.
        var codigoInterno = new TextBox { Text = datos.CodigoInterno ?? "", FontSize = 17 };
        var nombre = new TextBox { Text = datos.Nombre, FontSize = 17 };
        // MaxLength limits typing only; text set from code, as the DIGEMID lookup does, is not
        // cut.
        nombre.MaxLength = 200;

        // ── TIPO DE VENTA: por unidad o a granel ──
        var porUnidad = new RadioButton { Content = "Por unidad / pieza", IsChecked = !datos.EsPesable, GroupName = "vende", Margin = new Thickness(0, 4, 18, 0) };
        // The shared GroupName makes the two options exclusive, and EsPesable decides which one
        // starts checked.
        var granel = new RadioButton { Content = "A granel (usa decimales)", IsChecked = datos.EsPesable, GroupName = "vende", Margin = new Thickness(0, 4, 0, 0) };

        var vendeLinea = new StackPanel { Orientation = Orientation.Horizontal };
        vendeLinea.Children.Add(porUnidad);
        vendeLinea.Children.Add(granel);

        // ── PRECIOS ──
        var costo = CajaNumero(TextoMonto(Math.Round(datos.CostoPromedio, 2)), 17);
        // Same TextoMonto formatting as the cost, so a zero or missing price opens as an empty box
        // and the save step then asks for it.
        var precio = CajaNumero(TextoMonto(datos.PrecioVenta), 22);
        var mayoreo = CajaNumero(TextoMonto(datos.PrecioMayoreo), 17);
        // A zero or null wholesale quantity opens empty, which the label describes as wholesale
        // only by F11.
        var cantidadMayoreo = CajaNumero(TextoCantidad(datos.CantidadMayoreo), 17);

        // ── CLASIFICACIÓN ──
        var categoria = new ComboBox { DisplayMemberPath = "Nombre", SelectedValuePath = "Id", FontSize = 15 };
        var unidad = new ComboBox { DisplayMemberPath = "Item2", SelectedValuePath = "Item1", FontSize = 15 };
        // Items are tuples so the combo can show Item2 and bind the SUNAT code in Item1; a stored
        // unit missing from Unidades leaves the combo with no selection.
        foreach (var u in Unidades) unidad.Items.Add(Tuple.Create(u.Item1, u.Item2));
        unidad.SelectedValue = datos.UnidadMedida;

        var afectacion = new ComboBox { DisplayMemberPath = "Item2", SelectedValuePath = "Item1", FontSize = 15 };
        foreach (var a in Afectaciones) afectacion.Items.Add(Tuple.Create(a.Item1, a.Item2));
        // The selected code also drives the IGV breakdown, where only "10" counts as taxed.
        afectacion.SelectedValue = datos.AfectacionIgv;

        // ── INVENTARIO: opcional por producto ──
        var usaInventario = new CheckBox
        {
            Content = "Este producto SÍ utiliza inventario",
            IsChecked = datos.ControlaStock,
            Margin = new Thickness(0, 12, 0, 0),
            FontWeight = FontWeights.SemiBold   // el interruptor mayor manda visualmente
        };
        // Stock and minimum use TextoCantidad, so up to three decimals show and a zero shows as
        // "0".
        var stock = CajaNumero(TextoCantidad(datos.Stock), 17);
        // Only a new product may set its starting quantity here; CamposInventario later narrows
        // this further by the inventory checkbox.
        stock.IsEnabled = nuevo;
        var stockMinimo = CajaNumero(TextoCantidad(datos.StockMinimo), 17);
        var activo = new CheckBox { Content = "Activo (aparece en la venta)", IsChecked = datos.Activo, Margin = new Thickness(0, 10, 0, 0) };
        var bolsa = new CheckBox { Content = "Es bolsa plástica (cobra ICBPER, F6 en la venta)", IsChecked = datos.EsBolsaIcbper, Margin = new Thickness(0, 10, 0, 0) };

        Campo(0, "Código de barras (escanee aquí)", codigoBarras);
        Campo(1, "Código interno (opcional)", codigoInterno);
        Campo(0, "Descripción *", nombre, ancho: true);
        Campo(0, "Se vende", vendeLinea, ancho: true);

        Campo(0, "Precio costo (S/)", costo);
        Campo(1, "Precio venta con IGV (S/) *", precio);
        Campo(0, "Precio mayoreo (S/)", mayoreo);
        Campo(1, "Mayoreo desde (cantidad, vacío = solo con F11)", cantidadMayoreo);

        Campo(0, "Departamento", categoria);
        Campo(1, "Unidad de medida (SUNAT)", unidad);
        Campo(0, "Tipo de IGV", afectacion);
        // Editable combo: any typed brand is accepted and saved from Text, and the list only
        // offers known brands loaded on Loaded.
        var marca = new ComboBox { IsEditable = true, FontSize = 15, Text = datos.Marca ?? "" };
        Campo(1, "Marca", marca);

        // The inventory switch gets its own wide row so the quantity and minimum sit together on
        // the following row.
        Campo(0, "", usaInventario, ancho: true);
        Campo(0, nuevo ? "Cantidad actual" : "Cantidad actual (se cambia en F4 Inventario)", stock);
        Campo(1, "Mínimo", stockMinimo);
        Campo(0, "", activo);
        Campo(1, "", bolsa);

        // ── DETRACCIÓN (SPOT) ──
        var sujetoDetraccion = new CheckBox
        {
            Content = "Sujeto a detracción (SPOT)",
            IsChecked = datos.SujetoDetraccion,
            Margin = new Thickness(0, 8, 0, 0)
        };
        var detraccionCodigo = new ComboBox { DisplayMemberPath = "Item2", SelectedValuePath = "Item1", FontSize = 15 };
        // Each entry shows "code · name" and keeps the code as its value, for example code "001"
        // with name "X" shows as "001 · X".
        foreach (var d in Core.Tributos.Detraccion.Tipos) detraccionCodigo.Items.Add(Tuple.Create(d.Codigo, d.Codigo + " · " + d.Nombre));
        // A product with no detraction code starts on the first catalogue entry, so the combo is
        // never empty.
        detraccionCodigo.SelectedValue = datos.DetraccionCodigo ?? Core.Tributos.Detraccion.Tipos[0].Codigo;
        // A stored zero rate shows as an empty box, since TextoCantidad alone would print "0".
        var detraccionTasa = CajaNumero(datos.DetraccionTasa == 0 ? "" : TextoCantidad(datos.DetraccionTasa), 15);
        // The handler is attached only after the initial selection above, so opening an existing
        // product keeps its stored rate instead of the catalogue default.
        detraccionCodigo.SelectionChanged += (_, _) =>
        {
            var tipo = Core.Tributos.Detraccion.Buscar(detraccionCodigo.SelectedValue as string);
            if (tipo is not null) detraccionTasa.Text = TextoCantidad(tipo.Porcentaje);   // la tasa sugerida; el cajero puede cambiarla
        };

        Campo(0, "", sujetoDetraccion, ancho: true);
        Campo(0, "Código SPOT (detracción, cat. 54)", detraccionCodigo);
        Campo(1, "Tasa de detracción (%)", detraccionTasa);

        // Read once per dialog: it decides both which sections are laid out and, at save time,
        // whether pharmacy fields come from the controls or from the original product.
        var farmacia = Sesion.Configuracion.ModoFarmacia;
        var principio = CajaTexto(datos.PrincipioActivo ?? "");
        var concentracion = CajaTexto(datos.Concentracion ?? "");
        // Starting list of forms; in pharmacy mode the Loaded handler swaps in the catalogue forms
        // when the database returns any.
        var forma = new ComboBox { IsEditable = true, FontSize = 15, Text = datos.FormaFarmaceutica ?? "", ItemsSource = new[] { "Tableta", "Cápsula", "Jarabe", "Suspensión", "Solución inyectable", "Crema", "Gel", "Ungüento", "Gotas", "Óvulo", "Supositorio", "Inhalador", "Polvo", "Sobre" } };
        var laboratorio = CajaTexto(datos.Laboratorio ?? "");
        var registro = CajaTexto(datos.RegistroSanitario ?? "");
        // Upper casing applies to keyboard input; text set by the DIGEMID lookup is stored as
        // received.
        registro.CharacterCasing = CharacterCasing.Upper;
        var digemid = CajaTexto(datos.CodigoDigemid ?? "");
        var condicion = new ComboBox { DisplayMemberPath = "Item2", SelectedValuePath = "Item1", FontSize = 15 };
        foreach (var c in CondicionVenta.Todas) condicion.Items.Add(Tuple.Create(c.Item1, c.Item2));
        condicion.SelectedValue = datos.CondicionVenta;
        var usaLote = new CheckBox { Content = "Controlar por lotes y vencimiento (se pide lote al comprar; la venta descuenta primero lo que vence antes)", IsChecked = datos.UsaLote, Margin = new Thickness(0, 8, 0, 0) };

        // Campos farmacéuticos: se muestran solo en modo farmacia.
        var esMedicamento = Check("Es un medicamento", datos.EsMedicamento || (datos.Id == 0 && farmacia));
        var medicamentoDigemid = CajaTexto(datos.MedicamentoDigemid);
        // The stored DateOnly is shown as midnight of that day and turned back into a DateOnly on
        // save, so the time part never matters.
        var vencimientoRs = new DatePicker
        {
            SelectedDate = datos.VencimientoRegistroSanitario?.ToDateTime(TimeOnly.MinValue),
            FontSize = 15
        };
        var reportar = Check("Reportar a DIGEMID (observatorio de precios)", datos.ReportarDigemid);
        var presentacionTexto = CajaTexto(datos.Presentacion);
        var generico = Check("Medicamento esencial genérico", datos.EsGenerico);
        var controlada = Check("Sustancia controlada", datos.SustanciaControlada);
        var psicotropico = Check("Es psicotrópico / estupefaciente", datos.EsPsicotropico);
        var fiscalizadaMg = CajaNumero(datos.SustanciaFiscalizadaMg == 0 ? "" : TextoCantidad(datos.SustanciaFiscalizadaMg), 15);
        var cadenaFrio = Check("Requiere cadena de frío", datos.RequiereCadenaFrio);
        // Temperatures show up to two decimals and stay empty when unset, so a stored 0 °C still
        // shows as "0".
        var tempMin = CajaNumero(datos.TemperaturaMinima is { } tmin ? tmin.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "", 15);
        var tempMax = CajaNumero(datos.TemperaturaMaxima is { } tmax ? tmax.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "", 15);
        var titular = CajaTexto(datos.TitularRegistro);
        var pais = CajaTexto(datos.PaisFabricacion);
        var partida = CajaTexto(datos.PartidaArancelaria);
        var oppf = CajaTexto(datos.CodigoOppf);
        // Any non-empty EmpresaVinculada shows as checked; saving in pharmacy mode writes "S" or
        // null, so other stored text becomes "S".
        var vinculada = Check("Fabricado / distribuido por empresa vinculada", !string.IsNullOrEmpty(datos.EmpresaVinculada));
        var buscarDigemid = new Button
        {
            Content = "Buscar en catálogo DIGEMID…",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0)
        };

        // The pharmacy controls above exist in every mode, but only get a place in the form here;
        // outside pharmacy mode they stay off screen and unread.
        if (farmacia)
        {
            Seccion("FARMACIA · IDENTIFICACIÓN DIGEMID");
            Campo(0, "", esMedicamento);
            Campo(1, "", buscarDigemid);
            Campo(0, "Medicamento DIGEMID", medicamentoDigemid);
            Campo(1, "Código DIGEMID", digemid);
            Campo(0, "Registro sanitario", registro);
            Campo(1, "Vencimiento del registro sanitario", vencimientoRs);
            Campo(0, "Presentación (ej. Caja Tab. 30 und/caja)", presentacionTexto);
            Campo(1, "", reportar);

            Seccion("DATOS DEL MEDICAMENTO");
            Campo(0, "Principio activo (DCI)", principio);
            Campo(1, "Concentración (ej. 500 mg)", concentracion);
            Campo(0, "Forma farmacéutica", forma);
            Campo(1, "Laboratorio", laboratorio);

            Seccion("CONTROL DE VENTA");
            Campo(0, "Condición de venta", condicion);
            Campo(1, "Sustancia fiscalizada por unidad (mg)", fiscalizadaMg);
            Campo(0, "", generico);
            Campo(1, "", controlada);
            Campo(0, "", psicotropico);
            Campo(0, "", usaLote, ancho: true);

            Seccion("CADENA DE FRÍO");
            Campo(0, "", cadenaFrio, ancho: true);
            Campo(0, "Temperatura mínima (°C)", tempMin);
            Campo(1, "Temperatura máxima (°C)", tempMax);

            Seccion("CUMPLIMIENTO NORMATIVO");
            Campo(0, "Titular del registro sanitario", titular);
            Campo(1, "País de fabricación", pais);
            Campo(0, "Partida arancelaria", partida);
            Campo(1, "Código OPPF", oppf);
            Campo(0, "", vinculada, ancho: true);
        }

        // ── PRESENTACIONES DE VENTA (una tableta / blíster / caja de un mismo producto) ──
        var presentaciones = new ObservableCollection<FilaPresentacion>();
        Seccion("PRESENTACIONES DE VENTA · UNIDAD, BLÍSTER, CAJA");
        Campo(0, "", new TextBlock
        {
            Text = "El stock se lleva en la unidad base (tableta, ampolla, sobre). El precio de venta de arriba es el de la unidad (venta por fracción). Agregue aquí cómo más se vende: por ejemplo Blíster = 10 unidades a S/ 18.00, Caja x100 = 100 unidades a S/ 150.00.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Ui.Recurso("TintaSuave")
        }, ancho: true);

        // Columna de texto editable; ancho 0 = reparte el espacio restante.
        static DataGridTextColumn Col(string t, string b, double ancho) => new()
        {
            Header = t,
            Binding = new System.Windows.Data.Binding(b) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
            Width = ancho <= 0 ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(ancho)
        };
        // CanUserAddRows shows an empty new-item row; FilaPresentacion has a parameterless
        // constructor, so the grid can create rows from it, and rows left blank are skipped at
        // save.
        var gridPresentaciones = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = true,
            ItemsSource = presentaciones,
            MinHeight = 120,
            MaxHeight = 220,
            RowHeight = 30,
            FontSize = 14,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            Margin = new Thickness(0, 6, 0, 0)
        };
        // Width 0 makes the name column take whatever space the fixed-width columns leave.
        gridPresentaciones.Columns.Add(Col("Presentación", nameof(FilaPresentacion.Nombre), 0));
        gridPresentaciones.Columns.Add(Col("Equivale (unidades)", nameof(FilaPresentacion.Factor), 140));
        gridPresentaciones.Columns.Add(Col("Precio S/", nameof(FilaPresentacion.Precio), 100));
        gridPresentaciones.Columns.Add(Col("Código de barras", nameof(FilaPresentacion.Codigo), 150));
        // Combo de unidad SUNAT por fila, con ancho fijo.
        var colUnidad = new DataGridComboBoxColumn
        {
            Header = "Unidad SUNAT",
            Width = 130,
            SelectedValueBinding = new System.Windows.Data.Binding(nameof(FilaPresentacion.Unidad)),
            SelectedValuePath = "Item1",
            DisplayMemberPath = "Item2",
            ItemsSource = Unidades.Select(u => Tuple.Create(u.Item1, u.Item2)).ToList()
        };
        // The unit column gets its own copy of the Unidades tuples; its value binds to
        // FilaPresentacion.Unidad, which starts as "NIU".
        gridPresentaciones.Columns.Add(colUnidad);
        Campo(0, "", gridPresentaciones, ancho: true);
        var quitar = new Button { Content = "Quitar presentación seleccionada", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        // Selecting the empty new-item row gives an object that is not a FilaPresentacion, so the
        // click then does nothing.
        quitar.Click += (_, _) => { if (gridPresentaciones.SelectedItem is FilaPresentacion f) presentaciones.Remove(f); };
        Campo(0, "", quitar);

        // ── KIT / COMBO: componentes del plato o pack ──
        var componentes = new ObservableCollection<FilaComponente>();
        Seccion("KIT O COMBO (OPCIONAL)");
        Campo(0, "", new TextBlock
        {
            Text = "Si este producto es un pack (ej. combo desayuno = 2 panes + 1 café), agregue sus componentes: al venderlo se descuenta el stock de cada componente y el kit no lleva stock propio.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Ui.Recurso("TintaSuave")
        }, ancho: true);
        // Users cannot add rows by typing; components only come from the search button, which
        // keeps ProductoId and Nombre in step.
        var gridComponentes = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            ItemsSource = componentes,
            MinHeight = 70,
            MaxHeight = 180,
            RowHeight = 30,
            FontSize = 14,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            Margin = new Thickness(0, 6, 0, 0)
        };
        // The name is read-only because it is copied from the chosen product; only the quantity is
        // typed.
        gridComponentes.Columns.Add(new DataGridTextColumn { Header = "Componente", Binding = new System.Windows.Data.Binding(nameof(FilaComponente.Nombre)), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        gridComponentes.Columns.Add(new DataGridTextColumn { Header = "Cantidad", Binding = new System.Windows.Data.Binding(nameof(FilaComponente.Cantidad)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = 110 });
        Campo(0, "", gridComponentes, ancho: true);
        var agregarComp = new Button { Content = "+ Agregar componente", Margin = new Thickness(0, 0, 8, 0) };
        var quitarComp = new Button { Content = "Quitar componente" };
        agregarComp.Click += (_, _) =>
        {
            // Opens the product search as a child of this window with no starting text.
            var producto = BuscarProductoDialog.Mostrar(v, "");
            // A cancelled search adds nothing, and neither does picking the product being edited,
            // so a kit never lists itself.
            if (producto is null || producto.Id == datos.Id) return;
            // Each product appears once; picking one already listed is ignored rather than adding
            // to its quantity.
            if (componentes.Any(c => c.ProductoId == producto.Id)) return;
            componentes.Add(new FilaComponente { ProductoId = producto.Id, Nombre = producto.Nombre });
        };
        quitarComp.Click += (_, _) => { if (gridComponentes.SelectedItem is FilaComponente c) componentes.Remove(c); };
        var filaComp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        filaComp.Children.Add(agregarComp);
        filaComp.Children.Add(quitarComp);
        Campo(0, "", filaComp, ancho: true);

        panel.Children.Add(grid);

        // Fills the pharmacy controls from a DIGEMID catalogue entry chosen with the current name
        // as search text. The button is laid out only in pharmacy mode, so this runs only there.
        buscarDigemid.Click += async (_, _) =>
        {
            var elegido = await Modulos.CatalogoDigemidWindow.ElegirAsync(v, nombre.Text);
            if (elegido is null) return;
            // A throwaway Producto receives the catalogue data through
            // ServicioCatalogoDigemid.Completar; only the fields copied below reach the form, and
            // nothing is saved until the user saves.
            var borrador = new Producto { Nombre = nombre.Text };
            PuntoVenta.Data.Servicios.ServicioCatalogoDigemid.Completar(borrador, elegido);
            nombre.Text = borrador.Nombre;
            esMedicamento.IsChecked = true;
            medicamentoDigemid.Text = borrador.MedicamentoDigemid ?? "";
            digemid.Text = borrador.CodigoDigemid ?? "";
            registro.Text = borrador.RegistroSanitario ?? "";
            presentacionTexto.Text = borrador.Presentacion ?? "";
            principio.Text = borrador.PrincipioActivo ?? "";
            concentracion.Text = borrador.Concentracion ?? "";
            forma.Text = borrador.FormaFarmaceutica ?? "";
            laboratorio.Text = borrador.Laboratorio ?? "";
            titular.Text = borrador.TitularRegistro ?? "";
            oppf.Text = borrador.CodigoOppf ?? "";
            generico.IsChecked = borrador.EsGenerico;
            controlada.IsChecked = borrador.SustanciaControlada;
            psicotropico.IsChecked = borrador.EsPsicotropico;
            cadenaFrio.IsChecked = borrador.RequiereCadenaFrio;
            condicion.SelectedValue = borrador.CondicionVenta;
            // Si la presentación del catálogo declara unidades ("CJA x 100 COMP."),
            // arma la fila de caja con ese factor.
            if (PuntoVenta.Data.Servicios.ServicioCatalogoDigemid.Unidades(elegido.Presentacion) is { } unidades
                && presentaciones.All(p => p.Factor != unidades.ToString()))
                presentaciones.Add(new FilaPresentacion { Nombre = "Caja", Factor = unidades.ToString(), Unidad = "BX" });
        };

        // ── BOTONES ──
        var detalle = new TextBlock
        {
            Foreground = Ui.Recurso("TintaSuave"),
            Margin = new Thickness(0, 12, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        // Shows the IGV breakdown and margin, refreshed by CamposInventario as the price, cost or
        // IGV type change.
        panel.Children.Add(detalle);

        // Habilita los campos de inventario y muestra el desglose del IGV y la ganancia.
        void CamposInventario()
        {
            // For an existing product the quantity box stays locked; for a new one it unlocks only
            // while inventory is on. The minimum follows the switch alone.
            stock.IsEnabled = nuevo && usaInventario.IsChecked == true;
            stockMinimo.IsEnabled = usaInventario.IsChecked == true;
            // An empty, unreadable, zero or negative price clears the breakdown instead of
            // dividing by it.
            if (!Numeros.TryLeer(precio.Text, out decimal venta) || venta <= 0)
            {
                detalle.Text = "";
                return;
            }
            var gravado = (string?)afectacion.SelectedValue == "10";
            // Example with TasaIgv 0.18 and price 11.80: base 11.80 / 1.18 = 10.0000 and IGV
            // 1.8000. Exempt or unaffected types take the whole price as base.
            var baseImponible = gravado ? Math.Round(venta / (1m + Sesion.Parametros.TasaIgv), 4) : venta;
            var linea = gravado
                ? $"Valor sin IGV: S/ {baseImponible:0.0000} · IGV incluido: S/ {venta - baseImponible:0.0000}"
                : "Este producto no lleva IGV.";
            // Ganancia frente al costo escrito.
            if (Numeros.TryLeer(costo.Text, out decimal costoUnitario) && costoUnitario > 0)
                linea += $" · Ganancia: {Core.Peru.ConfiguracionRegional.FormatearMonto(venta - costoUnitario)} ({(venta - costoUnitario) / venta * 100:0.#}% del precio)";
            detalle.Text = linea;
        }

        // The resource lookup throws if the application has no "Primario" style.
        var guardar = new Button { Content = "Guardar producto (F12)", Style = (Style)Application.Current.FindResource("Primario") };
        var error = Ui.CajaMensaje(out var errorTexto);
        panel.Children.Add(error);

        // Typing in either box refreshes the breakdown on each keystroke.
        foreach (var t in new[] { precio, costo })
            t.TextChanged += (_, _) => CamposInventario();
        afectacion.SelectionChanged += (_, _) => CamposInventario();
        usaInventario.Click += (_, _) => CamposInventario();
        // Picking KGM checks "A granel"; picking another unit afterwards leaves that choice as it
        // is.
        unidad.SelectionChanged += (_, _) =>
        {
            // Kilogramo se vende a granel: marca la opción sola.
            if ((string?)unidad.SelectedValue == "KGM") granel.IsChecked = true;
        };

        // Without the edit permission the form still opens for viewing; a disabled save button
        // also stops the keyboard shortcuts, because GuardarAsync checks it first.
        if (!Sesion.Puede("productos_editar"))
        {
            guardar.IsEnabled = false;
            Ui.MostrarError(error, errorTexto, "Su usuario solo puede ver productos, no modificarlos.");
        }
        // Set only when every save step succeeds; on cancel or Esc, Mostrar returns null.
        Producto? devuelto = null;

        async Task GuardarAsync()
        {
            // Every path into saving (button, F12, Ctrl+S, Enter) passes this check, so it blocks
            // both users without permission and a second save while one is running.
            if (!guardar.IsEnabled) return;
            error.Visibility = Visibility.Collapsed;
            // The price is the only required number; validation stops at the first problem and
            // focuses the box at fault.
            if (!Numeros.TryLeer(precio.Text, out decimal precioVenta))
            {
                Ui.MostrarError(error, errorTexto, "Escriba el precio de venta.");
                precio.Focus();
                return;
            }
            // Blank optional boxes are allowed and later read as 0; only text that is present and
            // unreadable is rejected.
            foreach (var t in new[] { costo, mayoreo, cantidadMayoreo, stock, stockMinimo })
                if (!string.IsNullOrWhiteSpace(t.Text) && !Numeros.TryLeer(t.Text, out _))
                {
                    Ui.MostrarError(error, errorTexto, "Revise los números: solo dígitos y punto decimal.");
                    t.Focus();
                    return;
                }
            var esGranel = granel.IsChecked == true;
            // A blank quantity counts as 0. For a product sold by unit, 2.5 is rejected while 2 or
            // 2.000 pass, since they equal their truncation.
            decimal stockInicial = Numeros.TryLeer(stock.Text, out var s) ? s : 0;
            if (!esGranel && stockInicial != decimal.Truncate(stockInicial))
            {
                Ui.MostrarError(error, errorTexto, "Un producto por unidad no admite cantidad con decimales. Marque \"A granel\".");
                return;
            }
            // A blank or zero wholesale price skips the check; with a price of 10, a wholesale
            // price of 10 or 12 is rejected and 9.50 passes.
            if (Decimal(mayoreo) > 0 && Decimal(mayoreo) >= precioVenta)
            {
                Ui.MostrarError(error, errorTexto, "El precio de mayoreo debe ser menor al precio de venta.");
                mayoreo.Focus();
                return;
            }
            // A fresh object is built so datos keeps its original values if saving fails. Outside
            // pharmacy mode, the pharmacy fields set here keep the original's values. An unticked
            // tri-state is read as true for Activo and ControlaStock. Any detraction data is
            // cleared when the product is not subject to it.
            var copia = new Producto
            {
                Id = datos.Id,
                CodigoBarras = codigoBarras.Text,
                CodigoInterno = codigoInterno.Text,
                Nombre = nombre.Text,
                CategoriaId = categoria.SelectedValue as long?,
                UnidadMedida = (string?)unidad.SelectedValue,
                AfectacionIgv = (string?)afectacion.SelectedValue,
                PrecioVenta = precioVenta,
                CostoPromedio = Math.Round(Decimal(costo), 6),
                PrecioMayoreo = Decimal(mayoreo),
                CantidadMayoreo = Decimal(cantidadMayoreo),
                StockMinimo = Decimal(stockMinimo),
                EsPesable = esGranel,
                Activo = activo.IsChecked ?? true,
                EsBolsaIcbper = bolsa.IsChecked == true,
                ControlaStock = usaInventario.IsChecked ?? true,
                EsVarios = datos.EsVarios,
                SujetoDetraccion = sujetoDetraccion.IsChecked == true,
                DetraccionCodigo = sujetoDetraccion.IsChecked == true ? detraccionCodigo.SelectedValue as string : null,
                DetraccionTasa = sujetoDetraccion.IsChecked == true && Numeros.TryLeer(detraccionTasa.Text, out var dt) ? Math.Round(dt, 2) : 0,
                PrincipioActivo = farmacia ? principio.Text : datos.PrincipioActivo,
                Concentracion = farmacia ? concentracion.Text : datos.Concentracion,
                FormaFarmaceutica = farmacia ? forma.Text : datos.FormaFarmaceutica,
                Laboratorio = farmacia ? laboratorio.Text : datos.Laboratorio,
                RegistroSanitario = farmacia ? registro.Text : datos.RegistroSanitario,
                CodigoDigemid = farmacia ? digemid.Text : datos.CodigoDigemid,
                CondicionVenta = farmacia ? condicion.SelectedValue as string : datos.CondicionVenta,
                UsaLote = farmacia ? usaLote.IsChecked == true : datos.UsaLote
            };
            // In pharmacy mode every remaining pharmacy field comes from the controls; otherwise
            // CopiarFarmacia carries the stored values over.
            if (farmacia)
            {
                copia.EsMedicamento = esMedicamento.IsChecked == true;
                copia.MedicamentoDigemid = medicamentoDigemid.Text;
                copia.VencimientoRegistroSanitario = vencimientoRs.SelectedDate is { } rs
                    ? DateOnly.FromDateTime(rs) : null;
                copia.ReportarDigemid = reportar.IsChecked == true;
                copia.Presentacion = presentacionTexto.Text;
                copia.EsGenerico = generico.IsChecked == true;
                copia.SustanciaControlada = controlada.IsChecked == true;
                copia.EsPsicotropico = psicotropico.IsChecked == true;
                // An empty or unreadable mg box saves 0, and the temperatures save null when
                // empty.
                copia.SustanciaFiscalizadaMg = DecimalOpcional(fiscalizadaMg) ?? 0;
                copia.RequiereCadenaFrio = cadenaFrio.IsChecked == true;
                copia.TemperaturaMinima = DecimalOpcional(tempMin);
                copia.TemperaturaMaxima = DecimalOpcional(tempMax);
                copia.TitularRegistro = titular.Text;
                copia.PaisFabricacion = pais.Text;
                copia.PartidaArancelaria = partida.Text;
                copia.CodigoOppf = oppf.Text;
                copia.EmpresaVinculada = vinculada.IsChecked == true ? "S" : null;
                // Non-empty temperature text that does not read as a number stops the save here,
                // after the copy is filled but before anything is stored.
                if (((!string.IsNullOrWhiteSpace(tempMin.Text) && DecimalOpcional(tempMin) is null)
                     || (!string.IsNullOrWhiteSpace(tempMax.Text) && DecimalOpcional(tempMax) is null)))
                {
                    Ui.MostrarError(error, errorTexto, "Temperaturas: escriba solo números (ej. 2 o 8).");
                    return;
                }
            }
            else
            {
                CopiarFarmacia(datos, copia);
            }
            // Brand is taken from the editable text, so a new brand typed by hand is saved as it
            // stands.
            copia.Marca = marca.Text;
            // La fila en edición se confirma antes de leer los componentes.
            gridComponentes.CommitEdit(DataGridEditingUnit.Row, true);
            // Every component needs a positive quantity; one bad row stops the whole save and
            // names that component.
            var entradasKit = new List<ComponenteIngresado>();
            foreach (var c in componentes)
            {
                if (!Numeros.TryLeer(c.Cantidad, out decimal cant) || cant <= 0)
                {
                    Ui.MostrarError(error, errorTexto, $"Componente \"{c.Nombre}\": cantidad no válida.");
                    return;
                }
                entradasKit.Add(new ComponenteIngresado(c.ProductoId, cant));
            }
            // A kit carries no stock of its own, so any inventory setting or starting quantity
            // typed above is overridden.
            if (entradasKit.Count > 0) { copia.ControlaStock = false; stockInicial = 0; }

            // El datagrid de presentaciones confirma su edición antes de leerse.
            gridPresentaciones.CommitEdit(DataGridEditingUnit.Row, true);
            var presentacionesGuardar = new List<Core.Entidades.ProductoPresentacion>();
            // A row with neither name nor price is skipped silently, including the grid's empty
            // new row and rows holding only a factor or barcode.
            foreach (var f in presentaciones.Where(f => !string.IsNullOrWhiteSpace(f.Nombre) || !string.IsNullOrWhiteSpace(f.Precio)))
            {
                // Once a row has a name or price, both its factor and price must read as numbers;
                // the price is saved rounded to cents.
                if (!Numeros.TryLeer(f.Factor, out decimal factor) || !Numeros.TryLeer(f.Precio, out decimal precioF))
                {
                    Ui.MostrarError(error, errorTexto, $"Presentación \"{f.Nombre}\": escriba cuántas unidades equivale y su precio.");
                    return;
                }
                presentacionesGuardar.Add(new Core.Entidades.ProductoPresentacion
                {
                    Nombre = f.Nombre ?? "",
                    Factor = factor,
                    Precio = Math.Round(precioF, 2),
                    CodigoBarras = f.Codigo,
                    UnidadMedida = f.Unidad ?? "NIU"
                });
            }

            guardar.IsEnabled = false;   // anti doble guardado en la misma ventana
            try
            {
                // Each save attempt opens its own database context and disposes it when the
                // attempt ends.
                await using var db = Sesion.NuevoContexto();
                var servicio = new ServicioProductos(db);
                // A non-null message means the product was not saved; it is shown and the dialog
                // stays open for another try.
                var (guardado, mensaje) = await servicio.GuardarAsync(copia, stockInicial, Sesion.Usuario!.Id);
                if (mensaje is not null)
                {
                    Ui.MostrarError(error, errorTexto, mensaje);
                    return;
                }
                // Presentations are stored by a separate call after the product, so a failure here
                // leaves the product saved.
                var err = await servicio.GuardarPresentacionesAsync(guardado!.Id, presentacionesGuardar);
                if (err is not null)
                {
                    Ui.MostrarError(error, errorTexto, "El producto se guardó, pero las presentaciones no: " + err);
                    datos.Id = guardado.Id;   // se conservó: reintentar no duplica el producto
                    return;
                }
                // Kit: el producto ya se guardó.
                if (entradasKit.Count > 0 || datos.EsKit)
                {
                    // Also runs with an empty list when the product was a kit before and every
                    // component row was removed.
                    var errKit = await new ServicioCatalogoAvanzado(db).GuardarKitAsync(guardado.Id, entradasKit);
                    if (errKit is not null)
                    {
                        Ui.MostrarError(error, errorTexto, "El producto se guardó, pero el kit no: " + errKit);
                        datos.Id = guardado.Id;
                        return;
                    }
                }
                // Setting DialogResult closes the window, so ShowDialog returns true and Mostrar
                // hands back this product.
                devuelto = guardado;
                v.DialogResult = true;
            }
            finally
            {
                // Runs after every outcome, re-enabling the button so the user can retry after an
                // error.
                guardar.IsEnabled = true;
            }
        }
        guardar.Click += async (_, _) => await GuardarAsync();
        var cancelar = new Button { Content = "Cancelar" };
        // Closing with false makes Mostrar return null even if an earlier attempt saved part of
        // the product.
        cancelar.Click += (_, _) => v.DialogResult = false;

        // LastChildFill is off so the right-docked buttons keep their natural width; guardar is
        // added first and so ends up rightmost, with cancelar to its left.
        var acciones = new DockPanel { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };
        acciones.Children.Add(new TextBlock { Text = "Enter siguiente campo · F12 guardar · Esc cancelar", Foreground = Ui.Recurso("TintaSuave"), FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(guardar, Dock.Right);
        DockPanel.SetDock(cancelar, Dock.Right);
        acciones.Children.Add(guardar);
        acciones.Children.Add(cancelar);
        panel.Children.Add(acciones);

        // PreviewKeyDown runs before the focused control sees the key, so Esc, F12 and Ctrl+S work
        // from any field and are marked handled.
        v.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; v.DialogResult = false; }
            else if (e.Key == Key.F12 || (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control))
            {
                e.Handled = true;
                await GuardarAsync();
            }
        };
        // En modo comercio, Enter en el mínimo (último campo) guarda.
        if (!farmacia)
        {
            // Pharmacy mode adds fields after the minimum, so there Enter there just moves on.
            stockMinimo.KeyDown += async (_, e) =>
            {
                if (e.Key == Key.Enter) { e.Handled = true; await GuardarAsync(); }
            };
        }

        // The height cap leaves the long pharmacy form scrollable on small screens instead of
        // running past the work area.
        v.Content = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = SystemParameters.WorkArea.Height - 60
        };
        // Data loads after the window appears, with one database context for every query; rows and
        // lists fill in once each await finishes.
        v.Loaded += async (_, _) =>
        {
            await using var db = Sesion.NuevoContexto();
            var avanzado = new ServicioCatalogoAvanzado(db);
            var marcas = await avanzado.MarcasAsync();
            // The brand text is saved and restored around the ItemsSource assignment so the
            // product's own brand stays shown.
            var previa = marca.Text;
            marca.ItemsSource = marcas;
            marca.Text = previa;
            // Componentes y presentaciones del producto existente
            if (datos.Id != 0)
            {
                // Existing products load their stored components and presentations; numbers are
                // written with a dot so the save step can read them back.
                foreach (var c in await avanzado.ComponentesAsync(datos.Id))
                    componentes.Add(new FilaComponente
                    {
                        ProductoId = c.ComponenteId,
                        Nombre = c.Componente?.Nombre ?? "",
                        Cantidad = c.Cantidad.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                    });
                foreach (var p in await new ServicioProductos(db).PresentacionesAsync(datos.Id))
                    presentaciones.Add(new FilaPresentacion
                    {
                        Nombre = p.Nombre,
                        Factor = p.Factor.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                        Precio = p.Precio.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                        Codigo = p.CodigoBarras,
                        Unidad = p.UnidadMedida
                    });
            }
            // The built-in form list is replaced only when the catalogue returns forms, and the
            // typed form is restored afterwards.
            if (farmacia)
            {
                var formasDigemid = await new ServicioCatalogoDigemid(db).FormasFarmaceuticasAsync();
                if (formasDigemid.Count > 0)
                {
                    var previaForma = forma.Text;
                    forma.ItemsSource = formasDigemid;
                    forma.Text = previaForma;
                }
            }
            var categorias = await new ServicioProductos(db).CategoriasAsync();
            categoria.ItemsSource = categorias;
            // A product with no category takes the first one loaded; with no categories at all the
            // combo stays empty and CategoriaId is saved as null.
            categoria.SelectedValue = datos.CategoriaId ?? categorias.FirstOrDefault()?.Id;
            // First run of the breakdown and inventory lock, now that the IGV type and price have
            // their starting values.
            CamposInventario();
            // A new product without a barcode starts on the barcode box, ready for a scanner;
            // otherwise on the description, with the caret at its end.
            var foco = nuevo && string.IsNullOrEmpty(datos.CodigoBarras) ? codigoBarras : nombre;
            foco.Focus();
            foco.CaretIndex = foco.Text.Length;
        };
        var resultado = v.ShowDialog();
        // devuelto is returned only together with a true result; any other close gives null.
        return resultado == true ? devuelto : null;
    }

    // ───────────────── PRESENTACIONES DE VENTA ─────────────────
    /// <summary>Una fila editable de la tabla. <c>Factor</c> = unidades que trae.</summary>
    public sealed class FilaPresentacion
    {
        /// <summary>
        /// Every column is a string so the grid accepts any typing; the save step checks and
        /// converts the factor and price.
        /// </summary>
        public string? Nombre { get; set; }
        public string Factor { get; set; } = "";
        public string? Precio { get; set; }
        public string? Codigo { get; set; }
        /// <summary>
        /// New rows start as NIU, the same fallback the save step uses for a missing unit.
        /// </summary>
        public string Unidad { get; set; } = "NIU";
    }

    /// <summary>Copia al producto nuevo los campos farmacéuticos del original,
    /// para no borrarlos al guardar cuando no se editan (modo comercio).</summary>
    private static void CopiarFarmacia(Producto de, Producto a)
    {
        // Covers the pharmacy fields not already copied from the original in the save initializer,
        // so outside pharmacy mode none of them is lost.
        a.EsMedicamento = de.EsMedicamento;
        a.MedicamentoDigemid = de.MedicamentoDigemid;
        a.VencimientoRegistroSanitario = de.VencimientoRegistroSanitario;
        a.ReportarDigemid = de.ReportarDigemid;
        a.Presentacion = de.Presentacion;
        a.EsGenerico = de.EsGenerico;
        a.SustanciaControlada = de.SustanciaControlada;
        a.EsPsicotropico = de.EsPsicotropico;
        a.SustanciaFiscalizadaMg = de.SustanciaFiscalizadaMg;
        a.RequiereCadenaFrio = de.RequiereCadenaFrio;
        a.TemperaturaMinima = de.TemperaturaMinima;
        a.TemperaturaMaxima = de.TemperaturaMaxima;
        a.TitularRegistro = de.TitularRegistro;
        a.PaisFabricacion = de.PaisFabricacion;
        a.PartidaArancelaria = de.PartidaArancelaria;
        a.CodigoOppf = de.CodigoOppf;
        a.EmpresaVinculada = de.EmpresaVinculada;
    }

    /// <summary>
    /// Pairs of SUNAT code and label, used both by the unit combo and by the unit column of the
    /// presentations grid.
    /// </summary>
    private static readonly (string, string)[] Unidades =
    {
        ("NIU", "Unidad (NIU)"),
        ("KGM", "Kilogramo (KGM)"),
        ("LTR", "Litro (LTR)"),
        ("MTR", "Metro (MTR)"),
        ("BX", "Caja (BX)"),
        ("PK", "Paquete (PK)")
    };
    /// <summary>
    /// Pairs of IGV type code and label; the IGV breakdown treats only "10" as taxed.
    /// </summary>
    private static readonly (string, string)[] Afectaciones =
    {
        ("10", "Gravado con IGV (10)"),
        ("20", "Exonerado (20)"),
        ("30", "Inafecto (30)")
    };

    // ───────────────── COMPONENTES DE UN KIT / COMBO ─────────────────

    /// <summary>Fila editable de componente de un kit (la edición inline se
    /// confirma antes de guardar).</summary>
    public sealed class FilaComponente
    {
        /// <summary>
        /// Set only when a row is created, from the chosen product or the stored kit; the grid can
        /// change the quantity alone.
        /// </summary>
        public long ProductoId { get; init; }
        public string Nombre { get; init; } = "";
        /// <summary>
        /// Starts at "1" and stays text until saving, which rejects anything unreadable, zero or
        /// negative.
        /// </summary>
        public string Cantidad { get; set; } = "1";
    }

    /// <summary>
    /// Shows up to three decimals in invariant culture and drops trailing zeros: 2.500 gives "2.5".
    /// Unlike TextoMonto, zero shows as "0", which is why the rate and mg fields blank a zero themselves.
    /// </summary>
    internal static string TextoCantidad(decimal? x)
        => x is null ? "" : x.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Number boxes are right-aligned, and only the sale price passes a larger font size.
    /// </summary>
    internal static TextBox CajaNumero(string texto, double tamaño = 17)
        => new() { Text = texto, FontSize = tamaño, HorizontalContentAlignment = HorizontalAlignment.Right };
    internal static TextBox CajaTexto(string? valor) => new() { Text = valor ?? "", FontSize = 15 };
    /// <summary>
    /// An empty or unreadable box gives 0, so blank optional amounts save as zero.
    /// </summary>
    internal static decimal Decimal(TextBox t) => Numeros.TryLeer(t.Text, out var d) ? d : 0m;
    /// <summary>
    /// Unlike Decimal, an empty box gives null, which lets the temperatures tell "not set" apart
    /// from 0 °C.
    /// </summary>
    internal static decimal? DecimalOpcional(TextBox t) => Numeros.TryLeer(t.Text, out var d) ? d : null;
}
