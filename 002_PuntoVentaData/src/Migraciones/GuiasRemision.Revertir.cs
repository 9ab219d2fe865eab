/*
 * Reverses the GuiasRemision migration through EF Core's MigrationBuilder by dropping its two
 * tables, detail first and header last.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    public partial class GuiasRemision : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // If the detail table holds a foreign key to guia_remision, it must be dropped first.
            migrationBuilder.DropTable(
                name: "guia_remision_detalle");

            migrationBuilder.DropTable(
                name: "guia_remision");
        }
    }
}
