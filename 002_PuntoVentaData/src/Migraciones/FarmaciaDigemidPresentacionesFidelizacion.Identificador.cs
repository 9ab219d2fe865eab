using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones;

[DbContext(typeof(PuntoVentaDbContext))]
[Migration("20260913090000_FarmaciaDigemidPresentacionesFidelizacion")]
public partial class FarmaciaDigemidPresentacionesFidelizacion : Migration
{
}
