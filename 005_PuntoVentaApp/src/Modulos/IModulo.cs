using System.Windows.Input;

namespace PuntoVenta.App.Modulos;

/// <summary>
/// Pantalla conmutable del escritorio. TeclaAsync recibe la tecla con sus modificadores y
/// devuelve true si la atendió.
/// </summary>
public interface IModulo
{
    string Titulo { get; }
    /// <summary>
    /// One key can mean different actions depending on the modifiers passed.
    /// </summary>
    Task<bool> TeclaAsync(Key tecla, ModifierKeys modificadores);
    Task AlMostrarAsync();
}
