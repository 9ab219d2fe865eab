using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    public partial class SolicitudCotizacionActivosFijosPrestamos : Migration
    {
    }
}
