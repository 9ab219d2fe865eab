using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    [DbContext(typeof(PuntoVentaDbContext))]
    [Migration("20260913044658_GuiasRemision")]
    public partial class GuiasRemision : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite has no native date or decimal types. DateTime and DateOnly values are stored
            // as TEXT, so ordering and range comparisons on them depend on the text format EF Core
            // writes. peso_bruto_total is a long, so any fractional weight must be scaled to an
            // integer before it is stored.
            migrationBuilder.CreateTable(
                name: "guia_remision",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    serie = table.Column<string>(type: "TEXT", nullable: false),
                    correlativo = table.Column<long>(type: "INTEGER", nullable: false),
                    fecha_emision = table.Column<DateTime>(type: "TEXT", nullable: false),
                    comprobante_id = table.Column<long>(type: "INTEGER", nullable: true),
                    tipo_doc_destinatario = table.Column<string>(type: "TEXT", nullable: false),
                    num_doc_destinatario = table.Column<string>(type: "TEXT", nullable: false),
                    razon_social_destinatario = table.Column<string>(type: "TEXT", nullable: false),
                    motivo_traslado = table.Column<string>(type: "TEXT", nullable: false),
                    descripcion_motivo = table.Column<string>(type: "TEXT", nullable: true),
                    peso_bruto_total = table.Column<long>(type: "INTEGER", nullable: false),
                    nro_bultos = table.Column<int>(type: "INTEGER", nullable: true),
                    modalidad_traslado = table.Column<string>(type: "TEXT", nullable: false),
                    fecha_inicio_traslado = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    direccion_partida = table.Column<string>(type: "TEXT", nullable: false),
                    ubigeo_partida = table.Column<string>(type: "TEXT", nullable: false),
                    direccion_llegada = table.Column<string>(type: "TEXT", nullable: false),
                    ubigeo_llegada = table.Column<string>(type: "TEXT", nullable: false),
                    tipo_doc_remitente = table.Column<string>(type: "TEXT", nullable: true),
                    num_doc_remitente = table.Column<string>(type: "TEXT", nullable: true),
                    razon_social_remitente = table.Column<string>(type: "TEXT", nullable: true),
                    vehiculo_m1l = table.Column<bool>(type: "INTEGER", nullable: false),
                    transportista_doc_tipo = table.Column<string>(type: "TEXT", nullable: true),
                    transportista_doc_num = table.Column<string>(type: "TEXT", nullable: true),
                    transportista_razon_social = table.Column<string>(type: "TEXT", nullable: true),
                    transportista_mtc = table.Column<string>(type: "TEXT", nullable: true),
                    conductor_tipo_doc = table.Column<string>(type: "TEXT", nullable: true),
                    conductor_dni = table.Column<string>(type: "TEXT", nullable: true),
                    conductor_nombres = table.Column<string>(type: "TEXT", nullable: true),
                    conductor_apellidos = table.Column<string>(type: "TEXT", nullable: true),
                    conductor_licencia = table.Column<string>(type: "TEXT", nullable: true),
                    vehiculo_placa = table.Column<string>(type: "TEXT", nullable: false),
                    vehiculo_constancia = table.Column<string>(type: "TEXT", nullable: true),
                    xml_path = table.Column<string>(type: "TEXT", nullable: true),
                    cdr_path = table.Column<string>(type: "TEXT", nullable: true),
                    pdf_path = table.Column<string>(type: "TEXT", nullable: true),
                    sunat_codigo_error = table.Column<string>(type: "TEXT", nullable: true),
                    xml_firmado = table.Column<byte[]>(type: "BLOB", nullable: true),
                    sunat_mensaje_error = table.Column<string>(type: "TEXT", nullable: true),
                    estado_sunat = table.Column<int>(type: "INTEGER", nullable: false),
                    proximo_intento_en = table.Column<DateTime>(type: "TEXT", nullable: true),
                    fecha_emision_sunat = table.Column<DateTime>(type: "TEXT", nullable: true),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    version_fila = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // id uses SQLite AUTOINCREMENT, so ids of deleted rows are never handed out
                    // again.
                    table.PrimaryKey("PK_guia_remision", x => x.id);
                    // The sale document link is optional because comprobante_id is nullable, so a
                    // note can exist without one. Restrict blocks deleting a comprobante while any
                    // note still points at it. A note must be removed or unlinked first.
                    table.ForeignKey(
                        name: "FK_guia_remision_comprobante_comprobante_id",
                        column: x => x.comprobante_id,
                        principalTable: "comprobante",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // cantidad is stored as TEXT, not as a number, so the database neither validates nor
            // sums quantities. peso_unitario is an INTEGER, like the header total.
            migrationBuilder.CreateTable(
                name: "guia_remision_detalle",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    guia_remision_id = table.Column<long>(type: "INTEGER", nullable: false),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: true),
                    descripcion = table.Column<string>(type: "TEXT", nullable: false),
                    cantidad = table.Column<string>(type: "TEXT", nullable: false),
                    unidad = table.Column<string>(type: "TEXT", nullable: false),
                    peso_unitario = table.Column<long>(type: "INTEGER", nullable: false),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    version_fila = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_guia_remision_detalle", x => x.id);
                    // The parent table guia_remision has to be created before this table, since
                    // its lines reference it. Restrict means a note with lines cannot be deleted
                    // until its lines are deleted, because there is no cascade.
                    table.ForeignKey(
                        name: "FK_guia_remision_detalle_guia_remision_guia_remision_id",
                        column: x => x.guia_remision_id,
                        principalTable: "guia_remision",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // The product link is optional, so a line can be a free-text item described
                    // only by descripcion. A product referenced by any line cannot be deleted.
                    table.ForeignKey(
                        name: "FK_guia_remision_detalle_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // SQLite does not index foreign key columns automatically. These indexes keep joins
            // and Restrict checks on comprobante_id, guia_remision_id and producto_id from
            // scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "ix_guia_remision_comprobante_id",
                table: "guia_remision",
                column: "comprobante_id");

            // This composite index puts estado_sunat first and proximo_intento_en second. It suits
            // lookups that filter on one status and then range over or sort by the next attempt
            // time. Queries on proximo_intento_en alone cannot seek on it.
            migrationBuilder.CreateIndex(
                name: "ix_guia_remision_estado_sunat_proximo_intento_en",
                table: "guia_remision",
                columns: new[] { "estado_sunat", "proximo_intento_en" });

            // This index serves listing and filtering notes by issue date.
            migrationBuilder.CreateIndex(
                name: "ix_guia_remision_fecha_emision",
                table: "guia_remision",
                column: "fecha_emision");

            // Serie plus correlativo must be unique, so the database rejects a second note with
            // the same number in the same series. A duplicate insert fails instead of being
            // stored, and a numbering step that reuses a number surfaces as a constraint error at
            // save time.
            migrationBuilder.CreateIndex(
                name: "ix_guia_remision_serie_correlativo",
                table: "guia_remision",
                columns: new[] { "serie", "correlativo" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_guia_remision_detalle_guia_remision_id",
                table: "guia_remision_detalle",
                column: "guia_remision_id");

            migrationBuilder.CreateIndex(
                name: "ix_guia_remision_detalle_producto_id",
                table: "guia_remision_detalle",
                column: "producto_id");
        }
    }
}
