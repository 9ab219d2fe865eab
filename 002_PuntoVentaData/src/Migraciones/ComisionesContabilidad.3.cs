using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    public partial class ComisionesContabilidad : Migration
    {
    }
}
