using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PuntoVenta.Data;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    public partial class SeriesDevolucionesProveedorTiposCliente : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key from cliente must go before tipo_cliente is dropped, or the table
            // drop would fail while cliente still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_cliente_tipo_cliente_tipo_cliente_id",
                table: "cliente");

            // Detail lines are dropped before their parent devolucion_proveedor so no remaining
            // row references a missing table.
            migrationBuilder.DropTable(
                name: "devolucion_proveedor_detalle");

            migrationBuilder.DropTable(
                name: "producto_serie");

            migrationBuilder.DropTable(
                name: "tipo_cliente");

            migrationBuilder.DropTable(
                name: "devolucion_proveedor");

            // The index on tipo_cliente_id is removed before the column it covers.
            migrationBuilder.DropIndex(
                name: "ix_cliente_tipo_cliente_id",
                table: "cliente");

            migrationBuilder.DropColumn(
                name: "tipo_cliente_id",
                table: "cliente");
        }
    }
}
