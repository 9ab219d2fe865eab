namespace PuntoVenta.Data.Migraciones;

using Microsoft.EntityFrameworkCore.Migrations;

public partial class OportunidadesContratos : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back drops these tables with all their rows; nothing is kept for a later
        // reapply.
        migrationBuilder.DropTable(
            name: "actividad_oportunidad");

        migrationBuilder.DropTable(
            name: "contrato");

        // Dropped last, after the activity and contract tables.
        migrationBuilder.DropTable(
            name: "oportunidad_venta");
    }
}
