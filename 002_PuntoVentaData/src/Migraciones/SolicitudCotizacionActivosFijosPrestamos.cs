/*
 * Extends the SQLite schema with seven tables for fixed assets, bank loans with their installment
 * rows, and purchase quotation requests with supplier offers, then adds their indexes. Up creates
 * the tables in dependency order, so each principal table exists before any table whose foreign
 * key points to it. Every index is created after all tables exist. All foreign keys use Restrict,
 * so a referenced row cannot be deleted while dependents remain. Amounts are stored as whole
 * INTEGER values, and dates and timestamps are stored as TEXT, since SQLite has no native date
 * type.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PuntoVenta.Data;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    [DbContext(typeof(PuntoVentaDbContext))]
    [Migration("20260913155725_SolicitudCotizacionActivosFijosPrestamos")]
    public partial class SolicitudCotizacionActivosFijosPrestamos : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Fixed-asset register keyed by an autoincrement id; the Sqlite:Autoincrement
            // annotation makes SQLite use AUTOINCREMENT, so the id of a deleted row is never
            // handed out again. codigo is required and made unique by an index below.
            // proveedor_id, movimiento_financiero_id and creado_por are nullable, and only
            // proveedor_id gets a foreign key, so the database does not check the other two. costo
            // and tasa_depreciacion are INTEGER columns and hold whole numbers only.
            migrationBuilder.CreateTable(
                name: "activo_fijo",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    codigo = table.Column<string>(type: "TEXT", nullable: false),
                    descripcion = table.Column<string>(type: "TEXT", nullable: false),
                    categoria = table.Column<string>(type: "TEXT", nullable: false),
                    marca = table.Column<string>(type: "TEXT", nullable: true),
                    modelo = table.Column<string>(type: "TEXT", nullable: true),
                    serie = table.Column<string>(type: "TEXT", nullable: true),
                    fecha_adquisicion = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    fecha_inicio_uso = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    costo = table.Column<long>(type: "INTEGER", nullable: false),
                    tasa_depreciacion = table.Column<long>(type: "INTEGER", nullable: false),
                    proveedor_id = table.Column<long>(type: "INTEGER", nullable: true),
                    comprobante = table.Column<string>(type: "TEXT", nullable: true),
                    movimiento_financiero_id = table.Column<long>(type: "INTEGER", nullable: true),
                    ubicacion = table.Column<string>(type: "TEXT", nullable: true),
                    responsable = table.Column<string>(type: "TEXT", nullable: true),
                    estado = table.Column<string>(type: "TEXT", nullable: false),
                    fecha_baja = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    motivo_baja = table.Column<string>(type: "TEXT", nullable: true),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_activo_fijo", x => x.id);
                    // A null proveedor_id skips the check, while a non-null value must match an
                    // existing proveedor.id. Restrict blocks deleting that supplier while any
                    // asset still refers to it.
                    table.ForeignKey(
                        name: "FK_activo_fijo_proveedor_proveedor_id",
                        column: x => x.proveedor_id,
                        principalTable: "proveedor",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Bank loan header, created before cuota_prestamo because that table's foreign key
            // references it. cuenta_id is required, and movimiento_desembolso_id has no foreign
            // key. numero_cuotas is an int column, and no constraint here ties it to the number of
            // cuota_prestamo rows.
            migrationBuilder.CreateTable(
                name: "prestamo_bancario",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    numero_credito = table.Column<string>(type: "TEXT", nullable: false),
                    descripcion = table.Column<string>(type: "TEXT", nullable: false),
                    cuenta_id = table.Column<long>(type: "INTEGER", nullable: false),
                    monto = table.Column<long>(type: "INTEGER", nullable: false),
                    entidad = table.Column<string>(type: "TEXT", nullable: false),
                    tea = table.Column<long>(type: "INTEGER", nullable: false),
                    numero_cuotas = table.Column<int>(type: "INTEGER", nullable: false),
                    fecha_desembolso = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    primer_vencimiento = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    cargo_fijo_cuota = table.Column<long>(type: "INTEGER", nullable: false),
                    estado = table.Column<string>(type: "TEXT", nullable: false),
                    movimiento_desembolso_id = table.Column<long>(type: "INTEGER", nullable: true),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_prestamo_bancario", x => x.id);
                    // Every loan must reference an existing cuenta_financiera row, and Restrict
                    // keeps that account from being deleted while a loan points at it.
                    table.ForeignKey(
                        name: "FK_prestamo_bancario_cuenta_financiera_cuenta_id",
                        column: x => x.cuenta_id,
                        principalTable: "cuenta_financiera",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Quotation request header. numero is a separate business number that an index below
            // makes unique, independent of id. orden_compra_id is nullable, so a request row can
            // exist with no purchase order. usuario_id is required but carries no foreign key.
            migrationBuilder.CreateTable(
                name: "solicitud_cotizacion_compra",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    numero = table.Column<long>(type: "INTEGER", nullable: false),
                    fecha = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    fecha_limite = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    nota = table.Column<string>(type: "TEXT", nullable: true),
                    estado = table.Column<string>(type: "TEXT", nullable: false),
                    orden_compra_id = table.Column<long>(type: "INTEGER", nullable: true),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_solicitud_cotizacion_compra", x => x.id);
                    // A non-null orden_compra_id must match an existing orden_compra.id, and that
                    // order cannot be deleted while a request references it.
                    table.ForeignKey(
                        name: "FK_solicitud_cotizacion_compra_orden_compra_orden_compra_id",
                        column: x => x.orden_compra_id,
                        principalTable: "orden_compra",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // One row per installment of a loan. capital, interes, cargos, cuota and saldo_capital
            // are each stored as given, and the table declares no check linking cuota to the other
            // amounts. fecha_pago and movimiento_pago_id are nullable, so an installment row can
            // exist before it has a payment recorded.
            migrationBuilder.CreateTable(
                name: "cuota_prestamo",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    prestamo_id = table.Column<long>(type: "INTEGER", nullable: false),
                    numero = table.Column<int>(type: "INTEGER", nullable: false),
                    vencimiento = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    capital = table.Column<long>(type: "INTEGER", nullable: false),
                    interes = table.Column<long>(type: "INTEGER", nullable: false),
                    cargos = table.Column<long>(type: "INTEGER", nullable: false),
                    cuota = table.Column<long>(type: "INTEGER", nullable: false),
                    saldo_capital = table.Column<long>(type: "INTEGER", nullable: false),
                    fecha_pago = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    movimiento_pago_id = table.Column<long>(type: "INTEGER", nullable: true),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cuota_prestamo", x => x.id);
                    // Deleting a loan fails while any of its installments remain, so the
                    // installment rows have to be removed first.
                    table.ForeignKey(
                        name: "FK_cuota_prestamo_prestamo_bancario_prestamo_id",
                        column: x => x.prestamo_id,
                        principalTable: "prestamo_bancario",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // A supplier's answer to one quotation request. It follows both
            // solicitud_cotizacion_compra and proveedor because it needs both as principals.
            // elegida is a bool stored as INTEGER 0 or 1, and nothing in this schema limits a
            // request to one chosen offer. total is stored as its own value and is not derived
            // from the detail rows.
            migrationBuilder.CreateTable(
                name: "oferta_proveedor",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    solicitud_id = table.Column<long>(type: "INTEGER", nullable: false),
                    proveedor_id = table.Column<long>(type: "INTEGER", nullable: false),
                    dias_entrega = table.Column<int>(type: "INTEGER", nullable: false),
                    condicion_pago = table.Column<string>(type: "TEXT", nullable: true),
                    nota = table.Column<string>(type: "TEXT", nullable: true),
                    total = table.Column<long>(type: "INTEGER", nullable: false),
                    elegida = table.Column<bool>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_oferta_proveedor", x => x.id);
                    table.ForeignKey(
                        name: "FK_oferta_proveedor_proveedor_proveedor_id",
                        column: x => x.proveedor_id,
                        principalTable: "proveedor",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // With Restrict on both keys, neither the request nor the supplier can be
                    // deleted while an offer references it.
                    table.ForeignKey(
                        name: "FK_oferta_proveedor_solicitud_cotizacion_compra_solicitud_id",
                        column: x => x.solicitud_id,
                        principalTable: "solicitud_cotizacion_compra",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Requested lines of a quotation request. descripcion is stored on the line next to
            // producto_id, so the line keeps its own text independently of the product row.
            // cantidad is a whole-number INTEGER.
            migrationBuilder.CreateTable(
                name: "solicitud_cotizacion_detalle",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    solicitud_id = table.Column<long>(type: "INTEGER", nullable: false),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                    descripcion = table.Column<string>(type: "TEXT", nullable: false),
                    cantidad = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_solicitud_cotizacion_detalle", x => x.id);
                    table.ForeignKey(
                        name: "FK_solicitud_cotizacion_detalle_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // A request cannot be deleted while it still has lines, so the lines have to
                    // be removed before the header.
                    table.ForeignKey(
                        name: "FK_solicitud_cotizacion_detalle_solicitud_cotizacion_compra_solicitud_id",
                        column: x => x.solicitud_id,
                        principalTable: "solicitud_cotizacion_compra",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Per-line prices of an offer, where each row links one offer to one requested line
            // with a costo_unitario. It is created last because it references both
            // oferta_proveedor and solicitud_cotizacion_detalle. No unique index covers
            // (oferta_id, solicitud_detalle_id), so the schema allows more than one price for the
            // same line within one offer.
            migrationBuilder.CreateTable(
                name: "oferta_proveedor_detalle",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    oferta_id = table.Column<long>(type: "INTEGER", nullable: false),
                    solicitud_detalle_id = table.Column<long>(type: "INTEGER", nullable: false),
                    costo_unitario = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_oferta_proveedor_detalle", x => x.id);
                    table.ForeignKey(
                        name: "FK_oferta_proveedor_detalle_oferta_proveedor_oferta_id",
                        column: x => x.oferta_id,
                        principalTable: "oferta_proveedor",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // Both keys point into rows that belong to a request, but the schema does not
                    // check that the offer and the line belong to the same solicitud.
                    table.ForeignKey(
                        name: "FK_oferta_proveedor_detalle_solicitud_cotizacion_detalle_solicitud_detalle_id",
                        column: x => x.solicitud_detalle_id,
                        principalTable: "solicitud_cotizacion_detalle",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Inserting a second asset with an existing codigo fails. TEXT uses SQLite's default
            // BINARY collation here, so codes that differ only in letter case count as distinct.
            migrationBuilder.CreateIndex(
                name: "ix_activo_fijo_codigo",
                table: "activo_fijo",
                column: "codigo",
                unique: true);

            // Plain index on the nullable foreign key, so finding a supplier's assets, or checking
            // Restrict when a supplier is deleted, does not scan the table.
            migrationBuilder.CreateIndex(
                name: "ix_activo_fijo_proveedor_id",
                table: "activo_fijo",
                column: "proveedor_id");

            // An installment number can appear only once per loan. With loan 5 holding cuota 1, a
            // second (5, 1) is rejected, while (5, 2) or (6, 1) are accepted. Because prestamo_id
            // is the leading column, this index also serves lookups by loan alone, so prestamo_id
            // gets no separate index.
            migrationBuilder.CreateIndex(
                name: "ix_cuota_prestamo_prestamo_id_numero",
                table: "cuota_prestamo",
                columns: new[] { "prestamo_id", "numero" },
                unique: true);

            // proveedor_id is only the second column of the composite index below, which cannot
            // serve searches on proveedor_id alone, so it gets this index of its own.
            migrationBuilder.CreateIndex(
                name: "ix_oferta_proveedor_proveedor_id",
                table: "oferta_proveedor",
                column: "proveedor_id");

            // Allows at most one offer per supplier per request. With (solicitud 3, proveedor 7)
            // present, another (3, 7) fails, while (3, 8) and (4, 7) succeed. The leading
            // solicitud_id column also covers lookups by request, so no separate solicitud_id
            // index is created.
            migrationBuilder.CreateIndex(
                name: "ix_oferta_proveedor_solicitud_id_proveedor_id",
                table: "oferta_proveedor",
                columns: new[] { "solicitud_id", "proveedor_id" },
                unique: true);

            // Supports loading the price rows of one offer and the Restrict check when an offer is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "ix_oferta_proveedor_detalle_oferta_id",
                table: "oferta_proveedor_detalle",
                column: "oferta_id");

            // Supports finding every offered price for one requested line, for example when
            // comparing suppliers on that line.
            migrationBuilder.CreateIndex(
                name: "ix_oferta_proveedor_detalle_solicitud_detalle_id",
                table: "oferta_proveedor_detalle",
                column: "solicitud_detalle_id");

            // Non-unique, so an account may back several loans, and listing loans by account
            // avoids a full scan.
            migrationBuilder.CreateIndex(
                name: "ix_prestamo_bancario_cuenta_id",
                table: "prestamo_bancario",
                column: "cuenta_id");

            // Makes numero unique across all requests, so a second request with an existing numero
            // is rejected whatever its id.
            migrationBuilder.CreateIndex(
                name: "ix_solicitud_cotizacion_compra_numero",
                table: "solicitud_cotizacion_compra",
                column: "numero",
                unique: true);

            // Non-unique, so the schema lets several requests point at the same purchase order.
            migrationBuilder.CreateIndex(
                name: "ix_solicitud_cotizacion_compra_orden_compra_id",
                table: "solicitud_cotizacion_compra",
                column: "orden_compra_id");

            // Supports finding the request lines for a product and the Restrict check when a
            // product is deleted.
            migrationBuilder.CreateIndex(
                name: "ix_solicitud_cotizacion_detalle_producto_id",
                table: "solicitud_cotizacion_detalle",
                column: "producto_id");

            // Supports loading a request's lines and the Restrict check when a request is deleted.
            // It is the last index Up creates.
            migrationBuilder.CreateIndex(
                name: "ix_solicitud_cotizacion_detalle_solicitud_id",
                table: "solicitud_cotizacion_detalle",
                column: "solicitud_id");
        }
    }
}
