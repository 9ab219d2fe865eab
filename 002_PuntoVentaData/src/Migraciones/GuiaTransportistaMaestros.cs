/*
 * Reverses a schema migration by deleting the conductor, transportista and vehiculo tables and
 * then ten columns of the guia_remision table. Entity Framework Core runs Down when the database
 * is rolled back past this migration, executing the steps in the order written.
 */
#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    public partial class GuiaTransportistaMaestros : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Dropping a table discards all of its rows, and nothing here copies them elsewhere,
            // so the data can only come back from a backup.
            migrationBuilder.DropTable(
                name: "conductor");

            migrationBuilder.DropTable(
                name: "transportista");

            migrationBuilder.DropTable(
                name: "vehiculo");

            // Each column is removed with its own call. The guia_remision rows remain, but the
            // values stored in these columns are lost.
            migrationBuilder.DropColumn(
                name: "pagador_flete",
                table: "guia_remision");

            migrationBuilder.DropColumn(
                name: "pagador_nombre",
                table: "guia_remision");

            migrationBuilder.DropColumn(
                name: "pagador_num_doc",
                table: "guia_remision");

            migrationBuilder.DropColumn(
                name: "pagador_tipo_doc",
                table: "guia_remision");

            migrationBuilder.DropColumn(
                name: "placa_secundaria",
                table: "guia_remision");

            migrationBuilder.DropColumn(
                name: "remitente_nombre",
                table: "guia_remision");

            migrationBuilder.DropColumn(
                name: "remitente_num_doc",
                table: "guia_remision");

            migrationBuilder.DropColumn(
                name: "remitente_tipo_doc",
                table: "guia_remision");

            migrationBuilder.DropColumn(
                name: "tipo",
                table: "guia_remision");

            migrationBuilder.DropColumn(
                name: "tuc",
                table: "guia_remision");
        }
    }
}
