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
            // Tables are created parent-first so each foreign key's principal table already
            // exists: activo_fijo and prestamo_bancario depend only on existing tables,
            // cuota_prestamo after prestamo_bancario, offers and request lines after their
            // request, offer lines last.
            migrationBuilder.CreateTable(
                name: "activo_fijo",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    codigo = table.Column<string>(type: "TEXT", nullable: false),
                    nombre = table.Column<string>(type: "TEXT", nullable: false),
                    sucursal = table.Column<string>(type: "TEXT", nullable: false),
                    numero_serie = table.Column<string>(type: "TEXT", nullable: true),
                    modelo = table.Column<string>(type: "TEXT", nullable: true),
                    marca = table.Column<string>(type: "TEXT", nullable: true),
                    fecha_adquisicion = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    fecha_inicio_depreciacion = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    precio_compra = table.Column<long>(type: "INTEGER", nullable: false),
                    vida_util_meses = table.Column<long>(type: "INTEGER", nullable: false),
                    proveedor_id = table.Column<long>(type: "INTEGER", nullable: true),
                    responsable = table.Column<string>(type: "TEXT", nullable: true),
                    ubicacion = table.Column<string>(type: "TEXT", nullable: true),
                    descripcion = table.Column<string>(type: "TEXT", nullable: true),
                    estado = table.Column<string>(type: "TEXT", nullable: false),
                    fecha_baja = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    motivo_baja = table.Column<string>(type: "TEXT", nullable: true),
                    valor_residual = table.Column<long>(type: "INTEGER", nullable: true),
                    tiempo_creacion = table.Column<DateTime>(type: "TEXT", nullable: false),
                    tiempo_edicion = table.Column<DateTime>(type: "TEXT", nullable: false),
                    usuario_edicion_id = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_activo_fijo", x => x.id);
                    // The supplier is optional for an asset; when set, that supplier cannot be
                    // deleted while the asset references it.
                    table.ForeignKey(
                        name: "FK_activo_fijo_proveedor_proveedor_id",
                        column: x => x.proveedor_id,
                        principalTable: "proveedor",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Amounts here are stored as INTEGER (long), so money and the interest rate are whole
            // units of whatever scale the application uses; fractional values must be scaled
            // before saving.
            migrationBuilder.CreateTable(
                name: "prestamo_bancario",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    nombre = table.Column<string>(type: "TEXT", nullable: false),
                    acreedor = table.Column<string>(type: "TEXT", nullable: true),
                    descripcion = table.Column<string>(type: "TEXT", nullable: true),
                    cuenta_id = table.Column<long>(type: "INTEGER", nullable: false),
                    monto_principal = table.Column<long>(type: "INTEGER", nullable: false),
                    monto_interes = table.Column<long>(type: "INTEGER", nullable: false),
                    numero_cuotas = table.Column<int>(type: "INTEGER", nullable: false),
                    fecha_contratacion = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    fecha_vencimiento = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    saldo_adeudado = table.Column<long>(type: "INTEGER", nullable: false),
                    sucursal = table.Column<string>(type: "TEXT", nullable: false),
                    tasa_interes = table.Column<long>(type: "INTEGER", nullable: true),
                    tiempo_creacion = table.Column<DateTime>(type: "TEXT", nullable: false),
                    tiempo_edicion = table.Column<DateTime>(type: "TEXT", nullable: false),
                    usuario_edicion_id = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_prestamo_bancario", x => x.id);
                    // A loan always belongs to a financial account, and that account cannot be
                    // deleted while the loan exists.
                    table.ForeignKey(
                        name: "FK_prestamo_bancario_cuenta_financiera_cuenta_id",
                        column: x => x.cuenta_id,
                        principalTable: "cuenta_financiera",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // sucursal_id and usuario_id are plain columns with no foreign key, so the database
            // does not check that the branch or user exists.
            migrationBuilder.CreateTable(
                name: "solicitud_cotizacion_compra",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    sucursal_id = table.Column<long>(type: "INTEGER", nullable: false),
                    fecha = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    fecha_limite = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    observaciones = table.Column<string>(type: "TEXT", nullable: true),
                    numero = table.Column<string>(type: "TEXT", nullable: false),
                    orden_compra_id = table.Column<long>(type: "INTEGER", nullable: true),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    tiempo_creacion = table.Column<DateTime>(type: "TEXT", nullable: false),
                    tiempo_edicion = table.Column<DateTime>(type: "TEXT", nullable: false),
                    usuario_edicion_id = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_solicitud_cotizacion_compra", x => x.id);
                    // The purchase order link is optional and filled only once a request turns
                    // into an order; the order cannot be deleted while a request points at it.
                    table.ForeignKey(
                        name: "FK_solicitud_cotizacion_compra_orden_compra_orden_compra_id",
                        column: x => x.orden_compra_id,
                        principalTable: "orden_compra",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // importe sits alongside monto_capital and monto_interes as its own stored value; the
            // schema does not enforce that it equals their sum, so code that edits either part
            // must keep importe in step.
            migrationBuilder.CreateTable(
                name: "cuota_prestamo",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    prestamo_id = table.Column<long>(type: "INTEGER", nullable: false),
                    numero = table.Column<int>(type: "INTEGER", nullable: false),
                    fecha_vencimiento = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    monto_capital = table.Column<long>(type: "INTEGER", nullable: false),
                    monto_interes = table.Column<long>(type: "INTEGER", nullable: false),
                    importe = table.Column<long>(type: "INTEGER", nullable: false),
                    monto_pagado = table.Column<long>(type: "INTEGER", nullable: false),
                    sucursal_id = table.Column<long>(type: "INTEGER", nullable: false),
                    fecha_pago = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    movimiento_id = table.Column<long>(type: "INTEGER", nullable: true),
                    tiempo_creacion = table.Column<DateTime>(type: "TEXT", nullable: false),
                    tiempo_edicion = table.Column<DateTime>(type: "TEXT", nullable: false),
                    usuario_edicion_id = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cuota_prestamo", x => x.id);
                    // Installments block deletion of their loan; remove cuota_prestamo rows before
                    // the prestamo_bancario row.
                    table.ForeignKey(
                        name: "FK_cuota_prestamo_prestamo_bancario_prestamo_id",
                        column: x => x.prestamo_id,
                        principalTable: "prestamo_bancario",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // seleccionada is a bool stored as INTEGER (0 or 1); nothing in the schema limits a
            // request to a single selected offer.
            migrationBuilder.CreateTable(
                name: "oferta_proveedor",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    solicitud_id = table.Column<long>(type: "INTEGER", nullable: false),
                    proveedor_id = table.Column<long>(type: "INTEGER", nullable: false),
                    plazo_entrega_dias = table.Column<int>(type: "INTEGER", nullable: false),
                    estado = table.Column<string>(type: "TEXT", nullable: true),
                    observaciones = table.Column<string>(type: "TEXT", nullable: true),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    seleccionada = table.Column<bool>(type: "INTEGER", nullable: false),
                    tiempo_creacion = table.Column<DateTime>(type: "TEXT", nullable: false),
                    tiempo_edicion = table.Column<DateTime>(type: "TEXT", nullable: false),
                    usuario_edicion_id = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_oferta_proveedor", x => x.id);
                    // A supplier with offers cannot be deleted.
                    table.ForeignKey(
                        name: "FK_oferta_proveedor_proveedor_proveedor_id",
                        column: x => x.proveedor_id,
                        principalTable: "proveedor",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict blocks deleting a quotation request while offers reference it;
                    // offers and their lines must be removed before the request.
                    table.ForeignKey(
                        name: "FK_oferta_proveedor_solicitud_cotizacion_compra_solicitud_id",
                        column: x => x.solicitud_id,
                        principalTable: "solicitud_cotizacion_compra",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "solicitud_cotizacion_detalle",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    solicitud_id = table.Column<long>(type: "INTEGER", nullable: false),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                    unidad = table.Column<string>(type: "TEXT", nullable: false),
                    cantidad = table.Column<long>(type: "INTEGER", nullable: false),
                    tiempo_creacion = table.Column<DateTime>(type: "TEXT", nullable: false),
                    tiempo_edicion = table.Column<DateTime>(type: "TEXT", nullable: false),
                    usuario_edicion_id = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_solicitud_cotizacion_detalle", x => x.id);
                    // A product on any request line cannot be deleted.
                    table.ForeignKey(
                        name: "FK_solicitud_cotizacion_detalle_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // Same rule for request lines: they must be deleted before their request, and
                    // any offer lines pointing at them before that.
                    table.ForeignKey(
                        name: "FK_solicitud_cotizacion_detalle_solicitud_cotizacion_compra_solicitud_id",
                        column: x => x.solicitud_id,
                        principalTable: "solicitud_cotizacion_compra",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "oferta_proveedor_detalle",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    oferta_id = table.Column<long>(type: "INTEGER", nullable: false),
                    solicitud_detalle_id = table.Column<long>(type: "INTEGER", nullable: false),
                    costo_unitario = table.Column<long>(type: "INTEGER", nullable: false),
                    tiempo_creacion = table.Column<DateTime>(type: "TEXT", nullable: false),
                    tiempo_edicion = table.Column<DateTime>(type: "TEXT", nullable: false),
                    usuario_edicion_id = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_oferta_proveedor_detalle", x => x.id);
                    // Restrict means an offer cannot be deleted while it still has lines; delete
                    // oferta_proveedor_detalle rows first.
                    table.ForeignKey(
                        name: "FK_oferta_proveedor_detalle_oferta_proveedor_oferta_id",
                        column: x => x.oferta_id,
                        principalTable: "oferta_proveedor",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // Each offer line points at a request line rather than at a product directly,
                    // so an offer can only price items that appear on its request; the link to the
                    // product goes through solicitud_cotizacion_detalle.
                    table.ForeignKey(
                        name: "FK_oferta_proveedor_detalle_solicitud_cotizacion_detalle_solicitud_detalle_id",
                        column: x => x.solicitud_detalle_id,
                        principalTable: "solicitud_cotizacion_detalle",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Asset codes are unique table-wide, so two branches cannot reuse the same codigo.
            migrationBuilder.CreateIndex(
                name: "ix_activo_fijo_codigo",
                table: "activo_fijo",
                column: "codigo",
                unique: true);

            // Non-unique indexes on foreign key columns support the referential checks and lookups
            // by parent; SQLite does not index foreign keys on its own.
            migrationBuilder.CreateIndex(
                name: "ix_activo_fijo_proveedor_id",
                table: "activo_fijo",
                column: "proveedor_id");

            // Unique on (prestamo_id, numero): a loan can hold only one installment with a given
            // number, so regenerating a schedule must delete or renumber existing rows before
            // inserting, or the insert fails.
            migrationBuilder.CreateIndex(
                name: "ix_cuota_prestamo_prestamo_id_numero",
                table: "cuota_prestamo",
                columns: new[] { "prestamo_id", "numero" },
                unique: true);

            // The unique index below starts with solicitud_id, so this separate index is what
            // serves lookups and checks by proveedor_id alone.
            migrationBuilder.CreateIndex(
                name: "ix_oferta_proveedor_proveedor_id",
                table: "oferta_proveedor",
                column: "proveedor_id");

            // Unique on (solicitud_id, proveedor_id): each supplier may submit at most one offer
            // per quotation request; a second offer from the same supplier must update the
            // existing row rather than add one.
            migrationBuilder.CreateIndex(
                name: "ix_oferta_proveedor_solicitud_id_proveedor_id",
                table: "oferta_proveedor",
                columns: new[] { "solicitud_id", "proveedor_id" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_oferta_proveedor_detalle_oferta_id",
                table: "oferta_proveedor_detalle",
                column: "oferta_id");

            migrationBuilder.CreateIndex(
                name: "ix_oferta_proveedor_detalle_solicitud_detalle_id",
                table: "oferta_proveedor_detalle",
                column: "solicitud_detalle_id");

            migrationBuilder.CreateIndex(
                name: "ix_prestamo_bancario_cuenta_id",
                table: "prestamo_bancario",
                column: "cuenta_id");

            // The request number must be unique across all branches, not per sucursal_id, since
            // the index covers numero alone.
            migrationBuilder.CreateIndex(
                name: "ix_solicitud_cotizacion_compra_numero",
                table: "solicitud_cotizacion_compra",
                column: "numero",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_solicitud_cotizacion_compra_orden_compra_id",
                table: "solicitud_cotizacion_compra",
                column: "orden_compra_id");

            migrationBuilder.CreateIndex(
                name: "ix_solicitud_cotizacion_detalle_producto_id",
                table: "solicitud_cotizacion_detalle",
                column: "producto_id");

            migrationBuilder.CreateIndex(
                name: "ix_solicitud_cotizacion_detalle_solicitud_id",
                table: "solicitud_cotizacion_detalle",
                column: "solicitud_id");
        }
    }
}
