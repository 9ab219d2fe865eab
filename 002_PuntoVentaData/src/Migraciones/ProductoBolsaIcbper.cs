/*
 * Adds a required boolean column es_bolsa_icbper to the producto table, and describes the whole
 * entity model as it stands once that column exists. Up adds the column with a default of false,
 * and Down drops it again. BuildTargetModel runs in three stages. First it declares each entity's
 * properties, key, indexes and table. Then a second group of blocks re-opens entities to add their
 * foreign keys. A last group names the collection navigations on the principal side. EF Core keeps
 * this target model as the migration's record of the schema after Up has run.
 */
#pragma warning disable CA1814

using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PuntoVenta.Data.Migraciones;

/// <inheritdoc />
[DbContext(typeof(PuntoVentaDbContext))]
[Migration("20260913023833_ProductoBolsaIcbper")]
public class ProductoBolsaIcbper : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is NOT NULL, so the false default is what lets this succeed on a producto
        // table that already has rows. Every existing product gets false. Without a default, those
        // rows would have no value for a column that forbids NULL. At the database level, a later
        // insert that leaves out the column also gets false.
        migrationBuilder.AddColumn<bool>(
            name: "es_bolsa_icbper",
            table: "producto",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Reverses Up by removing the column together with every value stored in it. Running Down
        // and then Up again leaves every product with es_bolsa_icbper set to false, whatever it
        // held before.
        migrationBuilder.DropColumn(
            name: "es_bolsa_icbper",
            table: "producto");
    }

