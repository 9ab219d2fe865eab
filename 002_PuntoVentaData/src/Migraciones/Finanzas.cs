/*
 * Entity Framework Core migration that adds two SQLite tables: cuenta_financiera and
 * movimiento_financiero, where each movimiento_financiero row belongs to one cuenta_financiera row
 * through cuenta_id. Up creates the referenced table first, then the dependent one, then the
 * indexes. Down drops the tables in the opposite order. Amounts are stored as 64-bit integers,
 * flags as SQLite INTEGER, and dates as TEXT, because SQLite has no native boolean or date types.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Data;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    public partial class Finanzas : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The Sqlite:Autoincrement annotation makes id an AUTOINCREMENT key, so SQLite never
            // reuses the id of a deleted row. This table must exist before movimiento_financiero,
            // whose foreign key points at it.
            migrationBuilder.CreateTable(
                name: "cuenta_financiera",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    activa = table.Column<bool>(type: "INTEGER", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    banco = table.Column<string>(type: "TEXT", nullable: true),
                    cci = table.Column<string>(type: "TEXT", nullable: true),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    fecha_saldo_inicial = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    medios_pago = table.Column<string>(type: "TEXT", nullable: false),
                    moneda = table.Column<string>(type: "TEXT", nullable: false),
                    nombre = table.Column<string>(type: "TEXT", nullable: false),
                    numero = table.Column<string>(type: "TEXT", nullable: true),
                    saldo_inicial = table.Column<long>(type: "INTEGER", nullable: false),
                    tipo = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // id alone forms the key. The unique index below enforces the only other
                    // uniqueness rule.
                    table.PrimaryKey("PK_cuenta_financiera", x => x.id);
                });

            // cuenta_id is required, so every movement must belong to an account.
            migrationBuilder.CreateTable(
                name: "movimiento_financiero",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    cuenta_id = table.Column<long>(type: "INTEGER", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    anulado = table.Column<bool>(type: "INTEGER", nullable: false),
                    categoria = table.Column<string>(type: "TEXT", nullable: false),
                    concepto = table.Column<string>(type: "TEXT", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    fecha = table.Column<DateTime>(type: "TEXT", nullable: false),
                    monto = table.Column<long>(type: "INTEGER", nullable: false),
                    referencia = table.Column<string>(type: "TEXT", nullable: true),
                    tipo = table.Column<string>(type: "TEXT", nullable: false),
                    transferencia_id = table.Column<string>(type: "TEXT", nullable: true),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // As in the account table, the key is the autoincrementing id.
                    table.PrimaryKey("PK_movimiento_financiero", x => x.id);
                    // With Restrict, SQLite rejects deleting an account that still has movements.
                    // Those movements must be removed first, because deletes do not cascade.
                    table.ForeignKey(
                        name: "FK_movimiento_financiero_cuenta_financiera_cuenta_id",
                        column: x => x.cuenta_id,
                        principalTable: "cuenta_financiera",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Because this index is unique, inserting a second account with an existing nombre
            // fails.
            migrationBuilder.CreateIndex(
                name: "ix_cuenta_financiera_nombre",
                table: "cuenta_financiera",
                column: "nombre",
                unique: true);

            // Putting cuenta_id first lets this one index serve lookups by account alone. It also
            // serves lookups by account plus a date range or date order.
            migrationBuilder.CreateIndex(
                name: "ix_movimiento_financiero_cuenta_id_fecha",
                table: "movimiento_financiero",
                columns: new[] { "cuenta_id", "fecha" });

            // This index is not unique, so several movements can share a transferencia_id and be
            // fetched together. Rows where it is null are allowed.
            migrationBuilder.CreateIndex(
                name: "ix_movimiento_financiero_transferencia_id",
                table: "movimiento_financiero",
                column: "transferencia_id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This table is dropped first because its foreign key references cuenta_financiera.
            // Dropping the account table first would violate that reference.
            migrationBuilder.DropTable(
                name: "movimiento_financiero");

            // By this point nothing references cuenta_financiera any longer.
            migrationBuilder.DropTable(
                name: "cuenta_financiera");
        }
    }
}
