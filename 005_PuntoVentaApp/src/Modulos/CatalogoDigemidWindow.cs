using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Catálogo local de medicamentos DIGEMID (farmacia): consultarlo, importarlo desde el Excel
/// oficial o la plantilla, elegir un medicamento para completar la ficha de un producto y crear
/// medicamentos a partir de él.
/// </summary>
internal static class CatalogoDigemidWindow
{
    private const string Titulo = "Catálogo DIGEMID";

    /// <summary>Consulta del catálogo; Enter crea un medicamento con la fila elegida.</summary>
    public static async Task MostrarAsync(Window owner)
    {
        await AsegurarCargadoAsync(owner);
        var elegido = await VentanaAsync(owner, "", elegir: false);
        if (elegido is not null) await CrearMedicamentoAsync(owner, elegido);
    }

    /// <summary>Elige un medicamento del catálogo (null si se canceló o el catálogo está vacío).</summary>
    public static async Task<CatalogoDigemid?> ElegirAsync(Window owner, string texto)
    {
        await AsegurarCargadoAsync(owner);
        return await VentanaAsync(owner, texto, elegir: true);
    }

    /// <summary>
    /// Abre la ficha de producto de un medicamento nuevo, con los datos sanitarios del catálogo
    /// cuando se da una fila; sin ella la ficha queda vacía y desde allí se puede buscar en el catálogo.
    /// </summary>
    public static Task CrearMedicamentoAsync(Window owner, CatalogoDigemid? desde)
    {
        if (!Sesion.Puede("productos_editar"))
        {
            MessageBox.Show(owner, "Su usuario no puede crear productos.", Titulo, MessageBoxButton.OK, MessageBoxImage.Warning);
            return Task.CompletedTask;
        }
        var producto = new Producto { EsMedicamento = true };
        if (desde is not null) ServicioCatalogoDigemid.Completar(producto, desde);
        ProductoEditorDialog.Mostrar(owner, producto);
        return Task.CompletedTask;
    }

