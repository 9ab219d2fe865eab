namespace PuntoVenta.Sunat;

public static class PagadorFlete
{
    public const string Remitente = "Remitente";
    public const string Subcontratador = "Subcontratador";
    public const string Tercero = "Tercero";
    public static readonly (string Codigo, string Descripcion)[] Todos =
    [
        (Remitente,       "Remitente"),
        (Subcontratador,  "Subcontratador"),
        (Tercero,         "Tercero"),
    ];
}
