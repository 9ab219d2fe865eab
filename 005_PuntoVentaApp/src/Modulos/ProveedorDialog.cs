/*
 * Edits a supplier in a modal form and returns the saved supplier, or null when the form is closed
 * without saving. The fields start with the values of the passed object, and an Id of 0 marks a
 * new supplier, which changes the title and puts the first focus on the RUC field instead of the
 * company name. The lookup button can fill the name and address from the entered document number.
 * GuardarAsync builds a new object from the fields and lets the purchasing service validate and
 * store it. Only a successful save sets the captured result and closes the window with a true
 * result.
 */
using PuntoVenta.Core.Entidades;
namespace PuntoVenta.App.Modulos;
internal static class ProveedorDialog
{
    /// <summary>Devuelve el proveedor guardado, o null si se canceló.</summary>
    public static Proveedor? Mostrar(System.Windows.Window owner, Proveedor datos)
    {
        bool nuevo = datos.Id == 0;
        var v = Ui.Ventana(owner, nuevo ? "Nuevo proveedor" : "Modificar proveedor", 520);
        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(26, 20, 26, 20) };
        panel.Children.Add(Ui.Titulo(nuevo ? "Nuevo proveedor" : "Modificar proveedor"));
        var ruc = new System.Windows.Controls.TextBox { FontSize = 18, Text = datos.Ruc };
        var buscar = new System.Windows.Controls.Button { Content = "Consultar SUNAT", Margin = new System.Windows.Thickness(8, 0, 0, 0) };
        var razon = new System.Windows.Controls.TextBox { FontSize = 16, Text = datos.RazonSocial, CharacterCasing = System.Windows.Controls.CharacterCasing.Upper };
        var direccion = new System.Windows.Controls.TextBox { FontSize = 15, Text = datos.Direccion ?? "", CharacterCasing = System.Windows.Controls.CharacterCasing.Upper };
        var contacto = new System.Windows.Controls.TextBox { FontSize = 15, Text = datos.Contacto ?? "" };
        var telefono = new System.Windows.Controls.TextBox { FontSize = 15, Text = datos.Telefono ?? "" };
        var email = new System.Windows.Controls.TextBox { FontSize = 15, Text = datos.Email ?? "" };
        // Days of credit are edited as text and parsed only when saving.
        var dias = new System.Windows.Controls.TextBox { FontSize = 15, Text = datos.DiasCredito.ToString(), Width = 100, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        var estado = new System.Windows.Controls.TextBlock { Foreground = Ui.Recurso("Acento"), TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 6, 0, 0) };
        panel.Children.Add(Ui.Etiqueta("RUC o DNI *"));
        var filaRuc = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(buscar, System.Windows.Controls.Dock.Right);
        filaRuc.Children.Add(buscar); filaRuc.Children.Add(ruc); panel.Children.Add(filaRuc);
        // Each label and field pair is added in this order, so Enter moves through the fields in
        // the same sequence.
        foreach (var (titulo, campo) in new (string Titulo, System.Windows.UIElement Campo)[]
        {
            ("Razón social *", razon), ("Dirección", direccion), ("Persona de contacto", contacto),
            ("Teléfono", telefono), ("Correo", email), ("Días de crédito que da (0 = contado)", dias),
        })
        {
            panel.Children.Add(Ui.Etiqueta(titulo));
            panel.Children.Add(campo);
            Ui.EnterAvanza(campo);
        }
        panel.Children.Add(estado);
        var error = Ui.CajaMensaje(out var errorTexto);
        panel.Children.Add(error);
        panel.Children.Add(Ui.Pista("F12 guardar · Esc cancelar"));
        v.Content = panel;
        buscar.Click += async (_, _) =>
        {
            estado.Text = "Consultando…";
            // On failure only the status message changes and the typed fields are left alone.
            var resultado = await new Data.Servicios.ServicioConsultaDocumento(Comprobantes.Http, Sesion.Configuracion).ConsultarAsync(ruc.Text);
            if (resultado.Datos is null) { estado.Text = resultado.Error; return; }
            razon.Text = resultado.Datos.Nombre;
            // A blank address from the lookup does not overwrite an address already typed.
            if (!string.IsNullOrWhiteSpace(resultado.Datos.Direccion)) direccion.Text = resultado.Datos.Direccion;
            estado.Text = "Datos encontrados." + (resultado.Datos.Advertencia is null ? "" : " " + resultado.Datos.Advertencia);
        };
        Proveedor? guardado = null;
        async System.Threading.Tasks.Task GuardarAsync()
        {
            // Leading and trailing spaces are trimmed, so " 30 " saves 30, while "abc" shows the
            // message and nothing is saved.
            if (!int.TryParse(dias.Text.Trim(), out var diasValor))
            { Ui.MostrarError(error, errorTexto, "Días de crédito: escriba un número."); return; }
            // A new object is built, so the caller's datos is not changed when saving fails or the
            // form is cancelled; empty optional boxes are saved as empty strings.
            var edicion = new Proveedor
            {
                Id = datos.Id, Ruc = ruc.Text, RazonSocial = razon.Text, Direccion = direccion.Text,
                Contacto = contacto.Text, Telefono = telefono.Text, Email = email.Text, DiasCredito = diasValor,
            };
            using var db = Sesion.NuevoContexto();
            // The service returns null on success or a message to show, in which case the form
            // stays open for correction.
            var problema = await new Data.Servicios.ServicioCompras(db, Sesion.Configuracion).GuardarProveedorAsync(edicion);
            if (problema != null) { Ui.MostrarError(error, errorTexto, problema); return; }
            guardado = edicion;
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            v.DialogResult = true;
        }
        v.PreviewKeyDown += async (_, e) =>
        {
            // Closes with a false result, so the method returns null.
            if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; v.DialogResult = false; }
            else if (e.Key == System.Windows.Input.Key.F12 || (e.Key == System.Windows.Input.Key.Enter && dias.IsKeyboardFocusWithin))
            { e.Handled = true; await GuardarAsync(); }
        };
        Ui.EnfocarAlCargar(v, nuevo ? ruc : razon);
        // guardado is returned only after a true dialog result, which only GuardarAsync sets.
        return v.ShowDialog() == true ? guardado : null;
    }
}
