/*
 * Applies one EF Core schema step to a SQLite database. Up adds columns to venta_detalle,
 * comprobante_detalle, producto and cliente, then creates eight tables, then adds fourteen
 * indexes, of which only the one on tarjeta_regalo.codigo is unique. Six of the new tables
 * reference cliente, producto, categoria or usuario by foreign key, while catalogo_digemid and
 * tarjeta_regalo stand alone. Down reverses Up by dropping the eight tables first and then every
 * added column, so a rollback discards whatever data those tables and columns held. The migrations
 * tool runs Up when this step is applied and Down when it is reverted.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    public partial class FarmaciaDigemidPresentacionesFidelizacion : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Factor is scaled by 1000 ([Decimales(3)]): existing lines get factor 1, not 0.
            migrationBuilder.AddColumn<long>(
                name: "factor",
                table: "venta_detalle",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1000L);

            // Nullable with no default, so every existing sale line gets NULL here. This migration
            // declares no foreign key for it, so the database does not check that a value matches
            // any row.
            migrationBuilder.AddColumn<long>(
                name: "presentacion_id",
                table: "venta_detalle",
                type: "INTEGER",
                nullable: true);

            // EF Core's SQLite provider stores DateTime as TEXT. The column is NULL for existing
            // products until something writes it.
            migrationBuilder.AddColumn<DateTime>(
                name: "actualizado_digemid_en",
                table: "producto",
                type: "TEXT",
                nullable: true);

            // SQLite accepts ADD COLUMN on a populated table without a default only when the
            // column allows NULL. That is why this and the other nullable text columns carry no
            // defaultValue, and why existing rows read NULL.
            migrationBuilder.AddColumn<string>(
                name: "codigo_oppf",
                table: "producto",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "empresa_vinculada",
                table: "producto",
                type: "TEXT",
                nullable: true);

            // SQLite has no boolean type, so bool is stored as INTEGER 0/1. Because the column is
            // NOT NULL, SQLite requires a non-null default to add it to a table that already has
            // rows; existing products get false.
            migrationBuilder.AddColumn<bool>(
                name: "es_generico",
                table: "producto",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Same NOT NULL plus default rule as es_generico: every existing product starts with
            // this flag false.
            migrationBuilder.AddColumn<bool>(
                name: "es_medicamento",
                table: "producto",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Existing products start false here too. None of the new boolean columns on producto
            // is tied to another by any constraint in this migration.
            migrationBuilder.AddColumn<bool>(
                name: "es_psicotropico",
                table: "producto",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Free text, nullable. Nothing here links it to catalogo_digemid.codigo or any other
            // column.
            migrationBuilder.AddColumn<string>(
                name: "medicamento_digemid",
                table: "producto",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "pais_fabricacion",
                table: "producto",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "partida_arancelaria",
                table: "producto",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "presentacion",
                table: "producto",
                type: "TEXT",
                nullable: true);

            // NOT NULL boolean, so a default is mandatory for existing rows; they read false until
            // updated.
            migrationBuilder.AddColumn<bool>(
                name: "reportar_digemid",
                table: "producto",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Defaults to false for existing products. It is independent of temperatura_minima and
            // temperatura_maxima, which this migration leaves NULL.
            migrationBuilder.AddColumn<bool>(
                name: "requiere_cadena_frio",
                table: "producto",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Existing products get the entity's default tracking, "cantidad".
            migrationBuilder.AddColumn<string>(
                name: "seguimiento",
                table: "producto",
                type: "TEXT",
                nullable: false,
                defaultValue: "cantidad");

            // The producto flag added here is separate from catalogo_digemid.sustancia_controlada;
            // the schema keeps the two columns unlinked.
            migrationBuilder.AddColumn<bool>(
                name: "sustancia_controlada",
                table: "producto",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // NOT NULL integer with default 0L, so every existing product reads 0 in this column
            // until updated.
            migrationBuilder.AddColumn<long>(
                name: "sustancia_fiscalizada_mg",
                table: "producto",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // Nullable and without a default, so existing products read NULL. No check constraint
            // relates it to temperatura_minima.
            migrationBuilder.AddColumn<long>(
                name: "temperatura_maxima",
                table: "producto",
                type: "INTEGER",
                nullable: true);

            // Nullable like temperatura_maxima. Either column may be set without the other, and
            // nothing here enforces an order between the two values.
            migrationBuilder.AddColumn<long>(
                name: "temperatura_minima",
                table: "producto",
                type: "INTEGER",
                nullable: true);

            // Nullable text; existing products get NULL.
            migrationBuilder.AddColumn<string>(
                name: "titular_registro",
                table: "producto",
                type: "TEXT",
                nullable: true);

            // DateOnly is stored as TEXT by EF Core's SQLite provider. Any SQL comparison on it
            // therefore runs on text values; existing rows hold NULL.
            migrationBuilder.AddColumn<DateOnly>(
                name: "vencimiento_registro_sanitario",
                table: "producto",
                type: "TEXT",
                nullable: true);

            // Same factor 1 for existing invoice lines.
            migrationBuilder.AddColumn<long>(
                name: "factor",
                table: "comprobante_detalle",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1000L);

            // Mapped as int, while saldo_monedero is long. In SQLite both are INTEGER columns that
            // can store 64-bit values; the CLR type only decides how EF Core reads and writes
            // them. Existing customers start at 0.
            migrationBuilder.AddColumn<int>(
                name: "puntos",
                table: "cliente",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // NOT NULL with default 0L, so every existing customer starts with a zero value and no
            // NULL handling is needed when reading it.
            migrationBuilder.AddColumn<long>(
                name: "saldo_monedero",
                table: "cliente",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // Standalone table with no foreign keys, so its rows are neither tied to producto nor
            // blocked from deletion by other tables. codigo and nombre_comercial are required, and
            // the index added later on codigo is not unique, so the database accepts repeated
            // codes.
            migrationBuilder.CreateTable(
                name: "catalogo_digemid",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    codigo = table.Column<string>(type: "TEXT", nullable: false),
                    nombre_comercial = table.Column<string>(type: "TEXT", nullable: false),
                    principio_activo = table.Column<string>(type: "TEXT", nullable: true),
                    concentracion = table.Column<string>(type: "TEXT", nullable: true),
                    forma_farmaceutica = table.Column<string>(type: "TEXT", nullable: true),
                    laboratorio = table.Column<string>(type: "TEXT", nullable: true),
                    presentacion = table.Column<string>(type: "TEXT", nullable: true),
                    registro_sanitario = table.Column<string>(type: "TEXT", nullable: true),
                    estado = table.Column<string>(type: "TEXT", nullable: true),
                    generico = table.Column<bool>(type: "INTEGER", nullable: false),
                    requiere_receta = table.Column<bool>(type: "INTEGER", nullable: false),
                    sustancia_controlada = table.Column<bool>(type: "INTEGER", nullable: false),
                    psicotropico = table.Column<bool>(type: "INTEGER", nullable: false),
                    cadena_frio = table.Column<bool>(type: "INTEGER", nullable: false),
                    descripcion = table.Column<string>(type: "TEXT", nullable: true),
                    texto_busqueda = table.Column<string>(type: "TEXT", nullable: true),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // The autoincrement id is the only key. With SQLite AUTOINCREMENT, ids of
                    // deleted rows are not handed out again.
                    table.PrimaryKey("PK_catalogo_digemid", x => x.id);
                });

            // Like every table created here, it carries creado_en, actualizado_en and nullable
            // creado_por audit columns, with no foreign key on creado_por. desde and hasta are
            // required dates with no constraint that desde precede hasta. movimiento_financiero_id
            // and registrada_por have no foreign key in this migration.
            migrationBuilder.CreateTable(
                name: "liquidacion_bono",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    desde = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    hasta = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    puntos = table.Column<long>(type: "INTEGER", nullable: false),
                    monto = table.Column<long>(type: "INTEGER", nullable: false),
                    pagada_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    movimiento_financiero_id = table.Column<long>(type: "INTEGER", nullable: true),
                    registrada_por = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_liquidacion_bono", x => x.id);
                    // Restrict makes deleting a usuario row fail while any liquidacion_bono row
                    // still points at it; the referencing rows must be removed or reassigned
                    // first.
                    table.ForeignKey(
                        name: "FK_liquidacion_bono_usuario_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuario",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // monto is a required integer with no sign constraint. tipo is required text with no
            // check on its values, so the database accepts any string. venta_id and usuario_id are
            // plain columns without foreign keys here.
            migrationBuilder.CreateTable(
                name: "movimiento_monedero",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    cliente_id = table.Column<long>(type: "INTEGER", nullable: false),
                    fecha = table.Column<DateTime>(type: "TEXT", nullable: false),
                    monto = table.Column<long>(type: "INTEGER", nullable: false),
                    tipo = table.Column<string>(type: "TEXT", nullable: false),
                    venta_id = table.Column<long>(type: "INTEGER", nullable: true),
                    referencia = table.Column<string>(type: "TEXT", nullable: true),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_movimiento_monedero", x => x.id);
                    // Only cliente_id is enforced. With Restrict, a cliente that has wallet rows
                    // cannot be deleted until those rows are gone.
                    table.ForeignKey(
                        name: "FK_movimiento_monedero_cliente_cliente_id",
                        column: x => x.cliente_id,
                        principalTable: "cliente",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Same shape as movimiento_monedero, but the amount column is puntos (int) and the
            // free-text column is detalle instead of referencia. Again only cliente_id has a
            // foreign key.
            migrationBuilder.CreateTable(
                name: "movimiento_puntos",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    cliente_id = table.Column<long>(type: "INTEGER", nullable: false),
                    fecha = table.Column<DateTime>(type: "TEXT", nullable: false),
                    puntos = table.Column<int>(type: "INTEGER", nullable: false),
                    tipo = table.Column<string>(type: "TEXT", nullable: false),
                    venta_id = table.Column<long>(type: "INTEGER", nullable: true),
                    detalle = table.Column<string>(type: "TEXT", nullable: true),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_movimiento_puntos", x => x.id);
                    // Restrict blocks deleting a cliente that still has rows in this table, just
                    // as movimiento_monedero does.
                    table.ForeignKey(
                        name: "FK_movimiento_puntos_cliente_cliente_id",
                        column: x => x.cliente_id,
                        principalTable: "cliente",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // New table, so its NOT NULL columns need no defaults: there are no existing rows to
            // fill. factor, precio and orden are required integers with no default, so every
            // insert must supply them. codigo_barras is the only optional column apart from
            // creado_por.
            migrationBuilder.CreateTable(
                name: "producto_presentacion",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                    nombre = table.Column<string>(type: "TEXT", nullable: false),
                    factor = table.Column<long>(type: "INTEGER", nullable: false),
                    precio = table.Column<long>(type: "INTEGER", nullable: false),
                    codigo_barras = table.Column<string>(type: "TEXT", nullable: true),
                    unidad_medida = table.Column<string>(type: "TEXT", nullable: false),
                    orden = table.Column<int>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_producto_presentacion", x => x.id);
                    // Restrict: a producto with presentation rows cannot be deleted until those
                    // rows are removed.
                    table.ForeignKey(
                        name: "FK_producto_presentacion_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // producto_id and categoria_id are both nullable and no check constraint relates them,
            // so the database accepts a row with one, both or neither set. desde/hasta are
            // required dates and activa is a required flag.
            migrationBuilder.CreateTable(
                name: "promocion_descuento",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    nombre = table.Column<string>(type: "TEXT", nullable: false),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: true),
                    categoria_id = table.Column<long>(type: "INTEGER", nullable: true),
                    porcentaje = table.Column<long>(type: "INTEGER", nullable: false),
                    desde = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    hasta = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    solo_clientes = table.Column<bool>(type: "INTEGER", nullable: false),
                    activa = table.Column<bool>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_promocion_descuento", x => x.id);
                    // Restrict on categoria: deleting a categoria that still has promotions
                    // pointing to it fails.
                    table.ForeignKey(
                        name: "FK_promocion_descuento_categoria_categoria_id",
                        column: x => x.categoria_id,
                        principalTable: "categoria",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // Second foreign key on the same table. Deleting a producto is likewise
                    // refused while any promotion references it.
                    table.ForeignKey(
                        name: "FK_promocion_descuento_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Mirrors promocion_descuento's optional pair of producto_id and categoria_id, again
            // with no constraint that exactly one be set.
            migrationBuilder.CreateTable(
                name: "regla_bono",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: true),
                    categoria_id = table.Column<long>(type: "INTEGER", nullable: true),
                    puntos_por_unidad = table.Column<long>(type: "INTEGER", nullable: false),
                    activa = table.Column<bool>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_regla_bono", x => x.id);
                    // Restrict blocks deleting a categoria that still has bonus rules.
                    table.ForeignKey(
                        name: "FK_regla_bono_categoria_categoria_id",
                        column: x => x.categoria_id,
                        principalTable: "categoria",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict blocks deleting a producto that still has bonus rules.
                    table.ForeignKey(
                        name: "FK_regla_bono_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // No foreign keys at all: usuario_id and canjeada_por_cliente_id are unchecked
            // integers. canjeada_por_cliente_id and canjeada_en are both nullable, and nothing
            // forces them to be set together. vence is optional.
            migrationBuilder.CreateTable(
                name: "tarjeta_regalo",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    codigo = table.Column<string>(type: "TEXT", nullable: false),
                    monto = table.Column<long>(type: "INTEGER", nullable: false),
                    medio_pago = table.Column<string>(type: "TEXT", nullable: false),
                    vence = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    emitida_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    canjeada_por_cliente_id = table.Column<long>(type: "INTEGER", nullable: true),
                    canjeada_en = table.Column<DateTime>(type: "TEXT", nullable: true),
                    anulada = table.Column<bool>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tarjeta_regalo", x => x.id);
                });

            // Non-unique index, so lookups by codigo are fast but duplicate codes are still
            // accepted.
            migrationBuilder.CreateIndex(
                name: "ix_catalogo_digemid_codigo",
                table: "catalogo_digemid",
                column: "codigo");

            // Speeds equality lookups and ordering on nombre_comercial; it is not unique either.
            migrationBuilder.CreateIndex(
                name: "ix_catalogo_digemid_nombre_comercial",
                table: "catalogo_digemid",
                column: "nombre_comercial");

            // SQLite does not create indexes for foreign key columns on its own. This one speeds
            // the parent-side check that Restrict makes when a usuario row is deleted, as well as
            // joins on usuario_id.
            migrationBuilder.CreateIndex(
                name: "ix_liquidacion_bono_usuario_id",
                table: "liquidacion_bono",
                column: "usuario_id");

            // Composite index with cliente_id first. It serves queries filtering by customer and
            // ranging or ordering by fecha, and also plain cliente_id lookups, which is why no
            // separate cliente_id index is created for this table.
            migrationBuilder.CreateIndex(
                name: "ix_movimiento_monedero_cliente_id_fecha",
                table: "movimiento_monedero",
                columns: new[] { "cliente_id", "fecha" });

            // Lets rows be found by venta_id even though the column has no foreign key. NULLs are
            // allowed and are not treated as duplicates of each other.
            migrationBuilder.CreateIndex(
                name: "ix_movimiento_monedero_venta_id",
                table: "movimiento_monedero",
                column: "venta_id");

            // Same leading-cliente_id composite layout as the wallet table, covering both
            // per-customer lookups and date ranges.
            migrationBuilder.CreateIndex(
                name: "ix_movimiento_puntos_cliente_id_fecha",
                table: "movimiento_puntos",
                columns: new[] { "cliente_id", "fecha" });

            migrationBuilder.CreateIndex(
                name: "ix_movimiento_puntos_venta_id",
                table: "movimiento_puntos",
                column: "venta_id");

            // Non-unique, and the column is nullable, so many presentations may have no barcode
            // and the database does not stop two of them from sharing one.
            migrationBuilder.CreateIndex(
                name: "ix_producto_presentacion_codigo_barras",
                table: "producto_presentacion",
                column: "codigo_barras");

            // Backs the producto foreign key and fetching all presentations of one product.
            migrationBuilder.CreateIndex(
                name: "ix_producto_presentacion_producto_id",
                table: "producto_presentacion",
                column: "producto_id");

            // Indexes the categoria_id foreign key so the Restrict check and category filters
            // avoid full scans.
            migrationBuilder.CreateIndex(
                name: "ix_promocion_descuento_categoria_id",
                table: "promocion_descuento",
                column: "categoria_id");

            // Indexes the producto_id foreign key, for the same reason as the categoria_id index.
            migrationBuilder.CreateIndex(
                name: "ix_promocion_descuento_producto_id",
                table: "promocion_descuento",
                column: "producto_id");

            // Indexes categoria_id on regla_bono, for the Restrict check and lookups by category.
            migrationBuilder.CreateIndex(
                name: "ix_regla_bono_categoria_id",
                table: "regla_bono",
                column: "categoria_id");

            // Indexes producto_id on regla_bono, for the Restrict check and lookups by product.
            migrationBuilder.CreateIndex(
                name: "ix_regla_bono_producto_id",
                table: "regla_bono",
                column: "producto_id");

            // The only unique index in Up: inserting a second gift card with an existing codigo
            // fails with a constraint error.
            migrationBuilder.CreateIndex(
                name: "ix_tarjeta_regalo_codigo",
                table: "tarjeta_regalo",
                column: "codigo",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables go first, before any column drops. Their indexes and foreign keys are removed
            // along with them, so none of the references these tables hold into producto, cliente,
            // categoria or usuario remain when columns are dropped from those tables.
            migrationBuilder.DropTable(
                name: "catalogo_digemid");

            migrationBuilder.DropTable(
                name: "liquidacion_bono");

            migrationBuilder.DropTable(
                name: "movimiento_monedero");

            migrationBuilder.DropTable(
                name: "movimiento_puntos");

            migrationBuilder.DropTable(
                name: "producto_presentacion");

            migrationBuilder.DropTable(
                name: "promocion_descuento");

            migrationBuilder.DropTable(
                name: "regla_bono");

            migrationBuilder.DropTable(
                name: "tarjeta_regalo");

            // Column drops follow the order in which Up added them. Any factor values written
            // after Up ran are lost on rollback.
            migrationBuilder.DropColumn(
                name: "factor",
                table: "venta_detalle");

            migrationBuilder.DropColumn(
                name: "presentacion_id",
                table: "venta_detalle");

            migrationBuilder.DropColumn(
                name: "actualizado_digemid_en",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "codigo_oppf",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "empresa_vinculada",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "es_generico",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "es_medicamento",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "es_psicotropico",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "medicamento_digemid",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "pais_fabricacion",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "partida_arancelaria",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "presentacion",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "reportar_digemid",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "requiere_cadena_frio",
                table: "producto");

            // Dropping seguimiento discards any non-default values; reapplying Up would reset
            // every product to "cantidad".
            migrationBuilder.DropColumn(
                name: "seguimiento",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "sustancia_controlada",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "sustancia_fiscalizada_mg",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "temperatura_maxima",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "temperatura_minima",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "titular_registro",
                table: "producto");

            migrationBuilder.DropColumn(
                name: "vencimiento_registro_sanitario",
                table: "producto");

            // Removes the comprobante_detalle factor; reapplying Up refills existing rows with
            // 1000L.
            migrationBuilder.DropColumn(
                name: "factor",
                table: "comprobante_detalle");

            // Rollback discards accumulated points; a later Up restores the column at 0 for every
            // customer.
            migrationBuilder.DropColumn(
                name: "puntos",
                table: "cliente");

            // Last step of Down. After it, the cliente table has the same columns it had before Up
            // ran.
            migrationBuilder.DropColumn(
                name: "saldo_monedero",
                table: "cliente");
        }
    }
}
