using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PuntoVenta.App;

/// <summary>Ayudantes de construcción de la interfaz.</summary>
internal static class Ui
{
    /// <summary>
    /// Ventana estándar: se dimensiona sola al contenido, se centra sobre su
    /// ventana madre y toma su estilo de los recursos de la aplicación
    /// (App.xaml).
    /// </summary>
    public static Window Ventana(Window? owner, string titulo, double ancho)
    {
        // CenterOwner needs an owner, so a window without one is centred on the screen instead.
        return new Window
        {
            Title = titulo,
            Owner = owner,
            Width = ancho,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Style = (Style)Application.Current.FindResource("Ventana")
        };
    }

    /// <summary>Pincel del tema por su nombre de recurso (App.xaml).</summary>
    public static Brush Recurso(string clave) => (Brush)Application.Current.FindResource(clave);

    /// <summary>Título de la ventana: en negrita y un poco mayor.</summary>
    public static TextBlock Titulo(string texto) => new()
    {
        Text = texto,
        FontSize = 22,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 8),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>Etiqueta de un campo; apagada (<paramref name="muted"/>) va en la tinta suave.</summary>
    public static TextBlock Etiqueta(string texto, bool muted = false)
    {
        var etiqueta = new TextBlock { Text = texto, Style = (Style)Application.Current.FindResource("Etiqueta") };
        if (muted) etiqueta.Foreground = Recurso("TintaSuave");
        return etiqueta;
    }

    /// <summary>Recuadro con el fondo del tema <paramref name="fondo"/> alrededor de un contenido.</summary>
    public static Border Panel(UIElement contenido, string fondo, Thickness relleno) => new()
    {
        Background = Recurso(fondo),
        CornerRadius = new CornerRadius(4),
        Padding = relleno,
        Child = contenido
    };

    /// <summary>Texto suelto con su tinta y tamaño; <paramref name="medium"/> lo pone en seminegrita.</summary>
    public static TextBlock Texto(string texto, Brush tinta, double fontSize = 14, bool medium = false) => new()
    {
        Text = texto,
        Foreground = tinta,
        FontSize = fontSize,
        FontWeight = medium ? FontWeights.SemiBold : FontWeights.Normal
    };

    /// <summary>Campo con su etiqueta encima.</summary>
    public static StackPanel Campo(string etiqueta, TextBox caja)
    {
        var campo = new StackPanel();
        campo.Children.Add(Etiqueta(etiqueta));
        campo.Children.Add(caja);
        return campo;
    }

    /// <summary>Fila de elementos uno al lado del otro.</summary>
    public static StackPanel Apilar(params UIElement[] hijos)
    {
        var fila = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var hijo in hijos) fila.Children.Add(hijo);
        return fila;
    }

    /// <summary>Pastilla de ayuda: texto corto sobre fondo suave y bordes redondeados.</summary>
    public static Border Pastilla(string texto) => new()
    {
        Background = Recurso("Superficie2"),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(10, 3, 10, 3),
        Margin = new Thickness(0, 8, 0, 0),
        Child = new TextBlock { Text = texto, Foreground = Recurso("TintaSuave"), FontSize = 12 }
    };

    /// <summary>Pista de teclado bajo el formulario.</summary>
    public static TextBlock Pista(string texto) => new()
    {
        Text = texto,
        Foreground = Recurso("TintaSuave"),
        FontSize = 13,
        Margin = new Thickness(0, 14, 0, 0),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Caja de error con el estilo del sistema. Arranca oculta: el código la muestra
    /// con <see cref="MostrarError"/>.
    /// </summary>
    public static Border CajaMensaje(out TextBlock texto)
    {
        // The text block comes back through the out parameter so the caller can keep it and later
        // pass it, with this border, to MostrarError.
        texto = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Recurso("Alerta") };
        return new Border
        {
            Background = Recurso("AlertaSuave"),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 12, 0, 0),
            Visibility = Visibility.Collapsed,
            Child = texto
        };
    }

    /// <summary>Muestra un error y avisa con el sonido del sistema.</summary>
    public static void MostrarError(Border caja, TextBlock texto, string mensaje)
    {
        texto.Text = mensaje;
        // The border starts collapsed, so the message only shows once this runs.
        caja.Visibility = Visibility.Visible;
        SystemSounds.Exclamation.Play();
    }

    /// <summary>
    /// Hace que <kbd>Enter</kbd> en un campo salte al siguiente en el orden de
    /// tabulación, para recorrer los campos con el teclado.
    /// </summary>
    public static void EnterAvanza(UIElement elemento)
    {
        elemento.KeyDown += static (_, e) =>
        {
            if (e.Key != Key.Enter)
                return;

            // Marked handled so no other KeyDown handler up the tree also acts on this Enter.
            e.Handled = true;
            ((UIElement)e.OriginalSource).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        };
    }

    /// <summary>Lleva el foco a un control cuando la ventana ya es visible, seleccionando su texto.</summary>
    public static void EnfocarAlCargar(Window v, Control control)
        => v.Loaded += (_, _) =>
        {
            // This runs on Loaded because focus set before the window is shown does not stick.
            // Selecting the text lets the user type over the existing value; other controls only
            // get the focus.
            control.Focus();
            if (control is TextBox texto)
                texto.SelectAll();
        };
}
