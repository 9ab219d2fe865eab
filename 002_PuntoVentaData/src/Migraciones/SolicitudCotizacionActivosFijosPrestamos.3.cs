using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    [DbContext(typeof(PuntoVentaDbContext))]
    [Migration("20260913155725_SolicitudCotizacionActivosFijosPrestamos")]
    public partial class SolicitudCotizacionActivosFijosPrestamos : Migration
    {
    }
}
