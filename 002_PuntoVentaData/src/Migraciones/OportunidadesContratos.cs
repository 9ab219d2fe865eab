/*
 * Defines an Entity Framework Core migration that adds contracts, sales opportunities and
 * opportunity activities to a SQLite database, with their keys, references and indexes. Up creates
 * the three tables and then indexes them. Down drops the same three tables in an order that takes
 * each child table away before the table it points to.
 */
namespace PuntoVenta.Data.Migraciones;

using Microsoft.EntityFrameworkCore.Migrations;

public partial class OportunidadesContratos : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Contracts: each contract row keeps a client name even when cliente_id is null. Dates are
        // declared as DateOnly or DateTime but stored as TEXT, flags as INTEGER 0 or 1, and monto
        // as a whole-number INTEGER. The Autoincrement annotation makes SQLite use AUTOINCREMENT,
        // so ids of deleted rows are not handed out again.
        migrationBuilder.CreateTable(
            name: "contrato",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                numero = table.Column<long>(type: "INTEGER", nullable: false),
                cliente_id = table.Column<long>(type: "INTEGER", nullable: true),
                cliente_num_doc = table.Column<string>(type: "TEXT", nullable: true),
                cliente_nombre = table.Column<string>(type: "TEXT", nullable: false),
                objeto = table.Column<string>(type: "TEXT", nullable: false),
                fecha_firma = table.Column<DateOnly>(type: "TEXT", nullable: false),
                fecha_inicio = table.Column<DateOnly>(type: "TEXT", nullable: false),
                fecha_fin = table.Column<DateOnly>(type: "TEXT", nullable: true),
                monto = table.Column<long>(type: "INTEGER", nullable: false),
                periodicidad = table.Column<string>(type: "TEXT", nullable: false),
                condiciones = table.Column<string>(type: "TEXT", nullable: true),
                garantia = table.Column<string>(type: "TEXT", nullable: true),
                dias_aviso = table.Column<int>(type: "INTEGER", nullable: false),
                renovacion_automatica = table.Column<bool>(type: "INTEGER", nullable: false),
                ruta_archivo = table.Column<string>(type: "TEXT", nullable: true),
                estado = table.Column<string>(type: "TEXT", nullable: false),
                fecha_resolucion = table.Column<DateOnly>(type: "TEXT", nullable: true),
                motivo_resolucion = table.Column<string>(type: "TEXT", nullable: true),
                oportunidad_id = table.Column<long>(type: "INTEGER", nullable: true),
                usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                creado_por = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_contrato", x => x.id);
                // Restrict means a client row cannot be deleted while any contract still points to
                // it. A null cliente_id is allowed and is not checked against cliente.
                table.ForeignKey(
                    name: "FK_contrato_cliente_cliente_id",
                    column: x => x.cliente_id,
                    principalTable: "cliente",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Opportunities use the same column layout as contracts for numero, the client link and
        // the audit columns. Stage and probability are required values, while closing date, origin
        // and loss reason are optional.
        migrationBuilder.CreateTable(
            name: "oportunidad_venta",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                numero = table.Column<long>(type: "INTEGER", nullable: false),
                fecha = table.Column<DateOnly>(type: "TEXT", nullable: false),
                cliente_id = table.Column<long>(type: "INTEGER", nullable: true),
                cliente_nombre = table.Column<string>(type: "TEXT", nullable: false),
                contacto = table.Column<string>(type: "TEXT", nullable: true),
                telefono = table.Column<string>(type: "TEXT", nullable: true),
                titulo = table.Column<string>(type: "TEXT", nullable: false),
                descripcion = table.Column<string>(type: "TEXT", nullable: true),
                etapa = table.Column<string>(type: "TEXT", nullable: false),
                monto_estimado = table.Column<long>(type: "INTEGER", nullable: false),
                probabilidad = table.Column<int>(type: "INTEGER", nullable: false),
                fecha_cierre_estimada = table.Column<DateOnly>(type: "TEXT", nullable: true),
                fecha_cierre = table.Column<DateOnly>(type: "TEXT", nullable: true),
                origen = table.Column<string>(type: "TEXT", nullable: true),
                motivo_perdida = table.Column<string>(type: "TEXT", nullable: true),
                cotizacion_id = table.Column<long>(type: "INTEGER", nullable: true),
                responsable_id = table.Column<long>(type: "INTEGER", nullable: false),
                creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                creado_por = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_oportunidad_venta", x => x.id);
                table.ForeignKey(
                    name: "FK_oportunidad_venta_cliente_cliente_id",
                    column: x => x.cliente_id,
                    principalTable: "cliente",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
                // responsable_id is not nullable, so every opportunity must point to an existing
                // usuario row. Restrict blocks deleting that user while the opportunity remains.
                table.ForeignKey(
                    name: "FK_oportunidad_venta_usuario_responsable_id",
                    column: x => x.responsable_id,
                    principalTable: "usuario",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Activities are the only table whose parent reference is required. It is created after
        // oportunidad_venta, so the table it references already exists when the reference is
        // declared.
        migrationBuilder.CreateTable(
            name: "actividad_oportunidad",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                oportunidad_id = table.Column<long>(type: "INTEGER", nullable: false),
                fecha = table.Column<DateTime>(type: "TEXT", nullable: false),
                tipo = table.Column<string>(type: "TEXT", nullable: false),
                nota = table.Column<string>(type: "TEXT", nullable: false),
                proxima_accion = table.Column<DateOnly>(type: "TEXT", nullable: true),
                usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                creado_por = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_actividad_oportunidad", x => x.id);
                // Restrict means an opportunity that still has activities cannot be deleted. Its
                // activities must be removed first.
                table.ForeignKey(
                    name: "FK_actividad_oportunidad_oportunidad_venta_oportunidad_id",
                    column: x => x.oportunidad_id,
                    principalTable: "oportunidad_venta",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
            });

        // SQLite does not index foreign-key columns on its own. This index and the other
        // non-unique ones on reference columns speed up joins, and they also speed up the check
        // Restrict runs when a parent row is deleted.
        migrationBuilder.CreateIndex(
            name: "ix_actividad_oportunidad_oportunidad_id",
            table: "actividad_oportunidad",
            column: "oportunidad_id");

        migrationBuilder.CreateIndex(
            name: "ix_contrato_cliente_id",
            table: "contrato",
            column: "cliente_id");

        // A unique index means inserting a second contract with an existing numero fails.
        // Uniqueness is scoped to the contrato table, so a contract and an opportunity may share a
        // number.
        migrationBuilder.CreateIndex(
            name: "ix_contrato_numero",
            table: "contrato",
            column: "numero",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "ix_oportunidad_venta_cliente_id",
            table: "oportunidad_venta",
            column: "cliente_id");

        // The index on etapa serves queries that filter or group opportunities by stage. It is not
        // unique, so any number of rows can share a stage.
        migrationBuilder.CreateIndex(
            name: "ix_oportunidad_venta_etapa",
            table: "oportunidad_venta",
            column: "etapa");

        // Opportunity numbers are unique within oportunidad_venta, in the same way as contract
        // numbers.
        migrationBuilder.CreateIndex(
            name: "ix_oportunidad_venta_numero",
            table: "oportunidad_venta",
            column: "numero",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "ix_oportunidad_venta_responsable_id",
            table: "oportunidad_venta",
            column: "responsable_id");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // actividad_oportunidad goes first. With foreign keys enforced, SQLite deletes a table's
        // rows before dropping it, and Restrict would reject that delete on oportunidad_venta
        // while activity rows still referenced it.
        migrationBuilder.DropTable(
            name: "actividad_oportunidad");

        migrationBuilder.DropTable(
            name: "contrato");

        // oportunidad_venta is dropped last, after the table that referenced it is gone. Contracts
        // reference only cliente, so their drop does not depend on this order.
        migrationBuilder.DropTable(
            name: "oportunidad_venta");
    }
}
