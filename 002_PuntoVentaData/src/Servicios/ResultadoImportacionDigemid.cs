using System.Collections.Generic;

namespace PuntoVenta.Data.Servicios;

public sealed record ResultadoImportacionDigemid(int Importados, int Omitidos, List<string> Avisos);
