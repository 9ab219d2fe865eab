/*
 * Builds the WPF pieces that the screens share: a header band, shortcut buttons and their wrapping
 * bar, a styled read-only DataGrid with its columns, status chips, metric cards, a resizable modal
 * window, and a loader for the day's sales. Brushes come from keys passed to Ui.Recurso, and fonts
 * and styles come from Application resources, so those keys must exist before any piece is built.
 * A typical grid is made with Tabla, then gets its columns from Columna, is filled by CargarAsync
 * and is navigated with Mover. Banda and Tarjeta hand back their inner TextBlock through an out
 * parameter so the caller can update the title or value later without searching the visual tree.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Piezas reutilizables del lenguaje visual, para que todas las pantallas queden iguales.
/// </summary>
internal static class Piezas
{
    /// <summary>
    /// Every glyph in Icono renders only in this font, so any TextBlock that shows one must set
    /// FontFamily to it, as Accion does.
    /// </summary>
    public static readonly FontFamily FuenteIconos = new("Segoe MDL2 Assets");

    /// <summary>Iconos de Segoe MDL2 Assets (glifos del sistema operativo, no dependen de emoji).</summary>
    public static class Icono
    {
        /// <summary>
        /// Each constant is a single code point from the icon font and is meant to be shown as text
        /// in FuenteIconos.
        /// </summary>
        public const string Carrito = "\uE7BF";
        public const string Personas = "\uE716";
        public const string Etiqueta = "\uE8EC";
        public const string Caja = "\uE7B8";
        public const string Engranaje = "\uE713";
        public const string Calculadora = "\uE8EF";
        public const string Salir = "\uE7E8";
        public const string Alerta = "\uE7BA";
        public const string Agregar = "\uE710";
        public const string Editar = "\uE70F";
        public const string Borrar = "\uE74D";
        public const string Buscar = "\uE721";
        public const string Documento = "\uE8A5";
        public const string Impresora = "\uE749";
        public const string Dinero = "\uE8C7";
        public const string Entrada = "\uE896";
        public const string Salida = "\uE898";
        public const string Estrella = "\uE734";
        public const string Lista = "\uE8FD";
        public const string Reloj = "\uE823";
        public const string Nube = "\uE753";
        public const string Usuario = "\uE77B";
        public const string Base = "\uE8F1";
        public const string Llave = "\uE8D7";
        public const string Balanza = "\uE9D2";
        public const string Codigo = "\uE8B3";
        public const string Mensaje = "\uE8BD";
        public const string Cambiar = "\uE8AB";
        public const string Guardar = "\uE74E";
        public const string Grafico = "\uE9D9";
        public const string Importar = "\uE8B5";
        public const string Carpeta = "\uE8B7";
        public const string Refrescar = "\uE72C";
        public const string Salud = "\uE95E";
        public const string Bolsa = "\uE719";
    }

    /// <summary>
    /// BrushConverter parses a string such as #RRGGBB or a named color, and the result is cast
    /// straight to SolidColorBrush.
    /// </summary>
    public static Brush Color(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>Banda de encabezado de pantalla.</summary>
    public static Border Banda(string titulo, string colorHex, out TextBlock texto, UIElement? derecha = null)
    {
        // The title goes through TituloLegible, and the TextBlock leaves through the out parameter
        // so the screen can change the title later.
        texto = new TextBlock
        {
            Text = TituloLegible(titulo),
            Foreground = Ui.Recurso("Tinta"),
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A Grid with a single cell stacks both children in the same cell, and right-aligning the
        // extra element keeps the title on the left without defining columns.
        var fila = new Grid();
        fila.Children.Add(texto);
        if (derecha != null)
        {
            if (derecha is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Right;
            // Only a TextBlock is recolored to the secondary ink, and other elements keep their
            // own foreground.
            if (derecha is TextBlock tbs) tbs.Foreground = Ui.Recurso("TintaSecundaria");
            fila.Children.Add(derecha);
        }
        // A border thickness of 0,0,0,1 draws only a bottom line that separates the band from the
        // content.
        return new Border
        {
            Padding = new Thickness(18, 12, 18, 10),
            Background = Brushes.White,
            BorderBrush = Ui.Recurso("Borde"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = fila
        };
    }

    /// <summary>
    /// La interfaz habla en español de verdad: si un título llega en mayúsculas (porque el
    /// código hereda la costumbre de gritar) se sirve en su forma legible. Las siglas que
    /// viven solas se quedan como siempre se han visto.
    /// </summary>
    public static string TituloLegible(string titulo)
    {
        // Any lowercase character means the caller already chose the casing, so the title comes
        // back untouched, for example "Ventas del día".
        if (titulo.Any(char.IsLower)) return titulo;

        // An acronym is kept only when a whole space-separated word matches it exactly, so "RUC:"
        // or "Igv" is not preserved.
        var siglas = new[] { "SUNAT", "IGV", "RUC", "DNI", "DIGEMID", "NV", "PDF" };
        // Splitting on single spaces means double spaces produce empty words, which survive the
        // join unchanged.
        var palabras = titulo.ToLower(Core.Peru.ConfiguracionRegional.Cultura).Split(' ');
        for (var i = 0; i < palabras.Length; i++)
        {
            // The original is split the same way, and lowercasing adds or removes no spaces, so
            // index i points to the same word in both arrays.
            var original = titulo.Split(' ')[i];
            if (siglas.Contains(original)) palabras[i] = original;
        }
        var legible = string.Join(' ', palabras);
        // Only the first character is capitalized, and the guard avoids indexing an empty string.
        // For example, "REPORTE SUNAT DEL DIA" becomes "reporte SUNAT del dia" and then "Reporte
        // SUNAT del dia".
        return legible.Length == 0
            ? legible
            : char.ToUpper(legible[0], Core.Peru.ConfiguracionRegional.Cultura) + legible[1..];
    }

    /// <summary>Botón de acción: ícono + texto + tecla en el orden en que el cajero piensa.</summary>
    public static Button Accion(string icono, string texto, System.Windows.RoutedEventHandler click,
        string? tecla = null, bool primario = false)
    {
        // The children are added in a fixed order: icon, then the optional shortcut, then the
        // label.
        var cuerpo = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        cuerpo.Children.Add(new TextBlock
        {
            Text = icono,
            FontFamily = FuenteIconos,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 7, 0)
        });
        if (tecla != null)
        {
            // The shortcut label is normalized. For example, "CTRL+DEL" becomes "Ctrl+DEL" and
            // then "Ctrl+Supr", and two trailing spaces separate it from the label. The
            // "FuenteCodigo" resource must exist, or FindResource throws.
            cuerpo.Children.Add(new TextBlock
            {
                Text = tecla.Replace("CTRL+", "Ctrl+").Replace("ALT+", "Alt+")
                    .Replace("ENTER", "Enter").Replace("SUPR", "Supr").Replace("DEL", "Supr") + "  ",
                FontFamily = (FontFamily)Application.Current.FindResource("FuenteCodigo"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = primario ? .85 : .75
            });
        }
        cuerpo.Children.Add(new TextBlock { Text = texto, VerticalAlignment = VerticalAlignment.Center });

        // Because the button is not focusable, a click does not take keyboard focus away from the
        // element that had it, so typing and shortcuts keep going there.
        var b = new Button
        {
            Content = cuerpo,
            Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(11, 5, 12, 5),
            Focusable = false
        };
        // Only primary buttons get the "Primario" style, and the others keep the default button
        // style.
        if (primario)
            b.Style = (Style)Application.Current.FindResource("Primario");
        // The caller supplies the handler and is responsible for it. This method only attaches it.
        b.Click += click;
        return b;
    }

    /// <summary>Barra de acciones que se ajusta a varias filas cuando no caben (nunca se recortan).</summary>
    public static WrapPanel BarraAcciones(params UIElement[] botones)
    {
        // A WrapPanel moves any button that does not fit to a new row instead of clipping it.
        var barra = new WrapPanel { Margin = new Thickness(18, 10, 18, 2) };
        foreach (var b in botones) barra.Children.Add(b);
        return barra;
    }

    /// <summary>Grilla con estilo corporativo.</summary>
    public static DataGrid Tabla(double altoFila = 34, double fuente = 13.5)
    {
        // Columns are never generated automatically, so each column must be added through Columna.
        // Sizes are limited: Tabla(24, 16) gives a row height of 30 and a font size of 14.
        // AlternationCount 2 lets a row style tell even rows from odd rows through
        // AlternationIndex.
        return new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = Ui.Recurso("LineaFila"),
            RowHeight = Math.Max(altoFila, 30),   // las filas respiran: una tabla apretada cansa la vista
            FontSize = Math.Min(fuente, 14),
            Background = Brushes.White,
            BorderBrush = Ui.Recurso("Borde"),
            BorderThickness = new Thickness(1),
            CanUserAddRows = false,
            CanUserResizeRows = false,
            Focusable = false,
            AlternationCount = 2,
            RowHeaderWidth = 0,
            ColumnHeaderHeight = 34,
        };
    }

    /// <summary>
    /// Adds a bound text column. An ancho of 0 or less gives the column a star share of the
    /// remaining width, and any positive value is a fixed width in pixels.
    /// </summary>
    public static void Columna(DataGrid grid, string titulo, string propiedad, double ancho = 0,
        string? formato = null, bool derecha = false, bool negrita = false)
    {
        var bindingOrigen = new System.Windows.Data.Binding(propiedad);
        // The culture is set only when a format is given, so a format such as "N2" uses the
        // regional separators while unformatted values bind as they are.
        if (formato != null) { bindingOrigen.StringFormat = formato; bindingOrigen.ConverterCulture = Core.Peru.ConfiguracionRegional.Cultura; }
        // The header text is always shown in uppercase with the regional culture, whatever casing
        // the caller passes.
        var c = new DataGridTextColumn
        {
            Header = titulo.ToUpper(Core.Peru.ConfiguracionRegional.Cultura),
            Binding = bindingOrigen,
            Width = ancho <= 0 ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(ancho)
        };
        var estilo = new Style(typeof(TextBlock));
        // Toda celda se centra en vertical: con el alto de fila en 34-40px, una celda alineada arriba
        // deja el texto pegado al borde superior y la tabla pierde limpieza.
        estilo.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        // The side margin and character-ellipsis trimming keep long text inside the cell instead
        // of letting it overflow into the next column.
        estilo.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(10, 0, 10, 0)));
        estilo.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        if (derecha)
        {
            // Right alignment together with tabular numerals makes digits of the same place line
            // up down the column.
            estilo.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right));
            estilo.Setters.Add(new Setter(Typography.NumeralAlignmentProperty, FontNumeralAlignment.Tabular));
        }
        if (negrita) estilo.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        c.ElementStyle = estilo;
        if (derecha)
        {
            // El encabezado de la columna se alinea con su contenido: sin esto la etiqueta queda
            // pegada a la izquierda mientras la cifra va a la derecha y la cabecera se descuelga.
            var cabecera = new Style(typeof(DataGridColumnHeader),
                (Style)Application.Current.FindResource(typeof(DataGridColumnHeader)));
            // The header style is based on the application's implicit DataGridColumnHeader style,
            // so only the content alignment changes and the rest of the header look is kept.
            cabecera.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
            c.HeaderStyle = cabecera;
        }
        grid.Columns.Add(c);
    }

    /// <summary>Chip de estado con punto de color (no pinta la celda entera, da más limpieza).</summary>
    public static Border Chip(string texto, TipoEstado tipo)
    {
        // Each state maps to two resource keys, a soft background and a strong brush. Neutro, and
        // any value not listed, falls to the default pair.
        var (fondo, dot) = tipo switch
        {
            TipoEstado.Exito => ("ExitoSuave", "ExitoTexto"),
            TipoEstado.Atencion => ("AtencionSuave", "AtencionTexto"),
            TipoEstado.Peligro => ("AlertaSuave", "Alerta"),
            TipoEstado.Marca => ("MarcaSuave", "MarcaTexto"),
            _ => ("Superficie2", "TintaSuave"),
        };
        // The dot and the text use the same brush, so the color of the state reads consistently.
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        panel.Children.Add(new Ellipse
        {
            Width = 6,
            Height = 6,
            Fill = Ui.Recurso(dot),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });
        panel.Children.Add(new TextBlock
        {
            Text = texto,
            Foreground = Ui.Recurso(dot),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        return new Border
        {
            Background = Ui.Recurso(fondo),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(8, 3, 9, 3),
            Child = panel,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    public enum TipoEstado { Neutro, Exito, Atencion, Peligro, Marca }

    /// <summary>Mueve la selección de la grilla hacia abajo o arriba y la mantiene a la vista.</summary>
    public static void Mover(DataGrid grid, int delta)
    {
        // An empty grid has nothing to select. Clamping keeps the index in range: from -1 with
        // delta +1 the selection goes to 0, from -1 with delta -1 it also goes to 0, and at the
        // last row +1 stays on the last row.
        if (grid.Items.Count == 0) return;
        grid.SelectedIndex = Math.Clamp(grid.SelectedIndex + delta, 0, grid.Items.Count - 1);
        grid.ScrollIntoView(grid.SelectedItem);
    }

    /// <summary>Tarjeta de número clave (hoy vendido, monto, etc.).</summary>
    public static Border Tarjeta(string titulo, out TextBlock valor, string? color = null)
    {
        // The color is compared case-insensitively against fixed hex lists only to pick the
        // value's text resource. Null or any other value falls to "Tinta", and the color itself is
        // never painted.
        var atencion = color?.ToUpperInvariant() is "#C77700" or "#B4750E";
        var alerta = color?.ToUpperInvariant() is "#C62828" or "#B3261E" or "#C4362A" or "#A32A20";
        string colorTexto = alerta ? "Alerta" : atencion ? "AtencionTexto" : "Tinta";
        valor = new TextBlock
        {
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            Foreground = Ui.Recurso(colorTexto)
        };
        // Tabular numerals give every digit the same width, so the card does not jitter when the
        // value is updated.
        Typography.SetNumeralAlignment(valor, FontNumeralAlignment.Tabular);
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = titulo.ToUpper(Core.Peru.ConfiguracionRegional.Cultura),
            Foreground = Ui.Recurso("TintaSuave"),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold
        });
        panel.Children.Add(valor);
        return new Border
        {
            Background = Brushes.White,
            BorderBrush = Ui.Recurso("Borde"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 10, 16, 10),
            Margin = new Thickness(0, 0, 10, 10),
            MinWidth = 190,
            Child = panel
        };
    }

    /// <summary>Llena la grilla con las ventas del día indicado (filas <see cref="VentaDelDia"/>).</summary>
    public static async Task CargarAsync(DataGrid grid, DateTime dia)
    {
        // A new context is created for each call and is disposed when the method ends, after the
        // query has been awaited.
        await using var db = Sesion.NuevoContexto();
        // Only the date part of dia is used, and the time is dropped. Assigning ItemsSource
        // replaces whatever rows the grid showed before.
        grid.ItemsSource = await new ServicioVentas(db).VentasDelDiaAsync(DateOnly.FromDateTime(dia));
    }

    /// <summary>Crea una ventana modal de alto fijo, limitada al área de trabajo y redimensionable.</summary>
    public static Window Ventana(Window owner, string titulo, double ancho, double alto)
    {
        // Manual sizing makes the fixed Height take effect, and the height is capped at the work
        // area minus 40. For example, alto 900 on an 860-pixel work area gives a height of 820.
        var v = Ui.Ventana(owner, titulo, ancho);
        v.SizeToContent = SizeToContent.Manual;
        v.Height = Math.Min(alto, SystemParameters.WorkArea.Height - 40);
        v.ResizeMode = ResizeMode.CanResize;
        return v;
    }
}
