namespace PuntoVenta.Core.Entidades;

/// <summary>
/// Depósito o sucursal con stock propio. El almacén principal (la tienda) no es una fila: su stock
/// es el del producto menos lo repartido en almacenes.
/// </summary>
public class Almacen : EntidadBase
{
    public string Nombre { get; set; } = "";
    /// <summary>Ver TipoAlmacen.</summary>
    public string Tipo { get; set; } = TipoAlmacen.Deposito;
    public string? Direccion { get; set; }
    public string? Responsable { get; set; }
    public string? Telefono { get; set; }
    public bool Activo { get; set; } = true;

    public string TipoNombre => TipoAlmacen.Nombre(Tipo);
}

public static class TipoAlmacen
{
    public const string Deposito = "deposito";
    public const string Sucursal = "sucursal";

    public static readonly (string, string)[] Todos =
    [
        (Deposito, "Depósito"),
        (Sucursal, "Sucursal"),
    ];

    public static string Nombre(string tipo) =>
        Todos.FirstOrDefault(t => t.Item1 == tipo).Item2 ?? tipo;
}

/// <summary>Cantidad de un producto guardada en un almacén.</summary>
public class StockAlmacen : EntidadBase
{
    public long AlmacenId { get; set; }
    public long ProductoId { get; set; }
    [Decimales(3)] public decimal Cantidad { get; set; }
}

/// <summary>
/// Traslado de mercadería entre almacenes. Un OrigenId o DestinoId nulo es el almacén principal.
/// </summary>
public class Traslado : EntidadBase
{
    public long Numero { get; set; }
    public DateTime Fecha { get; set; }
    public long? OrigenId { get; set; }
    public Almacen? Origen { get; set; }
    public long? DestinoId { get; set; }
    public Almacen? Destino { get; set; }
    public string? Nota { get; set; }
    public long UsuarioId { get; set; }

    public List<TrasladoDetalle> Detalles { get; set; } = [];

    public string NumeroTexto => $"TR-{Numero:D6}";
}

public class TrasladoDetalle : EntidadBase
{
    public long TrasladoId { get; set; }
    public Traslado? Traslado { get; set; }
    public long ProductoId { get; set; }
    public string Descripcion { get; set; } = "";
    [Decimales(3)] public decimal Cantidad { get; set; }
}

/// <summary>
/// Ingreso o salida manual de mercadería en un almacén (AlmacenId nulo = principal). Tipo es
/// Kardex.Ingreso o Kardex.Salida; Cantidad va siempre positiva.
/// </summary>
public class MovimientoAlmacen : EntidadBase
{
    public long Numero { get; set; }
    public DateTime Fecha { get; set; }
    public long? AlmacenId { get; set; }
    public Almacen? Almacen { get; set; }
    public long ProductoId { get; set; }
    public Producto? Producto { get; set; }
    public string Descripcion { get; set; } = "";
    public string Tipo { get; set; } = Kardex.Ingreso;
    [Decimales(3)] public decimal Cantidad { get; set; }
    [Decimales(6)] public decimal CostoUnitario { get; set; }
    public string Motivo { get; set; } = "";
    public long UsuarioId { get; set; }

    public string NumeroTexto => $"MA-{Numero:D6}";
}

public static class TipoMovimientoAlmacen
{
    public static string Nombre(string tipo) => tipo switch
    {
        Kardex.Ingreso => "Ingreso",
        Kardex.Salida => "Salida",
        _ => tipo,
    };
}
