using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PuntoVenta.Data;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    [DbContext(typeof(PuntoVentaDbContext))]
    [Migration("20260913205439_DetraccionEnProducto")]
    public partial class DetraccionEnProducto : Migration
    {
    }
}
