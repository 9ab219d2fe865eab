using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PuntoVenta.Data;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    [DbContext(typeof(PuntoVentaDbContext))]
    [Migration("20260913065401_HotelSuscripcionesTramiteProduccion")]
    public partial class HotelSuscripcionesTramiteProduccion : Migration
    {
    }
}
