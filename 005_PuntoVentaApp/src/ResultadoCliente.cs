using PuntoVenta.Core.Ventas;

namespace PuntoVenta.App;

/// <summary>Lo que el formulario devuelve: el cliente elegido o capturado, listo para usar.</summary>
internal sealed record ResultadoCliente(ClienteVenta Cliente);
