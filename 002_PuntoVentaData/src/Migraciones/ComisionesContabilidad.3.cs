using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    [DbContext(typeof(PuntoVentaDbContext))]
    [Migration("20260913064019_ComisionesContabilidad")]
    public partial class ComisionesContabilidad : Migration
    {
    }
}
