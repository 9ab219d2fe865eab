/*
 * Entity Framework Core migration that adds three detraction-related columns to the producto table
 * in Up and drops the same three in Down, so rolling back restores the earlier schema.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    [DbContext(typeof(PuntoVentaDbContext))]
    [Migration("20260913205439_DetraccionEnProducto")]
    public partial class DetraccionEnProducto : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so existing product rows get null for the code.
            migrationBuilder.AddColumn<string>(
                name: "detraccion_codigo",
                table: "producto",
                type: "TEXT",
                nullable: true);

            // Non-nullable, so the default of 0 is what fills existing rows when the column is
            // added.
            migrationBuilder.AddColumn<long>(
                name: "detraccion_tasa",
                table: "producto",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // The flag is stored in an INTEGER column, and existing rows default to false.
            migrationBuilder.AddColumn<bool>(
                name: "sujeto_detraccion",
                table: "producto",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards their stored values; applying Up again brings back
            // only nulls and defaults.
            migrationBuilder.DropColumn(
                name: "detraccion_codigo",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "detraccion_tasa",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "sujeto_detraccion",
                table: "producto");
        }
    }
}