#pragma warning disable 612, 618
    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        // Records the EF Core version that built this model. It is metadata only and changes no
        // table or column.
        modelBuilder.HasAnnotation("ProductVersion", "8.0.11");

        // Auditoria maps to the auditoria table. In each entity block the key comes first and the
        // other properties follow in alphabetical order by property name, so a property's position
        // in the list carries no meaning for the mapping.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.Auditoria", b =>
        {
            // The long primary key is ValueGeneratedOnAdd: a row is inserted without an Id, the
            // database assigns one, and EF writes it back to the entity. Every entity block below
            // opens with this same pattern.
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            // IsRequired makes accion NOT NULL. String properties without IsRequired, such as
            // tabla and the two valor columns below, accept NULL.
            b.Property<string>("Accion")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("accion");

            // DateTime values are mapped to TEXT columns here and in every entity of this model,
            // so timestamps are stored as strings rather than as a numeric type.
            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            // CreadoEn and ActualizadoEn are non-nullable DateTime, while CreadoPor is a nullable
            // long. All three appear on every entity in the model, so a row may have no recorded
            // creator but always has both timestamp values.
            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            // creado_por has no foreign key anywhere in this model, so nothing at the database
            // level ties it to a usuario row.
            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            b.Property<DateTime>("Fecha")
                .HasColumnType("TEXT")
                .HasColumnName("fecha");

            // RegistroId and UsuarioId are nullable numbers with no relationship declared below.
            // An audit row can therefore name a record or user id that has no matching row.
            b.Property<long?>("RegistroId")
                .HasColumnType("INTEGER")
                .HasColumnName("registro_id");

            b.Property<string>("Tabla")
                .HasColumnType("TEXT")
                .HasColumnName("tabla");

            b.Property<long?>("UsuarioId")
                .HasColumnType("INTEGER")
                .HasColumnName("usuario_id");

            // Both value columns are free TEXT with no required format, and both accept NULL.
            b.Property<string>("ValorAnterior")
                .HasColumnType("TEXT")
                .HasColumnName("valor_anterior");

            b.Property<string>("ValorNuevo")
                .HasColumnType("TEXT")
                .HasColumnName("valor_nuevo");

            b.HasKey("Id");

            // Composite, non-unique index on (tabla, registro_id). It serves lookups that filter
            // on tabla alone or on both columns. Because tabla leads, it does not help a filter on
            // registro_id alone. Any number of audit rows may share the same pair.
            b.HasIndex("Tabla", "RegistroId")
                .HasDatabaseName("ix_auditoria_tabla_registro_id");

            // ToTable with a null schema maps to the bare table name with no schema qualifier.
            // Every entity block here closes the same way.
            b.ToTable("auditoria", (string)null);
        });

        // CajaSesion maps to caja_sesion. Its required UsuarioId is tied to usuario by a
        // relationship block further down.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.CajaSesion", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<DateTime>("AbiertaEn")
                .HasColumnType("TEXT")
                .HasColumnName("abierta_en");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            // AbiertaEn always holds a value but CerradaEn may be NULL, so a row can be stored
            // before the session has a closing time.
            b.Property<DateTime?>("CerradaEn")
                .HasColumnType("TEXT")
                .HasColumnName("cerrada_en");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            // Diferencia, MontoCalculado and MontoDeclarado are nullable longs, while MontoInicial
            // below is required. A session row can therefore hold an opening amount before the
            // other three exist. The schema does not check that Diferencia relates to the two
            // montos.
            b.Property<long?>("Diferencia")
                .HasColumnType("INTEGER")
                .HasColumnName("diferencia");

            // Estado is required free text. The model places no check on which strings it may
            // hold, so valid states are only those the writing code uses.
            b.Property<string>("Estado")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("estado");

            b.Property<long?>("MontoCalculado")
                .HasColumnType("INTEGER")
                .HasColumnName("monto_calculado");

            b.Property<long?>("MontoDeclarado")
                .HasColumnType("INTEGER")
                .HasColumnName("monto_declarado");

            b.Property<long>("MontoInicial")
                .HasColumnType("INTEGER")
                .HasColumnName("monto_inicial");

            b.Property<long>("UsuarioId")
                .HasColumnType("INTEGER")
                .HasColumnName("usuario_id");

            b.HasKey("Id");
            // Two indexes cover usuario_id. This single-column one serves lookups by user alone,
            // which the composite below cannot, because its leading column is estado.
            b.HasIndex("UsuarioId")
                .HasDatabaseName("ix_caja_sesion_usuario_id");
            // (estado, usuario_id) serves a filter on both columns, for example the sessions in
            // one state for one user. Neither index is unique, so the schema allows any number of
            // rows with the same pair.
            b.HasIndex("Estado", "UsuarioId")
                .HasDatabaseName("ix_caja_sesion_estado_usuario_id");

            b.ToTable("caja_sesion", (string)null);
        });

        // Categoria has no unique index, so two categories may share a nombre. Color is optional
        // text.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.Categoria", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            b.Property<string>("Color")
                .HasColumnType("TEXT")
                .HasColumnName("color");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            b.Property<string>("Nombre")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("nombre");

            // Orden is a 32-bit int, unlike the long columns used elsewhere. It is neither indexed
            // nor unique, so several categories may hold the same value.
            b.Property<int>("Orden")
                .HasColumnType("INTEGER")
                .HasColumnName("orden");

            b.HasKey("Id");

            b.ToTable("categoria", (string)null);
        });

        // Cliente maps to cliente. Activo is a bool stored in an INTEGER column, the same mapping
        // every bool in this model uses.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.Cliente", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<bool>("Activo")
                .HasColumnType("INTEGER")
                .HasColumnName("activo");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            b.Property<string>("Direccion")
                .HasColumnType("TEXT")
                .HasColumnName("direccion");

            b.Property<string>("Email")
                .HasColumnType("TEXT")
                .HasColumnName("email");

            // LimiteCredito and SaldoActual are required longs with no check constraint, so the
            // schema enforces neither their sign nor their range.
            b.Property<long>("LimiteCredito")
                .HasColumnType("INTEGER")
                .HasColumnName("limite_credito");

            b.Property<string>("NombreRazonSocial")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("nombre_razon_social");

            b.Property<string>("NumDoc")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("num_doc");

            b.Property<long>("SaldoActual")
                .HasColumnType("INTEGER")
                .HasColumnName("saldo_actual");

            b.Property<string>("Telefono")
                .HasColumnType("TEXT")
                .HasColumnName("telefono");

            b.Property<string>("TipoDoc")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("tipo_doc");

            b.HasKey("Id");
            // Unique over the pair (tipo_doc, num_doc). The same number may appear under two
            // different document types, but a second row with an equal pair fails. For example,
            // ('A','123') and ('B','123') can coexist, while another ('A','123') is rejected.
            b.HasIndex("TipoDoc", "NumDoc")
                .IsUnique()
                .HasDatabaseName("ix_cliente_tipo_doc_num_doc");

            b.ToTable("cliente", (string)null);
        });

        // Compra maps to compra. Fecha and FechaVencimiento are DateOnly values also stored as
        // TEXT, and the due date may be NULL.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.Compra", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            b.Property<string>("EstadoPago")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("estado_pago");

            b.Property<DateOnly>("Fecha")
                .HasColumnType("TEXT")
                .HasColumnName("fecha");

            b.Property<DateOnly?>("FechaVencimiento")
                .HasColumnType("TEXT")
                .HasColumnName("fecha_vencimiento");

            // Subtotal, Igv and Total are three independent required longs. The schema does not
            // check that they add up, so keeping them consistent rests with whoever writes the
            // row.
            b.Property<long>("Igv")
                .HasColumnType("INTEGER")
                .HasColumnName("igv");

            b.Property<string>("Numero")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("numero");

            b.Property<long>("ProveedorId")
                .HasColumnType("INTEGER")
                .HasColumnName("proveedor_id");

            b.Property<string>("Serie")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("serie");

            b.Property<long>("Subtotal")
                .HasColumnType("INTEGER")
                .HasColumnName("subtotal");

            b.Property<string>("TipoComprobante")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("tipo_comprobante");

            b.Property<long>("Total")
                .HasColumnType("INTEGER")
                .HasColumnName("total");

            b.HasKey("Id");

            // Unique over (proveedor_id, serie, numero). A serie and numero may repeat across
            // suppliers but not for the same supplier. Because proveedor_id leads, this index also
            // serves listing all purchases of one supplier.
            b.HasIndex("ProveedorId", "Serie", "Numero")
                .IsUnique()
                .HasDatabaseName("ix_compra_proveedor_id_serie_numero");

            b.ToTable("compra", (string)null);
        });

        // Each line belongs to a compra through the required compra_id and names a producto.
        // lote_id is nullable, so a line may have no batch.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.CompraDetalle", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            // Cantidad and CostoUnitario are required longs. The row holds no line-total column.
            b.Property<long>("Cantidad")
                .HasColumnType("INTEGER")
                .HasColumnName("cantidad");

            b.Property<long>("CompraId")
                .HasColumnType("INTEGER")
                .HasColumnName("compra_id");

            b.Property<long>("CostoUnitario")
                .HasColumnType("INTEGER")
                .HasColumnName("costo_unitario");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            b.Property<long?>("LoteId")
                .HasColumnType("INTEGER")
                .HasColumnName("lote_id");

            b.Property<long>("ProductoId")
                .HasColumnType("INTEGER")
                .HasColumnName("producto_id");

            b.HasKey("Id");

            // Each of the three foreign key columns gets its own index, so lines can be found from
            // a compra, a lote or a producto without scanning the whole table.
            b.HasIndex("CompraId")
                .HasDatabaseName("ix_compra_detalle_compra_id");

            b.HasIndex("LoteId")
                .HasDatabaseName("ix_compra_detalle_lote_id");

            b.HasIndex("ProductoId")
                .HasDatabaseName("ix_compra_detalle_producto_id");

            b.ToTable("compra_detalle", (string)null);
        });

        // Comprobante maps to comprobante. Each row belongs to a required venta and may point at
        // another comprobante.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.Comprobante", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            // Cdr is the only binary column in this entity, mapped from byte[] to BLOB, and it may
            // be NULL.
            b.Property<byte[]>("Cdr")
                .HasColumnType("BLOB")
                .HasColumnName("cdr");

            b.Property<string>("ClienteDireccion")
                .HasColumnType("TEXT")
                .HasColumnName("cliente_direccion");

            b.Property<string>("ClienteNombre")
                .HasColumnType("TEXT")
                .HasColumnName("cliente_nombre");

            b.Property<string>("ClienteNumDoc")
                .HasColumnType("TEXT")
                .HasColumnName("cliente_num_doc");

            // Of the four cliente_* columns, only cliente_tipo_doc is required. A comprobante row
            // can therefore carry a document type with no client name, number or address.
            b.Property<string>("ClienteTipoDoc")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("cliente_tipo_doc");

            b.Property<string>("CodigoRespuesta")
                .HasColumnType("TEXT")
                .HasColumnName("codigo_respuesta");

            // Optional self-reference: comprobante_referencia_id points at another comprobante row
            // through a relationship declared further down, which has no navigation property.
            b.Property<long?>("ComprobanteReferenciaId")
                .HasColumnType("INTEGER")
                .HasColumnName("comprobante_referencia_id");

            // Correlativo is a long here, whereas ResumenSunat declares its correlativo as an int.
            b.Property<long>("Correlativo")
                .HasColumnType("INTEGER")
                .HasColumnName("correlativo");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            // EnviadoEn is nullable, so a row can exist with no send time recorded.
            b.Property<DateTime?>("EnviadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("enviado_en");

            b.Property<string>("EstadoSunat")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("estado_sunat");

            b.Property<DateTime>("FechaEmision")
                .HasColumnType("TEXT")
                .HasColumnName("fecha_emision");

            b.Property<string>("Hash")
                .HasColumnType("TEXT")
                .HasColumnName("hash");

            // Intentos is a required int and ProximoIntentoEn a nullable timestamp. Together with
            // estado_sunat, these columns feed the composite index below.
            b.Property<int>("Intentos")
                .HasColumnType("INTEGER")
                .HasColumnName("intentos");

            b.Property<string>("MensajeRespuesta")
                .HasColumnType("TEXT")
                .HasColumnName("mensaje_respuesta");

            b.Property<DateTime?>("ProximoIntentoEn")
                .HasColumnType("TEXT")
                .HasColumnName("proximo_intento_en");

            b.Property<string>("Serie")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("serie");

            b.Property<string>("Ticket")
                .HasColumnType("TEXT")
                .HasColumnName("ticket");

            b.Property<string>("Tipo")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("tipo");

            b.Property<long>("VentaId")
                .HasColumnType("INTEGER")
                .HasColumnName("venta_id");

            // XmlFirmado, Hash and Ticket are TEXT and all accept NULL, so a row can be stored
            // before any of them is filled.
            b.Property<string>("XmlFirmado")
                .HasColumnType("TEXT")
                .HasColumnName("xml_firmado");

            b.HasKey("Id");

            // Each foreign key column has its own index. venta_id is not unique, so one venta may
            // have several comprobante rows.
            b.HasIndex("ComprobanteReferenciaId")
                .HasDatabaseName("ix_comprobante_comprobante_referencia_id");

            b.HasIndex("VentaId")
                .HasDatabaseName("ix_comprobante_venta_id");

            // Composite (estado_sunat, proximo_intento_en). A query that fixes estado_sunat and
            // then filters or orders by proximo_intento_en can seek to that state and read
            // matching rows in time order. An example is rows in one state whose next time is
            // before now.
            b.HasIndex("EstadoSunat", "ProximoIntentoEn")
                .HasDatabaseName("ix_comprobante_estado_sunat_proximo_intento_en");

            // Unique over (tipo, serie, correlativo). Within one tipo and serie, each correlativo
            // may appear only once. A second insert of serie 'X' number 5 for the same tipo fails,
            // while number 5 under another serie is allowed.
            b.HasIndex("Tipo", "Serie", "Correlativo")
                .IsUnique()
                .HasDatabaseName("ix_comprobante_tipo_serie_correlativo");

            b.ToTable("comprobante", (string)null);
        });

        // Key-value rows: both clave and valor are required text.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.Configuracion", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            b.Property<string>("Clave")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("clave");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            b.Property<string>("Valor")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("valor");

            b.HasKey("Id");
            // Unique on clave, so each key has at most one row. Reading a setting by key yields
            // zero or one result.
            b.HasIndex("Clave")
                .IsUnique()
                .HasDatabaseName("ix_configuracion_clave");

            b.ToTable("configuracion", (string)null);
        });

        // Correlativo rows hold a counter, ultimo_numero, for a (tipo, serie) pair.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.Correlativo", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            b.Property<string>("Serie")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("serie");

            b.Property<string>("Tipo")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("tipo");

            // UltimoNumero is a required long with no check constraint on its range.
            b.Property<long>("UltimoNumero")
                .HasColumnType("INTEGER")
                .HasColumnName("ultimo_numero");

            b.HasKey("Id");

            // Unique over (tipo, serie). A second counter row for an existing pair is rejected, so
            // each pair has exactly one ultimo_numero at most.
            b.HasIndex("Tipo", "Serie")
                .IsUnique()
                .HasDatabaseName("ix_correlativo_tipo_serie");

            b.ToTable("correlativo", (string)null);
        });

        // Each movement is tied to a cliente by the required relationship below. Monto and
        // SaldoResultante are separate required longs, so the balance after the movement is stored
        // on the row itself.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.CreditoMovimiento", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            b.Property<long>("ClienteId")
                .HasColumnType("INTEGER")
                .HasColumnName("cliente_id");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            b.Property<DateTime>("Fecha")
                .HasColumnType("TEXT")
                .HasColumnName("fecha");

            b.Property<long>("Monto")
                .HasColumnType("INTEGER")
                .HasColumnName("monto");

            b.Property<long>("SaldoResultante")
                .HasColumnType("INTEGER")
                .HasColumnName("saldo_resultante");

            b.Property<string>("Tipo")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("tipo");

            // UsuarioId is required and VentaId optional, but neither has a relationship declared
            // in this model. The database holds them as plain numbers.
            b.Property<long>("UsuarioId")
                .HasColumnType("INTEGER")
                .HasColumnName("usuario_id");

            b.Property<long?>("VentaId")
                .HasColumnType("INTEGER")
                .HasColumnName("venta_id");

            b.HasKey("Id");

            // Indexed on cliente_id only. Listing one client's movements in fecha order still
            // needs a sort on top of this index.
            b.HasIndex("ClienteId")
                .HasDatabaseName("ix_credito_movimiento_cliente_id");

            b.ToTable("credito_movimiento", (string)null);
        });

        // Each gasto belongs to a caja_sesion through the required caja_sesion_id. Categoria is
        // required text, while Descripcion and ComprobanteAdjunto may be NULL.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.Gasto", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            b.Property<long>("CajaSesionId")
                .HasColumnType("INTEGER")
                .HasColumnName("caja_sesion_id");

            b.Property<string>("Categoria")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("categoria");

            b.Property<string>("ComprobanteAdjunto")
                .HasColumnType("TEXT")
                .HasColumnName("comprobante_adjunto");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            b.Property<string>("Descripcion")
                .HasColumnType("TEXT")
                .HasColumnName("descripcion");

            // Monto is a required long with no sign or range check.
            b.Property<long>("Monto")
                .HasColumnType("INTEGER")
                .HasColumnName("monto");

            b.HasKey("Id");

            b.HasIndex("CajaSesionId")
                .HasDatabaseName("ix_gasto_caja_sesion_id");

            b.ToTable("gasto", (string)null);
        });

        // Each kardex row records a movement for one producto, together with saldo_cantidad and
        // saldo_costo values stored on the same row.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.Kardex", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            b.Property<long>("Cantidad")
                .HasColumnType("INTEGER")
                .HasColumnName("cantidad");

            b.Property<long>("CostoUnitario")
                .HasColumnType("INTEGER")
                .HasColumnName("costo_unitario");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            b.Property<DateTime>("Fecha")
                .HasColumnType("TEXT")
                .HasColumnName("fecha");

            b.Property<long>("ProductoId")
                .HasColumnType("INTEGER")
                .HasColumnName("producto_id");

            // ReferenciaTipo and ReferenciaId are both nullable and have no relationship declared,
            // so the schema does not check what referencia_id points to.
            b.Property<long?>("ReferenciaId")
                .HasColumnType("INTEGER")
                .HasColumnName("referencia_id");

            b.Property<string>("ReferenciaTipo")
                .HasColumnType("TEXT")
                .HasColumnName("referencia_tipo");

            b.Property<long>("SaldoCantidad")
                .HasColumnType("INTEGER")
                .HasColumnName("saldo_cantidad");

            b.Property<long>("SaldoCosto")
                .HasColumnType("INTEGER")
                .HasColumnName("saldo_costo");

            b.Property<string>("Tipo")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("tipo");

            b.HasKey("Id");

            // Index on (producto_id, id) lets a query read one product's rows in id order, for
            // example to fetch the row with the highest id for a product, by seeking the index
            // instead of sorting.
            b.HasIndex("ProductoId", "Id")
                .HasDatabaseName("ix_kardex_producto_id_id");

            b.ToTable("kardex", (string)null);
        });

        // Cantidad is a required long per batch. Numero is required text but not unique, so two
        // batches may share a number.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.Lote", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            b.Property<long>("Cantidad")
                .HasColumnType("INTEGER")
                .HasColumnName("cantidad");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            b.Property<string>("Numero")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("numero");

            b.Property<long>("ProductoId")
                .HasColumnType("INTEGER")
                .HasColumnName("producto_id");

            b.Property<DateOnly>("Vencimiento")
                .HasColumnType("TEXT")
                .HasColumnName("vencimiento");

            b.HasKey("Id");

            // Index on (producto_id, vencimiento) supports reading one product's batches ordered
            // by their DateOnly vencimiento.
            b.HasIndex("ProductoId", "Vencimiento")
                .HasDatabaseName("ix_lote_producto_id_vencimiento");

            b.ToTable("lote", (string)null);
        });

        // Movements belong to a caja_sesion. Tipo and Concepto are required text, and Monto is a
        // required long with no sign check.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.MovimientoCaja", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            b.Property<long>("CajaSesionId")
                .HasColumnType("INTEGER")
                .HasColumnName("caja_sesion_id");

            b.Property<string>("Concepto")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("concepto");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            b.Property<long>("Monto")
                .HasColumnType("INTEGER")
                .HasColumnName("monto");

            b.Property<string>("Tipo")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("tipo");

            // UsuarioId is required but has no relationship in this model.
            b.Property<long>("UsuarioId")
                .HasColumnType("INTEGER")
                .HasColumnName("usuario_id");

            b.HasKey("Id");

            b.HasIndex("CajaSesionId")
                .HasDatabaseName("ix_movimiento_caja_caja_sesion_id");

            b.ToTable("movimiento_caja", (string)null);
        });

        // Each pago belongs to one venta. Medio is required and Referencia optional.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.Pago", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            b.Property<string>("Medio")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("medio");

            b.Property<long>("Monto")
                .HasColumnType("INTEGER")
                .HasColumnName("monto");

            b.Property<string>("Referencia")
                .HasColumnType("TEXT")
                .HasColumnName("referencia");

            b.Property<long>("VentaId")
                .HasColumnType("INTEGER")
                .HasColumnName("venta_id");

            b.HasKey("Id");

            // venta_id is indexed but not unique, so one venta may carry several pagos, for
            // example part paid by one medio and the rest by another.
            b.HasIndex("VentaId")
                .HasDatabaseName("ix_pago_venta_id");

            b.ToTable("pago", (string)null);
        });

        // Producto is the table that Up alters. The EsBolsaIcbper property below is backed by the
        // column Up adds.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.Producto", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<bool>("Activo")
                .HasColumnType("INTEGER")
                .HasColumnName("activo");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            // AfectacionIgv is required, with a maximum length of 2 recorded in the model. The
            // line-level afectacion_igv on venta_detalle has no length set.
            b.Property<string>("AfectacionIgv")
                .IsRequired()
                .HasMaxLength(2)
                .HasColumnType("TEXT")
                .HasColumnName("afectacion_igv");

            // CantidadMayoreo and PrecioMayoreo are both nullable, and the schema does not require
            // them to be set together.
            b.Property<long?>("CantidadMayoreo")
                .HasColumnType("INTEGER")
                .HasColumnName("cantidad_mayoreo");

            b.Property<long?>("CategoriaId")
                .HasColumnType("INTEGER")
                .HasColumnName("categoria_id");

            b.Property<string>("CodigoBarras")
                .HasColumnType("TEXT")
                .HasColumnName("codigo_barras");

            b.Property<string>("CodigoInterno")
                .HasColumnType("TEXT")
                .HasColumnName("codigo_interno");

            // CostoPromedio, PrecioVenta, Stock and StockMinimo are required longs. None has a
            // check constraint, so, for example, a negative stock value is accepted by the schema.
            b.Property<long>("CostoPromedio")
                .HasColumnType("INTEGER")
                .HasColumnName("costo_promedio");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            b.Property<string>("Descripcion")
                .HasColumnType("TEXT")
                .HasColumnName("descripcion");

            // This is the property Up adds: a required bool in an INTEGER column. It sits
            // alphabetically between Descripcion and EsPesable rather than at the end of the
            // block.
            b.Property<bool>("EsBolsaIcbper")
                .HasColumnType("INTEGER")
                .HasColumnName("es_bolsa_icbper");

            b.Property<bool>("EsPesable")
                .HasColumnType("INTEGER")
                .HasColumnName("es_pesable");

            b.Property<string>("Imagen")
                .HasColumnType("TEXT")
                .HasColumnName("imagen");

            // Nombre is required, with a maximum length of 200 recorded here. NombreNormalizado
            // below is also required and has its own non-unique index for lookups by that value.
            b.Property<string>("Nombre")
                .IsRequired()
                .HasMaxLength(200)
                .HasColumnType("TEXT")
                .HasColumnName("nombre");

            b.Property<string>("NombreNormalizado")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("nombre_normalizado");

            b.Property<long?>("PrecioMayoreo")
                .HasColumnType("INTEGER")
                .HasColumnName("precio_mayoreo");

            b.Property<long>("PrecioVenta")
                .HasColumnType("INTEGER")
                .HasColumnName("precio_venta");

            b.Property<long>("Stock")
                .HasColumnType("INTEGER")
                .HasColumnName("stock");

            b.Property<long>("StockMinimo")
                .HasColumnType("INTEGER")
                .HasColumnName("stock_minimo");

            // UnidadMedida is required, with a maximum length of 3 recorded in the model.
            b.Property<string>("UnidadMedida")
                .IsRequired()
                .HasMaxLength(3)
                .HasColumnType("TEXT")
                .HasColumnName("unidad_medida");

            // UsaLote is a required bool like EsPesable and EsBolsaIcbper. The schema does not
            // link it to whether any lote rows exist for the product.
            b.Property<bool>("UsaLote")
                .HasColumnType("INTEGER")
                .HasColumnName("usa_lote");

            b.HasKey("Id");

            b.HasIndex("CategoriaId")
                .HasDatabaseName("ix_producto_categoria_id");

            // Unique index on codigo_barras, which is nullable. Under standard SQL rules NULLs do
            // not compare equal, so many products without a barcode can coexist, while two equal
            // non-null barcodes cannot.
            b.HasIndex("CodigoBarras")
                .IsUnique()
                .HasDatabaseName("ix_producto_codigo_barras");

            // codigo_interno is indexed but not unique, so two products may share an internal
            // code.
            b.HasIndex("CodigoInterno")
                .HasDatabaseName("ix_producto_codigo_interno");

            b.HasIndex("NombreNormalizado")
                .HasDatabaseName("ix_producto_nombre_normalizado");

            b.ToTable("producto", (string)null);
        });

        // Extra codes for a producto, each with a required long Factor. The relationship below
        // exposes them as the Producto.Codigos collection.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.ProductoCodigo", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            b.Property<string>("Codigo")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("codigo");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            b.Property<long>("Factor")
                .HasColumnType("INTEGER")
                .HasColumnName("factor");

            b.Property<long>("ProductoId")
                .HasColumnType("INTEGER")
                .HasColumnName("producto_id");

            b.HasKey("Id");

            // Unique across the whole table, so one codigo maps to at most one producto_codigo
            // row. This index is separate from the unique index on producto.codigo_barras, so the
            // schema does not stop the same string from appearing in both tables.
            b.HasIndex("Codigo")
                .IsUnique()
                .HasDatabaseName("ix_producto_codigo_codigo");

            b.HasIndex("ProductoId")
                .HasDatabaseName("ix_producto_codigo_producto_id");

            b.ToTable("producto_codigo", (string)null);
        });

        // Proveedor maps to proveedor. DiasCredito is a 32-bit int, and contact fields are
        // optional text.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.Proveedor", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            b.Property<string>("Contacto")
                .HasColumnType("TEXT")
                .HasColumnName("contacto");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            b.Property<int>("DiasCredito")
                .HasColumnType("INTEGER")
                .HasColumnName("dias_credito");

            b.Property<string>("Direccion")
                .HasColumnType("TEXT")
                .HasColumnName("direccion");

            b.Property<string>("RazonSocial")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("razon_social");

            b.Property<string>("Ruc")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("ruc");

            b.Property<string>("Telefono")
                .HasColumnType("TEXT")
                .HasColumnName("telefono");

            b.HasKey("Id");

            // Unique on ruc, so inserting a second supplier with the same ruc fails.
            b.HasIndex("Ruc")
                .IsUnique()
                .HasDatabaseName("ix_proveedor_ruc");

            b.ToTable("proveedor", (string)null);
        });

        // Shares many columns with comprobante, such as cdr, hash, ticket, intentos, estado_sunat
        // and proximo_intento_en. It is identified by tipo, fecha_generacion and correlativo, and
        // by a required nombre_archivo.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.ResumenSunat", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            b.Property<byte[]>("Cdr")
                .HasColumnType("BLOB")
                .HasColumnName("cdr");

            b.Property<string>("CodigoRespuesta")
                .HasColumnType("TEXT")
                .HasColumnName("codigo_respuesta");

            // Correlativo here is an int. Its uniqueness is scoped to each (tipo,
            // fecha_generacion) pair by the index below.
            b.Property<int>("Correlativo")
                .HasColumnType("INTEGER")
                .HasColumnName("correlativo");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            b.Property<DateTime?>("EnviadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("enviado_en");

            b.Property<string>("EstadoSunat")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("estado_sunat");

            // FechaGeneracion and FechaReferencia are DateOnly values stored as TEXT, and the
            // schema lets them hold different days.
            b.Property<DateOnly>("FechaGeneracion")
                .HasColumnType("TEXT")
                .HasColumnName("fecha_generacion");

            b.Property<DateOnly>("FechaReferencia")
                .HasColumnType("TEXT")
                .HasColumnName("fecha_referencia");

            b.Property<string>("Hash")
                .HasColumnType("TEXT")
                .HasColumnName("hash");

            b.Property<int>("Intentos")
                .HasColumnType("INTEGER")
                .HasColumnName("intentos");

            b.Property<string>("MensajeRespuesta")
                .HasColumnType("TEXT")
                .HasColumnName("mensaje_respuesta");

            b.Property<string>("NombreArchivo")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("nombre_archivo");

            b.Property<DateTime?>("ProximoIntentoEn")
                .HasColumnType("TEXT")
                .HasColumnName("proximo_intento_en");

            b.Property<string>("Ticket")
                .HasColumnType("TEXT")
                .HasColumnName("ticket");

            b.Property<string>("Tipo")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("tipo");

            b.Property<string>("XmlFirmado")
                .HasColumnType("TEXT")
                .HasColumnName("xml_firmado");

            b.HasKey("Id");

            // Unique on nombre_archivo, so no two resumen rows may share a file name.
            b.HasIndex("NombreArchivo")
                .IsUnique()
                .HasDatabaseName("ix_resumen_sunat_nombre_archivo");

            // Same shape as the comprobante index: filter by estado_sunat, then range or order by
            // proximo_intento_en.
            b.HasIndex("EstadoSunat", "ProximoIntentoEn")
                .HasDatabaseName("ix_resumen_sunat_estado_sunat_proximo_intento_en");

            // Unique over (tipo, fecha_generacion, correlativo). For example, correlativo 1 may
            // occur once per tipo for each fecha_generacion, and again for the next date.
            b.HasIndex("Tipo", "FechaGeneracion", "Correlativo")
                .IsUnique()
                .HasDatabaseName("ix_resumen_sunat_tipo_fecha_generacion_correlativo");

            b.ToTable("resumen_sunat", (string)null);
        });

        // Join rows between resumen_sunat and comprobante, each with a required Operacion text. No
        // unique index covers the pair, so the schema allows the same comprobante to be listed
        // more than once in one resumen.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.ResumenSunatDetalle", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            b.Property<long>("ComprobanteId")
                .HasColumnType("INTEGER")
                .HasColumnName("comprobante_id");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            b.Property<string>("Operacion")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("operacion");

            b.Property<long>("ResumenSunatId")
                .HasColumnType("INTEGER")
                .HasColumnName("resumen_sunat_id");

            b.HasKey("Id");

            b.HasIndex("ComprobanteId")
                .HasDatabaseName("ix_resumen_sunat_detalle_comprobante_id");

            b.HasIndex("ResumenSunatId")
                .HasDatabaseName("ix_resumen_sunat_detalle_resumen_sunat_id");

            b.ToTable("resumen_sunat_detalle", (string)null);
        });

        modelBuilder.Entity("PuntoVenta.Core.Entidades.Usuario", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<bool>("Activo")
                .HasColumnType("INTEGER")
                .HasColumnName("activo");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            // HashClave is required text. The schema stores whatever string it is given and places
            // no format check on it.
            b.Property<string>("HashClave")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("hash_clave");

            b.Property<string>("Nombre")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("nombre");

            // The property NombreUsuario maps to a column named usuario, not nombre_usuario, so
            // raw SQL must use usuario. The unique index below is on that column.
            b.Property<string>("NombreUsuario")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("usuario");

            // Rol is required text with no check constraint. Per-user rights are also stored
            // separately in usuario_permiso rows.
            b.Property<string>("Rol")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("rol");

            b.HasKey("Id");
            // Unique on the usuario column, so a second account with the same user name is
            // rejected on insert.
            b.HasIndex("NombreUsuario")
                .IsUnique()
                .HasDatabaseName("ix_usuario_usuario");

            b.ToTable("usuario", (string)null);
        });

        // Each row grants one permiso text to one usuario through the required relationship
        // further down.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.UsuarioPermiso", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            b.Property<string>("Permiso")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("permiso");

            b.Property<long>("UsuarioId")
                .HasColumnType("INTEGER")
                .HasColumnName("usuario_id");

            b.HasKey("Id");

            // Unique over (usuario_id, permiso): a user holds each permiso at most once, and
            // granting the same one again fails on insert. With usuario_id leading, the index also
            // serves listing all of one user's permisos.
            b.HasIndex("UsuarioId", "Permiso")
                .IsUnique()
                .HasDatabaseName("ix_usuario_permiso_usuario_id_permiso");

            b.ToTable("usuario_permiso", (string)null);
        });

        // A sale belongs to a required caja_sesion and a required usuario, and optionally to a
        // cliente. A NULL cliente_id means the row has no client.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.Venta", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            b.Property<long>("CajaSesionId")
                .HasColumnType("INTEGER")
                .HasColumnName("caja_sesion_id");

            b.Property<long?>("ClienteId")
                .HasColumnType("INTEGER")
                .HasColumnName("cliente_id");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            // DescuentoTotal, Icbper, Igv, the three subtotal columns and Total are separate
            // required longs. The schema does not check that Total matches any combination of
            // them.
            b.Property<long>("DescuentoTotal")
                .HasColumnType("INTEGER")
                .HasColumnName("descuento_total");

            b.Property<string>("Estado")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("estado");

            b.Property<DateTime>("FechaHora")
                .HasColumnType("TEXT")
                .HasColumnName("fecha_hora");

            // Icbper is a required long on every venta, so a sale with nothing to record here
            // still stores a number, such as 0, rather than NULL.
            b.Property<long>("Icbper")
                .HasColumnType("INTEGER")
                .HasColumnName("icbper");

            b.Property<long>("Igv")
                .HasColumnType("INTEGER")
                .HasColumnName("igv");

            // MotivoAnulacion is the only optional text column on venta.
            b.Property<string>("MotivoAnulacion")
                .HasColumnType("TEXT")
                .HasColumnName("motivo_anulacion");

            b.Property<long>("NumeroInterno")
                .HasColumnType("INTEGER")
                .HasColumnName("numero_interno");

            b.Property<long>("SubtotalExonerado")
                .HasColumnType("INTEGER")
                .HasColumnName("subtotal_exonerado");

            b.Property<long>("SubtotalGravado")
                .HasColumnType("INTEGER")
                .HasColumnName("subtotal_gravado");

            b.Property<long>("SubtotalInafecto")
                .HasColumnType("INTEGER")
                .HasColumnName("subtotal_inafecto");

            b.Property<long>("Total")
                .HasColumnType("INTEGER")
                .HasColumnName("total");

            b.Property<long>("UsuarioId")
                .HasColumnType("INTEGER")
                .HasColumnName("usuario_id");

            b.HasKey("Id");
            b.HasIndex("CajaSesionId")
                .HasDatabaseName("ix_venta_caja_sesion_id");
            b.HasIndex("ClienteId")
                .HasDatabaseName("ix_venta_cliente_id");
            // The index on fecha_hora supports range filters, such as all sales between two
            // timestamps.
            b.HasIndex("FechaHora")
                .HasDatabaseName("ix_venta_fecha_hora");
            // NumeroInterno is unique across all ventas, so inserting a second sale with an
            // existing number fails.
            b.HasIndex("NumeroInterno")
                .IsUnique()
                .HasDatabaseName("ix_venta_numero_interno");
            b.HasIndex("UsuarioId")
                .HasDatabaseName("ix_venta_usuario_id");

            b.ToTable("venta", (string)null);
        });

        // Each line row holds its own descripcion, unidad_medida and afectacion_igv, all required.
        // These values are read from venta_detalle and stay as written even if the producto row
        // changes later.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.VentaDetalle", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("INTEGER")
                .HasColumnName("id");

            b.Property<DateTime>("ActualizadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("actualizado_en");

            b.Property<string>("AfectacionIgv")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("afectacion_igv");

            b.Property<long>("Cantidad")
                .HasColumnType("INTEGER")
                .HasColumnName("cantidad");

            b.Property<DateTime>("CreadoEn")
                .HasColumnType("TEXT")
                .HasColumnName("creado_en");

            b.Property<long?>("CreadoPor")
                .HasColumnType("INTEGER")
                .HasColumnName("creado_por");

            b.Property<string>("Descripcion")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("descripcion");

            // Descuento, Igv, Importe, PrecioUnitario, ValorUnitario and ValorVenta are
            // independent required longs. The schema does not relate them to one another or to
            // Cantidad.
            b.Property<long>("Descuento")
                .HasColumnType("INTEGER")
                .HasColumnName("descuento");

            b.Property<long>("Igv")
                .HasColumnType("INTEGER")
                .HasColumnName("igv");

            b.Property<long>("Importe")
                .HasColumnType("INTEGER")
                .HasColumnName("importe");

            b.Property<long>("PrecioUnitario")
                .HasColumnType("INTEGER")
                .HasColumnName("precio_unitario");

            b.Property<long>("ProductoId")
                .HasColumnType("INTEGER")
                .HasColumnName("producto_id");

            b.Property<string>("UnidadMedida")
                .IsRequired()
                .HasColumnType("TEXT")
                .HasColumnName("unidad_medida");

            b.Property<long>("ValorUnitario")
                .HasColumnType("INTEGER")
                .HasColumnName("valor_unitario");

            b.Property<long>("ValorVenta")
                .HasColumnType("INTEGER")
                .HasColumnName("valor_venta");

            b.Property<long>("VentaId")
                .HasColumnType("INTEGER")
                .HasColumnName("venta_id");

            b.HasKey("Id");
            b.HasIndex("ProductoId")
                .HasDatabaseName("ix_venta_detalle_producto_id");
            b.HasIndex("VentaId")
                .HasDatabaseName("ix_venta_detalle_venta_id");

            b.ToTable("venta_detalle", (string)null);
        });

        // Relationship blocks start here. Each re-opens an entity already declared above and adds
        // its foreign keys. Every relationship uses DeleteBehavior.Restrict, so deleting a
        // principal row that still has dependents is refused instead of cascading. For example, a
        // usuario that has a caja_sesion cannot be deleted while that session row exists.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.CajaSesion", b =>
        {
            // WithMany() without a name means Usuario has no collection navigation back to its
            // sessions. IsRequired matches the non-nullable usuario_id.
            b.HasOne("PuntoVenta.Core.Entidades.Usuario", "Usuario")
                .WithMany()
                .HasForeignKey("UsuarioId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            // Names the CajaSesion.Usuario reference property that this relationship fills when
            // the user is loaded.
            b.Navigation("Usuario");
        });

        modelBuilder.Entity("PuntoVenta.Core.Entidades.Compra", b =>
        {
            // Required supplier for each compra, with no collection on Proveedor. A supplier that
            // still has purchases cannot be deleted.
            b.HasOne("PuntoVenta.Core.Entidades.Proveedor", "Proveedor")
                .WithMany()
                .HasForeignKey("ProveedorId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.Navigation("Proveedor");
        });

        modelBuilder.Entity("PuntoVenta.Core.Entidades.CompraDetalle", b =>
        {
            // WithMany("Detalles") pairs this key with the Compra.Detalles collection named in the
            // last group of blocks.
            b.HasOne("PuntoVenta.Core.Entidades.Compra", "Compra")
                .WithMany("Detalles")
                .HasForeignKey("CompraId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            // No IsRequired here, matching the nullable lote_id. A line without a batch is valid,
            // but a lote that some line references cannot be deleted.
            b.HasOne("PuntoVenta.Core.Entidades.Lote", "Lote")
                .WithMany()
                .HasForeignKey("LoteId")
                .OnDelete(DeleteBehavior.Restrict);

            b.HasOne("PuntoVenta.Core.Entidades.Producto", "Producto")
                .WithMany()
                .HasForeignKey("ProductoId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.Navigation("Compra");
            b.Navigation("Lote");
            b.Navigation("Producto");
        });

        modelBuilder.Entity("PuntoVenta.Core.Entidades.Comprobante", b =>
        {
            // Self-reference with a null navigation name: the entity exposes only the foreign key
            // value, not a referenced Comprobante object, and the link is optional.
            b.HasOne("PuntoVenta.Core.Entidades.Comprobante", null)
                .WithMany()
                .HasForeignKey("ComprobanteReferenciaId")
                .OnDelete(DeleteBehavior.Restrict);

            // Required venta for each comprobante, with no collection on Venta for comprobantes.
            b.HasOne("PuntoVenta.Core.Entidades.Venta", "Venta")
                .WithMany()
                .HasForeignKey("VentaId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.Navigation("Venta");
        });

        modelBuilder.Entity("PuntoVenta.Core.Entidades.CreditoMovimiento", b =>
        {
            // Required link to cliente. Under Restrict, a cliente with credit movements cannot be
            // deleted.
            b.HasOne("PuntoVenta.Core.Entidades.Cliente", "Cliente")
                .WithMany()
                .HasForeignKey("ClienteId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.Navigation("Cliente");
        });

        modelBuilder.Entity("PuntoVenta.Core.Entidades.Gasto", b =>
        {
            // Each gasto must point at an existing caja_sesion, and that session cannot be deleted
            // while gastos reference it.
            b.HasOne("PuntoVenta.Core.Entidades.CajaSesion", "CajaSesion")
                .WithMany()
                .HasForeignKey("CajaSesionId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.Navigation("CajaSesion");
        });

        modelBuilder.Entity("PuntoVenta.Core.Entidades.Kardex", b =>
        {
            // Every kardex row must point at an existing producto, and that producto cannot be
            // deleted while kardex rows reference it.
            b.HasOne("PuntoVenta.Core.Entidades.Producto", "Producto")
                .WithMany()
                .HasForeignKey("ProductoId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.Navigation("Producto");
        });

        modelBuilder.Entity("PuntoVenta.Core.Entidades.Lote", b =>
        {
            // Each lote requires its producto. A product with batches cannot be deleted.
            b.HasOne("PuntoVenta.Core.Entidades.Producto", "Producto")
                .WithMany()
                .HasForeignKey("ProductoId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.Navigation("Producto");
        });

        modelBuilder.Entity("PuntoVenta.Core.Entidades.MovimientoCaja", b =>
        {
            // Same required, restricted link to caja_sesion as gasto uses.
            b.HasOne("PuntoVenta.Core.Entidades.CajaSesion", "CajaSesion")
                .WithMany()
                .HasForeignKey("CajaSesionId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.Navigation("CajaSesion");
        });

        modelBuilder.Entity("PuntoVenta.Core.Entidades.Pago", b =>
        {
            // The inverse side is the Venta.Pagos collection, declared in the last block of the
            // method.
            b.HasOne("PuntoVenta.Core.Entidades.Venta", "Venta")
                .WithMany("Pagos")
                .HasForeignKey("VentaId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.Navigation("Venta");
        });

        modelBuilder.Entity("PuntoVenta.Core.Entidades.Producto", b =>
        {
            // Optional category, matching the nullable categoria_id. Deleting a categoria that
            // products still reference is refused; their categoria_id is not set to NULL.
            b.HasOne("PuntoVenta.Core.Entidades.Categoria", "Categoria")
                .WithMany()
                .HasForeignKey("CategoriaId")
                .OnDelete(DeleteBehavior.Restrict);

            b.Navigation("Categoria");
        });

        modelBuilder.Entity("PuntoVenta.Core.Entidades.ProductoCodigo", b =>
        {
            // WithMany("Codigos") pairs with the Producto.Codigos collection declared near the end
            // of the method.
            b.HasOne("PuntoVenta.Core.Entidades.Producto", "Producto")
                .WithMany("Codigos")
                .HasForeignKey("ProductoId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.Navigation("Producto");
        });

        modelBuilder.Entity("PuntoVenta.Core.Entidades.ResumenSunatDetalle", b =>
        {
            // Both sides of the join are required. A comprobante listed in any resumen detail
            // cannot be deleted.
            b.HasOne("PuntoVenta.Core.Entidades.Comprobante", "Comprobante")
                .WithMany()
                .HasForeignKey("ComprobanteId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            // WithMany("Detalles") pairs with the ResumenSunat.Detalles collection declared near
            // the end of the method.
            b.HasOne("PuntoVenta.Core.Entidades.ResumenSunat", "ResumenSunat")
                .WithMany("Detalles")
                .HasForeignKey("ResumenSunatId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.Navigation("Comprobante");

            b.Navigation("ResumenSunat");
        });

        modelBuilder.Entity("PuntoVenta.Core.Entidades.UsuarioPermiso", b =>
        {
            // A usuario with permiso rows cannot be deleted until those rows are removed.
            b.HasOne("PuntoVenta.Core.Entidades.Usuario", "Usuario")
                .WithMany()
                .HasForeignKey("UsuarioId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.Navigation("Usuario");
        });

        modelBuilder.Entity("PuntoVenta.Core.Entidades.Venta", b =>
        {
            // Venta carries three foreign keys: caja_sesion and usuario are required, cliente is
            // optional.
            b.HasOne("PuntoVenta.Core.Entidades.CajaSesion", "CajaSesion")
                .WithMany()
                .HasForeignKey("CajaSesionId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            // Only the cliente link is optional here, matching the nullable cliente_id.
            b.HasOne("PuntoVenta.Core.Entidades.Cliente", "Cliente")
                .WithMany()
                .HasForeignKey("ClienteId")
                .OnDelete(DeleteBehavior.Restrict);

            b.HasOne("PuntoVenta.Core.Entidades.Usuario", "Usuario")
                .WithMany()
                .HasForeignKey("UsuarioId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.Navigation("CajaSesion");

            b.Navigation("Cliente");

            b.Navigation("Usuario");
        });

        modelBuilder.Entity("PuntoVenta.Core.Entidades.VentaDetalle", b =>
        {
            // Each line requires an existing producto, so a product sold in any line cannot be
            // deleted.
            b.HasOne("PuntoVenta.Core.Entidades.Producto", "Producto")
                .WithMany()
                .HasForeignKey("ProductoId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            // WithMany("Detalles") pairs with the Venta.Detalles collection named in the final
            // block.
            b.HasOne("PuntoVenta.Core.Entidades.Venta", "Venta")
                .WithMany("Detalles")
                .HasForeignKey("VentaId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.Navigation("Producto");

            b.Navigation("Venta");
        });

        // Last group: each block names a collection navigation on the principal side, completing a
        // pair opened by a WithMany("...") call above. These names must match those calls.
        modelBuilder.Entity("PuntoVenta.Core.Entidades.Compra", b =>
        {
            b.Navigation("Detalles");
        });

        modelBuilder.Entity("PuntoVenta.Core.Entidades.Producto", b =>
        {
            // Completes the ProductoCodigo relationship as the Producto.Codigos collection.
            b.Navigation("Codigos");
        });

        modelBuilder.Entity("PuntoVenta.Core.Entidades.ResumenSunat", b =>
        {
            // Completes the ResumenSunatDetalle relationship as the ResumenSunat.Detalles
            // collection.
            b.Navigation("Detalles");
        });

        modelBuilder.Entity("PuntoVenta.Core.Entidades.Venta", b =>
        {
            // Venta has two collections, Detalles from venta_detalle and Pagos from pago. Both are
            // restricted, so a venta with lines or payments cannot be deleted.
            b.Navigation("Detalles");

            b.Navigation("Pagos");
        });
#pragma warning restore 612, 618
    }
}
