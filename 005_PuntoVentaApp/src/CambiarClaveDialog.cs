/*
 * Shows a modal dialog where the signed-in user changes their own password by entering the current
 * one and the new one twice. Enter moves focus forward through the boxes and submits only from the
 * repeat box. On submit, the two new entries must match before ServicioUsuarios is called with the
 * session user's Id. A non-null message from the service is shown in the error box and the dialog
 * stays open; otherwise a confirmation appears and the dialog closes. Esc closes without changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PuntoVenta.App;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta.App;

/// <summary>Cambio de la clave propia del cajero (con la actual).</summary>
internal static class CambiarClaveDialog
{
    public static void Mostrar(Window owner)
    {
        var v = Ui.Ventana(owner, "Cambiar mi clave", 420);
        var panel = new StackPanel { Margin = new Thickness(26, 20, 26, 20) };
        panel.Children.Add(Ui.Titulo("Cambiar mi clave"));
        var actual = new PasswordBox { FontSize = 18 };
        var nueva = new PasswordBox { FontSize = 18 };
        var repetir = new PasswordBox { FontSize = 18 };
        panel.Children.Add(Ui.Etiqueta("Clave actual"));
        panel.Children.Add(actual);
        panel.Children.Add(Ui.Etiqueta("Clave nueva (mínimo 4 caracteres)"));
        panel.Children.Add(nueva);
        panel.Children.Add(Ui.Etiqueta("Repita la clave nueva"));
        panel.Children.Add(repetir);
        var error = Ui.CajaMensaje(out var errorTexto);
        panel.Children.Add(error);
        panel.Children.Add(Ui.Pista("Enter siguiente / guardar · Esc cancelar"));
        v.Content = panel;
        v.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; v.DialogResult = false; return; }
            if (e.Key != Key.Return) return;
            e.Handled = true;
            // Until the repeat box has focus, Enter behaves like Tab.
            if (!repetir.IsKeyboardFocusWithin)
            {
                ((System.Windows.UIElement)Keyboard.FocusedElement!).MoveFocus(
                    new TraversalRequest(FocusNavigationDirection.Next));
                return;
            }
            // Only equality is checked locally, before any database work.
            if (nueva.Password != repetir.Password)
            {
                Ui.MostrarError(error, errorTexto, "Las claves nuevas no coinciden.");
                return;
            }
            await using var db = Sesion.NuevoContexto();
            var mensaje = await new ServicioUsuarios(db)
                .CambiarMiClaveAsync(Sesion.Usuario!.Id, actual.Password, nueva.Password, default);
            // A non-null message means the change was refused; the user can correct the entries
            // and retry without reopening the dialog.
            if (mensaje is not null) { Ui.MostrarError(error, errorTexto, mensaje); return; }
            MessageBox.Show(v, "Clave cambiada.", "Cambiar mi clave",
                MessageBoxButton.OK, MessageBoxImage.Information);
            v.DialogResult = true;
        };
        v.Loaded += (_, _) => actual.Focus();
        v.ShowDialog();
    }
}
