using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    public partial class FarmaciaDigemidPresentacionesFidelizacion : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops every table this migration added before touching columns on existing
            // tables, so nothing is left in a dropped table that could still refer to a column
            // being removed. Rows in these tables are deleted with them; running Down and then Up
            // again gives empty tables, not the old data.
            migrationBuilder.DropTable(
                name: "catalogo_digemid");

            migrationBuilder.DropTable(
                name: "liquidacion_bono");

            migrationBuilder.DropTable(
                name: "movimiento_monedero");

            migrationBuilder.DropTable(
                name: "movimiento_puntos");

            migrationBuilder.DropTable(
                name: "producto_presentacion");

            migrationBuilder.DropTable(
                name: "promocion_descuento");

            migrationBuilder.DropTable(
                name: "regla_bono");

            migrationBuilder.DropTable(
                name: "tarjeta_regalo");

            // Sale lines lose their factor, so any quantities stored as packaging units no longer
            // carry the multiplier needed to get base units.
            migrationBuilder.DropColumn(
                name: "factor",
                table: "venta_detalle");

            // Dropping presentacion_id after producto_presentacion is gone means no sale line can
            // keep pointing at a packaging that no longer exists.
            migrationBuilder.DropColumn(
                name: "presentacion_id",
                table: "venta_detalle");

            migrationBuilder.DropColumn(
                name: "actualizado_digemid_en",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "codigo_oppf",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "empresa_vinculada",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "es_generico",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "es_medicamento",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "es_psicotropico",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "medicamento_digemid",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "pais_fabricacion",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "partida_arancelaria",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "presentacion",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "reportar_digemid",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "requiere_cadena_frio",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "seguimiento",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "sustancia_controlada",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "sustancia_fiscalizada_mg",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "temperatura_maxima",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "temperatura_minima",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "titular_registro",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "vencimiento_registro_sanitario",
                table: "producto");

            // Invoice lines lose factor as well. Keep this in step with venta_detalle so both line
            // tables have the same shape after the revert.
            migrationBuilder.DropColumn(
                name: "factor",
                table: "comprobante_detalle");

            // Points and wallet balances are dropped together with their movement tables above, so
            // after Down there is no record left of either.
            migrationBuilder.DropColumn(
                name: "puntos",
                table: "cliente");

            migrationBuilder.DropColumn(
                name: "saldo_monedero",
                table: "cliente");
        }
    }
}
