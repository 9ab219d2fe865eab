/*
 * EF Core migration that adds three detraccion columns to the venta table and drops them on
 * rollback; Down must remove exactly what Up adds.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    [DbContext(typeof(PuntoVentaDbContext))]
    [Migration("20260913202857_DetraccionEnVenta")]
    public partial class DetraccionEnVenta : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows simply hold null and no default is needed.
            migrationBuilder.AddColumn<string>(
                name: "detraccion_codigo",
                table: "venta",
                type: "TEXT",
                nullable: true);

            // Non-nullable, so existing venta rows need a value when the column is added; they
            // receive 0.
            migrationBuilder.AddColumn<long>(
                name: "detraccion_monto",
                table: "venta",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // Same rule as detraccion_monto: existing rows get 0.
            migrationBuilder.AddColumn<long>(
                name: "detraccion_porcentaje",
                table: "venta",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping loses stored values; running Up again brings back null or 0, not the old
            // data.
            migrationBuilder.DropColumn(
                name: "detraccion_codigo",
                table: "venta");

            migrationBuilder.DropColumn(
                name: "detraccion_monto",
                table: "venta");

            migrationBuilder.DropColumn(
                name: "detraccion_porcentaje",
                table: "venta");
        }
    }
}
