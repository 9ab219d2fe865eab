/*
 * Reverts the AlmacenesTraslados migration by dropping the stock_almacen, traslado_detalle,
 * traslado and almacen tables through the Entity Framework Core migration builder.
 */
namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    public partial class AlmacenesTraslados : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The tables are dropped one by one in this order, with almacen last.
            migrationBuilder.DropTable(
                name: "stock_almacen");

            migrationBuilder.DropTable(
                name: "traslado_detalle");

            migrationBuilder.DropTable(
                name: "traslado");

            migrationBuilder.DropTable(
                name: "almacen");
        }
    }
}
