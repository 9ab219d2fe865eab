using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    [DbContext(typeof(PuntoVentaDbContext))]
    [Migration("20260913145009_AlmacenesTraslados")]
    public partial class AlmacenesTraslados : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Warehouses. nombre is made unique by ix_almacen_nombre further down, so two
            // warehouses cannot share a name.
            migrationBuilder.CreateTable(
                name: "almacen",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    nombre = table.Column<string>(type: "TEXT", nullable: false),
                    direccion = table.Column<string>(type: "TEXT", nullable: true),
                    activo = table.Column<bool>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_almacen", x => x.id);
                });

            // One row per warehouse and product, enforced by the unique index on (almacen_id,
            // producto_id). Change the existing row instead of inserting a second one.
            migrationBuilder.CreateTable(
                name: "stock_almacen",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    almacen_id = table.Column<long>(type: "INTEGER", nullable: false),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                    cantidad = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_almacen", x => x.id);
                });

            // Created after almacen because its foreign keys reference it. origen_id and
            // destino_id are nullable, so either may be absent. When set, each must name an
            // existing almacen.
            migrationBuilder.CreateTable(
                name: "traslado",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    numero = table.Column<long>(type: "INTEGER", nullable: false),
                    fecha = table.Column<DateTime>(type: "TEXT", nullable: false),
                    origen_id = table.Column<long>(type: "INTEGER", nullable: true),
                    destino_id = table.Column<long>(type: "INTEGER", nullable: true),
                    nota = table.Column<string>(type: "TEXT", nullable: true),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_traslado", x => x.id);
                    // Restrict: a warehouse used as origin or destination of any transfer cannot
                    // be deleted while that transfer exists.
                    table.ForeignKey(
                        name: "FK_traslado_almacen_destino_id",
                        column: x => x.destino_id,
                        principalTable: "almacen",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_traslado_almacen_origen_id",
                        column: x => x.origen_id,
                        principalTable: "almacen",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each line stores its own descripcion, so the text stays as saved even if the product
            // is edited later.
            migrationBuilder.CreateTable(
                name: "traslado_detalle",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    traslado_id = table.Column<long>(type: "INTEGER", nullable: false),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                    descripcion = table.Column<string>(type: "TEXT", nullable: false),
                    cantidad = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_traslado_detalle", x => x.id);
                    // Restrict: a transfer cannot be deleted while it still has detail lines.
                    // Remove the lines first.
                    table.ForeignKey(
                        name: "FK_traslado_detalle_traslado_traslado_id",
                        column: x => x.traslado_id,
                        principalTable: "traslado",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Comparison uses SQLite's default binary collation, so names differing only in case
            // count as distinct.
            migrationBuilder.CreateIndex(
                name: "ix_almacen_nombre",
                table: "almacen",
                column: "nombre",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_stock_almacen_almacen_id_producto_id",
                table: "stock_almacen",
                columns: new[] { "almacen_id", "producto_id" },
                unique: true);

            // SQLite does not index foreign-key columns by itself. This index and
            // ix_traslado_origen_id back lookups by warehouse and the Restrict checks on delete.
            migrationBuilder.CreateIndex(
                name: "ix_traslado_destino_id",
                table: "traslado",
                column: "destino_id");

            // numero is unique across all transfers. Inserting a number already used fails.
            migrationBuilder.CreateIndex(
                name: "ix_traslado_numero",
                table: "traslado",
                column: "numero",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_traslado_origen_id",
                table: "traslado",
                column: "origen_id");

            migrationBuilder.CreateIndex(
                name: "ix_traslado_detalle_traslado_id",
                table: "traslado_detalle",
                column: "traslado_id");
        }
    }
}
