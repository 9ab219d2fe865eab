/*
 * Extends a SQLite point-of-sale schema through Entity Framework Core: customers get an optional
 * customer type, and new tables hold supplier returns with their line items and individually
 * serialized product units. Up adds the nullable cliente column first, then creates parent tables
 * before the tables that reference them, then adds indexes, and adds the cliente-to-tipo_cliente
 * foreign key last, once its target table exists. Down undoes this in reverse dependency order.
 * Every foreign key here uses Restrict, so a referenced parent row cannot be deleted while child
 * rows point at it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PuntoVenta.Data;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    public partial class SeriesDevolucionesProveedorTiposCliente : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable so existing cliente rows stay valid without a value to
            // backfill; null means the customer has no type assigned.
            migrationBuilder.AddColumn<long>(
                name: "tipo_cliente_id",
                table: "cliente",
                type: "INTEGER",
                nullable: true);

            // Supplier return header; compra_id is nullable, so a return need not be tied to a
            // purchase, while proveedor_id and usuario_id are required. DateTime values are stored
            // as TEXT because SQLite has no native date type.
            migrationBuilder.CreateTable(
                name: "devolucion_proveedor",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    numero = table.Column<long>(type: "INTEGER", nullable: false),
                    proveedor_id = table.Column<long>(type: "INTEGER", nullable: false),
                    compra_id = table.Column<long>(type: "INTEGER", nullable: true),
                    fecha = table.Column<DateTime>(type: "TEXT", nullable: false),
                    motivo = table.Column<string>(type: "TEXT", nullable: false),
                    nota_credito_proveedor = table.Column<string>(type: "TEXT", nullable: true),
                    total = table.Column<long>(type: "INTEGER", nullable: false),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // A compra or proveedor referenced by any return cannot be deleted; its
                    // returns must be removed first.
                    table.PrimaryKey("PK_devolucion_proveedor", x => x.id);
                    table.ForeignKey(
                        name: "FK_devolucion_proveedor_compra_compra_id",
                        column: x => x.compra_id,
                        principalTable: "compra",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_devolucion_proveedor_proveedor_proveedor_id",
                        column: x => x.proveedor_id,
                        principalTable: "proveedor",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // One row per serialized unit of a product, with estado kept as free text. Only
            // producto_id is backed by a foreign key; compra_id, venta_id, venta_detalle_id and
            // devolucion_proveedor_id are plain integers that the database does not check against
            // any table.
            migrationBuilder.CreateTable(
                name: "producto_serie",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                    numero = table.Column<string>(type: "TEXT", nullable: false),
                    fecha_ingreso = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    compra_id = table.Column<long>(type: "INTEGER", nullable: true),
                    estado = table.Column<string>(type: "TEXT", nullable: false),
                    venta_id = table.Column<long>(type: "INTEGER", nullable: true),
                    venta_detalle_id = table.Column<long>(type: "INTEGER", nullable: true),
                    fecha_venta = table.Column<DateTime>(type: "TEXT", nullable: true),
                    devolucion_proveedor_id = table.Column<long>(type: "INTEGER", nullable: true),
                    nota = table.Column<string>(type: "TEXT", nullable: true),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_producto_serie", x => x.id);
                    // A producto with any serial rows cannot be deleted.
                    table.ForeignKey(
                        name: "FK_producto_serie_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // tipo_cliente is created after the cliente column already exists, so the link between
            // them is added separately at the end of Up. The bool activo is stored as INTEGER.
            migrationBuilder.CreateTable(
                name: "tipo_cliente",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    nombre = table.Column<string>(type: "TEXT", nullable: false),
                    descripcion = table.Column<string>(type: "TEXT", nullable: true),
                    activo = table.Column<bool>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tipo_cliente", x => x.id);
                });

            // Created after devolucion_proveedor because its required devolucion_proveedor_id
            // references that table. cantidad, costo_unitario and importe are separate integer
            // columns, and no constraint here ties importe to the other two.
            migrationBuilder.CreateTable(
                name: "devolucion_proveedor_detalle",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    devolucion_proveedor_id = table.Column<long>(type: "INTEGER", nullable: false),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                    cantidad = table.Column<long>(type: "INTEGER", nullable: false),
                    costo_unitario = table.Column<long>(type: "INTEGER", nullable: false),
                    importe = table.Column<long>(type: "INTEGER", nullable: false),
                    lote_id = table.Column<long>(type: "INTEGER", nullable: true),
                    descripcion = table.Column<string>(type: "TEXT", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_devolucion_proveedor_detalle", x => x.id);
                    // Restrict means a return header cannot be deleted while it still has detail
                    // rows; delete the details first.
                    table.ForeignKey(
                        name: "FK_devolucion_proveedor_detalle_devolucion_proveedor_devolucion_proveedor_id",
                        column: x => x.devolucion_proveedor_id,
                        principalTable: "devolucion_proveedor",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // lote_id is nullable, so a detail line may have no lot, but any value it
                    // holds must exist in lote.
                    table.ForeignKey(
                        name: "FK_devolucion_proveedor_detalle_lote_lote_id",
                        column: x => x.lote_id,
                        principalTable: "lote",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_devolucion_proveedor_detalle_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Non-unique index on the new foreign-key column, so many customers can share one type
            // and lookups by type avoid a full scan.
            migrationBuilder.CreateIndex(
                name: "ix_cliente_tipo_cliente_id",
                table: "cliente",
                column: "tipo_cliente_id");

            migrationBuilder.CreateIndex(
                name: "ix_devolucion_proveedor_compra_id",
                table: "devolucion_proveedor",
                column: "compra_id");

            // Unique, so inserting a second return with an existing numero fails; the next number
            // has to be chosen outside this schema.
            migrationBuilder.CreateIndex(
                name: "ix_devolucion_proveedor_numero",
                table: "devolucion_proveedor",
                column: "numero",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_devolucion_proveedor_proveedor_id",
                table: "devolucion_proveedor",
                column: "proveedor_id");

            migrationBuilder.CreateIndex(
                name: "ix_devolucion_proveedor_detalle_devolucion_proveedor_id",
                table: "devolucion_proveedor_detalle",
                column: "devolucion_proveedor_id");

            migrationBuilder.CreateIndex(
                name: "ix_devolucion_proveedor_detalle_lote_id",
                table: "devolucion_proveedor_detalle",
                column: "lote_id");

            migrationBuilder.CreateIndex(
                name: "ix_devolucion_proveedor_detalle_producto_id",
                table: "devolucion_proveedor_detalle",
                column: "producto_id");

            // A non-unique index on numero alone serves searches by serial regardless of product,
            // since the composite index below leads with producto_id.
            migrationBuilder.CreateIndex(
                name: "ix_producto_serie_numero",
                table: "producto_serie",
                column: "numero");

            // A serial may repeat across products but not within one: producto 5 with "A1" and
            // producto 7 with "A1" are both accepted, while a second "A1" for producto 5 is
            // rejected.
            migrationBuilder.CreateIndex(
                name: "ix_producto_serie_producto_id_numero",
                table: "producto_serie",
                columns: new[] { "producto_id", "numero" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_producto_serie_venta_id",
                table: "producto_serie",
                column: "venta_id");

            // Type names must be unique; with no collation given here, SQLite compares them with
            // its default binary collation, so names differing only in letter case are treated as
            // distinct.
            migrationBuilder.CreateIndex(
                name: "ix_tipo_cliente_nombre",
                table: "tipo_cliente",
                column: "nombre",
                unique: true);

            // Added last because tipo_cliente must already exist. SQLite cannot add a constraint
            // to an existing table, so the EF Core SQLite provider applies this step by rebuilding
            // cliente.
            migrationBuilder.AddForeignKey(
                name: "FK_cliente_tipo_cliente_tipo_cliente_id",
                table: "cliente",
                column: "tipo_cliente_id",
                principalTable: "tipo_cliente",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <summary>
        /// Reverses Up in dependency order, so each dropped object has nothing left referencing it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The cliente foreign key goes first; otherwise tipo_cliente could not be dropped
            // while cliente still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_cliente_tipo_cliente_tipo_cliente_id",
                table: "cliente");

            // Details are dropped before devolucion_proveedor because their Restrict foreign key
            // would block dropping a header table that still has referencing rows.
            migrationBuilder.DropTable(
                name: "devolucion_proveedor_detalle");

            migrationBuilder.DropTable(
                name: "producto_serie");

            migrationBuilder.DropTable(
                name: "tipo_cliente");

            migrationBuilder.DropTable(
                name: "devolucion_proveedor");

            // The index is removed before the column it covers.
            migrationBuilder.DropIndex(
                name: "ix_cliente_tipo_cliente_id",
                table: "cliente");

            // Dropping the column discards every customer's type assignment; running Up again
            // brings the column back with all values null.
            migrationBuilder.DropColumn(
                name: "tipo_cliente_id",
                table: "cliente");
        }
    }
}
