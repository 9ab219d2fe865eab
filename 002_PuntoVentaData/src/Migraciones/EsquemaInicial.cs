using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    /// <inheritdoc />
    [DbContext(typeof(PuntoVentaDbContext))]
    [Migration("20260913000000_EsquemaInicial")]
    public partial class EsquemaInicial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "auditoria",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    accion = table.Column<string>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    fecha = table.Column<DateTime>(type: "TEXT", nullable: false),
                    registro_id = table.Column<long>(type: "INTEGER", nullable: true),
                    tabla = table.Column<string>(type: "TEXT", nullable: true),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: true),
                    valor_anterior = table.Column<string>(type: "TEXT", nullable: true),
                    valor_nuevo = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_auditoria", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "categoria",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    color = table.Column<string>(type: "TEXT", nullable: true),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    nombre = table.Column<string>(type: "TEXT", nullable: false),
                    orden = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_categoria", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "cliente",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    activo = table.Column<bool>(type: "INTEGER", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    direccion = table.Column<string>(type: "TEXT", nullable: true),
                    email = table.Column<string>(type: "TEXT", nullable: true),
                    limite_credito = table.Column<long>(type: "INTEGER", nullable: false),
                    nombre_razon_social = table.Column<string>(type: "TEXT", nullable: false),
                    num_doc = table.Column<string>(type: "TEXT", nullable: false),
                    saldo_actual = table.Column<long>(type: "INTEGER", nullable: false),
                    telefono = table.Column<string>(type: "TEXT", nullable: true),
                    tipo_doc = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cliente", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "configuracion",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    clave = table.Column<string>(type: "TEXT", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    valor = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_configuracion", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "correlativo",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    serie = table.Column<string>(type: "TEXT", nullable: false),
                    tipo = table.Column<string>(type: "TEXT", nullable: false),
                    ultimo_numero = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_correlativo", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "proveedor",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    contacto = table.Column<string>(type: "TEXT", nullable: true),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    dias_credito = table.Column<int>(type: "INTEGER", nullable: false),
                    direccion = table.Column<string>(type: "TEXT", nullable: true),
                    razon_social = table.Column<string>(type: "TEXT", nullable: false),
                    ruc = table.Column<string>(type: "TEXT", nullable: false),
                    telefono = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_proveedor", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "usuario",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    activo = table.Column<bool>(type: "INTEGER", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    hash_clave = table.Column<string>(type: "TEXT", nullable: false),
                    nombre = table.Column<string>(type: "TEXT", nullable: false),
                    usuario = table.Column<string>(type: "TEXT", nullable: false),
                    rol = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_usuario", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "producto",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    categoria_id = table.Column<long>(type: "INTEGER", nullable: true),
                    activo = table.Column<bool>(type: "INTEGER", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    afectacion_igv = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    cantidad_mayoreo = table.Column<long>(type: "INTEGER", nullable: true),
                    codigo_barras = table.Column<string>(type: "TEXT", nullable: true),
                    codigo_interno = table.Column<string>(type: "TEXT", nullable: true),
                    costo_promedio = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    descripcion = table.Column<string>(type: "TEXT", nullable: true),
                    es_pesable = table.Column<bool>(type: "INTEGER", nullable: false),
                    imagen = table.Column<string>(type: "TEXT", nullable: true),
                    nombre = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    nombre_normalizado = table.Column<string>(type: "TEXT", nullable: false),
                    precio_mayoreo = table.Column<long>(type: "INTEGER", nullable: true),
                    precio_venta = table.Column<long>(type: "INTEGER", nullable: false),
                    stock = table.Column<long>(type: "INTEGER", nullable: false),
                    stock_minimo = table.Column<long>(type: "INTEGER", nullable: false),
                    unidad_medida = table.Column<string>(type: "TEXT", maxLength: 3, nullable: false),
                    usa_lote = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_producto", x => x.id);
                    table.ForeignKey(
                        name: "FK_producto_categoria_categoria_id",
                        column: x => x.categoria_id,
                        principalTable: "categoria",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "credito_movimiento",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    cliente_id = table.Column<long>(type: "INTEGER", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    fecha = table.Column<DateTime>(type: "TEXT", nullable: false),
                    monto = table.Column<long>(type: "INTEGER", nullable: false),
                    saldo_resultante = table.Column<long>(type: "INTEGER", nullable: false),
                    tipo = table.Column<string>(type: "TEXT", nullable: false),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    venta_id = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_credito_movimiento", x => x.id);
                    table.ForeignKey(
                        name: "FK_credito_movimiento_cliente_cliente_id",
                        column: x => x.cliente_id,
                        principalTable: "cliente",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "compra",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    proveedor_id = table.Column<long>(type: "INTEGER", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    estado_pago = table.Column<string>(type: "TEXT", nullable: false),
                    fecha = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    fecha_vencimiento = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    igv = table.Column<long>(type: "INTEGER", nullable: false),
                    numero = table.Column<string>(type: "TEXT", nullable: false),
                    serie = table.Column<string>(type: "TEXT", nullable: false),
                    subtotal = table.Column<long>(type: "INTEGER", nullable: false),
                    tipo_comprobante = table.Column<string>(type: "TEXT", nullable: false),
                    total = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_compra", x => x.id);
                    table.ForeignKey(
                        name: "FK_compra_proveedor_proveedor_id",
                        column: x => x.proveedor_id,
                        principalTable: "proveedor",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "caja_sesion",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    abierta_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    cerrada_en = table.Column<DateTime>(type: "TEXT", nullable: true),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    diferencia = table.Column<long>(type: "INTEGER", nullable: true),
                    estado = table.Column<string>(type: "TEXT", nullable: false),
                    monto_calculado = table.Column<long>(type: "INTEGER", nullable: true),
                    monto_declarado = table.Column<long>(type: "INTEGER", nullable: true),
                    monto_inicial = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_caja_sesion", x => x.id);
                    table.ForeignKey(
                        name: "FK_caja_sesion_usuario_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuario",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "kardex",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    cantidad = table.Column<long>(type: "INTEGER", nullable: false),
                    costo_unitario = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    fecha = table.Column<DateTime>(type: "TEXT", nullable: false),
                    referencia_id = table.Column<long>(type: "INTEGER", nullable: true),
                    referencia_tipo = table.Column<string>(type: "TEXT", nullable: true),
                    saldo_cantidad = table.Column<long>(type: "INTEGER", nullable: false),
                    saldo_costo = table.Column<long>(type: "INTEGER", nullable: false),
                    tipo = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_kardex", x => x.id);
                    table.ForeignKey(
                        name: "FK_kardex_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "lote",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    cantidad = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    numero = table.Column<string>(type: "TEXT", nullable: false),
                    vencimiento = table.Column<DateOnly>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_lote", x => x.id);
                    table.ForeignKey(
                        name: "FK_lote_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "producto_codigo",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    codigo = table.Column<string>(type: "TEXT", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    factor = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_producto_codigo", x => x.id);
                    table.ForeignKey(
                        name: "FK_producto_codigo_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "gasto",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    caja_sesion_id = table.Column<long>(type: "INTEGER", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    categoria = table.Column<string>(type: "TEXT", nullable: false),
                    comprobante_adjunto = table.Column<string>(type: "TEXT", nullable: true),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    descripcion = table.Column<string>(type: "TEXT", nullable: true),
                    monto = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_gasto", x => x.id);
                    table.ForeignKey(
                        name: "FK_gasto_caja_sesion_caja_sesion_id",
                        column: x => x.caja_sesion_id,
                        principalTable: "caja_sesion",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "movimiento_caja",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    caja_sesion_id = table.Column<long>(type: "INTEGER", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    concepto = table.Column<string>(type: "TEXT", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    monto = table.Column<long>(type: "INTEGER", nullable: false),
                    tipo = table.Column<string>(type: "TEXT", nullable: false),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_movimiento_caja", x => x.id);
                    table.ForeignKey(
                        name: "FK_movimiento_caja_caja_sesion_caja_sesion_id",
                        column: x => x.caja_sesion_id,
                        principalTable: "caja_sesion",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "venta",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    caja_sesion_id = table.Column<long>(type: "INTEGER", nullable: false),
                    cliente_id = table.Column<long>(type: "INTEGER", nullable: true),
                    usuario_id = table.Column<long>(type: "INTEGER", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    descuento_total = table.Column<long>(type: "INTEGER", nullable: false),
                    estado = table.Column<string>(type: "TEXT", nullable: false),
                    fecha_hora = table.Column<DateTime>(type: "TEXT", nullable: false),
                    icbper = table.Column<long>(type: "INTEGER", nullable: false),
                    igv = table.Column<long>(type: "INTEGER", nullable: false),
                    motivo_anulacion = table.Column<string>(type: "TEXT", nullable: true),
                    numero_interno = table.Column<long>(type: "INTEGER", nullable: false),
                    subtotal_exonerado = table.Column<long>(type: "INTEGER", nullable: false),
                    subtotal_gravado = table.Column<long>(type: "INTEGER", nullable: false),
                    subtotal_inafecto = table.Column<long>(type: "INTEGER", nullable: false),
                    total = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_venta", x => x.id);
                    table.ForeignKey(
                        name: "FK_venta_caja_sesion_caja_sesion_id",
                        column: x => x.caja_sesion_id,
                        principalTable: "caja_sesion",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_venta_cliente_cliente_id",
                        column: x => x.cliente_id,
                        principalTable: "cliente",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_venta_usuario_usuario_id",
                        column: x => x.usuario_id,
                        principalTable: "usuario",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "compra_detalle",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    compra_id = table.Column<long>(type: "INTEGER", nullable: false),
                    lote_id = table.Column<long>(type: "INTEGER", nullable: true),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    cantidad = table.Column<long>(type: "INTEGER", nullable: false),
                    costo_unitario = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_compra_detalle", x => x.id);
                    table.ForeignKey(
                        name: "FK_compra_detalle_compra_compra_id",
                        column: x => x.compra_id,
                        principalTable: "compra",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_compra_detalle_lote_lote_id",
                        column: x => x.lote_id,
                        principalTable: "lote",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_compra_detalle_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "comprobante",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    venta_id = table.Column<long>(type: "INTEGER", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    cdr = table.Column<byte[]>(type: "BLOB", nullable: true),
                    cliente_direccion = table.Column<string>(type: "TEXT", nullable: true),
                    cliente_nombre = table.Column<string>(type: "TEXT", nullable: true),
                    cliente_num_doc = table.Column<string>(type: "TEXT", nullable: true),
                    cliente_tipo_doc = table.Column<string>(type: "TEXT", nullable: false),
                    codigo_respuesta = table.Column<string>(type: "TEXT", nullable: true),
                    comprobante_referencia_id = table.Column<long>(type: "INTEGER", nullable: true),
                    correlativo = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    enviado_en = table.Column<DateTime>(type: "TEXT", nullable: true),
                    estado_sunat = table.Column<string>(type: "TEXT", nullable: false),
                    fecha_emision = table.Column<DateTime>(type: "TEXT", nullable: false),
                    hash = table.Column<string>(type: "TEXT", nullable: true),
                    intentos = table.Column<int>(type: "INTEGER", nullable: false),
                    mensaje_respuesta = table.Column<string>(type: "TEXT", nullable: true),
                    proximo_intento_en = table.Column<DateTime>(type: "TEXT", nullable: true),
                    serie = table.Column<string>(type: "TEXT", nullable: false),
                    ticket = table.Column<string>(type: "TEXT", nullable: true),
                    tipo = table.Column<string>(type: "TEXT", nullable: false),
                    xml_firmado = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_comprobante", x => x.id);
                    table.ForeignKey(
                        name: "FK_comprobante_comprobante_comprobante_referencia_id",
                        column: x => x.comprobante_referencia_id,
                        principalTable: "comprobante",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_comprobante_venta_venta_id",
                        column: x => x.venta_id,
                        principalTable: "venta",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "pago",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    venta_id = table.Column<long>(type: "INTEGER", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    medio = table.Column<string>(type: "TEXT", nullable: false),
                    monto = table.Column<long>(type: "INTEGER", nullable: false),
                    referencia = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_pago", x => x.id);
                    table.ForeignKey(
                        name: "FK_pago_venta_venta_id",
                        column: x => x.venta_id,
                        principalTable: "venta",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "venta_detalle",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    producto_id = table.Column<long>(type: "INTEGER", nullable: false),
                    venta_id = table.Column<long>(type: "INTEGER", nullable: false),
                    actualizado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    afectacion_igv = table.Column<string>(type: "TEXT", nullable: false),
                    cantidad = table.Column<long>(type: "INTEGER", nullable: false),
                    creado_en = table.Column<DateTime>(type: "TEXT", nullable: false),
                    creado_por = table.Column<long>(type: "INTEGER", nullable: true),
                    descripcion = table.Column<string>(type: "TEXT", nullable: false),
                    descuento = table.Column<long>(type: "INTEGER", nullable: false),
                    igv = table.Column<long>(type: "INTEGER", nullable: false),
                    importe = table.Column<long>(type: "INTEGER", nullable: false),
                    precio_unitario = table.Column<long>(type: "INTEGER", nullable: false),
                    unidad_medida = table.Column<string>(type: "TEXT", nullable: false),
                    valor_unitario = table.Column<long>(type: "INTEGER", nullable: false),
                    valor_venta = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_venta_detalle", x => x.id);
                    table.ForeignKey(
                        name: "FK_venta_detalle_producto_producto_id",
                        column: x => x.producto_id,
                        principalTable: "producto",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_venta_detalle_venta_venta_id",
                        column: x => x.venta_id,
                        principalTable: "venta",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "ix_auditoria_tabla_registro_id",
                table: "auditoria",
                columns: new[] { "tabla", "registro_id" });

            migrationBuilder.CreateIndex(
                name: "ix_caja_sesion_estado_usuario_id",
                table: "caja_sesion",
                columns: new[] { "estado", "usuario_id" });

            migrationBuilder.CreateIndex(
                name: "ix_caja_sesion_usuario_id",
                table: "caja_sesion",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ix_cliente_tipo_doc_num_doc",
                table: "cliente",
                columns: new[] { "tipo_doc", "num_doc" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_compra_proveedor_id_serie_numero",
                table: "compra",
                columns: new[] { "proveedor_id", "serie", "numero" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_compra_detalle_compra_id",
                table: "compra_detalle",
                column: "compra_id");

            migrationBuilder.CreateIndex(
                name: "ix_compra_detalle_lote_id",
                table: "compra_detalle",
                column: "lote_id");

            migrationBuilder.CreateIndex(
                name: "ix_compra_detalle_producto_id",
                table: "compra_detalle",
                column: "producto_id");

            migrationBuilder.CreateIndex(
                name: "ix_comprobante_comprobante_referencia_id",
                table: "comprobante",
                column: "comprobante_referencia_id");

            migrationBuilder.CreateIndex(
                name: "ix_comprobante_estado_sunat_proximo_intento_en",
                table: "comprobante",
                columns: new[] { "estado_sunat", "proximo_intento_en" });

            migrationBuilder.CreateIndex(
                name: "ix_comprobante_tipo_serie_correlativo",
                table: "comprobante",
                columns: new[] { "tipo", "serie", "correlativo" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_comprobante_venta_id",
                table: "comprobante",
                column: "venta_id");

            migrationBuilder.CreateIndex(
                name: "ix_configuracion_clave",
                table: "configuracion",
                column: "clave",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_correlativo_tipo_serie",
                table: "correlativo",
                columns: new[] { "tipo", "serie" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_credito_movimiento_cliente_id",
                table: "credito_movimiento",
                column: "cliente_id");

            migrationBuilder.CreateIndex(
                name: "ix_gasto_caja_sesion_id",
                table: "gasto",
                column: "caja_sesion_id");

            migrationBuilder.CreateIndex(
                name: "ix_kardex_producto_id_id",
                table: "kardex",
                columns: new[] { "producto_id", "id" });

            migrationBuilder.CreateIndex(
                name: "ix_lote_producto_id_vencimiento",
                table: "lote",
                columns: new[] { "producto_id", "vencimiento" });

            migrationBuilder.CreateIndex(
                name: "ix_movimiento_caja_caja_sesion_id",
                table: "movimiento_caja",
                column: "caja_sesion_id");

            migrationBuilder.CreateIndex(
                name: "ix_pago_venta_id",
                table: "pago",
                column: "venta_id");

            migrationBuilder.CreateIndex(
                name: "ix_producto_categoria_id",
                table: "producto",
                column: "categoria_id");

            migrationBuilder.CreateIndex(
                name: "ix_producto_codigo_barras",
                table: "producto",
                column: "codigo_barras",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_producto_codigo_interno",
                table: "producto",
                column: "codigo_interno");

            migrationBuilder.CreateIndex(
                name: "ix_producto_nombre_normalizado",
                table: "producto",
                column: "nombre_normalizado");

            migrationBuilder.CreateIndex(
                name: "ix_producto_codigo_codigo",
                table: "producto_codigo",
                column: "codigo",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_producto_codigo_producto_id",
                table: "producto_codigo",
                column: "producto_id");

            migrationBuilder.CreateIndex(
                name: "ix_proveedor_ruc",
                table: "proveedor",
                column: "ruc",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_usuario_usuario",
                table: "usuario",
                column: "usuario",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_venta_caja_sesion_id",
                table: "venta",
                column: "caja_sesion_id");

            migrationBuilder.CreateIndex(
                name: "ix_venta_cliente_id",
                table: "venta",
                column: "cliente_id");

            migrationBuilder.CreateIndex(
                name: "ix_venta_fecha_hora",
                table: "venta",
                column: "fecha_hora");

            migrationBuilder.CreateIndex(
                name: "ix_venta_numero_interno",
                table: "venta",
                column: "numero_interno",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_venta_usuario_id",
                table: "venta",
                column: "usuario_id");

            migrationBuilder.CreateIndex(
                name: "ix_venta_detalle_producto_id",
                table: "venta_detalle",
                column: "producto_id");

            migrationBuilder.CreateIndex(
                name: "ix_venta_detalle_venta_id",
                table: "venta_detalle",
                column: "venta_id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "auditoria");

            migrationBuilder.DropTable(
                name: "compra_detalle");

            migrationBuilder.DropTable(
                name: "comprobante");

            migrationBuilder.DropTable(
                name: "configuracion");

            migrationBuilder.DropTable(
                name: "correlativo");

            migrationBuilder.DropTable(
                name: "credito_movimiento");

            migrationBuilder.DropTable(
                name: "gasto");

            migrationBuilder.DropTable(
                name: "kardex");

            migrationBuilder.DropTable(
                name: "movimiento_caja");

            migrationBuilder.DropTable(
                name: "pago");

            migrationBuilder.DropTable(
                name: "producto_codigo");

            migrationBuilder.DropTable(
                name: "venta_detalle");

            migrationBuilder.DropTable(
                name: "compra");

            migrationBuilder.DropTable(
                name: "lote");

            migrationBuilder.DropTable(
                name: "venta");

            migrationBuilder.DropTable(
                name: "proveedor");

            migrationBuilder.DropTable(
                name: "producto");

            migrationBuilder.DropTable(
                name: "caja_sesion");

            migrationBuilder.DropTable(
                name: "cliente");

            migrationBuilder.DropTable(
                name: "categoria");

            migrationBuilder.DropTable(
                name: "usuario");
        }
    }
}
