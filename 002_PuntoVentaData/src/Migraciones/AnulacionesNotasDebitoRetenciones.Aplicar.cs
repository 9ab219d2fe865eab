using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using PuntoVenta.Data;

#nullable disable

namespace PuntoVenta.Data.Migraciones;

/// <summary>
/// Migración que agrega soporte para:
/// 1. Anulación de comprobantes (Baja SUNAT tipo RA y flujo de anulación).
/// 2. Notas de débito desde cero (producto_id y venta_detalle_id nullable).
/// 3. Comprobantes de retención (cabecera y detalle).
/// </summary>
public partial class AnulacionesNotasDebitoRetenciones : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // ── 2. productoId y ventaDetalleId nullables en comprobante_detalle ──
        migrationBuilder.AlterColumn<long>(
            name: "venta_detalle_id",
            table: "comprobante_detalle",
            type: "INTEGER",
            nullable: true,
            oldClrType: typeof(long),
            oldType: "INTEGER");

        // Together with venta_detalle_id, this lets a detail line exist with no product and no
        // sale line. Readers of comprobante_detalle must handle null in both columns. On SQLite,
        // EF Core applies AlterColumn by rebuilding the table, which copies every row.
        migrationBuilder.AlterColumn<long>(
            name: "producto_id",
            table: "comprobante_detalle",
            type: "INTEGER",
            nullable: true,
            oldClrType: typeof(long),
            oldType: "INTEGER");

        // ── 1. Columnas de anulación en comprobante ──
        migrationBuilder.AddColumn<DateTime>(
            name: "anulacion_solicitada_en",
            table: "comprobante",
            type: "TEXT",
            nullable: true);

        // The three anulación columns have no default, so existing comprobante rows get null in
        // each.
        migrationBuilder.AddColumn<string>(
            name: "estado_anulacion",
            table: "comprobante",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "motivo_anulacion",
            table: "comprobante",
            type: "TEXT",
            nullable: true);

        // ── 3. Tabla comprobante_retencion ──
        migrationBuilder.CreateTable(
            name: "comprobante_retencion",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                cdr = table.Column<byte[]>(type: "BLOB", nullable: true),
                cliente_id = table.Column<long>(type: "INTEGER", nullable: true),
                codigo_respuesta = table.Column<string>(type: "TEXT", nullable: true),
                correlativo = table.Column<long>(type: "INTEGER", nullable: false),
                creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                enviado_en = table.Column<DateTime>(type: "TEXT", nullable: true),
                estado_sunat = table.Column<string>(type: "TEXT", nullable: false),
                fecha_emision = table.Column<DateOnly>(type: "TEXT", nullable: false),
                hash = table.Column<string>(type: "TEXT", nullable: true),
                intentos = table.Column<int>(type: "INTEGER", nullable: false),
                mensaje_respuesta = table.Column<string>(type: "TEXT", nullable: true),
                observacion = table.Column<string>(type: "TEXT", nullable: true),
                parte_direccion = table.Column<string>(type: "TEXT", nullable: true),
                parte_nombre = table.Column<string>(type: "TEXT", nullable: false),
                parte_num_doc = table.Column<string>(type: "TEXT", nullable: false),
                parte_tipo_doc = table.Column<string>(type: "TEXT", nullable: false),
                proveedor_id = table.Column<long>(type: "INTEGER", nullable: true),
                proximo_intento_en = table.Column<DateTime>(type: "TEXT", nullable: true),
                regimen = table.Column<string>(type: "TEXT", nullable: false),
                serie = table.Column<string>(type: "TEXT", nullable: false),
                tasa = table.Column<long>(type: "INTEGER", nullable: false),
                tipo = table.Column<string>(type: "TEXT", nullable: false),
                total_impuesto = table.Column<long>(type: "INTEGER", nullable: false),
                total_neto = table.Column<long>(type: "INTEGER", nullable: false),
                usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                xml_firmado = table.Column<string>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                // The counterparty's name and document are stored in the parte_* columns.
                // cliente_id and proveedor_id stay nullable, so a retention can exist without a
                // linked client or supplier row.
                table.PrimaryKey("PK_comprobante_retencion", x => x.id);
            });

        // ── 4. Tabla comprobante_retencion_detalle ──
        migrationBuilder.CreateTable(
            name: "comprobante_retencion_detalle",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                comprobante_retencion_id = table.Column<long>(type: "INTEGER", nullable: false),
                actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                compra_id = table.Column<long>(type: "INTEGER", nullable: true),
                comprobante_id = table.Column<long>(type: "INTEGER", nullable: true),
                correlativo = table.Column<long>(type: "INTEGER", nullable: false),
                creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                fecha_emision_documento = table.Column<DateOnly>(type: "TEXT", nullable: false),
                fecha_pago = table.Column<DateOnly>(type: "TEXT", nullable: false),
                importe = table.Column<long>(type: "INTEGER", nullable: false),
                importe_pago = table.Column<long>(type: "INTEGER", nullable: false),
                neto = table.Column<long>(type: "INTEGER", nullable: false),
                numero_pago = table.Column<int>(type: "INTEGER", nullable: false),
                serie = table.Column<string>(type: "TEXT", nullable: false),
                tipo_documento = table.Column<string>(type: "TEXT", nullable: false),
                total_documento = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                // Each line names the retained document by tipo_documento, serie and correlativo.
                // compra_id and comprobante_id are optional links to local records.
                table.PrimaryKey("PK_comprobante_retencion_detalle", x => x.id);
                // Restrict: a retention header cannot be deleted while detail lines point to it.
                table.ForeignKey(
                    name: "FK_comprobante_retencion_detalle_comprobante_retencion_comprobante_retencion_id",
                    column: x => x.comprobante_retencion_id,
                    principalTable: "comprobante_retencion",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Lets comprobante rows be filtered by anulación state without a full table scan.
        migrationBuilder.CreateIndex(
            name: "ix_comprobante_estado_anulacion",
            table: "comprobante",
            column: "estado_anulacion");

        // Column order matters: the index serves filters on estado_sunat first, then ranges or
        // ordering on proximo_intento_en. Swapping the columns would lose that.
        migrationBuilder.CreateIndex(
            name: "ix_comprobante_retencion_estado_sunat_proximo_intento_en",
            table: "comprobante_retencion",
            columns: new[] { "estado_sunat", "proximo_intento_en" });

        // One retention per tipo, serie and correlativo. Reusing a number within a series fails on
        // insert.
        migrationBuilder.CreateIndex(
            name: "ix_comprobante_retencion_tipo_serie_correlativo",
            table: "comprobante_retencion",
            columns: new[] { "tipo", "serie", "correlativo" },
            unique: true);

        // Indexes the foreign-key column, which SQLite does not do on its own.
        migrationBuilder.CreateIndex(
            name: "ix_comprobante_retencion_detalle_comprobante_retencion_id",
            table: "comprobante_retencion_detalle",
            column: "comprobante_retencion_id");
    }
}
