/*
 * Creates the storage for remittance guides as an Entity Framework Core migration against SQLite,
 * with one `guia_remision` header table and one `guia_remision_detalle` line table whose rows each
 * point to a header. The header may link to a row in `comprobante`, and each line may link to a
 * row in `producto`. The header table is created before the line table because the line table's
 * foreign key targets it. Indexes are added after both tables exist, covering the foreign key
 * columns, the state and retry-time pair, the issue date, and a unique numbering key.
 */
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
            // One row per guide. SQLite has no date or boolean column types, so DateTime and
            // DateOnly values are stored as TEXT and `vehiculo_m1o_l` as INTEGER 0 or 1.
            // `comprobante_id` is nullable, so a guide can be saved with no linked comprobante.
            // `peso_bruto_kg` and `bultos` are integer columns and can hold whole numbers only.
            migrationBuilder.CreateTable(
                name: "guia_remision",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    comprobante_id = table.Column<long>(type: "INTEGER", nullable: true),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    bultos = table.Column<int>(type: "INTEGER", nullable: true),
                    cdr = table.Column<byte[]>(type: "BLOB", nullable: true),
                    codigo_respuesta = table.Column<string>(type: "TEXT", nullable: true),
                    conductor_apellidos = table.Column<string>(type: "TEXT", nullable: true),
                    conductor_licencia = table.Column<string>(type: "TEXT", nullable: true),
                    conductor_nombres = table.Column<string>(type: "TEXT", nullable: true),
                    conductor_num_doc = table.Column<string>(type: "TEXT", nullable: true),
                    conductor_tipo_doc = table.Column<string>(type: "TEXT", nullable: true),
                    correlativo = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    descripcion_motivo = table.Column<string>(type: "TEXT", nullable: true),
                    destinatario_nombre = table.Column<string>(type: "TEXT", nullable: false),
                    destinatario_num_doc = table.Column<string>(type: "TEXT", nullable: false),
                    destinatario_tipo_doc = table.Column<string>(type: "TEXT", nullable: false),
                    enviado_en = table.Column<DateTime>(type: "TEXT", nullable: true),
                    estado_sunat = table.Column<string>(type: "TEXT", nullable: false),
                    fecha_emision = table.Column<DateTime>(type: "TEXT", nullable: false),
                    fecha_inicio_traslado = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    hash = table.Column<string>(type: "TEXT", nullable: true),
                    intentos = table.Column<int>(type: "INTEGER", nullable: false),
                    llegada_direccion = table.Column<string>(type: "TEXT", nullable: false),
                    llegada_ubigeo = table.Column<string>(type: "TEXT", nullable: false),
                    mensaje_respuesta = table.Column<string>(type: "TEXT", nullable: true),
                    modalidad = table.Column<string>(type: "TEXT", nullable: false),
                    motivo = table.Column<string>(type: "TEXT", nullable: false),
                    observacion = table.Column<string>(type: "TEXT", nullable: true),
                    partida_direccion = table.Column<string>(type: "TEXT", nullable: false),
                    partida_ubigeo = table.Column<string>(type: "TEXT", nullable: false),
                    peso_bruto_kg = table.Column<long>(type: "INTEGER", nullable: false),
                    placa = table.Column<string>(type: "TEXT", nullable: true),
                    proximo_intento_en = table.Column<DateTime>(type: "TEXT", nullable: true),
                    relacionado_numero = table.Column<string>(type: "TEXT", nullable: true),
                    relacionado_ruc = table.Column<string>(type: "TEXT", nullable: true),
                    relacionado_tipo = table.Column<string>(type: "TEXT", nullable: true),
                    serie = table.Column<string>(type: "TEXT", nullable: false),
                    ticket = table.Column<string>(type: "TEXT", nullable: true),
                    transportista_razon_social = table.Column<string>(type: "TEXT", nullable: true),
                    transportista_registro_mtc = table.Column<string>(type: "TEXT", nullable: true),
                    transportista_ruc = table.Column<string>(type: "TEXT", nullable: true),
                    url_consulta = table.Column<string>(type: "TEXT", nullable: true),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    vehiculo_m1o_l = table.Column<bool>(type: "INTEGER", nullable: false),
                    xml_firmado = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // With the Sqlite:Autoincrement annotation on `id`, SQLite does not hand out
                    // again the id of a deleted row, so a guide id seen once always refers to the
                    // same guide.
                    table.PrimaryKey("PK_guia_remision", x => x.id);
                    // Restrict means deleting a comprobante fails while any guide still references
                    // it. A guide whose `comprobante_id` is null is not checked against
                    // `comprobante` at all.
                    table.ForeignKey(
                        name: "FK_guia_remision_comprobante_comprobante_id",
                        column: x => x.comprobante_id,
                        principalTable: "comprobante",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Line items of a guide. `cantidad` is an integer, so quantities are whole units.
            // `codigo`, `descripcion` and `unidad_medida` are required even when `producto_id` is
            // set, so each line carries its own text copy of the product data.
            migrationBuilder.CreateTable(
                name: "guia_remision_detalle",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    guia_remision_id = table.Column<long>(type: "INTEGER", nullable: false),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: true),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    cantidad = table.Column<long>(type: "INTEGER", nullable: false),
                    codigo = table.Column<string>(type: "TEXT", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    descripcion = table.Column<string>(type: "TEXT", nullable: false),
                    unidad_medida = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Autoincrement keeps line ids unique across the table's whole lifetime, in
                    // the same way as the header ids.
                    table.PrimaryKey("PK_guia_remision_detalle", x => x.id);
                    // Restrict blocks deleting a guide that still has lines, so callers must
                    // delete the `guia_remision_detalle` rows first and the header after them.
                    table.ForeignKey(
                        name: "FK_guia_remision_detalle_guia_remision_guia_remision_id",
                        column: x => x.guia_remision_id,
                        principalTable: "guia_remision",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // `producto_id` is nullable, so a line can describe goods with no product row.
                    // When it is set, deleting that product fails until the referencing lines are
                    // removed or unlinked.
                    table.ForeignKey(
                        name: "FK_guia_remision_detalle_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // SQLite does not index foreign key columns by itself. This index serves joins from
            // guides to comprobantes and the Restrict check run when a comprobante is deleted.
            migrationBuilder.CreateIndex(
                name: "ix_guia_remision_comprobante_id",
                table: "guia_remision",
                column: "comprobante_id");

            // The composite key leads with `estado_sunat`, so it serves a filter on that column
            // alone or on both columns. One example is a query for guides in a given state whose
            // `proximo_intento_en` is at or before a given time. A filter on `proximo_intento_en`
            // alone cannot use it.
            migrationBuilder.CreateIndex(
                name: "ix_guia_remision_estado_sunat_proximo_intento_en",
                table: "guia_remision",
                columns: new[] { "estado_sunat", "proximo_intento_en" });

            // Supports filtering and sorting guides by issue date. Because the value is TEXT,
            // range comparisons are string comparisons and follow the format in which the dates
            // were written.
            migrationBuilder.CreateIndex(
                name: "ix_guia_remision_fecha_emision",
                table: "guia_remision",
                column: "fecha_emision");

            // Each `serie` and `correlativo` pair can appear only once. With serie "S1",
            // correlativo 7 can be inserted once, a second insert with the same pair fails, and
            // "S2" with correlativo 7 is still accepted.
            migrationBuilder.CreateIndex(
                name: "ix_guia_remision_serie_correlativo",
                table: "guia_remision",
                columns: new[] { "serie", "correlativo" },
                unique: true);

            // Indexes the child side of the line-to-guide key, so loading a guide's lines and the
            // Restrict check run on guide deletion do not scan the whole table.
            migrationBuilder.CreateIndex(
                name: "ix_guia_remision_detalle_guia_remision_id",
                table: "guia_remision_detalle",
                column: "guia_remision_id");

            // Indexes `producto_id` for lookups of the lines that use a product and for the
            // Restrict check run when a product is deleted. Rows with a null `producto_id` are
            // stored in the index too.
            migrationBuilder.CreateIndex(
                name: "ix_guia_remision_detalle_producto_id",
                table: "guia_remision_detalle",
                column: "producto_id");
        }
    }
}
