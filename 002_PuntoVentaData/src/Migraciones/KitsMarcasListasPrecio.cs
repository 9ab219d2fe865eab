using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    [DbContext(typeof(PuntoVentaDbContext))]
    [Migration("20260913130000_KitsMarcasListasPrecio")]
    public partial class KitsMarcasListasPrecio : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
                name: "es_kit",
                table: "producto",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "marca",
                table: "producto",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "lista_precio_id",
                table: "cliente",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "kit_componente",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    kit_id = table.Column<long>(type: "INTEGER", nullable: false),
                    componente_id = table.Column<long>(type: "INTEGER", nullable: false),
                    cantidad = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_kit_componente", x => x.id);
                    table.ForeignKey(
                        name: "FK_kit_componente_producto_componente_id",
                        column: x => x.componente_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_kit_componente_producto_kit_id",
                        column: x => x.kit_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "lista_precio",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    nombre = table.Column<string>(type: "TEXT", nullable: false),
                    descuento_general = table.Column<long>(type: "INTEGER", nullable: false),
                    activa = table.Column<bool>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_lista_precio", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "lista_precio_item",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    lista_precio_id = table.Column<long>(type: "INTEGER", nullable: false),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                    precio = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_lista_precio_item", x => x.id);
                    table.ForeignKey(
                        name: "FK_lista_precio_item_lista_precio_lista_precio_id",
                        column: x => x.lista_precio_id,
                        principalTable: "lista_precio",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_lista_precio_item_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "ix_producto_marca",
                table: "producto",
                column: "marca");

            migrationBuilder.CreateIndex(
                name: "ix_kit_componente_componente_id",
                table: "kit_componente",
                column: "componente_id");

            migrationBuilder.CreateIndex(
                name: "ix_kit_componente_kit_id",
                table: "kit_componente",
                column: "kit_id");

            migrationBuilder.CreateIndex(
                name: "ix_lista_precio_nombre",
                table: "lista_precio",
                column: "nombre",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_lista_precio_item_lista_precio_id_producto_id",
                table: "lista_precio_item",
                columns: new[] { "lista_precio_id", "producto_id" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_lista_precio_item_producto_id",
                table: "lista_precio_item",
                column: "producto_id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "kit_componente");

            migrationBuilder.DropTable(
                name: "lista_precio_item");

            migrationBuilder.DropTable(
                name: "lista_precio");

            migrationBuilder.DropIndex(
                name: "ix_producto_marca",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "es_kit",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "marca",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "lista_precio_id",
                table: "cliente");
        }
    }
}
