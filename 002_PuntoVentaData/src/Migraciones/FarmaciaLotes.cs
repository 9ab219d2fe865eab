/*
 * Migrates the SQLite schema in one direction or the other. Up adds seven pharmacy-related columns
 * to producto. It also creates venta_detalle_lote, which ties sale lines to lot rows with a
 * quantity and a returned count, and adds indexes on producto, lote and the new table. Down
 * reverses this in dependency order: it drops the new table first, then the indexes, then the
 * columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    public partial class FarmaciaLotes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "codigo_digemid",
                table: "producto",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "concentracion",
                table: "producto",
                type: "TEXT",
                nullable: true);

            // This is the only new column that cannot be null. SQLite's ADD COLUMN needs a
            // non-null default for a NOT NULL column, so every existing product row gets "libre".
            migrationBuilder.AddColumn<string>(
                name: "condicion_venta",
                table: "producto",
                type: "TEXT",
                nullable: false,
                defaultValue: "libre");

            migrationBuilder.AddColumn<string>(
                name: "forma_farmaceutica",
                table: "producto",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "laboratorio",
                table: "producto",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "principio_activo",
                table: "producto",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "registro_sanitario",
                table: "producto",
                type: "TEXT",
                nullable: true);

            // Each row records how many units of one lot went into one sale line, so a single line
            // can draw from several lots. devuelto is a separate count kept next to cantidad, and
            // creado_por is the only nullable column.
            migrationBuilder.CreateTable(
                name: "venta_detalle_lote",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    venta_detalle_id = table.Column<long>(type: "INTEGER", nullable: false),
                    lote_id = table.Column<long>(type: "INTEGER", nullable: false),
                    cantidad = table.Column<long>(type: "INTEGER", nullable: false),
                    devuelto = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_venta_detalle_lote", x => x.id);
                    // Both foreign keys use Restrict. A lot or a sale line cannot be deleted while
                    // any row here still points at it, so these rows must be removed first.
                    table.ForeignKey(
                        name: "FK_venta_detalle_lote_lote_lote_id",
                        column: x => x.lote_id,
                        principalTable: "lote",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_venta_detalle_lote_venta_detalle_venta_detalle_id",
                        column: x => x.venta_detalle_id,
                        principalTable: "venta_detalle",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "ix_producto_codigo_digemid",
                table: "producto",
                column: "codigo_digemid");

            // The index is unique per product: two lots of the same product cannot share a number,
            // but different products may reuse one. Building it fails if the existing lote table
            // already holds such a duplicate pair, and that aborts the migration.
            migrationBuilder.CreateIndex(
                name: "ix_lote_producto_id_numero",
                table: "lote",
                columns: new[] { "producto_id", "numero" },
                unique: true);

            // This is a plain index on the expiry date alone, so filtering or ordering lots by
            // vencimiento across all products avoids a full table scan.
            migrationBuilder.CreateIndex(
                name: "ix_lote_vencimiento",
                table: "lote",
                column: "vencimiento");

            migrationBuilder.CreateIndex(
                name: "ix_venta_detalle_lote_lote_id",
                table: "venta_detalle_lote",
                column: "lote_id");

            migrationBuilder.CreateIndex(
                name: "ix_venta_detalle_lote_venta_detalle_id",
                table: "venta_detalle_lote",
                column: "venta_detalle_id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The new table goes first because nothing references it, and its own foreign keys and
            // indexes disappear with it.
            migrationBuilder.DropTable(
                name: "venta_detalle_lote");

            // The indexes are dropped before the columns, so no index still refers to
            // codigo_digemid when that column is removed. Dropping the columns discards any
            // pharmacy data stored in them.
            migrationBuilder.DropIndex(
                name: "ix_producto_codigo_digemid",
                table: "producto");

            migrationBuilder.DropIndex(
                name: "ix_lote_producto_id_numero",
                table: "lote");

            migrationBuilder.DropIndex(
                name: "ix_lote_vencimiento",
                table: "lote");

            migrationBuilder.DropColumn(
                name: "codigo_digemid",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "concentracion",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "condicion_venta",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "forma_farmaceutica",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "laboratorio",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "principio_activo",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "registro_sanitario",
                table: "producto");
        }
    }
}
