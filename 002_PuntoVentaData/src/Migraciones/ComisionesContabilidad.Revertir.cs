/*
 * Rolls the ComisionesContabilidad migration back by dropping five tables, one after another,
 * within Down.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    public partial class ComisionesContabilidad : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped first, ahead of asiento_manual, which this method removes last.
            migrationBuilder.DropTable(
                name: "asiento_manual_linea");

            migrationBuilder.DropTable(
                name: "cuenta_contable");

            migrationBuilder.DropTable(
                name: "liquidacion_comision");

            migrationBuilder.DropTable(
                name: "regla_comision");

            // Dropped after every other table in Down, including asiento_manual_linea.
            migrationBuilder.DropTable(
                name: "asiento_manual");
        }
    }
}
