/*
 * Reverts this migration by dropping seven tables, removing each table together with its stored
 * rows.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PuntoVenta.Data;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    public partial class SolicitudCotizacionActivosFijosPrestamos : Migration
    {
        /// <summary>
        /// Entity Framework Core runs this method when the database is rolled back past this
        /// migration.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Operations run in the order they are added, so the tables are dropped in the
            // sequence written here.
            migrationBuilder.DropTable(
                name: "activo_fijo");

            migrationBuilder.DropTable(
                name: "cuota_prestamo");

            migrationBuilder.DropTable(
                name: "oferta_proveedor_detalle");

            migrationBuilder.DropTable(
                name: "prestamo_bancario");

            migrationBuilder.DropTable(
                name: "oferta_proveedor");

            migrationBuilder.DropTable(
                name: "solicitud_cotizacion_detalle");

            migrationBuilder.DropTable(
                name: "solicitud_cotizacion_compra");
        }
    }
}
