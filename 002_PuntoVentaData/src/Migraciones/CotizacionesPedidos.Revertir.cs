using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using PuntoVenta.Data;

#nullable disable

namespace PuntoVenta.Data.Migraciones;

public partial class CotizacionesPedidos : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "cotizacion_detalle");

        migrationBuilder.DropTable(
            name: "cotizacion");
    }
}
