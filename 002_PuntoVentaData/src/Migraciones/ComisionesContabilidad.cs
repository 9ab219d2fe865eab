/*
 * Creates, in a single Up step on SQLite, the tables for manual journal entries and their lines, a
 * chart of accounts, commission settlements and commission rules, and then their indexes. Tables
 * are created in dependency order, so asiento_manual exists before asiento_manual_linea references
 * it. The other foreign keys point at usuario, producto and categoria, which must already exist in
 * the database when this runs. Indexes come after every table, once all the columns they cover
 * exist.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace PuntoVenta.Data.Migraciones;

/// <summary>
/// ComisionesContabilidad migración general.
/// </summary>
[global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::PuntoVenta.Data.PuntoVentaDbContext))]
[global::Microsoft.EntityFrameworkCore.Migrations.Migration("20260913064019_ComisionesContabilidad")]
public partial class ComisionesContabilidad : global::Microsoft.EntityFrameworkCore.Migrations.Migration
{
    /// <inheritdoc />
    protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // Entry header with no amounts of its own; debe and haber live in asiento_manual_linea
        // rows. fecha is a DateOnly stored as TEXT in yyyy-MM-dd form, so text order in the fecha
        // index follows date order. anulado is a bool kept as INTEGER 0 or 1, so an entry can be
        // voided while its row stays. No foreign key is declared for usuario_id or creado_por, so
        // their values are not checked against usuario.
        migrationBuilder.CreateTable(
            name: "asiento_manual",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                fecha = table.Column<DateOnly>(type: "TEXT", nullable: false),
                glosa = table.Column<string>(type: "TEXT", nullable: false),
                anulado = table.Column<bool>(type: "INTEGER", nullable: false),
                usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                creado_por = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table =>
            {
                // The Sqlite:Autoincrement annotation on id makes SQLite never reuse the id of a
                // deleted row, so ids stay increasing across deletions.
                table.PrimaryKey("PK_asiento_manual", x => x.id);
            });

        // Account list keyed by a surrogate id, though entry lines refer to an account by its
        // codigo text rather than this id.
        migrationBuilder.CreateTable(
            name: "cuenta_contable",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                codigo = table.Column<string>(type: "TEXT", nullable: false),
                nombre = table.Column<string>(type: "TEXT", nullable: false),
                creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                creado_por = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_cuenta_contable", x => x.id);
            });

        // Settlement for one usuario over the period from desde to hasta. base_ventas, comision
        // and porcentaje_aplicado are all stored as whole INTEGER values. pagada_en is required,
        // while movimiento_financiero_id may be null and has no foreign key here.
        migrationBuilder.CreateTable(
            name: "liquidacion_comision",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                desde = table.Column<DateOnly>(type: "TEXT", nullable: false),
                hasta = table.Column<DateOnly>(type: "TEXT", nullable: false),
                base_ventas = table.Column<long>(type: "INTEGER", nullable: false),
                comision = table.Column<long>(type: "INTEGER", nullable: false),
                porcentaje_aplicado = table.Column<long>(type: "INTEGER", nullable: false),
                pagada_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                movimiento_financiero_id = table.Column<long>(type: "INTEGER", nullable: true),
                anulada = table.Column<bool>(type: "INTEGER", nullable: false),
                registrada_por = table.Column<long>(type: "INTEGER", nullable: false),
                creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                creado_por = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_liquidacion_comision", x => x.id);
                // With Restrict, deleting a usuario that still has settlement rows fails until
                // those rows are removed or repointed.
                table.ForeignKey(
                    name: "FK_liquidacion_comision_usuario_usuario_id",
                    column: x => x.usuario_id,
                    principalTable: "usuario",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Rule whose usuario_id, producto_id and categoria_id are all nullable. A null foreign key
        // skips its check, so a row may name any mix of the three, including none.
        migrationBuilder.CreateTable(
            name: "regla_comision",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                usuario_id = table.Column<long>(type: "INTEGER", nullable: true),
                producto_id = table.Column<long>(type: "INTEGER", nullable: true),
                categoria_id = table.Column<long>(type: "INTEGER", nullable: true),
                porcentaje = table.Column<long>(type: "INTEGER", nullable: false),
                monto_por_unidad = table.Column<long>(type: "INTEGER", nullable: false),
                activa = table.Column<bool>(type: "INTEGER", nullable: false),
                creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                creado_por = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table =>
            {
                // Both porcentaje and monto_por_unidad are required, so a rule that uses only one
                // of them still stores a value for the other. activa stores a bool as INTEGER.
                table.PrimaryKey("PK_regla_comision", x => x.id);
                // Each of the three keys uses Restrict, so a categoria, producto or usuario that a
                // rule points to cannot be deleted while that rule row exists.
                table.ForeignKey(
                    name: "FK_regla_comision_categoria_categoria_id",
                    column: x => x.categoria_id,
                    principalTable: "categoria",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_regla_comision_producto_producto_id",
                    column: x => x.producto_id,
                    principalTable: "producto",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_regla_comision_usuario_usuario_id",
                    column: x => x.usuario_id,
                    principalTable: "usuario",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Created last because its foreign key needs asiento_manual to exist. cuenta_codigo
        // matches cuenta_contable.codigo only by value, since no foreign key ties the two
        // together.
        migrationBuilder.CreateTable(
            name: "asiento_manual_linea",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                asiento_manual_id = table.Column<long>(type: "INTEGER", nullable: false),
                cuenta_codigo = table.Column<string>(type: "TEXT", nullable: false),
                debe = table.Column<long>(type: "INTEGER", nullable: false),
                haber = table.Column<long>(type: "INTEGER", nullable: false),
                creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                creado_por = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_asiento_manual_linea", x => x.id);
                // Restrict blocks deleting an entry header while it still has lines, so the lines
                // must be deleted first.
                table.ForeignKey(
                    name: "FK_asiento_manual_linea_asiento_manual_asiento_manual_id",
                    column: x => x.asiento_manual_id,
                    principalTable: "asiento_manual",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Serves lookups and ranges of entries by fecha.
        migrationBuilder.CreateIndex(
            name: "ix_asiento_manual_fecha",
            table: "asiento_manual",
            column: "fecha");

        // Serves fetching all lines of one entry and checking the Restrict rule when a header is
        // deleted.
        migrationBuilder.CreateIndex(
            name: "ix_asiento_manual_linea_asiento_manual_id",
            table: "asiento_manual_linea",
            column: "asiento_manual_id");

        // Being unique, inserting a second account with an existing codigo fails, so each code
        // maps to exactly one row.
        migrationBuilder.CreateIndex(
            name: "ix_cuenta_contable_codigo",
            table: "cuenta_contable",
            column: "codigo",
            unique: true);

        // Composite index led by usuario_id. It serves queries by usuario alone, which covers the
        // foreign key, and by usuario together with a desde range. For that reason no separate
        // usuario_id index is created for this table.
        migrationBuilder.CreateIndex(
            name: "ix_liquidacion_comision_usuario_id_desde",
            table: "liquidacion_comision",
            columns: new[] { "usuario_id", "desde" });

        // Each rule key column gets its own index, because a query or a Restrict check may filter
        // on any one of them without the others.
        migrationBuilder.CreateIndex(
            name: "ix_regla_comision_categoria_id",
            table: "regla_comision",
            column: "categoria_id");

        migrationBuilder.CreateIndex(
            name: "ix_regla_comision_producto_id",
            table: "regla_comision",
            column: "producto_id");

        migrationBuilder.CreateIndex(
            name: "ix_regla_comision_usuario_id",
            table: "regla_comision",
            column: "usuario_id");
    }
}