    /// <summary>Si el catálogo está vacío ofrece importarlo antes de seguir.</summary>
    public static async Task AsegurarCargadoAsync(Window owner)
    {
        int total;
        await using (var db = Sesion.NuevoContexto())
            total = await new ServicioCatalogoDigemid(db).TotalAsync();
        if (total > 0) return;
        if (MessageBox.Show(owner, "El catálogo DIGEMID está vacío.\n\n¿Desea importarlo ahora (Excel oficial o plantilla)?",
                Titulo, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            await ImportarAsync(owner);
    }

    /// <summary>Importa el Excel oficial del DS-016-2011-SA o la plantilla (xlsx o csv).</summary>
    public static async Task ImportarAsync(Window owner)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Excel o CSV (*.xlsx;*.xlsm;*.csv;*.txt;*.tsv)|*.xlsx;*.xlsm;*.csv;*.txt;*.tsv",
            Title = "Importar catálogo DIGEMID"
        };
        if (dlg.ShowDialog(owner) != true) return;
        var respuesta = MessageBox.Show(owner,
            "¿Reemplazar todo el catálogo por el del archivo?\n\nSí: vacía el catálogo y carga el archivo.\n" +
            "No: actualiza por código y agrega los nuevos.", Titulo,
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.No);
        if (respuesta == MessageBoxResult.Cancel) return;

        var cursor = owner.Cursor;
        owner.Cursor = Cursors.Wait;
        try
        {
            await using var db = Sesion.NuevoContexto();
            var r = await new ServicioCatalogoDigemid(db).ImportarAsync(dlg.FileName, respuesta == MessageBoxResult.Yes);
            var avisos = r.Avisos.Count == 0 ? "" : "\n\n" + string.Join("\n", r.Avisos.Take(15));
            MessageBox.Show(owner, $"Importados: {r.Importados}\nOmitidos: {r.Omitidos}{avisos}", Titulo,
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            MessageBox.Show(owner, ex.Message, Titulo, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { owner.Cursor = cursor; }
    }

    /// <summary>
    /// Buscador del catálogo. Con <paramref name="elegir"/> Enter devuelve la fila; sin él la
    /// ventana también ofrece importar y guardar la plantilla, y Enter devuelve la fila para crear
    /// el medicamento.
    /// </summary>
    private static async Task<CatalogoDigemid?> VentanaAsync(Window owner, string texto, bool elegir)
    {
        var v = Piezas.Ventana(owner, Titulo, 1000, 620);
        var raiz = new DockPanel { Margin = new Thickness(16) };

        var buscar = new TextBox { FontSize = 18, Text = texto };
        var vigentes = new CheckBox { Content = "Solo registros vigentes", IsChecked = true, Margin = new Thickness(0, 6, 0, 0) };
        var total = new TextBlock { Foreground = Ui.Recurso("TintaSuave"), Margin = new Thickness(0, 6, 0, 0) };
        var cabeza = new StackPanel();
        cabeza.Children.Add(Ui.Etiqueta("Buscar por nombre, principio activo, laboratorio o código"));
        cabeza.Children.Add(buscar);
        cabeza.Children.Add(vigentes);
        cabeza.Children.Add(total);
        DockPanel.SetDock(cabeza, Dock.Top);
        raiz.Children.Add(cabeza);

        // The import button reloads the list through this, set once the list exists.
        Func<Task> recargar = () => Task.CompletedTask;
        if (!elegir)
        {
            var barra = Piezas.BarraAcciones(
                Piezas.Accion("\uE8B5", "Importar catálogo", async (_, _) => { await ImportarAsync(v); await recargar(); }),
                Piezas.Accion("\uE74E", "Plantilla Excel", async (_, _) =>
                    await Exportador.GuardarAsync(v, ServicioCatalogoDigemid.Plantilla(), excel: true)));
            barra.Margin = new Thickness(0, 8, 0, 0);
            DockPanel.SetDock(barra, Dock.Top);
            raiz.Children.Add(barra);
        }

        var pie = Ui.Pista(elegir ? "↑ ↓ elegir · Enter usar este medicamento · Esc cerrar"
            : "↑ ↓ elegir · Enter crear medicamento con esta fila · Esc cerrar");
        DockPanel.SetDock(pie, Dock.Bottom);
        raiz.Children.Add(pie);

        var grid = Piezas.Tabla();
        grid.Margin = new Thickness(0, 8, 0, 0);
        Piezas.Columna(grid, "Código", nameof(CatalogoDigemid.Codigo), 90);
        Piezas.Columna(grid, "Nombre comercial", nameof(CatalogoDigemid.NombreComercial), 0, negrita: true);
        Piezas.Columna(grid, "Principio activo", nameof(CatalogoDigemid.PrincipioActivo), 170);
        Piezas.Columna(grid, "Concentración", nameof(CatalogoDigemid.Concentracion), 110);
        Piezas.Columna(grid, "Forma", nameof(CatalogoDigemid.FormaFarmaceutica), 110);
        Piezas.Columna(grid, "Laboratorio", nameof(CatalogoDigemid.Laboratorio), 140);
        Piezas.Columna(grid, "Presentación", nameof(CatalogoDigemid.Presentacion), 150);
        raiz.Children.Add(grid);
        v.Content = raiz;

        CatalogoDigemid? elegido = null;
        async Task RecargarAsync()
        {
            await using var db = Sesion.NuevoContexto();
            var servicio = new ServicioCatalogoDigemid(db);
            var filas = await servicio.BuscarAsync(buscar.Text, vigentes.IsChecked == true);
            grid.ItemsSource = filas;
            total.Text = $"{filas.Count} resultado(s) de {await servicio.TotalAsync()} en el catálogo";
            if (grid.Items.Count > 0) grid.SelectedIndex = 0;
        }
        recargar = RecargarAsync;
        void Aceptar()
        {
            if (grid.SelectedItem is not CatalogoDigemid c) return;
            elegido = c;
            v.DialogResult = true;
        }
        buscar.TextChanged += async (_, _) => await RecargarAsync();
        vigentes.Click += async (_, _) => await RecargarAsync();
        grid.MouseDoubleClick += (_, _) => Aceptar();
        v.PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape: e.Handled = true; v.DialogResult = false; break;
                // The arrows move the grid selection while focus stays in the search box.
                case Key.Up: e.Handled = true; Piezas.Mover(grid, -1); break;
                case Key.Down: e.Handled = true; Piezas.Mover(grid, +1); break;
                case Key.Enter: e.Handled = true; Aceptar(); break;
            }
        };
        v.Loaded += async (_, _) => { await RecargarAsync(); buscar.Focus(); buscar.CaretIndex = buscar.Text.Length; };
        return v.ShowDialog() == true ? elegido : null;
    }
}
