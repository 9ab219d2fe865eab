using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    [DbContext(typeof(PuntoVentaDbContext))]
    [Migration("20260913161612_GuiaTransportistaMaestros")]
    public partial class GuiaTransportistaMaestros : Migration
    {
    }
}
