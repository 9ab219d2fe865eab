/*
 * Reverses a schema change: it drops the two retention tables, removes the annulment index and
 * three annulment columns from comprobante, and makes two comprobante_detalle columns required
 * again with a default of 0. EF Core runs this Down step when the migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    [DbContext(typeof(PuntoVentaDbContext))]
    [Migration("20260913055943_AnulacionesNotasDebitoRetenciones")]
    public partial class AnulacionesNotasDebitoRetenciones : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The detail table is dropped before the header table comprobante_retencion.
            migrationBuilder.DropTable(
                name: "comprobante_retencion_detalle");

            migrationBuilder.DropTable(
                name: "comprobante_retencion");

            // The index is dropped before the annulment columns, so none of the columns removed
            // below is still held by an index.
            migrationBuilder.DropIndex(
                name: "ix_comprobante_estado_anulacion",
                table: "comprobante");

            migrationBuilder.DropColumn(
                name: "anulacion_solicitada_en",
                table: "comprobante");

            migrationBuilder.DropColumn(
                name: "estado_anulacion",
                table: "comprobante");

            migrationBuilder.DropColumn(
                name: "motivo_anulacion",
                table: "comprobante");

            // Makes venta_detalle_id required again, with 0 as the column default.
            migrationBuilder.AlterColumn<long>(
                name: "venta_detalle_id",
                table: "comprobante_detalle",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L,
                oldClrType: typeof(long),
                oldType: "INTEGER",
                oldNullable: true);

            // Makes producto_id required in the same way, keeping the INTEGER store type.
            migrationBuilder.AlterColumn<long>(
                name: "producto_id",
                table: "comprobante_detalle",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L,
                oldClrType: typeof(long),
                oldType: "INTEGER",
                oldNullable: true);
        }
    }
}
