using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using PuntoVenta.Data;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    [DbContext(typeof(PuntoVentaDbContext))]
    [Migration("20260913202857_DetraccionEnVenta")]
    public partial class DetraccionEnVenta : Migration
    {
    }
}
