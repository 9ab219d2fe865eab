namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Number of decimals a decimal property keeps when persisted. The DbContext refuses any decimal
/// property without it.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class DecimalesAttribute(int cantidad) : Attribute
{
    public int Cantidad { get; } = cantidad;
}
