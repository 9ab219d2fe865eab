/*
 * Moves the SQLite schema forward by adding amount, tax and reason columns to comprobante and
 * creating comprobante_detalle, a table of lines that each tie to one comprobante, one producto
 * and the venta_detalle row they come from. Down removes the same objects in reverse order. The
 * table shape, column names and index names match the ComprobanteDetalle entity in the
 * NotasCredito target model, so any change here needs the same change there. All amounts are
 * INTEGER columns mapped to long.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    public partial class NotasCredito : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All eight new comprobante columns are nullable, so rows already in the table take
            // NULL and no default value is needed. Code reading these totals must handle NULL for
            // comprobantes saved before this migration.
            migrationBuilder.AddColumn<long>(
                name: "icbper",
                table: "comprobante",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "igv",
                table: "comprobante",
                type: "INTEGER",
                nullable: true);

            // The reason code and description are free TEXT with no length limit and no index.
            migrationBuilder.AddColumn<string>(
                name: "motivo_codigo",
                table: "comprobante",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "motivo_descripcion",
                table: "comprobante",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "subtotal_exonerado",
                table: "comprobante",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "subtotal_gravado",
                table: "comprobante",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "subtotal_inafecto",
                table: "comprobante",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "total",
                table: "comprobante",
                type: "INTEGER",
                nullable: true);

            // The line columns mirror venta_detalle's apart from descuento, which has no column
            // here. The Sqlite:Autoincrement annotation makes SQLite never reuse the id of a
            // deleted row.
            migrationBuilder.CreateTable(
                name: "comprobante_detalle",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    comprobante_id = table.Column<long>(type: "INTEGER", nullable: false),
                    venta_detalle_id = table.Column<long>(type: "INTEGER", nullable: false),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                    descripcion = table.Column<string>(type: "TEXT", nullable: false),
                    unidad_medida = table.Column<string>(type: "TEXT", nullable: false),
                    cantidad = table.Column<long>(type: "INTEGER", nullable: false),
                    valor_unitario = table.Column<long>(type: "INTEGER", nullable: false),
                    precio_unitario = table.Column<long>(type: "INTEGER", nullable: false),
                    afectacion_igv = table.Column<string>(type: "TEXT", nullable: false),
                    valor_venta = table.Column<long>(type: "INTEGER", nullable: false),
                    igv = table.Column<long>(type: "INTEGER", nullable: false),
                    importe = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_comprobante_detalle", x => x.id);
                    // All three foreign keys use Restrict. Deleting a comprobante, producto or
                    // venta_detalle that still has detail rows is refused by the database rather
                    // than cascading, so the detail rows must be removed first.
                    table.ForeignKey(
                        name: "FK_comprobante_detalle_comprobante_comprobante_id",
                        column: x => x.comprobante_id,
                        principalTable: "comprobante",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_comprobante_detalle_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // venta_detalle_id is NOT NULL, so every line must point at an existing sale
                    // line; a line without a source row cannot be stored.
                    table.ForeignKey(
                        name: "FK_comprobante_detalle_venta_detalle_venta_detalle_id",
                        column: x => x.venta_detalle_id,
                        principalTable: "venta_detalle",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // There is one index per foreign key column, named as in the target model. These
            // indexes serve lookups of a comprobante's lines and the foreign key checks SQLite
            // runs when a parent row is deleted.
            migrationBuilder.CreateIndex(
                name: "ix_comprobante_detalle_comprobante_id",
                table: "comprobante_detalle",
                column: "comprobante_id");

            migrationBuilder.CreateIndex(
                name: "ix_comprobante_detalle_producto_id",
                table: "comprobante_detalle",
                column: "producto_id");

            migrationBuilder.CreateIndex(
                name: "ix_comprobante_detalle_venta_detalle_id",
                table: "comprobante_detalle",
                column: "venta_detalle_id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down undoes Up in reverse: the detail table, whose foreign key points at
            // comprobante, is dropped before comprobante itself is altered. All detail rows are
            // lost with it.
            migrationBuilder.DropTable(
                name: "comprobante_detalle");

            // Dropping each column discards whatever values were stored in it, so rolling back
            // loses every amount and reason already recorded.
            migrationBuilder.DropColumn(
                name: "icbper",
                table: "comprobante");

            migrationBuilder.DropColumn(
                name: "igv",
                table: "comprobante");

            migrationBuilder.DropColumn(
                name: "motivo_codigo",
                table: "comprobante");

            migrationBuilder.DropColumn(
                name: "motivo_descripcion",
                table: "comprobante");

            migrationBuilder.DropColumn(
                name: "subtotal_exonerado",
                table: "comprobante");

            migrationBuilder.DropColumn(
                name: "subtotal_gravado",
                table: "comprobante");

            migrationBuilder.DropColumn(
                name: "subtotal_inafecto",
                table: "comprobante");

            migrationBuilder.DropColumn(
                name: "total",
                table: "comprobante");
        }
    }
}
