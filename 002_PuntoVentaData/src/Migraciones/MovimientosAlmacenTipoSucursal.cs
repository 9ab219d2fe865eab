/*
 * Extends the SQLite schema for warehouse stock movements: Up adds contact and type columns to
 * almacen, then creates the movimiento_almacen table with its keys and indexes. Down undoes the
 * same steps in reverse order, so after rolling back only the columns added here and the new table
 * are gone. EF Core applies Up once, in migration order, and records it in its history table.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    [DbContext(typeof(PuntoVentaDbContext))]
    [Migration("20260913182036_MovimientosAlmacenTipoSucursal")]
    public partial class MovimientosAlmacenTipoSucursal : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "responsable",
                table: "almacen",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "telefono",
                table: "almacen",
                type: "TEXT",
                nullable: true);

            // The default is needed because the column is NOT NULL: SQLite refuses to add such a
            // column without one, and every existing almacen row ends up with tipo set to
            // "deposito".
            migrationBuilder.AddColumn<string>(
                name: "tipo",
                table: "almacen",
                type: "TEXT",
                nullable: false,
                defaultValue: "deposito");

            // Each row records one quantity change of a product with who made it and why; fecha,
            // creado_en and actualizado_en are stored as TEXT, and cantidad and costo_unitario as
            // whole INTEGER values. The Sqlite:Autoincrement annotation emits AUTOINCREMENT, so a
            // deleted row's id is never handed out again.
            migrationBuilder.CreateTable(
                name: "movimiento_almacen",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    numero = table.Column<long>(type: "INTEGER", nullable: false),
                    fecha = table.Column<DateTime>(type: "TEXT", nullable: false),
                    almacen_id = table.Column<long>(type: "INTEGER", nullable: true),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                    descripcion = table.Column<string>(type: "TEXT", nullable: false),
                    tipo = table.Column<string>(type: "TEXT", nullable: false),
                    cantidad = table.Column<long>(type: "INTEGER", nullable: false),
                    costo_unitario = table.Column<long>(type: "INTEGER", nullable: false),
                    motivo = table.Column<string>(type: "TEXT", nullable: false),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_movimiento_almacen", x => x.id);
                    // almacen_id is nullable, so a movement may have no warehouse. Restrict means
                    // deleting an almacen that any movement still references is rejected rather
                    // than cascading.
                    table.ForeignKey(
                        name: "FK_movimiento_almacen_almacen_almacen_id",
                        column: x => x.almacen_id,
                        principalTable: "almacen",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // producto_id is required, and the same Restrict rule blocks deleting a
                    // product that has movements.
                    table.ForeignKey(
                        name: "FK_movimiento_almacen_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "ix_movimiento_almacen_almacen_id",
                table: "movimiento_almacen",
                column: "almacen_id");

            migrationBuilder.CreateIndex(
                name: "ix_movimiento_almacen_fecha",
                table: "movimiento_almacen",
                column: "fecha");

            // Unique index: inserting a second movement with an existing numero fails, so numbers
            // must be allocated without collisions.
            migrationBuilder.CreateIndex(
                name: "ix_movimiento_almacen_numero",
                table: "movimiento_almacen",
                column: "numero",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_movimiento_almacen_producto_id",
                table: "movimiento_almacen",
                column: "producto_id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The table is dropped before the almacen columns, which is the reverse of the order
            // Up created them in.
            migrationBuilder.DropTable(
                name: "movimiento_almacen");

            migrationBuilder.DropColumn(
                name: "responsable",
                table: "almacen");

            migrationBuilder.DropColumn(
                name: "telefono",
                table: "almacen");

            // Dropping tipo discards every stored warehouse type, including values set after the
            // default was applied.
            migrationBuilder.DropColumn(
                name: "tipo",
                table: "almacen");
        }
    }
}
