/*
 * Adds the restaurant schema: dining tables, orders (comanda) that may point to a table and must
 * point to a usuario as mozo, and order lines that point to an order and a producto. Up creates
 * the three tables in dependency order, because each foreign key needs its principal table to
 * exist first, and then adds the indexes. Down drops them in reverse order, so no table is dropped
 * while another still references it. The usuario and producto tables must already exist when Up
 * runs.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using PuntoVenta.Data;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    public partial class Restaurante : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite has no native bool or date type, so activa is stored as INTEGER and the
            // timestamps as TEXT. The Autoincrement annotation makes SQLite never reuse the id of
            // a deleted row. creado_por is a plain nullable number with no foreign key, so the
            // database does not check it.
            migrationBuilder.CreateTable(
                name: "mesa_restaurante",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    activa = table.Column<bool>(type: "INTEGER", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    area = table.Column<string>(type: "TEXT", nullable: false),
                    capacidad = table.Column<int>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    nombre = table.Column<string>(type: "TEXT", nullable: false),
                    orden = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_mesa_restaurante", x => x.id);
                });

            // mesa_id is nullable, so an order can exist with no dining table, while mozo_id is
            // required. Money and counts (total, numero) are whole INTEGER values. venta_id is
            // nullable and has no foreign key, so the database accepts any value there.
            migrationBuilder.CreateTable(
                name: "comanda",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    mesa_id = table.Column<long>(type: "INTEGER", nullable: true),
                    mozo_id = table.Column<long>(type: "INTEGER", nullable: false),
                    abierta_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    cerrada_en = table.Column<DateTime>(type: "TEXT", nullable: true),
                    cliente_nombre = table.Column<string>(type: "TEXT", nullable: true),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    direccion = table.Column<string>(type: "TEXT", nullable: true),
                    estado = table.Column<string>(type: "TEXT", nullable: false),
                    motivo_anulacion = table.Column<string>(type: "TEXT", nullable: true),
                    numero = table.Column<long>(type: "INTEGER", nullable: false),
                    observacion = table.Column<string>(type: "TEXT", nullable: true),
                    personas = table.Column<int>(type: "INTEGER", nullable: false),
                    telefono = table.Column<string>(type: "TEXT", nullable: true),
                    tipo_servicio = table.Column<string>(type: "TEXT", nullable: false),
                    total = table.Column<long>(type: "INTEGER", nullable: false),
                    venta_id = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_comanda", x => x.id);
                    // Restrict makes deleting a mesa_restaurante row fail while any comanda still
                    // points to it; such orders must be removed or have mesa_id set to null first.
                    // Orders with a null mesa_id are not affected.
                    table.ForeignKey(
                        name: "FK_comanda_mesa_restaurante_mesa_id",
                        column: x => x.mesa_id,
                        principalTable: "mesa_restaurante",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // Likewise, a usuario cannot be deleted while any comanda names it as mozo.
                    table.ForeignKey(
                        name: "FK_comanda_usuario_mozo_id",
                        column: x => x.mozo_id,
                        principalTable: "usuario",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each line stores its own descripcion, precio_unitario, cantidad and importe as
            // written values, and the schema enforces no relation among them or to producto. ronda
            // groups lines of one order. enviado_en and listo_en are null until those moments are
            // recorded.
            migrationBuilder.CreateTable(
                name: "comanda_detalle",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    comanda_id = table.Column<long>(type: "INTEGER", nullable: false),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    cantidad = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    descripcion = table.Column<string>(type: "TEXT", nullable: false),
                    enviado_en = table.Column<DateTime>(type: "TEXT", nullable: true),
                    estado = table.Column<string>(type: "TEXT", nullable: false),
                    importe = table.Column<long>(type: "INTEGER", nullable: false),
                    listo_en = table.Column<DateTime>(type: "TEXT", nullable: true),
                    motivo_anulacion = table.Column<string>(type: "TEXT", nullable: true),
                    nota = table.Column<string>(type: "TEXT", nullable: true),
                    precio_unitario = table.Column<long>(type: "INTEGER", nullable: false),
                    ronda = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_comanda_detalle", x => x.id);
                    // With Restrict there is no cascade: a comanda that still has lines cannot be
                    // deleted until its lines are deleted.
                    table.ForeignKey(
                        name: "FK_comanda_detalle_comanda_comanda_id",
                        column: x => x.comanda_id,
                        principalTable: "comanda",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_comanda_detalle_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // estado leads this composite index, so it serves filters on estado alone or on estado
            // plus mesa_id, but not on mesa_id alone.
            migrationBuilder.CreateIndex(
                name: "ix_comanda_estado_mesa_id",
                table: "comanda",
                columns: new[] { "estado", "mesa_id" });

            // This index covers lookups by mesa_id alone, including the foreign-key check made
            // when a mesa is deleted, which the composite index above cannot serve.
            migrationBuilder.CreateIndex(
                name: "ix_comanda_mesa_id",
                table: "comanda",
                column: "mesa_id");

            migrationBuilder.CreateIndex(
                name: "ix_comanda_mozo_id",
                table: "comanda",
                column: "mozo_id");

            // Unique: inserting a second comanda with an existing numero fails, so order numbers
            // must be allocated without repeats.
            migrationBuilder.CreateIndex(
                name: "ix_comanda_numero",
                table: "comanda",
                column: "numero",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_comanda_detalle_comanda_id",
                table: "comanda_detalle",
                column: "comanda_id");

            // Serves queries that filter lines by estado and then filter or sort by enviado_en
            // within that estado.
            migrationBuilder.CreateIndex(
                name: "ix_comanda_detalle_estado_enviado_en",
                table: "comanda_detalle",
                columns: new[] { "estado", "enviado_en" });

            migrationBuilder.CreateIndex(
                name: "ix_comanda_detalle_producto_id",
                table: "comanda_detalle",
                column: "producto_id");

            // Unique across all rows, including inactive ones and other areas. SQLite compares
            // text with binary collation by default, so "Mesa 1" and "mesa 1" can both exist.
            migrationBuilder.CreateIndex(
                name: "ix_mesa_restaurante_nombre",
                table: "mesa_restaurante",
                column: "nombre",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // comanda_detalle goes first because it references comanda, which in turn references
            // mesa_restaurante.
            migrationBuilder.DropTable(
                name: "comanda_detalle");

            migrationBuilder.DropTable(
                name: "comanda");

            migrationBuilder.DropTable(
                name: "mesa_restaurante");
        }
    }
}
