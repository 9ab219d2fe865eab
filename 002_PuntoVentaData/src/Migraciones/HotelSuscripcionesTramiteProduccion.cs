namespace PuntoVenta.Data.Migraciones
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    public partial class HotelSuscripcionesTramiteProduccion : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Child tables go first: charges, movements and recipe or order inputs are dropped
            // before the tables they point to, so no foreign key still references a table when it
            // is removed.
            migrationBuilder.DropTable(
                name: "estadia_consumo");

            migrationBuilder.DropTable(
                name: "expediente_movimiento");

            migrationBuilder.DropTable(
                name: "orden_produccion_insumo");

            migrationBuilder.DropTable(
                name: "receta_insumo");

            migrationBuilder.DropTable(
                name: "suscripcion_cobro");

            // Stays are dropped only after their charges and before rooms, which stays reference.
            migrationBuilder.DropTable(
                name: "estadia");

            migrationBuilder.DropTable(
                name: "expediente");

            migrationBuilder.DropTable(
                name: "orden_produccion");

            // Subscriptions follow their billings and precede plans, the last table dropped.
            migrationBuilder.DropTable(
                name: "suscripcion");

            migrationBuilder.DropTable(
                name: "habitacion");

            migrationBuilder.DropTable(
                name: "receta");

            migrationBuilder.DropTable(
                name: "plan_suscripcion");
        }
    }
}
