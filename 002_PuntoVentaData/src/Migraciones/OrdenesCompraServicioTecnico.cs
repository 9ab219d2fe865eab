using Microsoft.EntityFrameworkCore.Migrations;

namespace PuntoVenta.Data.Migraciones;

public partial class OrdenesCompraServicioTecnico : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Child tables are dropped before their parents, so no foreign key points at a table that
        // no longer exists.
        migrationBuilder.DropTable(name: "orden_compra_detalle");
        migrationBuilder.DropTable(name: "orden_servicio_detalle");
        migrationBuilder.DropTable(name: "orden_servicio_evento");
        // Parents are dropped only once all their detail and event tables are gone.
        migrationBuilder.DropTable(name: "orden_compra");
        migrationBuilder.DropTable(name: "orden_servicio");
    }
}
