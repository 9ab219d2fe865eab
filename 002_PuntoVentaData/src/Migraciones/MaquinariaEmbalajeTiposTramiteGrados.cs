using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    public partial class MaquinariaEmbalajeTiposTramiteGrados : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys on orden_produccion go first so that maquina and operario have no
            // constraints pointing at them when their tables are dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_orden_produccion_maquina_maquina_id",
                table: "orden_produccion");

            migrationBuilder.DropForeignKey(
                name: "FK_orden_produccion_operario_operario_id",
                table: "orden_produccion");

            // embalaje_produccion is dropped ahead of maquina, tipo_tramite and operario.
            migrationBuilder.DropTable(
                name: "embalaje_produccion");

            migrationBuilder.DropTable(
                name: "maquina");

            migrationBuilder.DropTable(
                name: "tipo_tramite");

            migrationBuilder.DropTable(
                name: "operario");

            // The indexes back maquina_id and operario_id, so they are dropped before those
            // columns are removed.
            migrationBuilder.DropIndex(
                name: "ix_orden_produccion_maquina_id",
                table: "orden_produccion");

            migrationBuilder.DropIndex(
                name: "ix_orden_produccion_operario_id",
                table: "orden_produccion");

            // Dropping a column discards its data; these values cannot be recovered by running Up
            // again.
            migrationBuilder.DropColumn(
                name: "grado",
                table: "suscripcion");

            migrationBuilder.DropColumn(
                name: "seccion",
                table: "suscripcion");

            migrationBuilder.DropColumn(
                name: "lote_produccion",
                table: "orden_produccion");

            migrationBuilder.DropColumn(
                name: "maquina_id",
                table: "orden_produccion");

            migrationBuilder.DropColumn(
                name: "operario_id",
                table: "orden_produccion");

            migrationBuilder.DropColumn(
                name: "tipo_tramite",
                table: "expediente");
        }
    }
}
