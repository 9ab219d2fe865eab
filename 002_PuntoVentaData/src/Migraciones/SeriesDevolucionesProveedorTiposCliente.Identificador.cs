using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PuntoVenta.Data;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    [DbContext(typeof(PuntoVentaDbContext))]
    [Migration("20260913152939_SeriesDevolucionesProveedorTiposCliente")]
    public partial class SeriesDevolucionesProveedorTiposCliente : Migration
    {
    }
}
