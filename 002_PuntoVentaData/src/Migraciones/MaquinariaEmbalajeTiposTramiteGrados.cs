/*
 * Schema step for an Entity Framework Core model on SQLite. Up adds nullable columns to
 * suscripcion, orden_produccion and expediente, and creates the maquina, operario, tipo_tramite
 * and embalaje_produccion tables with their indexes. It then links orden_produccion to the new
 * maquina and operario tables. Down undoes these changes in reverse dependency order: it removes
 * the links first, then the tables, and last the added columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    public partial class MaquinariaEmbalajeTiposTramiteGrados : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every added column is nullable, so rows already in suscripcion, orden_produccion and
            // expediente stay valid with NULL and need no default value.
            migrationBuilder.AddColumn<string>(
                name: "grado",
                table: "suscripcion",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "seccion",
                table: "suscripcion",
                type: "TEXT",
                nullable: true);

            // The orden_produccion columns are added here, but their foreign keys are added only
            // at the end of Up, once the maquina and operario tables exist.
            migrationBuilder.AddColumn<string>(
                name: "lote_produccion",
                table: "orden_produccion",
                type: "TEXT",
                nullable: true);

            // maquina_id and operario_id are nullable, so an order can exist without a machine or
            // operator, and every existing order starts with none.
            migrationBuilder.AddColumn<long>(
                name: "maquina_id",
                table: "orden_produccion",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "operario_id",
                table: "orden_produccion",
                type: "INTEGER",
                nullable: true);

            // tipo_tramite on expediente is plain TEXT with no foreign key to the tipo_tramite
            // table created below, so nothing checks that its value matches a row there.
            migrationBuilder.AddColumn<string>(
                name: "tipo_tramite",
                table: "expediente",
                type: "TEXT",
                nullable: true);

            // The Sqlite:Autoincrement annotation makes id an AUTOINCREMENT key, so SQLite does
            // not reuse the id of a deleted row. DateOnly and DateTime values are stored as TEXT.
            migrationBuilder.CreateTable(
                name: "maquina",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    nombre = table.Column<string>(type: "TEXT", nullable: false),
                    tipo = table.Column<string>(type: "TEXT", nullable: false),
                    marca = table.Column<string>(type: "TEXT", nullable: true),
                    serie = table.Column<string>(type: "TEXT", nullable: true),
                    capacidad = table.Column<string>(type: "TEXT", nullable: true),
                    estado = table.Column<string>(type: "TEXT", nullable: false),
                    proximo_mantenimiento = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    nota = table.Column<string>(type: "TEXT", nullable: true),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // creado_por has no foreign key in this migration, so any number or NULL is
                    // accepted.
                    table.PrimaryKey("PK_maquina", x => x.id);
                });

            // operario is created before embalaje_produccion because that table's foreign key
            // points at operario.id.
            migrationBuilder.CreateTable(
                name: "operario",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    nombre = table.Column<string>(type: "TEXT", nullable: false),
                    num_doc = table.Column<string>(type: "TEXT", nullable: true),
                    cargo = table.Column<string>(type: "TEXT", nullable: true),
                    telefono = table.Column<string>(type: "TEXT", nullable: true),
                    activo = table.Column<bool>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_operario", x => x.id);
                });

            // bool columns such as activo are stored as INTEGER 0 or 1. plazo_dias and costo are
            // required whole numbers.
            migrationBuilder.CreateTable(
                name: "tipo_tramite",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    nombre = table.Column<string>(type: "TEXT", nullable: false),
                    area_inicial = table.Column<string>(type: "TEXT", nullable: true),
                    plazo_dias = table.Column<int>(type: "INTEGER", nullable: false),
                    costo = table.Column<long>(type: "INTEGER", nullable: false),
                    requisitos = table.Column<string>(type: "TEXT", nullable: true),
                    activo = table.Column<bool>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tipo_tramite", x => x.id);
                });

            // bultos, unidades_por_bulto and unidades are stored as independent required columns,
            // and nothing in the schema ties unidades to the other two.
            migrationBuilder.CreateTable(
                name: "embalaje_produccion",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    orden_produccion_id = table.Column<long>(type: "INTEGER", nullable: false),
                    fecha = table.Column<DateTime>(type: "TEXT", nullable: false),
                    empaque = table.Column<string>(type: "TEXT", nullable: false),
                    bultos = table.Column<int>(type: "INTEGER", nullable: false),
                    unidades_por_bulto = table.Column<long>(type: "INTEGER", nullable: false),
                    unidades = table.Column<long>(type: "INTEGER", nullable: false),
                    operario_id = table.Column<long>(type: "INTEGER", nullable: true),
                    nota = table.Column<string>(type: "TEXT", nullable: true),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // usuario_id is required but gets no foreign key here, unlike operario_id and
                    // orden_produccion_id.
                    table.PrimaryKey("PK_embalaje_produccion", x => x.id);
                    // With Restrict, deleting an operario still referenced by a packing row fails
                    // instead of cascading. operario_id may be NULL for rows with no operator.
                    table.ForeignKey(
                        name: "FK_embalaje_produccion_operario_operario_id",
                        column: x => x.operario_id,
                        principalTable: "operario",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // orden_produccion_id is NOT NULL, so every packing row must point at an
                    // existing order, and that order cannot be deleted while packing rows
                    // reference it.
                    table.ForeignKey(
                        name: "FK_embalaje_produccion_orden_produccion_orden_produccion_id",
                        column: x => x.orden_produccion_id,
                        principalTable: "orden_produccion",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // These indexes cover the new orden_produccion foreign key columns so lookups and the
            // Restrict checks do not scan the whole table.
            migrationBuilder.CreateIndex(
                name: "ix_orden_produccion_maquina_id",
                table: "orden_produccion",
                column: "maquina_id");

            migrationBuilder.CreateIndex(
                name: "ix_orden_produccion_operario_id",
                table: "orden_produccion",
                column: "operario_id");

            migrationBuilder.CreateIndex(
                name: "ix_embalaje_produccion_operario_id",
                table: "embalaje_produccion",
                column: "operario_id");

            migrationBuilder.CreateIndex(
                name: "ix_embalaje_produccion_orden_produccion_id",
                table: "embalaje_produccion",
                column: "orden_produccion_id");

            // The unique index makes a second maquina with the same nombre fail on insert. On
            // SQLite the comparison is case-sensitive by default, so "Prensa" and "prensa" are
            // both accepted.
            migrationBuilder.CreateIndex(
                name: "ix_maquina_nombre",
                table: "maquina",
                column: "nombre",
                unique: true);

            // Same rule for tipo_tramite: nombre must be unique across all rows, including
            // inactive ones.
            migrationBuilder.CreateIndex(
                name: "ix_tipo_tramite_nombre",
                table: "tipo_tramite",
                column: "nombre",
                unique: true);

            // SQLite cannot add a constraint to an existing table with ALTER TABLE, so the EF Core
            // SQLite provider rebuilds orden_produccion to apply these two foreign keys. This must
            // come after maquina and operario are created.
            migrationBuilder.AddForeignKey(
                name: "FK_orden_produccion_maquina_maquina_id",
                table: "orden_produccion",
                column: "maquina_id",
                principalTable: "maquina",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            // Restrict means an operario assigned to any order cannot be deleted until the order's
            // operario_id is cleared.
            migrationBuilder.AddForeignKey(
                name: "FK_orden_produccion_operario_operario_id",
                table: "orden_produccion",
                column: "operario_id",
                principalTable: "operario",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign keys from orden_produccion are dropped first, because maquina and
            // operario cannot be dropped while another table still references them.
            migrationBuilder.DropForeignKey(
                name: "FK_orden_produccion_maquina_maquina_id",
                table: "orden_produccion");

            migrationBuilder.DropForeignKey(
                name: "FK_orden_produccion_operario_operario_id",
                table: "orden_produccion");

            // embalaje_produccion goes before operario because its own foreign key still
            // references operario. Dropping the table also removes its two indexes.
            migrationBuilder.DropTable(
                name: "embalaje_produccion");

            migrationBuilder.DropTable(
                name: "maquina");

            migrationBuilder.DropTable(
                name: "tipo_tramite");

            // Dropping operario last among the tables is safe only because both referencing
            // foreign keys are already gone.
            migrationBuilder.DropTable(
                name: "operario");

            // The orden_produccion indexes are removed before their columns, since a column still
            // covered by an index cannot be dropped.
            migrationBuilder.DropIndex(
                name: "ix_orden_produccion_maquina_id",
                table: "orden_produccion");

            migrationBuilder.DropIndex(
                name: "ix_orden_produccion_operario_id",
                table: "orden_produccion");

            // Dropping these columns discards any grado and seccion values recorded after Up ran.
            // Rolling back loses that data.
            migrationBuilder.DropColumn(
                name: "grado",
                table: "suscripcion");

            migrationBuilder.DropColumn(
                name: "seccion",
                table: "suscripcion");

            migrationBuilder.DropColumn(
                name: "lote_produccion",
                table: "orden_produccion");

            migrationBuilder.DropColumn(
                name: "maquina_id",
                table: "orden_produccion");

            migrationBuilder.DropColumn(
                name: "operario_id",
                table: "orden_produccion");

            // This reverses the first part of Up, and after it the schema again matches the state
            // before this migration.
            migrationBuilder.DropColumn(
                name: "tipo_tramite",
                table: "expediente");
        }
    }
}
