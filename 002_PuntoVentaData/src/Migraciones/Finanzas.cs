using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Data;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    public partial class Finanzas : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drop the movements table first; it presumably references cuenta_financiera, so
            // dropping accounts first would hit the foreign key.
            migrationBuilder.DropTable(
                name: "movimiento_financiero");

            migrationBuilder.DropTable(
                name: "cuenta_financiera");
        }
    }
}
