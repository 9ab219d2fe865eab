using System.Windows;
using System.Windows.Input;
using PuntoVenta.App;
using PuntoVenta.Data;
using PuntoVenta.Data.Servicios;

namespace PuntoVenta;

/// <summary>Ventana de inicio de sesión.</summary>
public partial class LoginWindow : Window
{
    /// <summary>Intentos fallidos seguidos; tras unos cuantos se espera antes de dejar reintentar.</summary>
    private int _intentosFallidos;

    public LoginWindow()
    {
        InitializeComponent();
        Title = Marca.Nombre;
        Titulo.Text = Marca.Nombre;
        Descripcion.Text = Marca.Descripcion;
        Web.Text = Marca.Web;
        Contacto.Text = Marca.Contacto;

        var logo = Marca.Logo();
        if (logo is not null)
        {
            LogoImagen.Source = logo;
            LogoImagen.Visibility = Visibility.Visible;
        }

        Loaded += (_, _) => UsuarioTexto.Focus();
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) DialogResult = false; };

        // Solo en compilaciones de desarrollo: entrada rápida para probar. En release no se ve.
#if DEBUG
        AdminAdminBoton.Visibility = Visibility.Visible;
#endif
    }

    private void AdminAdmin_Click(object sender, RoutedEventArgs e)
    {
        UsuarioTexto.Text = "admin";
        ClaveTexto.Password = "admin";
        Ingresar_Click(sender, e);
    }

    private async void Ingresar_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(UsuarioTexto.Text))
        {
            UsuarioTexto.Focus();
            return;
        }

        if (ClaveTexto.Password.Length == 0)
        {
            ClaveTexto.Focus();
            return;
        }

        IngresarBoton.IsEnabled = false;
        try
        {
            await using var db = Sesion.NuevoContexto();
            var servicio = new ServicioUsuarios(db);
            var usuario = await servicio.AutenticarAsync(UsuarioTexto.Text, ClaveTexto.Password);

            if (usuario is null)
            {
                _intentosFallidos++;
                MensajeTexto.Text = "Usuario o clave incorrectos. Vuelva a intentarlo.";
                MensajeCaja.Visibility = Visibility.Visible;
                ClaveTexto.Clear();
                ClaveTexto.Focus();

                // Tras unos intentos fallidos se deja una pausa antes de permitir reintentar.
                if (_intentosFallidos >= 3)
                    await Task.Delay(2000);
            }
            else
            {
                Sesion.UsuarioActual = usuario;
                DialogResult = true;
            }
        }
        finally
        {
            IngresarBoton.IsEnabled = true;
        }
    }
}
