/*
 * Reshapes the SQLite purchase and expense schema. It tracks purchase payments through a new
 * pago_compra table and a monto_pagado column. It extends gasto with a date, payment medium, user,
 * optional supplier and void flag, and makes gasto's cash-session link optional. Purchase
 * uniqueness now also includes the voucher type. Up drops the old index before adding its wider
 * replacement, and adds columns before the indexes and foreign key that use them; Down undoes
 * these steps in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    public partial class ComprasGastos : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old unique rule covered only (proveedor_id, serie, numero), so two vouchers of
            // different types from one supplier could not share serie and numero; it is replaced
            // at the end of Up by a four-column index.
            migrationBuilder.DropIndex(
                name: "ix_compra_proveedor_id_serie_numero",
                table: "compra");

            // Suppliers that already exist get true, so they stay active after the upgrade.
            migrationBuilder.AddColumn<bool>(
                name: "activo",
                table: "proveedor",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            migrationBuilder.AddColumn<string>(
                name: "email",
                table: "proveedor",
                type: "TEXT",
                nullable: true);

            // Makes caja_sesion_id nullable so an expense can exist without a cash session, which
            // matches the optional CajaSesion relation in the model snapshot; the SQLite provider
            // applies this by rebuilding the table.
            migrationBuilder.AlterColumn<long>(
                name: "caja_sesion_id",
                table: "gasto",
                type: "INTEGER",
                nullable: true,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            migrationBuilder.AddColumn<bool>(
                name: "anulado",
                table: "gasto",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Existing expenses get DateOnly(1, 1, 1), the smallest DateOnly, so they fall before
            // any real date when queried through ix_gasto_fecha.
            migrationBuilder.AddColumn<DateOnly>(
                name: "fecha",
                table: "gasto",
                type: "TEXT",
                nullable: false,
                defaultValue: new DateOnly(1, 1, 1));

            // Existing rows get an empty string, which meets the NOT NULL rule but names no
            // payment medium.
            migrationBuilder.AddColumn<string>(
                name: "medio",
                table: "gasto",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<long>(
                name: "proveedor_id",
                table: "gasto",
                type: "INTEGER",
                nullable: true);

            // Existing rows get 0. No foreign key is declared on gasto.usuario_id, so 0 is
            // accepted.
            migrationBuilder.AddColumn<long>(
                name: "usuario_id",
                table: "gasto",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // Existing purchase lines get 0; nothing here derives the amount from cantidad and
            // costo_unitario.
            migrationBuilder.AddColumn<long>(
                name: "importe",
                table: "compra_detalle",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // Existing purchases start at 0 paid, whatever their estado_pago says.
            migrationBuilder.AddColumn<long>(
                name: "monto_pagado",
                table: "compra",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<string>(
                name: "nota",
                table: "compra",
                type: "TEXT",
                nullable: true);

            // The Sqlite:Autoincrement annotation makes id AUTOINCREMENT, so ids of deleted rows
            // are not reused. caja_sesion_id and usuario_id are plain columns with no foreign key.
            migrationBuilder.CreateTable(
                name: "pago_compra",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    compra_id = table.Column<long>(type: "INTEGER", nullable: false),
                    fecha = table.Column<DateTime>(type: "TEXT", nullable: false),
                    monto = table.Column<long>(type: "INTEGER", nullable: false),
                    medio = table.Column<string>(type: "TEXT", nullable: false),
                    caja_sesion_id = table.Column<long>(type: "INTEGER", nullable: true),
                    referencia = table.Column<string>(type: "TEXT", nullable: true),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_pago_compra", x => x.id);
                    // With Restrict, a purchase that has payments cannot be deleted until those
                    // payments are removed.
                    table.ForeignKey(
                        name: "FK_pago_compra_compra_compra_id",
                        column: x => x.compra_id,
                        principalTable: "compra",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "ix_gasto_fecha",
                table: "gasto",
                column: "fecha");

            migrationBuilder.CreateIndex(
                name: "ix_gasto_proveedor_id",
                table: "gasto",
                column: "proveedor_id");

            migrationBuilder.CreateIndex(
                name: "ix_compra_estado_pago",
                table: "compra",
                column: "estado_pago");

            migrationBuilder.CreateIndex(
                name: "ix_compra_fecha",
                table: "compra",
                column: "fecha");

            // Creating this index fails if existing rows already repeat the same supplier, type,
            // serie and numero.
            migrationBuilder.CreateIndex(
                name: "ix_compra_proveedor_id_tipo_comprobante_serie_numero",
                table: "compra",
                columns: new[] { "proveedor_id", "tipo_comprobante", "serie", "numero" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_pago_compra_compra_id",
                table: "pago_compra",
                column: "compra_id");

            // Added last because proveedor_id must already exist. The column is nullable, so an
            // expense with no supplier passes the check.
            migrationBuilder.AddForeignKey(
                name: "FK_gasto_proveedor_proveedor_id",
                table: "gasto",
                column: "proveedor_id",
                principalTable: "proveedor",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped first, because it references gasto.proveedor_id, which is removed further
            // down.
            migrationBuilder.DropForeignKey(
                name: "FK_gasto_proveedor_proveedor_id",
                table: "gasto");

            // Dropping the table discards every stored purchase payment, and Down has no step that
            // brings them back.
            migrationBuilder.DropTable(
                name: "pago_compra");

            migrationBuilder.DropIndex(
                name: "ix_gasto_fecha",
                table: "gasto");

            migrationBuilder.DropIndex(
                name: "ix_gasto_proveedor_id",
                table: "gasto");

            migrationBuilder.DropIndex(
                name: "ix_compra_estado_pago",
                table: "compra");

            migrationBuilder.DropIndex(
                name: "ix_compra_fecha",
                table: "compra");

            migrationBuilder.DropIndex(
                name: "ix_compra_proveedor_id_tipo_comprobante_serie_numero",
                table: "compra");

            migrationBuilder.DropColumn(
                name: "activo",
                table: "proveedor");

            migrationBuilder.DropColumn(
                name: "email",
                table: "proveedor");

            migrationBuilder.DropColumn(
                name: "anulado",
                table: "gasto");

            migrationBuilder.DropColumn(
                name: "fecha",
                table: "gasto");

            migrationBuilder.DropColumn(
                name: "medio",
                table: "gasto");

            migrationBuilder.DropColumn(
                name: "proveedor_id",
                table: "gasto");

            migrationBuilder.DropColumn(
                name: "usuario_id",
                table: "gasto");

            migrationBuilder.DropColumn(
                name: "importe",
                table: "compra_detalle");

            migrationBuilder.DropColumn(
                name: "monto_pagado",
                table: "compra");

            migrationBuilder.DropColumn(
                name: "nota",
                table: "compra");

            // Reverts caja_sesion_id to NOT NULL, with 0 as its default.
            migrationBuilder.AlterColumn<long>(
                name: "caja_sesion_id",
                table: "gasto",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L,
                oldClrType: typeof(long),
                oldType: "INTEGER",
                oldNullable: true);

            // Restores the three-column unique rule. This fails if two purchases from one supplier
            // share serie and numero and differ only in tipo_comprobante.
            migrationBuilder.CreateIndex(
                name: "ix_compra_proveedor_id_serie_numero",
                table: "compra",
                columns: new[] { "proveedor_id", "serie", "numero" },
                unique: true);
        }
    }
}
