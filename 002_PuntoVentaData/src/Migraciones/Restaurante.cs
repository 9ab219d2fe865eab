using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using PuntoVenta.Data;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    public partial class Restaurante : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Line items go first, before the orders they belong to, so no remaining row points at
            // a dropped table.
            migrationBuilder.DropTable(
                name: "comanda_detalle");

            migrationBuilder.DropTable(
                name: "comanda");

            // Dining tables are dropped last, after the orders.
            migrationBuilder.DropTable(
                name: "mesa_restaurante");
        }
    }
}
