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
[DbContext(typeof(PuntoVentaDbContext))]
[Migration("20260913055943_AnulacionesNotasDebitoRetenciones")]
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
                tipo = table.Column<string>(type: "TEXT", nullable: false),
                serie = table.Column<string>(type: "TEXT", nullable: false),
                correlativo = table.Column<long>(type: "INTEGER", nullable: false),
                fecha_emision = table.Column<DateOnly>(type: "TEXT", nullable: false),
                proveedor_id = table.Column<long>(type: "INTEGER", nullable: true),
                compra_id = table.Column<long>(type: "INTEGER", nullable: true),
                proveedor_tipo_doc = table.Column<string>(type: "TEXT", nullable: false),
                proveedor_num_doc = table.Column<string>(type: "TEXT", nullable: false),
                proveedor_razon_social = table.Column<string>(type: "TEXT", nullable: false),
                proveedor_direccion = table.Column<string>(type: "TEXT", nullable: true),
                regimen = table.Column<string>(type: "TEXT", nullable: false),
                porcentaje_retencion = table.Column<long>(type: "INTEGER", nullable: false),
                importe_total_pagado = table.Column<long>(type: "INTEGER", nullable: false),
                importe_retenido = table.Column<long>(type: "INTEGER", nullable: false),
                observaciones = table.Column<string>(type: "TEXT", nullable: true),
                estado_sunat = table.Column<string>(type: "TEXT", nullable: false),
                xml_path = table.Column<string>(type: "TEXT", nullable: true),
                cdr_path = table.Column<string>(type: "TEXT", nullable: true),
                pdf_path = table.Column<string>(type: "TEXT", nullable: true),
                mensaje_sunat = table.Column<string>(type: "TEXT", nullable: true),
                zip_bytes = table.Column<byte[]>(type: "BLOB", nullable: true),
                intentos = table.Column<int>(type: "INTEGER", nullable: false),
                ultimo_intento_en = table.Column<DateTime>(type: "TEXT", nullable: true),
                proximo_intento_en = table.Column<DateTime>(type: "TEXT", nullable: true),
                usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                remote_id = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table =>
            {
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
                tipo_comprobante = table.Column<string>(type: "TEXT", nullable: false),
                serie_comprobante = table.Column<string>(type: "TEXT", nullable: false),
                correlativo_comprobante = table.Column<long>(type: "INTEGER", nullable: false),
                fecha_emision = table.Column<DateOnly>(type: "TEXT", nullable: false),
                importe_total_comprobante = table.Column<long>(type: "INTEGER", nullable: false),
                fecha_pago = table.Column<DateOnly>(type: "TEXT", nullable: false),
                numero_pago = table.Column<int>(type: "INTEGER", nullable: false),
                importe_pagado = table.Column<long>(type: "INTEGER", nullable: false),
                importe_retenido = table.Column<long>(type: "INTEGER", nullable: false),
                total_a_pagar = table.Column<long>(type: "INTEGER", nullable: false),
                importe_total_cobrado = table.Column<long>(type: "INTEGER", nullable: true),
                tipo_cambio = table.Column<long>(type: "INTEGER", nullable: true),
                creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                remote_id = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_comprobante_retencion_detalle", x => x.id);
                table.ForeignKey(
                    name: "FK_comprobante_retencion_detalle_comprobante_retencion_comprobante_retencion_id",
                    column: x => x.comprobante_retencion_id,
                    principalTable: "comprobante_retencion",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateIndex(
            name: "ix_comprobante_estado_anulacion",
            table: "comprobante",
            column: "estado_anulacion");

        migrationBuilder.CreateIndex(
            name: "ix_comprobante_retencion_estado_sunat_proximo_intento_en",
            table: "comprobante_retencion",
            columns: new[] { "estado_sunat", "proximo_intento_en" });

        migrationBuilder.CreateIndex(
            name: "ix_comprobante_retencion_tipo_serie_correlativo",
            table: "comprobante_retencion",
            columns: new[] { "tipo", "serie", "correlativo" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "ix_comprobante_retencion_detalle_comprobante_retencion_id",
            table: "comprobante_retencion_detalle",
            column: "comprobante_retencion_id");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(name: "comprobante_retencion_detalle");
        migrationBuilder.DropTable(name: "comprobante_retencion");

        migrationBuilder.DropIndex(
            name: "ix_comprobante_estado_anulacion",
            table: "comprobante");

        migrationBuilder.DropColumn(
            name: "anulacion_solicitada_en",
            table: "comprobante");

        migrationBuilder.DropColumn(
            name: "estado_anulacion",
            table: "comprobante");

        migrationBuilder.DropColumn(
            name: "motivo_anulacion",
            table: "comprobante");

        migrationBuilder.AlterColumn<long>(
            name: "venta_detalle_id",
            table: "comprobante_detalle",
            type: "INTEGER",
            nullable: false,
            oldClrType: typeof(long),
            oldType: "INTEGER",
            oldNullable: true);

        migrationBuilder.AlterColumn<long>(
            name: "producto_id",
            table: "comprobante_detalle",
            type: "INTEGER",
            nullable: false,
            oldClrType: typeof(long),
            oldType: "INTEGER",
            oldNullable: true);
    }
}
