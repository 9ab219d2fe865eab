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
        // This table has no foreign keys and must be created before asiento_manual_linea, whose
        // foreign key points at it. Reversing the order would leave that link pointing at a table
        // that does not exist yet.
        migrationBuilder.CreateTable(
            name: "asiento_manual",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                fecha = table.Column<global::System.DateOnly>(type: "TEXT", nullable: false),
                glosa = table.Column<string>(type: "TEXT", nullable: false),
                anulado = table.Column<bool>(type: "INTEGER", nullable: false),
                motivo_anulacion = table.Column<long>(type: "INTEGER", nullable: false),
                anulado_en = table.Column<global::System.DateTime>(type: "TEXT", nullable: false),
                creado_en = table.Column<global::System.DateTime>(type: "TEXT", nullable: false),
                pendiente_sync = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table =>
            {
                // With AUTOINCREMENT, SQLite records the highest id issued in sqlite_sequence. A
                // new row always gets an id above any id ever used, even after deletes.
                table.PrimaryKey("PK_asiento_manual", x => x.id);
            });

        // codigo has no format check beyond being non-null. Its uniqueness comes from the index
        // created below. The primary key column uses SQLite AUTOINCREMENT, so ids of deleted
        // accounts are never reused.
        migrationBuilder.CreateTable(
            name: "cuenta_contable",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                codigo = table.Column<string>(type: "TEXT", nullable: false),
                nombre = table.Column<string>(type: "TEXT", nullable: false),
                es_sistema = table.Column<bool>(type: "INTEGER", nullable: false),
                creado_en = table.Column<global::System.DateTime>(type: "TEXT", nullable: false),
                actualizado_en = table.Column<global::System.DateTime>(type: "TEXT", nullable: false),
                pendiente_sync = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_cuenta_contable", x => x.id);
            });

        // The settlement stores its own period bounds, desde and hasta. Nothing here prevents
        // overlapping periods for the same user.
        migrationBuilder.CreateTable(
            name: "liquidacion_comision",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                desde = table.Column<global::System.DateOnly>(type: "TEXT", nullable: false),
                hasta = table.Column<global::System.DateOnly>(type: "TEXT", nullable: false),
                base_comision = table.Column<long>(type: "INTEGER", nullable: false),
                monto = table.Column<long>(type: "INTEGER", nullable: false),
                calculado_en = table.Column<global::System.DateTime>(type: "TEXT", nullable: false),
                regla_id = table.Column<long>(type: "INTEGER", nullable: true),
                anulado = table.Column<bool>(type: "INTEGER", nullable: false),
                venta_id = table.Column<long>(type: "INTEGER", nullable: false),
                creado_en = table.Column<global::System.DateTime>(type: "TEXT", nullable: false),
                anulado_en = table.Column<global::System.DateTime>(type: "TEXT", nullable: false),
                pendiente_sync = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_liquidacion_comision", x => x.id);
                // The usuario table must already exist from an earlier migration. Restrict blocks
                // deleting a user who still has settlements, so the history of those settlements
                // is kept.
                table.ForeignKey(
                    name: "FK_liquidacion_comision_usuario_usuario_id",
                    column: x => x.usuario_id,
                    principalTable: "usuario",
                    principalColumn: "id",
                    onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
            });

        // The three foreign keys require the categoria, producto and usuario tables to exist
        // before this migration runs.
        migrationBuilder.CreateTable(
            name: "regla_comision",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                usuario_id = table.Column<long>(type: "INTEGER", nullable: true),
                producto_id = table.Column<long>(type: "INTEGER", nullable: true),
                categoria_id = table.Column<long>(type: "INTEGER", nullable: true),
                porcentaje_unscaled = table.Column<long>(type: "INTEGER", nullable: false),
                monto_fijo = table.Column<long>(type: "INTEGER", nullable: false),
                activo = table.Column<bool>(type: "INTEGER", nullable: false),
                creado_en = table.Column<global::System.DateTime>(type: "TEXT", nullable: false),
                actualizado_en = table.Column<global::System.DateTime>(type: "TEXT", nullable: false),
                pendiente_sync = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_regla_comision", x => x.id);
                // All three links on regla_comision are nullable. A rule may target any
                // combination of user, product and category, or none of them. Restrict is checked
                // only when a value is set. A referenced category, product or user cannot be
                // deleted while a rule points at it.
                table.ForeignKey(
                    name: "FK_regla_comision_categoria_categoria_id",
                    column: x => x.categoria_id,
                    principalTable: "categoria",
                    principalColumn: "id",
                    onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_regla_comision_producto_producto_id",
                    column: x => x.producto_id,
                    principalTable: "producto",
                    principalColumn: "id",
                    onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_regla_comision_usuario_usuario_id",
                    column: x => x.usuario_id,
                    principalTable: "usuario",
                    principalColumn: "id",
                    onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
            });

        // The line table stores debe and haber as separate integer columns on each row. The table
        // itself does not check that the two sides balance.
        migrationBuilder.CreateTable(
            name: "asiento_manual_linea",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                asiento_manual_id = table.Column<long>(type: "INTEGER", nullable: false),
                glosa = table.Column<string>(type: "TEXT", nullable: false),
                debe = table.Column<long>(type: "INTEGER", nullable: false),
                haber = table.Column<long>(type: "INTEGER", nullable: false),
                creado_en = table.Column<global::System.DateTime>(type: "TEXT", nullable: false),
                actualizado_en = table.Column<global::System.DateTime>(type: "TEXT", nullable: false),
                pendiente_sync = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_asiento_manual_linea", x => x.id);
                // Restrict means an asiento_manual row cannot be deleted while any line still
                // references it. The lines must be removed first, because nothing cascades.
                table.ForeignKey(
                    name: "FK_asiento_manual_linea_asiento_manual_asiento_manual_id",
                    column: x => x.asiento_manual_id,
                    principalTable: "asiento_manual",
                    principalColumn: "id",
                    onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
            });

        // Supports filtering and ordering entries by their accounting date.
        migrationBuilder.CreateIndex(
            name: "ix_asiento_manual_fecha",
            table: "asiento_manual",
            column: "fecha");

        // Each of these single-column indexes matches one foreign key. They keep joins fast and
        // make the Restrict check on parent deletion fast. Without them, that check would scan the
        // whole child table.
        migrationBuilder.CreateIndex(
            name: "ix_asiento_manual_linea_asiento_manual_id",
            table: "asiento_manual_linea",
            column: "asiento_manual_id");

        // Inserting a second account with the same codigo fails. The column uses SQLite's default
        // BINARY collation, so codes that differ only in letter case count as distinct.
        migrationBuilder.CreateIndex(
            name: "ix_cuenta_contable_codigo",
            table: "cuenta_contable",
            column: "codigo",
            unique: true);

        // The index leads with usuario_id, so it also serves lookups and foreign key checks on
        // usuario_id alone. That is why no separate single-column index exists for this table.
        // Queries filtering on desde without usuario_id cannot seek on it.
        migrationBuilder.CreateIndex(
            name: "ix_liquidacion_comision_usuario_id_desde",
            table: "liquidacion_comision",
            columns: new[] { "usuario_id", "desde" });

        // A null categoria_id is still stored in this index. Rules without a category therefore
        // share one index entry value.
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
