/*
 * Adds three SQLite tables to the schema, `resumen_sunat`, `usuario_permiso` and
 * `resumen_sunat_detalle`, along with their indexes. `Up` creates them in dependency order:
 * `resumen_sunat` comes before the detail table that references it, while `usuario_permiso` points
 * at the existing `usuario` table. Every foreign key here uses `Restrict`, so a parent row that
 * still has dependents cannot be deleted. `Down` drops the tables in the reverse of that order.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    public partial class PermisosYResumenesSunat : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Columns such as `xml_firmado`, `hash`, `ticket`, `cdr`, the response fields and both
            // timestamps are nullable. A row can therefore be inserted before any of those values
            // exist. `intentos` is not nullable, so every insert must supply a value.
            migrationBuilder.CreateTable(
                name: "resumen_sunat",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    tipo = table.Column<string>(type: "TEXT", nullable: false),
                    fecha_referencia = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    fecha_generacion = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    correlativo = table.Column<int>(type: "INTEGER", nullable: false),
                    nombre_archivo = table.Column<string>(type: "TEXT", nullable: false),
                    xml_firmado = table.Column<string>(type: "TEXT", nullable: true),
                    hash = table.Column<string>(type: "TEXT", nullable: true),
                    ticket = table.Column<string>(type: "TEXT", nullable: true),
                    estado_sunat = table.Column<string>(type: "TEXT", nullable: false),
                    codigo_respuesta = table.Column<string>(type: "TEXT", nullable: true),
                    mensaje_respuesta = table.Column<string>(type: "TEXT", nullable: true),
                    cdr = table.Column<byte[]>(type: "BLOB", nullable: true),
                    intentos = table.Column<int>(type: "INTEGER", nullable: false),
                    proximo_intento_en = table.Column<DateTime>(type: "TEXT", nullable: true),
                    enviado_en = table.Column<DateTime>(type: "TEXT", nullable: true),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // This table has only a primary key and no foreign keys, which is why it can
                    // be created first.
                    table.PrimaryKey("PK_resumen_sunat", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "usuario_permiso",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    permiso = table.Column<string>(type: "TEXT", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // The `Sqlite:Autoincrement` annotation on `id` makes SQLite use
                    // AUTOINCREMENT, so ids of deleted rows are not handed out again.
                    table.PrimaryKey("PK_usuario_permiso", x => x.id);
                    // With `Restrict`, deleting a `usuario` row fails while any permiso row still
                    // references it.
                    table.ForeignKey(
                        name: "FK_usuario_permiso_usuario_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuario",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each row pairs one `comprobante` with one `resumen_sunat` and records an
            // `operacion`. Nothing here stops the same comprobante from appearing in several
            // resúmenes.
            migrationBuilder.CreateTable(
                name: "resumen_sunat_detalle",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    resumen_sunat_id = table.Column<long>(type: "INTEGER", nullable: false),
                    comprobante_id = table.Column<long>(type: "INTEGER", nullable: false),
                    operacion = table.Column<string>(type: "TEXT", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_resumen_sunat_detalle", x => x.id);
                    // A `comprobante` listed in any resumen detail cannot be deleted while that
                    // detail row exists.
                    table.ForeignKey(
                        name: "FK_resumen_sunat_detalle_comprobante_comprobante_id",
                        column: x => x.comprobante_id,
                        principalTable: "comprobante",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // This foreign key is the reason `resumen_sunat` had to be created before this
                    // table.
                    table.ForeignKey(
                        name: "FK_resumen_sunat_detalle_resumen_sunat_resumen_sunat_id",
                        column: x => x.resumen_sunat_id,
                        principalTable: "resumen_sunat",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The index leads with `estado_sunat`, so it serves queries that filter on state and
            // then on `proximo_intento_en`. A filter on `proximo_intento_en` alone cannot use it
            // as a prefix.
            migrationBuilder.CreateIndex(
                name: "ix_resumen_sunat_estado_sunat_proximo_intento_en",
                table: "resumen_sunat",
                columns: new[] { "estado_sunat", "proximo_intento_en" });

            // A second row with an already used `nombre_archivo` is rejected at insert.
            migrationBuilder.CreateIndex(
                name: "ix_resumen_sunat_nombre_archivo",
                table: "resumen_sunat",
                column: "nombre_archivo",
                unique: true);

            // Rows with the same `tipo` and `fecha_generacion` must differ in `correlativo`. For
            // example, 1 and then 2 are accepted, but a second 1 for that pair fails.
            migrationBuilder.CreateIndex(
                name: "ix_resumen_sunat_tipo_fecha_generacion_correlativo",
                table: "resumen_sunat",
                columns: new[] { "tipo", "fecha_generacion", "correlativo" },
                unique: true);

            // This indexes the foreign key column so that lookups from a comprobante to its
            // summary rows, and the `Restrict` checks, avoid a table scan.
            migrationBuilder.CreateIndex(
                name: "ix_resumen_sunat_detalle_comprobante_id",
                table: "resumen_sunat_detalle",
                column: "comprobante_id");

            // This serves loading a resumen's details and the `Restrict` check when a resumen is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "ix_resumen_sunat_detalle_resumen_sunat_id",
                table: "resumen_sunat_detalle",
                column: "resumen_sunat_id");

            // Because `usuario_id` leads, this unique index also covers lookups by user alone, and
            // it blocks granting the same permiso to one user twice.
            migrationBuilder.CreateIndex(
                name: "ix_usuario_permiso_usuario_id_permiso",
                table: "usuario_permiso",
                columns: new[] { "usuario_id", "permiso" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The detail table is dropped first because it references both `resumen_sunat` and
            // `comprobante`.
            migrationBuilder.DropTable(
                name: "resumen_sunat_detalle");

            // `usuario_permiso` depends only on `usuario`, which this migration leaves in place.
            migrationBuilder.DropTable(
                name: "usuario_permiso");

            // `resumen_sunat` is dropped last, once nothing references it any more.
            migrationBuilder.DropTable(
                name: "resumen_sunat");
        }
    }
}
