/*
 * Builds in code a window for listing, creating and editing users with their role and permission
 * checkboxes, and saves through ServicioUsuarios. On Loaded, CargarAsync fills _usuarios and the
 * list in the same order and selects a row; the selection then drives MostrarUsuario, which copies
 * that user into the form and sets _idActual. Nuevo clears the form and sets _idActual to 0 so the
 * next save creates a user. GuardarAsync collects the checked permission codes, saves, and either
 * shows the returned error or reloads the list and reselects the saved user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PuntoVenta.Core.Seguridad;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App;

/// <summary>
/// Administración de usuarios y de sus privilegios.
/// </summary>
public sealed partial class UsuariosWindow : Window
{
    /// <summary>
    /// Items are added in the same order as _usuarios, so a selected index is used directly as an
    /// index into _usuarios.
    /// </summary>
    private readonly ListBox _lista = new() { FontSize = 16, Width = 280 };
    private readonly TextBox _nombre = new() { FontSize = 16 };
    private readonly TextBox _usuario = new() { FontSize = 16, CharacterCasing = CharacterCasing.Lower };
    /// <summary>
    /// Each item is a tuple: Item1 is the role code read and written through SelectedValue, and
    /// Item2 is the text shown.
    /// </summary>
    private readonly ComboBox _rol = new() { DisplayMemberPath = "Item2", SelectedValuePath = "Item1" };
    private readonly CheckBox _activo = new() { Content = "Activo (puede ingresar)", Margin = new(0, 10, 0, 0) };
    private readonly PasswordBox _clave = new() { FontSize = 16 };
    private readonly Dictionary<string, CheckBox> _permisos = new();
    private readonly Border _error;
    private readonly TextBlock _errorTexto;
    private readonly TextBlock _tituloFicha = Ui.Titulo("");

    private List<UsuarioConPermisos> _usuarios = new();
    /// <summary>
    /// 0 means the form holds a new user; otherwise it is the id of the user shown, set by
    /// MostrarUsuario.
    /// </summary>
    private long _idActual;

    public UsuariosWindow()
    {
        Title = "Usuarios y privilegios";
        Style = (Style)Application.Current.FindResource("Ventana");
        Width = 1000;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        _rol.Items.Add(Tuple.Create("cajero", "Cajero"));
        _rol.Items.Add(Tuple.Create("supervisor", "Supervisor"));
        _rol.Items.Add(Tuple.Create("administrador", "Administrador (todos los privilegios)"));

        var raiz = new DockPanel { Margin = new Thickness(18) };

        // ── Lista de usuarios
        var panelLista = new DockPanel { Margin = new Thickness(0, 0, 18, 0) };
        var tituloLista = Ui.Titulo("Usuarios");
        DockPanel.SetDock(tituloLista, Dock.Top);
        panelLista.Children.Add(tituloLista);
        var btnNuevo = new Button
        {
            Content = "Nuevo usuario (Ins)",
            Style = (Style)Application.Current.FindResource("Primario"),
            Margin = new Thickness(0, 10, 0, 0),
        };
        DockPanel.SetDock(btnNuevo, Dock.Bottom);
        panelLista.Children.Add(btnNuevo);
        panelLista.Children.Add(_lista);
        DockPanel.SetDock(panelLista, Dock.Left);
        raiz.Children.Add(panelLista);

        // ── Ficha
        var ficha = new StackPanel();
        ficha.Children.Add(_tituloFicha);

        var datos = new Grid();
        datos.ColumnDefinitions.Add(new ColumnDefinition());
        datos.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        datos.ColumnDefinitions.Add(new ColumnDefinition());
        // Adds Auto-height rows until the requested row exists, so fields can be placed at any row
        // index without declaring rows first.
        void Colocar(UIElement e, int fila, int col)
        {
            while (datos.RowDefinitions.Count <= fila) datos.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(e, fila);
            Grid.SetColumn(e, col);
            datos.Children.Add(e);
        }
        Colocar(Campo("Nombre de la persona", _nombre), 0, 0);
        Colocar(Campo("Usuario para ingresar", _usuario), 0, 2);
        Colocar(Campo("Rol", _rol), 1, 0);
        Colocar(Campo("Clave (vacía = no cambiar)", _clave), 1, 2);
        Colocar(_activo, 2, 0);
        ficha.Children.Add(datos);

        ficha.Children.Add(new TextBlock
        {
            Text = "Privilegios",
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 16, 0, 4)
        });
        // With vertical orientation and a fixed height of 300, group columns stack downward and
        // wrap into a new column to the right when they no longer fit.
        var wrapPermisos = new WrapPanel { Orientation = Orientation.Vertical, Height = 300 };
        foreach (var grupo in Permiso.Todos.GroupBy(p => p.Grupo))
        {
            var columna = new StackPanel { Width = 330, Margin = new Thickness(0, 0, 12, 10) };
            columna.Children.Add(new TextBlock
            {
                Text = grupo.Key,
                Foreground = Ui.Recurso("TintaSuave"),
                FontSize = 13,
                Margin = new Thickness(0, 4, 0, 2)
            });
            // Only the code and display name are used; the third element of each permission is
            // discarded.
            foreach (var (codigo, nombre, _) in grupo)
            {
                var cb = new CheckBox
                {
                    Content = nombre,
                    Margin = new Thickness(0, 3, 0, 3)
                };
                _permisos[codigo] = cb;
                columna.Children.Add(cb);
            }
            wrapPermisos.Children.Add(columna);
        }
        ficha.Children.Add(wrapPermisos);

        var btnDefecto = new Button
        {
            Content = "Aplicar privilegios por defecto del rol",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0),
        };
        ficha.Children.Add(btnDefecto);

        _error = Ui.CajaMensaje(out _errorTexto);
        ficha.Children.Add(_error);

        var acciones = new DockPanel { Margin = new Thickness(0, 16, 0, 0), LastChildFill = false };
        acciones.Children.Add(new TextBlock
        {
            Text = "F12 guardar · Ins nuevo · Esc cerrar",
            Foreground = Ui.Recurso("TintaSuave"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var btnGuardar = new Button
        {
            Content = "Guardar (F12)",
            Style = (Style)Application.Current.FindResource("Primario"),
        };
        DockPanel.SetDock(btnGuardar, Dock.Right);
        acciones.Children.Add(btnGuardar);
        ficha.Children.Add(acciones);

        raiz.Children.Add(new ScrollViewer { Content = ficha, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        Content = raiz;

        // ── Eventos
        _rol.SelectionChanged += (_, _) => ActualizarChecksSegunRol(aplicarPorDefecto: false);
        btnDefecto.Click += (_, _) => ActualizarChecksSegunRol(aplicarPorDefecto: true);
        _lista.SelectionChanged += (_, _) =>
        {
            // The index is -1 after the list is cleared or after Nuevo; the check keeps the form
            // from being overwritten in those cases.
            if (_lista.SelectedIndex >= 0) MostrarUsuario(_usuarios[_lista.SelectedIndex]);
        };
        btnNuevo.Click += (_, _) => Nuevo();
        btnGuardar.Click += async (_, _) => await GuardarAsync();
        // PreviewKeyDown runs before the focused text box sees the key, so the shortcuts work from
        // any field.
        PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; Close(); return; }
            if (e.Key == Key.Insert) { e.Handled = true; Nuevo(); return; }
            if (e.Key == Key.F12) { e.Handled = true; await GuardarAsync(); }
        };
        // Selects the signed-in user on first load.
        Loaded += async (_, _) => await CargarAsync(Sesion.Usuario.Id);
    }

    private static StackPanel Campo(string etiqueta, UIElement control)
    {
        var panel = new StackPanel();
        panel.Children.Add(Ui.Etiqueta(etiqueta));
        panel.Children.Add(control);
        return panel;
    }

    private async Task CargarAsync(long seleccionar)
    {
        // Each load opens its own context and disposes it when the method ends.
        await using var db = Sesion.NuevoContexto();
        _usuarios = await new ServicioUsuarios(db).ListarAsync();
        _lista.Items.Clear();
        foreach (var u in _usuarios)
            _lista.Items.Add(u.Usuario.NombreUsuario + " · " + u.Usuario.Rol + (u.Usuario.Activo ? "" : " (inactivo)"));

        // If the id is not in the list, FindIndex gives -1 and Math.Max(0, -1) selects the first
        // row.
        var pos = _usuarios.FindIndex(u => u.Usuario.Id == seleccionar);
        _lista.SelectedIndex = Math.Max(0, pos);
    }

    /// <summary>Guarda la ficha con sus privilegios marcados; el servicio valida y devuelve el motivo si no se puede.</summary>
    private async Task GuardarAsync()
    {
        _error.Visibility = Visibility.Collapsed;
        // IsChecked is nullable, so only boxes that are exactly checked contribute their codes.
        var permisos = _permisos.Where(p => p.Value.IsChecked == true).Select(p => p.Key).ToList();
        // An empty password box sends null, which the field label describes as keeping the current
        // password.
        var clave = string.IsNullOrEmpty(_clave.Password) ? null : _clave.Password;
        string? error;
        // The context is disposed before CargarAsync runs, and CargarAsync opens a new one.
        await using (var db = Sesion.NuevoContexto())
            error = await new ServicioUsuarios(db).GuardarAsync(_idActual, _nombre.Text, _usuario.Text,
                (_rol.SelectedValue as string) ?? "", _activo.IsChecked == true, clave, permisos, Sesion.Usuario!.Id);
        if (error is not null) { Ui.MostrarError(_error, _errorTexto, error); return; }

        // A new user has no id yet here, so the reloaded list is searched by the saved user name.
        // Reloading selects a row and so changes _idActual: whether the user was new is kept first.
        var nombreUsuario = _usuario.Text.Trim().ToLowerInvariant();
        bool eraNuevo = _idActual == 0;
        await CargarAsync(_idActual);
        // For a new user, _idActual is still 0, so the row is found by matching the trimmed,
        // lower-cased text typed in the user field.
        if (eraNuevo) _lista.SelectedIndex = Math.Max(0, _usuarios.FindIndex(u => u.Usuario.NombreUsuario == nombreUsuario));
    }

    private void MostrarUsuario(UsuarioConPermisos u)
    {
        _idActual = u.Usuario.Id;
        _tituloFicha.Text = u.Usuario.Nombre;
        _nombre.Text = u.Usuario.Nombre;
        _usuario.Text = u.Usuario.NombreUsuario;
        _rol.SelectedValue = u.Usuario.Rol;
        _activo.IsChecked = u.Usuario.Activo;
        // Clearing the password box makes an unchanged save keep the stored password.
        _clave.Clear();

        foreach (var (codigo, cb) in _permisos)
            cb.IsChecked = u.Puede(codigo);
        ActualizarChecksSegunRol(aplicarPorDefecto: false);
        _error.Visibility = Visibility.Collapsed;
    }

    private void Nuevo()
    {
        // Setting -1 raises SelectionChanged, which the index guard ignores, so the form is not
        // refilled.
        _lista.SelectedIndex = -1;
        _idActual = 0;
        _tituloFicha.Text = "Nuevo usuario";
        _nombre.Text = "";
        _usuario.Text = "";
        _rol.SelectedValue = "cajero";
        _activo.IsChecked = true;
        _clave.Clear();
        // A new user starts with the cajero defaults checked.
        ActualizarChecksSegunRol(aplicarPorDefecto: true);
        _nombre.Focus();
    }

    /// <summary>El administrador tiene todos los privilegios (no se pueden revocar); en
    /// los demás roles los casilleros toman la base del rol cuando se pide.</summary>
    private void ActualizarChecksSegunRol(bool aplicarPorDefecto)
    {
        // With no role selected, the cajero defaults are used.
        var rol = (_rol.SelectedValue as string) ?? "cajero";
        var esAdmin = rol == "administrador";
        var porDefecto = Permiso.PorDefecto(rol);
        foreach (var (codigo, cb) in _permisos)
        {
            // Example: for supervisor with aplicarPorDefecto false, the checks stay as they are
            // and remain editable. For administrador, the checks are always reset to its defaults
            // and then disabled.
            if (esAdmin || aplicarPorDefecto)
                cb.IsChecked = porDefecto.Contains(codigo);
            cb.IsEnabled = !esAdmin;
        }
    }
}
