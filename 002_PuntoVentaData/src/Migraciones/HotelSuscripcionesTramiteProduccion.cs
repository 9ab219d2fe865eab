/*
 * Creates twelve SQLite tables and drops them again on rollback, in four groups: expediente with
 * expediente_movimiento; habitacion with estadia and estadia_consumo; plan_suscripcion with
 * suscripcion and suscripcion_cobro; and receta with receta_insumo, orden_produccion and
 * orden_produccion_insumo. Up creates each principal table before any table whose foreign key
 * points at it, then adds all indexes once every table exists. Down drops the same twelve tables
 * in the opposite order, dependents first. Foreign keys also point at producto, usuario and
 * cliente, which this migration neither creates nor drops. Every table carries the audit columns
 * creado_en, actualizado_en and creado_por.
 */
namespace PuntoVenta.Data.Migraciones
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    public partial class HotelSuscripcionesTramiteProduccion : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // expediente has no foreign keys, so it can be created first and then referenced by
            // expediente_movimiento later in Up. Its id carries the Sqlite:Autoincrement
            // annotation, which makes SQLite emit AUTOINCREMENT, so ids of deleted rows are not
            // handed out again. Every id in this migration has the same annotation. Its usuario_id
            // is a non-null column with no foreign key, so the database does not check it against
            // usuario. The SQLite provider stores DateTime and DateOnly columns as TEXT and
            // booleans as INTEGER 0 or 1.
            migrationBuilder.CreateTable(
                name: "expediente",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    anio = table.Column<int>(type: "INTEGER", nullable: false),
                    numero = table.Column<long>(type: "INTEGER", nullable: false),
                    fecha = table.Column<DateTime>(type: "TEXT", nullable: false),
                    tipo_documento = table.Column<string>(type: "TEXT", nullable: false),
                    numero_documento = table.Column<string>(type: "TEXT", nullable: true),
                    remitente_tipo_doc = table.Column<string>(type: "TEXT", nullable: false),
                    remitente_num_doc = table.Column<string>(type: "TEXT", nullable: true),
                    remitente_nombre = table.Column<string>(type: "TEXT", nullable: false),
                    remitente_telefono = table.Column<string>(type: "TEXT", nullable: true),
                    remitente_correo = table.Column<string>(type: "TEXT", nullable: true),
                    asunto = table.Column<string>(type: "TEXT", nullable: false),
                    folios = table.Column<int>(type: "INTEGER", nullable: true),
                    prioridad = table.Column<string>(type: "TEXT", nullable: false),
                    fecha_limite = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    area_actual = table.Column<string>(type: "TEXT", nullable: false),
                    estado = table.Column<string>(type: "TEXT", nullable: false),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // Only the primary key is declared here. The uniqueness of anio plus numero,
                    // and the lookup by estado and area_actual, come from indexes added at the end
                    // of Up.
                    table.PrimaryKey("PK_expediente", x => x.id);
                });

            // habitacion also has no foreign keys, and estadia references it, so it has to be
            // created before estadia. tarifa_noche, like every amount in this migration, is a
            // 64-bit INTEGER rather than a decimal, so the schema records no fractional scale.
            migrationBuilder.CreateTable(
                name: "habitacion",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    numero = table.Column<string>(type: "TEXT", nullable: false),
                    tipo = table.Column<string>(type: "TEXT", nullable: false),
                    piso = table.Column<int>(type: "INTEGER", nullable: false),
                    capacidad = table.Column<int>(type: "INTEGER", nullable: false),
                    tarifa_noche = table.Column<long>(type: "INTEGER", nullable: false),
                    estado = table.Column<string>(type: "TEXT", nullable: false),
                    descripcion = table.Column<string>(type: "TEXT", nullable: true),
                    activa = table.Column<bool>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // numero is TEXT, not the key, but ix_habitacion_numero makes it unique, so
                    // two rooms cannot share a value.
                    table.PrimaryKey("PK_habitacion", x => x.id);
                });

            // plan_suscripcion has no foreign keys and is the principal for suscripcion.plan_id,
            // so it is created before suscripcion.
            migrationBuilder.CreateTable(
                name: "plan_suscripcion",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    nombre = table.Column<string>(type: "TEXT", nullable: false),
                    descripcion = table.Column<string>(type: "TEXT", nullable: true),
                    periodicidad = table.Column<string>(type: "TEXT", nullable: false),
                    precio = table.Column<long>(type: "INTEGER", nullable: false),
                    activo = table.Column<bool>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // activo is a non-null INTEGER flag with no default declared, so any insert
                    // that omits it is rejected.
                    table.PrimaryKey("PK_plan_suscripcion", x => x.id);
                });

            // receta points at producto, which this migration does not create. receta must exist
            // before orden_produccion and receta_insumo, because both declare foreign keys to it.
            migrationBuilder.CreateTable(
                name: "receta",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    nombre = table.Column<string>(type: "TEXT", nullable: false),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                    rendimiento = table.Column<long>(type: "INTEGER", nullable: false),
                    instrucciones = table.Column<string>(type: "TEXT", nullable: true),
                    activa = table.Column<bool>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_receta", x => x.id);
                    // Restrict means a producto row that some receta still points at cannot be
                    // deleted; the receta must be removed or repointed first. Every foreign key in
                    // this migration uses Restrict, and none cascades.
                    table.ForeignKey(
                        name: "FK_receta_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // expediente_movimiento is created after expediente. Both of its foreign key columns
            // are non-null, so every movement must name an existing expediente and an existing
            // usuario.
            migrationBuilder.CreateTable(
                name: "expediente_movimiento",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    expediente_id = table.Column<long>(type: "INTEGER", nullable: false),
                    fecha = table.Column<DateTime>(type: "TEXT", nullable: false),
                    area_origen = table.Column<string>(type: "TEXT", nullable: false),
                    area_destino = table.Column<string>(type: "TEXT", nullable: false),
                    estado = table.Column<string>(type: "TEXT", nullable: false),
                    comentario = table.Column<string>(type: "TEXT", nullable: true),
                    adjunto = table.Column<string>(type: "TEXT", nullable: true),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_expediente_movimiento", x => x.id);
                    // With Restrict, an expediente that has movements cannot be deleted. Its
                    // expediente_movimiento rows have to be removed first.
                    table.ForeignKey(
                        name: "FK_expediente_movimiento_expediente_expediente_id",
                        column: x => x.expediente_id,
                        principalTable: "expediente",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // This is the only usuario_id in the migration declared as a foreign key. The
                    // usuario_id columns on expediente, estadia, suscripcion and orden_produccion
                    // have no constraint.
                    table.ForeignKey(
                        name: "FK_expediente_movimiento_usuario_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuario",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // estadia is created after habitacion. It keeps its own tarifa_noche, separate from
            // habitacion.tarifa_noche, so changing a room's rate does not change stored estadia
            // rows at the database level. The planned dates are non-null DateOnly values, while
            // ingreso_en and salida_en are nullable DateTime values.
            migrationBuilder.CreateTable(
                name: "estadia",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    numero = table.Column<long>(type: "INTEGER", nullable: false),
                    habitacion_id = table.Column<long>(type: "INTEGER", nullable: false),
                    huesped_tipo_doc = table.Column<string>(type: "TEXT", nullable: false),
                    huesped_num_doc = table.Column<string>(type: "TEXT", nullable: false),
                    huesped_nombre = table.Column<string>(type: "TEXT", nullable: false),
                    telefono = table.Column<string>(type: "TEXT", nullable: true),
                    procedencia = table.Column<string>(type: "TEXT", nullable: true),
                    personas = table.Column<int>(type: "INTEGER", nullable: false),
                    fecha_ingreso_prevista = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    fecha_salida_prevista = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ingreso_en = table.Column<DateTime>(type: "TEXT", nullable: true),
                    salida_en = table.Column<DateTime>(type: "TEXT", nullable: true),
                    tarifa_noche = table.Column<long>(type: "INTEGER", nullable: false),
                    observacion = table.Column<string>(type: "TEXT", nullable: true),
                    estado = table.Column<string>(type: "TEXT", nullable: false),
                    noches_cobradas = table.Column<int>(type: "INTEGER", nullable: false),
                    salida_al_cobrar = table.Column<bool>(type: "INTEGER", nullable: false),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // numero is unique through ix_estadia_numero, independently of id.
                    table.PrimaryKey("PK_estadia", x => x.id);
                    // habitacion_id has no single-column index of its own.
                    // ix_estadia_habitacion_id_estado leads with habitacion_id, so it also serves
                    // lookups by room alone, including the check this Restrict key needs when a
                    // habitacion row is deleted.
                    table.ForeignKey(
                        name: "FK_estadia_habitacion_habitacion_id",
                        column: x => x.habitacion_id,
                        principalTable: "habitacion",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // suscripcion is created after plan_suscripcion, and it also points at cliente. Its
            // precio is stored per row, apart from plan_suscripcion.precio, so a later change to a
            // plan's price leaves existing rows untouched unless code updates them.
            migrationBuilder.CreateTable(
                name: "suscripcion",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    cliente_id = table.Column<long>(type: "INTEGER", nullable: false),
                    plan_id = table.Column<long>(type: "INTEGER", nullable: false),
                    fecha_inicio = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    proximo_cobro = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    precio = table.Column<long>(type: "INTEGER", nullable: false),
                    referencia = table.Column<string>(type: "TEXT", nullable: true),
                    nota = table.Column<string>(type: "TEXT", nullable: true),
                    estado = table.Column<string>(type: "TEXT", nullable: false),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_suscripcion", x => x.id);
                    // Restrict on cliente_id stops a cliente that still has subscriptions from
                    // being deleted.
                    table.ForeignKey(
                        name: "FK_suscripcion_cliente_cliente_id",
                        column: x => x.cliente_id,
                        principalTable: "cliente",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // plan_id points at plan_suscripcion. The constraint name joins the dependent
                    // table, the principal table and the column.
                    table.ForeignKey(
                        name: "FK_suscripcion_plan_suscripcion_plan_id",
                        column: x => x.plan_id,
                        principalTable: "plan_suscripcion",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // orden_produccion is created after receta. It holds both receta_id and producto_id,
            // while receta has its own producto_id. No constraint ties the two, so the database
            // accepts an order whose producto_id differs from its receta's. costo_total and
            // costo_unitario are separate columns with no check between them. For example,
            // costo_total 1200 with cantidad_producida 10 may be stored next to costo_unitario
            // 120, but the schema would accept any other value.
            migrationBuilder.CreateTable(
                name: "orden_produccion",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    numero = table.Column<long>(type: "INTEGER", nullable: false),
                    receta_id = table.Column<long>(type: "INTEGER", nullable: false),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                    cantidad_planificada = table.Column<long>(type: "INTEGER", nullable: false),
                    cantidad_producida = table.Column<long>(type: "INTEGER", nullable: false),
                    fecha = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    estado = table.Column<string>(type: "TEXT", nullable: false),
                    terminada_en = table.Column<DateTime>(type: "TEXT", nullable: true),
                    costo_total = table.Column<long>(type: "INTEGER", nullable: false),
                    costo_unitario = table.Column<long>(type: "INTEGER", nullable: false),
                    nota = table.Column<string>(type: "TEXT", nullable: true),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_orden_produccion", x => x.id);
                    // Restrict on producto_id stops a producto that orders still use from being
                    // deleted. ix_orden_produccion_producto_id indexes this column.
                    table.ForeignKey(
                        name: "FK_orden_produccion_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // A receta with production orders cannot be deleted. Down therefore drops
                    // orden_produccion before receta.
                    table.ForeignKey(
                        name: "FK_orden_produccion_receta_receta_id",
                        column: x => x.receta_id,
                        principalTable: "receta",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // receta_insumo links a receta to a producto with a cantidad and is created after
            // receta. No unique index covers receta_id plus producto_id, so the same producto can
            // appear more than once in one receta.
            migrationBuilder.CreateTable(
                name: "receta_insumo",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    receta_id = table.Column<long>(type: "INTEGER", nullable: false),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                    cantidad = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_receta_insumo", x => x.id);
                    table.ForeignKey(
                        name: "FK_receta_insumo_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // Because of this Restrict key, a receta that has rows here cannot be deleted
                    // until those rows are gone.
                    table.ForeignKey(
                        name: "FK_receta_insumo_receta_receta_id",
                        column: x => x.receta_id,
                        principalTable: "receta",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // estadia_consumo is created after estadia. Only estadia_id is a foreign key;
            // producto_id and venta_id are plain columns. Because venta_id is nullable, a
            // consumption can exist with no linked venta. importe is stored alongside cantidad and
            // precio_unitario and nothing here computes it, so for cantidad 3 and precio_unitario
            // 50 the writer must supply 150 itself.
            migrationBuilder.CreateTable(
                name: "estadia_consumo",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    estadia_id = table.Column<long>(type: "INTEGER", nullable: false),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                    descripcion = table.Column<string>(type: "TEXT", nullable: false),
                    cantidad = table.Column<long>(type: "INTEGER", nullable: false),
                    precio_unitario = table.Column<long>(type: "INTEGER", nullable: false),
                    importe = table.Column<long>(type: "INTEGER", nullable: false),
                    fecha = table.Column<DateTime>(type: "TEXT", nullable: false),
                    venta_id = table.Column<long>(type: "INTEGER", nullable: true),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_estadia_consumo", x => x.id);
                    // ix_estadia_consumo_estadia_id indexes estadia_id. An estadia with
                    // consumptions cannot be deleted while they remain.
                    table.ForeignKey(
                        name: "FK_estadia_consumo_estadia_estadia_id",
                        column: x => x.estadia_id,
                        principalTable: "estadia",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // suscripcion_cobro is created after suscripcion. venta_id is nullable and has no
            // foreign key. No unique index spans suscripcion_id with periodo_desde and
            // periodo_hasta, so the schema does not stop two charges from covering the same
            // period.
            migrationBuilder.CreateTable(
                name: "suscripcion_cobro",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    suscripcion_id = table.Column<long>(type: "INTEGER", nullable: false),
                    periodo_desde = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    periodo_hasta = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    monto = table.Column<long>(type: "INTEGER", nullable: false),
                    venta_id = table.Column<long>(type: "INTEGER", nullable: true),
                    fecha = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_suscripcion_cobro", x => x.id);
                    // Restrict keeps a suscripcion that has charges from being deleted.
                    table.ForeignKey(
                        name: "FK_suscripcion_cobro_suscripcion_suscripcion_id",
                        column: x => x.suscripcion_id,
                        principalTable: "suscripcion",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // orden_produccion_insumo is created last because it needs orden_produccion. Each row
            // stores its own descripcion, costo_unitario and importe, so at the database level
            // these stay as written even if the producto row later changes.
            migrationBuilder.CreateTable(
                name: "orden_produccion_insumo",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    orden_produccion_id = table.Column<long>(type: "INTEGER", nullable: false),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                    descripcion = table.Column<string>(type: "TEXT", nullable: false),
                    cantidad = table.Column<long>(type: "INTEGER", nullable: false),
                    costo_unitario = table.Column<long>(type: "INTEGER", nullable: false),
                    importe = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_orden_produccion_insumo", x => x.id);
                    // An orden_produccion with input rows cannot be deleted while those rows
                    // exist.
                    table.ForeignKey(
                        name: "FK_orden_produccion_insumo_orden_produccion_orden_produccion_id",
                        column: x => x.orden_produccion_id,
                        principalTable: "orden_produccion",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // A producto used as an input in any order cannot be deleted.
                    // ix_orden_produccion_insumo_producto_id indexes this column.
                    table.ForeignKey(
                        name: "FK_orden_produccion_insumo_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The indexes come after all the tables. This composite index sorts by habitacion_id
            // and then estado, so it serves filters on habitacion_id alone or on both columns, but
            // not on estado alone.
            migrationBuilder.CreateIndex(
                name: "ix_estadia_habitacion_id_estado",
                table: "estadia",
                columns: new[] { "habitacion_id", "estado" });

            // A second estadia with an existing numero is rejected, whatever its habitacion_id.
            migrationBuilder.CreateIndex(
                name: "ix_estadia_numero",
                table: "estadia",
                column: "numero",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_estadia_consumo_estadia_id",
                table: "estadia_consumo",
                column: "estadia_id");

            // Uniqueness applies to the pair of columns. Rows (anio 1, numero 7) and (anio 2,
            // numero 7) both fit, but a second (anio 1, numero 7) is rejected, so numero can
            // repeat only across different anio values.
            migrationBuilder.CreateIndex(
                name: "ix_expediente_anio_numero",
                table: "expediente",
                columns: new[] { "anio", "numero" },
                unique: true);

            // The index leads with estado, so it serves filters on estado, or on estado plus
            // area_actual, but not on area_actual alone.
            migrationBuilder.CreateIndex(
                name: "ix_expediente_estado_area_actual",
                table: "expediente",
                columns: new[] { "estado", "area_actual" });

            // Indexes the foreign key column, so reading an expediente's movements, and the
            // Restrict check when an expediente is deleted, can use the index instead of scanning
            // the table.
            migrationBuilder.CreateIndex(
                name: "ix_expediente_movimiento_expediente_id",
                table: "expediente_movimiento",
                column: "expediente_id");

            // Indexes usuario_id for the same reason, which matters for the Restrict check when a
            // usuario is deleted.
            migrationBuilder.CreateIndex(
                name: "ix_expediente_movimiento_usuario_id",
                table: "expediente_movimiento",
                column: "usuario_id");

            // The unique check compares TEXT with SQLite's default BINARY collation, so values
            // that differ only in case or in trailing spaces count as distinct.
            migrationBuilder.CreateIndex(
                name: "ix_habitacion_numero",
                table: "habitacion",
                column: "numero",
                unique: true);

            // No two production orders may share a numero, independently of id.
            migrationBuilder.CreateIndex(
                name: "ix_orden_produccion_numero",
                table: "orden_produccion",
                column: "numero",
                unique: true);

            // Indexes the producto_id foreign key of orden_produccion for joins and Restrict
            // checks.
            migrationBuilder.CreateIndex(
                name: "ix_orden_produccion_producto_id",
                table: "orden_produccion",
                column: "producto_id");

            // Indexes receta_id, which the Restrict check uses when a receta is deleted.
            migrationBuilder.CreateIndex(
                name: "ix_orden_produccion_receta_id",
                table: "orden_produccion",
                column: "receta_id");

            // Lets an order's input rows be read by orden_produccion_id without a full scan.
            migrationBuilder.CreateIndex(
                name: "ix_orden_produccion_insumo_orden_produccion_id",
                table: "orden_produccion_insumo",
                column: "orden_produccion_id");

            // Indexes the producto_id foreign key of orden_produccion_insumo.
            migrationBuilder.CreateIndex(
                name: "ix_orden_produccion_insumo_producto_id",
                table: "orden_produccion_insumo",
                column: "producto_id");

            // Indexes receta.producto_id, which backs FK_receta_producto_producto_id.
            migrationBuilder.CreateIndex(
                name: "ix_receta_producto_id",
                table: "receta",
                column: "producto_id");

            // Indexes the producto_id foreign key of receta_insumo.
            migrationBuilder.CreateIndex(
                name: "ix_receta_insumo_producto_id",
                table: "receta_insumo",
                column: "producto_id");

            // Indexes receta_id so a recipe's inputs can be listed by receta without a scan. It is
            // not unique, so a receta may have many inputs.
            migrationBuilder.CreateIndex(
                name: "ix_receta_insumo_receta_id",
                table: "receta_insumo",
                column: "receta_id");

            // Indexes cliente_id for listing a client's subscriptions and for the Restrict check
            // on cliente deletes.
            migrationBuilder.CreateIndex(
                name: "ix_suscripcion_cliente_id",
                table: "suscripcion",
                column: "cliente_id");

            // estado comes first and proximo_cobro second, so within one estado the rows are
            // ordered by proximo_cobro, and a range on proximo_cobro can be read from the index.
            // The ordering holds because DateOnly is stored as yyyy-MM-dd text, which sorts in
            // date order.
            migrationBuilder.CreateIndex(
                name: "ix_suscripcion_estado_proximo_cobro",
                table: "suscripcion",
                columns: new[] { "estado", "proximo_cobro" });

            // Indexes plan_id for the Restrict check when a plan_suscripcion row is deleted.
            migrationBuilder.CreateIndex(
                name: "ix_suscripcion_plan_id",
                table: "suscripcion",
                column: "plan_id");

            // Indexes suscripcion_id so a subscription's charges can be read without a scan. It is
            // not unique, so a subscription can have many charges.
            migrationBuilder.CreateIndex(
                name: "ix_suscripcion_cobro_suscripcion_id",
                table: "suscripcion_cobro",
                column: "suscripcion_id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down first drops the five tables that no other table here references:
            // estadia_consumo, expediente_movimiento, orden_produccion_insumo, receta_insumo and
            // suscripcion_cobro. Dropping a table also drops its indexes, so Down needs no
            // DropIndex calls, and all rows in these tables are lost.
            migrationBuilder.DropTable(
                name: "estadia_consumo");

            migrationBuilder.DropTable(
                name: "expediente_movimiento");

            migrationBuilder.DropTable(
                name: "orden_produccion_insumo");

            migrationBuilder.DropTable(
                name: "receta_insumo");

            migrationBuilder.DropTable(
                name: "suscripcion_cobro");

            // Next come estadia, expediente, orden_produccion and suscripcion, whose dependent
            // tables are already gone.
            migrationBuilder.DropTable(
                name: "estadia");

            migrationBuilder.DropTable(
                name: "expediente");

            migrationBuilder.DropTable(
                name: "orden_produccion");

            migrationBuilder.DropTable(
                name: "suscripcion");

            // Last come habitacion, receta and plan_suscripcion, now that estadia,
            // orden_produccion, receta_insumo and suscripcion are gone. producto, usuario and
            // cliente stay in place.
            migrationBuilder.DropTable(
                name: "habitacion");

            migrationBuilder.DropTable(
                name: "receta");

            migrationBuilder.DropTable(
                name: "plan_suscripcion");
        }
    }
}
