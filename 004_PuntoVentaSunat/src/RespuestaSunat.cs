/*
 * Holds a SUNAT call's outcome with an optional CDR zip, ticket and notes, plus SOL credentials.
 */
namespace PuntoVenta.Sunat;

public sealed record RespuestaSunat(
    ResultadoEnvio Resultado,
    string? Codigo,
    string Mensaje,
    byte[]? CdrZip = null,
    string? Ticket = null)
{
    public IReadOnlyList<string> Observaciones { get; init; } = [];
}

public sealed record CredencialesSunat(string Ruc, string UsuarioSol, string ClaveSol)
{
    public string Usuario => Ruc + UsuarioSol;
}
