using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using PuntoVenta.Data;
#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    public partial class CotizacionesPedidos : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "cotizacion",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    cliente_id = table.Column<long>(type: "INTEGER", nullable: true),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    venta_id = table.Column<long>(type: "INTEGER", nullable: true),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    cliente_direccion = table.Column<string>(type: "TEXT", nullable: true),
                    cliente_nombre = table.Column<string>(type: "TEXT", nullable: true),
                    cliente_num_doc = table.Column<string>(type: "TEXT", nullable: true),
                    cliente_telefono = table.Column<string>(type: "TEXT", nullable: true),
                    cliente_tipo_doc = table.Column<string>(type: "TEXT", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    estado = table.Column<string>(type: "TEXT", nullable: false),
                    fecha = table.Column<DateTime>(type: "TEXT", nullable: false),
                    fecha_entrega = table.Column<DateTime>(type: "TEXT", nullable: true),
                    nota = table.Column<string>(type: "TEXT", nullable: true),
                    numero = table.Column<long>(type: "INTEGER", nullable: false),
                    tipo = table.Column<string>(type: "TEXT", nullable: false),
                    tipo_comprobante = table.Column<string>(type: "TEXT", nullable: false),
                    total = table.Column<long>(type: "INTEGER", nullable: false),
                    valida_hasta = table.Column<DateOnly>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cotizacion", x => x.id);
                    table.ForeignKey(
                        name: "FK_cotizacion_cliente_cliente_id",
                        column: x => x.cliente_id,
                        principalTable: "cliente",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_cotizacion_usuario_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuario",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_cotizacion_venta_venta_id",
                        column: x => x.venta_id,
                        principalTable: "venta",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "cotizacion_detalle",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    cotizacion_id = table.Column<long>(type: "INTEGER", nullable: false),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    cantidad = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    descripcion = table.Column<string>(type: "TEXT", nullable: false),
                    importe = table.Column<long>(type: "INTEGER", nullable: false),
                    precio_unitario = table.Column<long>(type: "INTEGER", nullable: false),
                    unidad_medida = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cotizacion_detalle", x => x.id);
                    table.ForeignKey(
                        name: "FK_cotizacion_detalle_cotizacion_cotizacion_id",
                        column: x => x.cotizacion_id,
                        principalTable: "cotizacion",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_cotizacion_detalle_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "ix_cotizacion_cliente_id",
                table: "cotizacion",
                column: "cliente_id");

            migrationBuilder.CreateIndex(
                name: "ix_cotizacion_estado_fecha",
                table: "cotizacion",
                columns: new[] { "estado", "fecha" });

            migrationBuilder.CreateIndex(
                name: "ix_cotizacion_tipo_numero",
                table: "cotizacion",
                columns: new[] { "tipo", "numero" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_cotizacion_usuario_id",
                table: "cotizacion",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ix_cotizacion_venta_id",
                table: "cotizacion",
                column: "venta_id");

            migrationBuilder.CreateIndex(
                name: "ix_cotizacion_detalle_cotizacion_id",
                table: "cotizacion_detalle",
                column: "cotizacion_id");

            migrationBuilder.CreateIndex(
                name: "ix_cotizacion_detalle_producto_id",
                table: "cotizacion_detalle",
                column: "producto_id");
        }
    }
}
