/*
 * Shows a modal, scrollable list of keyboard shortcuts in three titled sections, followed by a
 * hint that names the current screen. A local helper turns each pair of key text and description
 * into a row with a fixed-width key column. The rows are plain text and bind no keys themselves.
 * Esc, Enter or F1 close the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PuntoVenta.App;

/// <summary>
/// Ayuda de teclado (F1): lista los atajos para cambiar de módulo, los comunes a
/// todas las pantallas y los de Ventas.
/// </summary>
internal static class AyudaTecladoDialog
{
    public static void Mostrar(Window owner, string modulo)
    {
        var v = Ui.Ventana(owner, "Ayuda de teclado", 560);
        var panel = new StackPanel { Margin = new Thickness(24, 18, 24, 18) };
        panel.Children.Add(Ui.Titulo("Teclado"));

        // The params array of named tuples lets each call list its rows inline. The heading is
        // upper-cased with the invariant culture, and rows are added to panel in the order given.
        void Seccion(string titulo, params (string Tecla, string Que)[] filas)
        {
            panel.Children.Add(new TextBlock
            {
                Text = titulo.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Recurso("TintaSuave"), Margin = new Thickness(0, 12, 0, 4),
            });
            foreach (var (tecla, que) in filas)
            {
                // The key text is docked left at a width of 150, so all descriptions start in one
                // column. The description is the last child, so it fills the remaining width and
                // wraps there.
                var fila = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var t = new TextBlock
                {
                    Text = tecla, Width = 150, FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("FuenteCodigo"),
                    FontWeight = FontWeights.SemiBold, Foreground = Ui.Recurso("MarcaTexto"),
                };
                DockPanel.SetDock(t, Dock.Left);
                fila.Children.Add(t);
                fila.Children.Add(new TextBlock { Text = que, TextWrapping = TextWrapping.Wrap });
                panel.Children.Add(fila);
            }
        }

        Seccion("Módulos",
            ("Ctrl + 1 … 0", "Cambiar de módulo (el número está al lado de cada módulo)"),
            ("Ctrl + Mayús + F", "Farmacia (si está activa)"),
            ("Ctrl + K", "Buscar cualquier opción del menú por nombre"),
            ("Ctrl + Mayús + M", "Contraer o expandir la barra lateral"));
        Seccion("En todas las pantallas",
            ("F1", "Esta ayuda"),
            ("Enter", "Siguiente campo; en el último, guarda"),
            ("Esc", "Cancelar o cerrar (nunca cierra el sistema)"),
            ("↑ ↓", "Moverse en la lista"),
            ("Alt + 1 … 5", "Secciones dentro del módulo"));
        Seccion("Ventas",
            ("F2", "Buscar producto"),
            ("F3", "Cambiar cantidad"),
            ("F4", "Cliente"),
            ("F5", "Boleta / factura / nota de venta"),
            ("F6", "Bolsas plásticas"),
            ("F7 · Mayús+F7", "Entrada · salida de efectivo"),
            ("F8 o Supr", "Quitar artículo"),
            ("F9 · F10", "Poner en espera · recuperar venta"),
            ("F11", "Precio de mayoreo"),
            ("F12", "COBRAR"),
            ("Ins · Ctrl+P", "Varios · artículo común"),
            ("Ctrl+G · Ctrl+O", "Cotización o pedido · abrir cotización"),
            ("3 * código", "Agrega tres unidades"));
        // modulo appears only in this closing hint. It does not select or filter any of the
        // sections above.
        panel.Children.Add(Ui.Pista(
            $"Pantalla actual: {modulo}. Las teclas de cada pantalla están impresas en sus " +
            "botones y en la barra inferior de Ventas."));

        // The height is capped at the desktop work area minus 80 units, so a long list scrolls
        // instead of outgrowing the screen. For example, a work area of 1040 caps it at 960.
        v.Content = new ScrollViewer
        {
            Content = panel, MaxHeight = SystemParameters.WorkArea.Height - 80,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // PreviewKeyDown runs before the child controls see the key. Marking the key handled and
        // closing means F1 shuts the help it opened, and Enter or Esc go no further.
        v.PreviewKeyDown += (_, e) => { if (e.Key is Key.Escape or Key.Enter or Key.F1) { e.Handled = true; v.Close(); } };
        v.ShowDialog();
    }
}
