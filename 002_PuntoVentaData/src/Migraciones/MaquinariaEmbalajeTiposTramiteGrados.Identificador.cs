using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    [DbContext(typeof(PuntoVentaDbContext))]
    [Migration("20260913164850_MaquinariaEmbalajeTiposTramiteGrados")]
    public partial class MaquinariaEmbalajeTiposTramiteGrados : Migration
    {
    }
}
