/*
 * An Entity Framework Core migration that adds purchase orders and technical service orders to a
 * SQLite database. Up creates five tables in dependency order: each parent table is created before
 * any table whose foreign key points at it. After the tables it adds indexes on status, number and
 * foreign key columns. Down drops the same five tables, child tables first. Every foreign key here
 * uses Restrict, so a referenced row cannot be deleted while rows still point at it. The
 * proveedor, usuario and producto tables must already exist when Up runs.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace PuntoVenta.Data.Migraciones;

public partial class OrdenesCompraServicioTecnico : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Purchase order header. The Sqlite:Autoincrement annotation emits AUTOINCREMENT, so
        // SQLite never reuses the id of a deleted row. DateOnly values are stored as TEXT. Money
        // amounts such as total are whole numbers in INTEGER columns. compra_id and usuario_id are
        // plain columns with no foreign key in this migration, so the database does not check that
        // they point at existing rows.
        migrationBuilder.CreateTable(
            name: "orden_compra",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                numero = table.Column<long>(type: "INTEGER", nullable: false),
                proveedor_id = table.Column<long>(type: "INTEGER", nullable: false),
                fecha = table.Column<DateOnly>(type: "TEXT", nullable: false),
                fecha_entrega = table.Column<DateOnly>(type: "TEXT", nullable: true),
                condicion_pago = table.Column<string>(type: "TEXT", nullable: true),
                nota = table.Column<string>(type: "TEXT", nullable: true),
                estado = table.Column<string>(type: "TEXT", nullable: false),
                total = table.Column<long>(type: "INTEGER", nullable: false),
                compra_id = table.Column<long>(type: "INTEGER", nullable: true),
                usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                creado_por = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_orden_compra", x => x.id);
                // With Restrict, deleting a proveedor row fails while any orden_compra row still
                // references it.
                table.ForeignKey(
                    name: "FK_orden_compra_proveedor_proveedor_id",
                    column: x => x.proveedor_id,
                    principalTable: "proveedor",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Service order header. The client's document and name are stored on the row itself, so a
        // row stays complete when cliente_id is null. It also holds the device details, the
        // reported fault, the diagnosis, timestamps, amounts, the warranty days and the status
        // text.
        migrationBuilder.CreateTable(
            name: "orden_servicio",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                numero = table.Column<long>(type: "INTEGER", nullable: false),
                cliente_id = table.Column<long>(type: "INTEGER", nullable: true),
                cliente_tipo_doc = table.Column<string>(type: "TEXT", nullable: false),
                cliente_num_doc = table.Column<string>(type: "TEXT", nullable: true),
                cliente_nombre = table.Column<string>(type: "TEXT", nullable: false),
                telefono = table.Column<string>(type: "TEXT", nullable: true),
                equipo = table.Column<string>(type: "TEXT", nullable: false),
                marca = table.Column<string>(type: "TEXT", nullable: true),
                modelo = table.Column<string>(type: "TEXT", nullable: true),
                numero_serie = table.Column<string>(type: "TEXT", nullable: true),
                accesorios = table.Column<string>(type: "TEXT", nullable: true),
                falla_reportada = table.Column<string>(type: "TEXT", nullable: false),
                diagnostico = table.Column<string>(type: "TEXT", nullable: true),
                trabajo_realizado = table.Column<string>(type: "TEXT", nullable: true),
                recibido_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                fecha_prometida = table.Column<DateOnly>(type: "TEXT", nullable: true),
                entregado_en = table.Column<DateTime>(type: "TEXT", nullable: true),
                tecnico_id = table.Column<long>(type: "INTEGER", nullable: true),
                costo_estimado = table.Column<long>(type: "INTEGER", nullable: false),
                total = table.Column<long>(type: "INTEGER", nullable: false),
                dias_garantia = table.Column<int>(type: "INTEGER", nullable: false),
                estado = table.Column<string>(type: "TEXT", nullable: false),
                venta_id = table.Column<long>(type: "INTEGER", nullable: true),
                usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                creado_por = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_orden_servicio", x => x.id);
                // tecnico_id is nullable, and SQLite does not check a null foreign key, so an
                // order can exist with no technician assigned. A non-null value must match an
                // existing usuario id.
                table.ForeignKey(
                    name: "FK_orden_servicio_usuario_tecnico_id",
                    column: x => x.tecnico_id,
                    principalTable: "usuario",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Purchase order lines. This table is created after orden_compra and producto exist,
        // because its two foreign keys reference them. cantidad, costo_unitario and importe are
        // all whole-number INTEGER columns.
        migrationBuilder.CreateTable(
            name: "orden_compra_detalle",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                orden_compra_id = table.Column<long>(type: "INTEGER", nullable: false),
                producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                cantidad = table.Column<long>(type: "INTEGER", nullable: false),
                costo_unitario = table.Column<long>(type: "INTEGER", nullable: false),
                importe = table.Column<long>(type: "INTEGER", nullable: false),
                descripcion = table.Column<string>(type: "TEXT", nullable: false),
                creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                creado_por = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_orden_compra_detalle", x => x.id);
                // Restrict here means an orden_compra row cannot be deleted until its detail rows
                // are removed first.
                table.ForeignKey(
                    name: "FK_orden_compra_detalle_orden_compra_orden_compra_id",
                    column: x => x.orden_compra_id,
                    principalTable: "orden_compra",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
                // A product referenced by any purchase order line cannot be deleted while that
                // line exists.
                table.ForeignKey(
                    name: "FK_orden_compra_detalle_producto_producto_id",
                    column: x => x.producto_id,
                    principalTable: "producto",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Service order lines. producto_id is nullable and has no foreign key, so a line can carry
        // only its required descripcion without naming a product.
        migrationBuilder.CreateTable(
            name: "orden_servicio_detalle",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                orden_servicio_id = table.Column<long>(type: "INTEGER", nullable: false),
                producto_id = table.Column<long>(type: "INTEGER", nullable: true),
                descripcion = table.Column<string>(type: "TEXT", nullable: false),
                cantidad = table.Column<long>(type: "INTEGER", nullable: false),
                precio_unitario = table.Column<long>(type: "INTEGER", nullable: false),
                importe = table.Column<long>(type: "INTEGER", nullable: false),
                creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                creado_por = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_orden_servicio_detalle", x => x.id);
                // Detail rows block deletion of their orden_servicio row, the same way purchase
                // order lines block their header.
                table.ForeignKey(
                    name: "FK_orden_servicio_detalle_orden_servicio_orden_servicio_id",
                    column: x => x.orden_servicio_id,
                    principalTable: "orden_servicio",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Service order events. Each row records a status, a timestamp, an optional comment and
        // the acting user against one service order. Both foreign keys are required columns.
        migrationBuilder.CreateTable(
            name: "orden_servicio_evento",
            columns: table => new
            {
                id = table.Column<long>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                orden_servicio_id = table.Column<long>(type: "INTEGER", nullable: false),
                fecha = table.Column<DateTime>(type: "TEXT", nullable: false),
                estado = table.Column<string>(type: "TEXT", nullable: false),
                comentario = table.Column<string>(type: "TEXT", nullable: true),
                usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                creado_por = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_orden_servicio_evento", x => x.id);
                // Events must be deleted before their service order can be deleted.
                table.ForeignKey(
                    name: "FK_orden_servicio_evento_orden_servicio_orden_servicio_id",
                    column: x => x.orden_servicio_id,
                    principalTable: "orden_servicio",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
                // A usuario row referenced by any event cannot be deleted.
                table.ForeignKey(
                    name: "FK_orden_servicio_evento_usuario_usuario_id",
                    column: x => x.usuario_id,
                    principalTable: "usuario",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Composite index with estado first. It serves filters on estado alone or on estado plus a
        // fecha range, but not filters on fecha alone.
        migrationBuilder.CreateIndex(
            name: "ix_orden_compra_estado_fecha",
            table: "orden_compra",
            columns: new[] { "estado", "fecha" });

        // Unique index, so inserting or updating a purchase order to a numero already in use fails
        // with a constraint error.
        migrationBuilder.CreateIndex(
            name: "ix_orden_compra_numero",
            table: "orden_compra",
            column: "numero",
            unique: true);

        // SQLite does not index foreign key columns on its own. This index speeds lookups by
        // supplier and the Restrict check when a proveedor row is deleted.
        migrationBuilder.CreateIndex(
            name: "ix_orden_compra_proveedor_id",
            table: "orden_compra",
            column: "proveedor_id");

        // Speeds loading one order's lines and the Restrict check when an orden_compra row is
        // deleted.
        migrationBuilder.CreateIndex(
            name: "ix_orden_compra_detalle_orden_compra_id",
            table: "orden_compra_detalle",
            column: "orden_compra_id");

        // Supports finding purchase order lines by product and checking Restrict on producto
        // deletes.
        migrationBuilder.CreateIndex(
            name: "ix_orden_compra_detalle_producto_id",
            table: "orden_compra_detalle",
            column: "producto_id");

        // Single-column index on estado, for listing service orders by status.
        migrationBuilder.CreateIndex(
            name: "ix_orden_servicio_estado",
            table: "orden_servicio",
            column: "estado");

        // Unique index on numero: a second service order with the same number is rejected.
        migrationBuilder.CreateIndex(
            name: "ix_orden_servicio_numero",
            table: "orden_servicio",
            column: "numero",
            unique: true);

        // Supports filtering service orders by technician and the Restrict check on usuario
        // deletes.
        migrationBuilder.CreateIndex(
            name: "ix_orden_servicio_tecnico_id",
            table: "orden_servicio",
            column: "tecnico_id");

        // Speeds loading a service order's lines.
        migrationBuilder.CreateIndex(
            name: "ix_orden_servicio_detalle_orden_servicio_id",
            table: "orden_servicio_detalle",
            column: "orden_servicio_id");

        // Speeds reading the event history of one service order.
        migrationBuilder.CreateIndex(
            name: "ix_orden_servicio_evento_orden_servicio_id",
            table: "orden_servicio_evento",
            column: "orden_servicio_id");

        // Supports the Restrict check when a usuario row is deleted, and lookups of events by
        // user.
        migrationBuilder.CreateIndex(
            name: "ix_orden_servicio_evento_usuario_id",
            table: "orden_servicio_evento",
            column: "usuario_id");
    }

    /// <summary>
    /// Reverses Up. The indexes are not dropped one by one, because SQLite removes a table's
    /// indexes when the table is dropped.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The three child tables go first, so no remaining foreign key still references a table
        // that is about to be dropped.
        migrationBuilder.DropTable(name: "orden_compra_detalle");
        migrationBuilder.DropTable(name: "orden_servicio_detalle");
        migrationBuilder.DropTable(name: "orden_servicio_evento");
        // The parent tables are dropped last, once nothing references them any longer.
        migrationBuilder.DropTable(name: "orden_compra");
        migrationBuilder.DropTable(name: "orden_servicio");
    }
}
