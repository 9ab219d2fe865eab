/*
 * Describes to EF Core the whole relational model of the point-of-sale database as it stands after
 * this migration, using SQLite storage types (INTEGER, TEXT, BLOB). The one method works in three
 * passes over the same entity names. The first pass gives each entity its columns, key, indexes
 * and table. The second adds the foreign-key relationships. The third declares the collection
 * navigations seen from the parent side. Calling Entity again with a name already used adds to
 * that entity instead of creating a new one, which is how the passes combine. Entities are named
 * by string, so this description does not change when the CLR classes change.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PuntoVenta.Data.Migraciones
{
    public partial class GuiasRemision : Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Stores the ProductVersion string as model metadata only. It adds no table, column or
            // constraint, and nothing later in this method depends on it.
            modelBuilder
                .HasAnnotation("ProductVersion", "8.0.11");

            // First pass begins here: each block declares only columns, key, indexes and table,
            // and the links between tables come later when the same names are reopened. Only
            // Accion is required in Auditoria, so an entry may have no table, row id, user or
            // values. Tabla plus RegistroId name the affected row by table name and id as plain
            // data with no foreign key. That lets a single audit table refer to rows of any other
            // table.
            modelBuilder.Entity("PuntoVenta.Core.Entidades.Auditoria", b =>
                {
                    // The same key pattern repeats on every entity: a long Id stored as SQLite
                    // INTEGER and marked ValueGeneratedOnAdd. Together with HasKey, an INTEGER
                    // primary key becomes the SQLite rowid. An insert that leaves Id unset gets
                    // the next number, and EF Core reads that value back into the entity after
                    // SaveChanges. Setting Id by hand to an existing value makes the insert fail
                    // on the key.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<string>("Accion")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("accion");

                    // SQLite has no date type, so the provider writes DateTime as year-first TEXT
                    // and parses it back on read. Because the text is year-first, string order
                    // follows time order, which lets the date indexes in this model serve range
                    // queries. ActualizadoEn and CreadoEn are non-nullable on every entity and
                    // have no configured default. A row saved without setting them stores
                    // DateTime's default value, not the time of the save.
                    b.Property<DateTime>("ActualizadoEn")
                        .HasColumnType("TEXT")
                        .HasColumnName("actualizado_en");

                    b.Property<DateTime>("CreadoEn")
                        .HasColumnType("TEXT")
                        .HasColumnName("creado_en");

                    // CreadoPor is a nullable long on every entity, and no relationship anywhere
                    // in this model targets it. The database therefore never checks it against
                    // usuario.id: it accepts null, an unknown id, or the id of a deleted user
                    // without complaint.
                    b.Property<long?>("CreadoPor")
                        .HasColumnType("INTEGER")
                        .HasColumnName("creado_por");

                    b.Property<DateTime>("Fecha")
                        .HasColumnType("TEXT")
                        .HasColumnName("fecha");

                    b.Property<long?>("RegistroId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("registro_id");

                    b.Property<string>("Tabla")
                        .HasColumnType("TEXT")
                        .HasColumnName("tabla");

                    // Here UsuarioId is nullable and has no relationship, unlike the UsuarioId
                    // columns of caja_sesion, cotizacion, venta and usuario_permiso. Audit rows
                    // therefore never block the deletion of a usuario row, and they keep whatever
                    // id was written.
                    b.Property<long?>("UsuarioId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("usuario_id");

                    // ValorAnterior and ValorNuevo are TEXT with no length limit. Long values are
                    // stored whole, and no schema change is needed when their content grows.
                    b.Property<string>("ValorAnterior")
                        .HasColumnType("TEXT")
                        .HasColumnName("valor_anterior");

                    b.Property<string>("ValorNuevo")
                        .HasColumnType("TEXT")
                        .HasColumnName("valor_nuevo");

                    b.HasKey("Id");

                    // This composite index leads with Tabla. A lookup by table name alone, or by
                    // table name plus RegistroId (for example tabla 'venta' with registro_id 42),
                    // can seek into it. A filter on RegistroId alone generally cannot, because
                    // RegistroId is the second column. The index is not unique, so one target row
                    // can have any number of audit rows.
                    b.HasIndex("Tabla", "RegistroId")
                        .HasDatabaseName("ix_auditoria_tabla_registro_id");

                    // Every table and column name is set explicitly in snake_case, so raw SQL must
                    // use these names and not the C# property names. The null second argument is
                    // the schema, and none is used; SQLite has no schemas.
                    b.ToTable("auditoria", (string)null);
                });

            // In CajaSesion, AbiertaEn and MontoInicial are required, while CerradaEn,
            // MontoCalculado, MontoDeclarado and Diferencia are nullable. A row can therefore be
            // saved with only its opening data and completed later. UsuarioId is required and,
            // through the relationship in the second pass, must match an existing usuario row.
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

                    b.Property<DateTime?>("CerradaEn")
                        .HasColumnType("TEXT")
                        .HasColumnName("cerrada_en");

                    b.Property<DateTime>("CreadoEn")
                        .HasColumnType("TEXT")
                        .HasColumnName("creado_en");

                    b.Property<long?>("CreadoPor")
                        .HasColumnType("INTEGER")
                        .HasColumnName("creado_por");

                    // Diferencia is a stored column, not one computed by the database. Nothing
                    // here makes it equal MontoDeclarado minus MontoCalculado (5000 declared and
                    // 4800 calculated would give 200 only if 200 is written). Whoever updates one
                    // of the three values must keep the others consistent.
                    b.Property<long?>("Diferencia")
                        .HasColumnType("INTEGER")
                        .HasColumnName("diferencia");

                    // Estado is free TEXT with no check constraint, as is every Estado, Tipo,
                    // Medio and similar code column in this model. The strings used by the
                    // application are the only contract. A misspelt value is stored without error
                    // and then simply fails to match later queries.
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

                    // Every amount in this model is a 64-bit integer (long stored as INTEGER),
                    // never decimal or REAL, so the schema records no scale or unit. Readers and
                    // writers must agree on what one unit of these whole numbers means. Sums of
                    // such values stay exact as long as they fit in a long.
                    b.Property<long>("MontoInicial")
                        .HasColumnType("INTEGER")
                        .HasColumnName("monto_inicial");

                    b.Property<long>("UsuarioId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("usuario_id");

                    b.HasKey("Id");

                    // This single-column index serves the required Usuario foreign key declared in
                    // the second pass. The composite index below cannot stand in for it, because
                    // that index leads with Estado. The composite one suits lookups on state and
                    // user together, such as the sessions in one Estado for user 7.
                    b.HasIndex("UsuarioId")
                        .HasDatabaseName("ix_caja_sesion_usuario_id");

                    b.HasIndex("Estado", "UsuarioId")
                        .HasDatabaseName("ix_caja_sesion_estado_usuario_id");

                    b.ToTable("caja_sesion", (string)null);
                });

            // Categoria needs only Nombre; Color is optional text, and Orden is a required int
            // that is 0 when unset. There is no index on Nombre or Orden, so duplicate names are
            // allowed and sorting by Orden reads the whole table.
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

                    b.Property<int>("Orden")
                        .HasColumnType("INTEGER")
                        .HasColumnName("orden");

                    b.HasKey("Id");

                    b.ToTable("categoria", (string)null);
                });

            // In Cliente, LimiteCredito and SaldoActual are required whole numbers with no check
            // between them, so the schema does not stop SaldoActual from exceeding LimiteCredito.
            // Activo is a bool stored as INTEGER 0 or 1. Direccion, Email and Telefono may be
            // null.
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

                    // This unique index covers the document type and number pair, and both columns
                    // are required, so NULL cannot slip past it. TipoDoc A with NumDoc X and
                    // TipoDoc B with NumDoc X may coexist, but a second A/X row fails on insert.
                    // No collation is set, so SQLite's default binary comparison treats 'abc' and
                    // 'ABC' as different numbers.
                    b.HasIndex("TipoDoc", "NumDoc")
                        .IsUnique()
                        .HasDatabaseName("ix_cliente_tipo_doc_num_doc");

                    b.ToTable("cliente", (string)null);
                });

            // Purchase header. ProveedorId is required, and EstadoPago, Numero, Serie and
            // TipoComprobante are required TEXT. Nota is optional. The header's lines and payments
            // hang off it through the Detalles and Pagos navigations set up in the later passes.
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

                    // Fecha and FechaVencimiento are DateOnly, stored as TEXT dates without a time
                    // part, unlike the DateTime audit columns. FechaVencimiento may be null when a
                    // purchase has no due date. An index on Fecha follows below for date-range
                    // queries.
                    b.Property<DateOnly>("Fecha")
                        .HasColumnType("TEXT")
                        .HasColumnName("fecha");

                    b.Property<DateOnly?>("FechaVencimiento")
                        .HasColumnType("TEXT")
                        .HasColumnName("fecha_vencimiento");

                    // Subtotal, Igv, Total and MontoPagado are independent columns, and the schema
                    // checks none of the sums between them. With Subtotal 1000 and Igv 180, Total
                    // holds 1180 only if the writer stores 1180. MontoPagado may also drift from
                    // the sum of the purchase's pago_compra rows unless both are updated together.
                    b.Property<long>("Igv")
                        .HasColumnType("INTEGER")
                        .HasColumnName("igv");

                    b.Property<long>("MontoPagado")
                        .HasColumnType("INTEGER")
                        .HasColumnName("monto_pagado");

                    b.Property<string>("Nota")
                        .HasColumnType("TEXT")
                        .HasColumnName("nota");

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

                    // Separate non-unique indexes on EstadoPago and on Fecha let a list filtered
                    // by payment state, or by a date range, seek instead of scanning. A query that
                    // filters on both columns can use only one of them directly.
                    b.HasIndex("EstadoPago")
                        .HasDatabaseName("ix_compra_estado_pago");

                    b.HasIndex("Fecha")
                        .HasDatabaseName("ix_compra_fecha");

                    // A supplier document is unique on ProveedorId, TipoComprobante, Serie and
                    // Numero together. The same Serie and Numero from two suppliers, or under two
                    // TipoComprobante values, are both accepted. Entering the same four values
                    // twice fails. Numero is TEXT here, so '00012' and '12' count as different.
                    // Because this index leads with ProveedorId, it also serves the Proveedor
                    // foreign key, and EF Core adds no separate index for it.
                    b.HasIndex("ProveedorId", "TipoComprobante", "Serie", "Numero")
                        .IsUnique()
                        .HasDatabaseName("ix_compra_proveedor_id_tipo_comprobante_serie_numero");

                    b.ToTable("compra", (string)null);
                });

            // Purchase lines. CompraId and ProductoId are required links; LoteId is optional, so a
            // line may name no batch. Cantidad, CostoUnitario and Importe are stored separately,
            // and the database does not compute Importe: Cantidad 3 at CostoUnitario 250 gives 750
            // only if 750 is written.
            modelBuilder.Entity("PuntoVenta.Core.Entidades.CompraDetalle", b =>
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

                    b.Property<long>("Importe")
                        .HasColumnType("INTEGER")
                        .HasColumnName("importe");

                    b.Property<long?>("LoteId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("lote_id");

                    b.Property<long>("ProductoId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("producto_id");

                    b.HasKey("Id");

                    // Each of the three link columns has its own index, one per relationship
                    // declared in the second pass. SQLite can use these when a compra, lote or
                    // producto row is deleted to find line rows still pointing at it. They also
                    // speed loading a purchase's lines by CompraId.
                    b.HasIndex("CompraId")
                        .HasDatabaseName("ix_compra_detalle_compra_id");

                    b.HasIndex("LoteId")
                        .HasDatabaseName("ix_compra_detalle_lote_id");

                    b.HasIndex("ProductoId")
                        .HasDatabaseName("ix_compra_detalle_producto_id");

                    b.ToTable("compra_detalle", (string)null);
                });

            // Documents issued for a sale. VentaId is required, and the client data is copied onto
            // the row as text; only ClienteTipoDoc is required. There is no ClienteId column, so a
            // later change to a cliente row does not alter documents that were already stored.
            modelBuilder.Entity("PuntoVenta.Core.Entidades.Comprobante", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<DateTime>("ActualizadoEn")
                        .HasColumnType("TEXT")
                        .HasColumnName("actualizado_en");

                    // Cdr is a byte[] stored as BLOB, and XmlFirmado, Hash and Ticket are TEXT.
                    // All four are nullable, so a document row can exist before any of them is
                    // filled.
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

                    b.Property<string>("ClienteTipoDoc")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("cliente_tipo_doc");

                    b.Property<string>("CodigoRespuesta")
                        .HasColumnType("TEXT")
                        .HasColumnName("codigo_respuesta");

                    // This nullable id points at another row of the same comprobante table, and
                    // null means no referenced document. The relationship in the second pass gives
                    // it no navigation on either side. Loading the referenced document therefore
                    // means querying comprobante by this id.
                    b.Property<long?>("ComprobanteReferenciaId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("comprobante_referencia_id");

                    b.Property<long>("Correlativo")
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

                    // EstadoSunat is required TEXT. EnviadoEn and ProximoIntentoEn are nullable
                    // DateTime, and Intentos is a required int that starts at 0 when left unset.
                    // The composite index further down is built on EstadoSunat and
                    // ProximoIntentoEn together.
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

                    // On venta the same totals are non-nullable, but here Icbper, Igv, the three
                    // subtotals and Total are all nullable. Code reading them must handle null,
                    // and a null Total is not the same as 0 in SQL sums or comparisons.
                    b.Property<long?>("Icbper")
                        .HasColumnType("INTEGER")
                        .HasColumnName("icbper");

                    b.Property<long?>("Igv")
                        .HasColumnType("INTEGER")
                        .HasColumnName("igv");

                    b.Property<int>("Intentos")
                        .HasColumnType("INTEGER")
                        .HasColumnName("intentos");

                    b.Property<string>("MensajeRespuesta")
                        .HasColumnType("TEXT")
                        .HasColumnName("mensaje_respuesta");

                    b.Property<string>("MotivoCodigo")
                        .HasColumnType("TEXT")
                        .HasColumnName("motivo_codigo");

                    b.Property<string>("MotivoDescripcion")
                        .HasColumnType("TEXT")
                        .HasColumnName("motivo_descripcion");

                    b.Property<DateTime?>("ProximoIntentoEn")
                        .HasColumnType("TEXT")
                        .HasColumnName("proximo_intento_en");

                    b.Property<string>("Serie")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("serie");

                    b.Property<long?>("SubtotalExonerado")
                        .HasColumnType("INTEGER")
                        .HasColumnName("subtotal_exonerado");

                    b.Property<long?>("SubtotalGravado")
                        .HasColumnType("INTEGER")
                        .HasColumnName("subtotal_gravado");

                    b.Property<long?>("SubtotalInafecto")
                        .HasColumnType("INTEGER")
                        .HasColumnName("subtotal_inafecto");

                    b.Property<string>("Ticket")
                        .HasColumnType("TEXT")
                        .HasColumnName("ticket");

                    b.Property<string>("Tipo")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("tipo");

                    b.Property<long?>("Total")
                        .HasColumnType("INTEGER")
                        .HasColumnName("total");

                    b.Property<long>("VentaId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("venta_id");

                    b.Property<string>("XmlFirmado")
                        .HasColumnType("TEXT")
                        .HasColumnName("xml_firmado");

                    b.HasKey("Id");

                    // The self-reference column and VentaId each get a plain index for their
                    // foreign keys. Listing the documents of one sale, or finding documents that
                    // reference a given one, can seek through them.
                    b.HasIndex("ComprobanteReferenciaId")
                        .HasDatabaseName("ix_comprobante_comprobante_referencia_id");

                    b.HasIndex("VentaId")
                        .HasDatabaseName("ix_comprobante_venta_id");

                    // This composite index leads with EstadoSunat, then ProximoIntentoEn. A query
                    // for rows in one state whose ProximoIntentoEn is at or before a given time
                    // can seek to the state and range-scan the time. A filter on ProximoIntentoEn
                    // alone generally cannot use it. In SQLite, rows with a null ProximoIntentoEn
                    // sort before every time within their state.
                    b.HasIndex("EstadoSunat", "ProximoIntentoEn")
                        .HasDatabaseName("ix_comprobante_estado_sunat_proximo_intento_en");

                    // Document numbers are unique per Tipo and Serie. Tipo A, Serie S, Correlativo
                    // 15 may exist once, while the same Serie and number under another Tipo is
                    // allowed. Two writers that choose the same next number for one Tipo and Serie
                    // collide here, and the second insert fails instead of duplicating the number.
                    b.HasIndex("Tipo", "Serie", "Correlativo")
                        .IsUnique()
                        .HasDatabaseName("ix_comprobante_tipo_serie_correlativo");

                    b.ToTable("comprobante", (string)null);
                });

            // Document lines keep their own copies of Descripcion, UnidadMedida, AfectacionIgv and
            // every amount, instead of pointing at producto for them. Each line also holds a
            // required VentaDetalleId, so it traces back to one sale line. That index is not
            // unique, so several document lines may point at the same sale line.
            modelBuilder.Entity("PuntoVenta.Core.Entidades.ComprobanteDetalle", b =>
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

                    b.Property<long>("ComprobanteId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("comprobante_id");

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

                    // Each line holds five amounts: ValorUnitario, ValorVenta, PrecioUnitario,
                    // Importe and Igv. The database keeps them as separate integers and checks no
                    // arithmetic among them, so whoever writes a line must keep them consistent.
                    b.Property<long>("ValorUnitario")
                        .HasColumnType("INTEGER")
                        .HasColumnName("valor_unitario");

                    b.Property<long>("ValorVenta")
                        .HasColumnType("INTEGER")
                        .HasColumnName("valor_venta");

                    b.Property<long>("VentaDetalleId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("venta_detalle_id");

                    b.HasKey("Id");

                    b.HasIndex("ComprobanteId")
                        .HasDatabaseName("ix_comprobante_detalle_comprobante_id");

                    b.HasIndex("ProductoId")
                        .HasDatabaseName("ix_comprobante_detalle_producto_id");

                    b.HasIndex("VentaDetalleId")
                        .HasDatabaseName("ix_comprobante_detalle_venta_detalle_id");

                    b.ToTable("comprobante_detalle", (string)null);
                });

            // Key-value settings. Both Clave and Valor are required TEXT, and rows carry the same
            // audit columns as every other entity.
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

                    // Clave is unique, so a setting exists at most once. Inserting a second row
                    // with an existing Clave fails, so changing a setting means updating the row
                    // found through this index. The comparison is binary, so 'Modo' and 'modo'
                    // would be two different keys.
                    b.HasIndex("Clave")
                        .IsUnique()
                        .HasDatabaseName("ix_configuracion_clave");

                    b.ToTable("configuracion", (string)null);
                });

            // One counter row per Tipo and Serie pair, with UltimoNumero as a long. The unique
            // index below prevents two counters for the same pair. No foreign key or check ties
            // UltimoNumero to comprobante.correlativo or guia_remision.correlativo, so those
            // columns stay in step only through the code that writes them.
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

                    b.Property<long>("UltimoNumero")
                        .HasColumnType("INTEGER")
                        .HasColumnName("ultimo_numero");

                    b.HasKey("Id");

                    b.HasIndex("Tipo", "Serie")
                        .IsUnique()
                        .HasDatabaseName("ix_correlativo_tipo_serie");

                    b.ToTable("correlativo", (string)null);
                });

            // A Cotizacion may link to a cliente through the optional ClienteId and also carries
            // copied client text fields; only ClienteTipoDoc is required. UsuarioId is a required
            // link and VentaId an optional one. Fecha and FechaEntrega are DateTime, while
            // ValidaHasta is a DateOnly stored without a time part.
            modelBuilder.Entity("PuntoVenta.Core.Entidades.Cotizacion", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<DateTime>("ActualizadoEn")
                        .HasColumnType("TEXT")
                        .HasColumnName("actualizado_en");

                    b.Property<string>("ClienteDireccion")
                        .HasColumnType("TEXT")
                        .HasColumnName("cliente_direccion");

                    b.Property<long?>("ClienteId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("cliente_id");

                    b.Property<string>("ClienteNombre")
                        .HasColumnType("TEXT")
                        .HasColumnName("cliente_nombre");

                    b.Property<string>("ClienteNumDoc")
                        .HasColumnType("TEXT")
                        .HasColumnName("cliente_num_doc");

                    b.Property<string>("ClienteTelefono")
                        .HasColumnType("TEXT")
                        .HasColumnName("cliente_telefono");

                    b.Property<string>("ClienteTipoDoc")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("cliente_tipo_doc");

                    b.Property<DateTime>("CreadoEn")
                        .HasColumnType("TEXT")
                        .HasColumnName("creado_en");

                    b.Property<long?>("CreadoPor")
                        .HasColumnType("INTEGER")
                        .HasColumnName("creado_por");

                    b.Property<string>("Estado")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("estado");

                    b.Property<DateTime>("Fecha")
                        .HasColumnType("TEXT")
                        .HasColumnName("fecha");

                    b.Property<DateTime?>("FechaEntrega")
                        .HasColumnType("TEXT")
                        .HasColumnName("fecha_entrega");

                    b.Property<string>("Nota")
                        .HasColumnType("TEXT")
                        .HasColumnName("nota");

                    b.Property<long>("Numero")
                        .HasColumnType("INTEGER")
                        .HasColumnName("numero");

                    b.Property<string>("Tipo")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("tipo");

                    b.Property<string>("TipoComprobante")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("tipo_comprobante");

                    b.Property<long>("Total")
                        .HasColumnType("INTEGER")
                        .HasColumnName("total");

                    b.Property<long>("UsuarioId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("usuario_id");

                    b.Property<DateOnly?>("ValidaHasta")
                        .HasColumnType("TEXT")
                        .HasColumnName("valida_hasta");

                    b.Property<long?>("VentaId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("venta_id");

                    b.HasKey("Id");

                    b.HasIndex("ClienteId")
                        .HasDatabaseName("ix_cotizacion_cliente_id");

                    b.HasIndex("UsuarioId")
                        .HasDatabaseName("ix_cotizacion_usuario_id");

                    b.HasIndex("VentaId")
                        .HasDatabaseName("ix_cotizacion_venta_id");

                    // This index leads with Estado, then Fecha, so a list of rows in one state
                    // within a date range can seek and range-scan. A filter on Fecha alone
                    // generally cannot use it.
                    b.HasIndex("Estado", "Fecha")
                        .HasDatabaseName("ix_cotizacion_estado_fecha");

                    // Numero is a long that is unique per Tipo. The same Numero can repeat under a
                    // different Tipo, but it cannot repeat within one.
                    b.HasIndex("Tipo", "Numero")
                        .IsUnique()
                        .HasDatabaseName("ix_cotizacion_tipo_numero");

                    b.ToTable("cotizacion", (string)null);
                });

            // Quotation lines. CotizacionId and ProductoId are required links. Descripcion and
            // UnidadMedida are copied as required text, and Cantidad, PrecioUnitario and Importe
            // are whole numbers the database does not cross-check.
            modelBuilder.Entity("PuntoVenta.Core.Entidades.CotizacionDetalle", b =>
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

                    b.Property<long>("CotizacionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("cotizacion_id");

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

                    b.HasKey("Id");

                    b.HasIndex("CotizacionId")
                        .HasDatabaseName("ix_cotizacion_detalle_cotizacion_id");

                    b.HasIndex("ProductoId")
                        .HasDatabaseName("ix_cotizacion_detalle_producto_id");

                    b.ToTable("cotizacion_detalle", (string)null);
                });

            // Each credit movement stores Monto and SaldoResultante side by side, and the schema
            // checks no arithmetic between one row and the next. Only ClienteId is a declared
            // link. UsuarioId and VentaId are plain columns with no foreign key, so they can hold
            // ids that match no row.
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

                    b.Property<long>("UsuarioId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("usuario_id");

                    b.Property<long?>("VentaId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("venta_id");

                    b.HasKey("Id");

                    // Listing one client's movements seeks this index. Ordering them by Fecha
                    // still sorts the matching rows, because Fecha is not part of the index.
                    b.HasIndex("ClienteId")
                        .HasDatabaseName("ix_credito_movimiento_cliente_id");

                    b.ToTable("credito_movimiento", (string)null);
                });

            // Here Categoria is required TEXT, not a link to the categoria table; no relationship
            // connects the two. Anulado is a bool stored as 0 or 1, and Medio is required free
            // text.
            modelBuilder.Entity("PuntoVenta.Core.Entidades.Gasto", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<DateTime>("ActualizadoEn")
                        .HasColumnType("TEXT")
                        .HasColumnName("actualizado_en");

                    b.Property<bool>("Anulado")
                        .HasColumnType("INTEGER")
                        .HasColumnName("anulado");

                    // CajaSesionId and ProveedorId are optional links with their own indexes
                    // declared below. UsuarioId is required but plain, and no foreign key checks
                    // it against usuario.
                    b.Property<long?>("CajaSesionId")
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

                    b.Property<DateOnly>("Fecha")
                        .HasColumnType("TEXT")
                        .HasColumnName("fecha");

                    b.Property<string>("Medio")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("medio");

                    b.Property<long>("Monto")
                        .HasColumnType("INTEGER")
                        .HasColumnName("monto");

                    b.Property<long?>("ProveedorId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("proveedor_id");

                    b.Property<long>("UsuarioId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("usuario_id");

                    b.HasKey("Id");

                    b.HasIndex("CajaSesionId")
                        .HasDatabaseName("ix_gasto_caja_sesion_id");

                    b.HasIndex("Fecha")
                        .HasDatabaseName("ix_gasto_fecha");

                    b.HasIndex("ProveedorId")
                        .HasDatabaseName("ix_gasto_proveedor_id");

                    b.ToTable("gasto", (string)null);
                });

            // A GuiaRemision row carries the sender-side transfer data and its own sending-state
            // columns (EstadoSunat, Intentos, ProximoIntentoEn, EnviadoEn, Hash, Ticket,
            // XmlFirmado, Cdr), in the same shape as comprobante. ComprobanteId is an optional
            // link to a document. UsuarioId is required but has no relationship.
            modelBuilder.Entity("PuntoVenta.Core.Entidades.GuiaRemision", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<DateTime>("ActualizadoEn")
                        .HasColumnType("TEXT")
                        .HasColumnName("actualizado_en");

                    // Bultos is a nullable int, while PesoBrutoKg is a required long. Being an
                    // integer, the weight holds only whole units of whatever the writer chooses,
                    // and the schema records no scale for it.
                    b.Property<int?>("Bultos")
                        .HasColumnType("INTEGER")
                        .HasColumnName("bultos");

                    b.Property<byte[]>("Cdr")
                        .HasColumnType("BLOB")
                        .HasColumnName("cdr");

                    b.Property<string>("CodigoRespuesta")
                        .HasColumnType("TEXT")
                        .HasColumnName("codigo_respuesta");

                    b.Property<long?>("ComprobanteId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("comprobante_id");

                    // None of the driver, carrier or vehicle columns (Conductor*, Transportista*,
                    // Placa) is required. The schema accepts any mix of them filled or null; which
                    // combination a given Modalidad needs is not enforced by the database.
                    b.Property<string>("ConductorApellidos")
                        .HasColumnType("TEXT")
                        .HasColumnName("conductor_apellidos");

                    b.Property<string>("ConductorLicencia")
                        .HasColumnType("TEXT")
                        .HasColumnName("conductor_licencia");

                    b.Property<string>("ConductorNombres")
                        .HasColumnType("TEXT")
                        .HasColumnName("conductor_nombres");

                    b.Property<string>("ConductorNumDoc")
                        .HasColumnType("TEXT")
                        .HasColumnName("conductor_num_doc");

                    b.Property<string>("ConductorTipoDoc")
                        .HasColumnType("TEXT")
                        .HasColumnName("conductor_tipo_doc");

                    b.Property<long>("Correlativo")
                        .HasColumnType("INTEGER")
                        .HasColumnName("correlativo");

                    b.Property<DateTime>("CreadoEn")
                        .HasColumnType("TEXT")
                        .HasColumnName("creado_en");

                    b.Property<long?>("CreadoPor")
                        .HasColumnType("INTEGER")
                        .HasColumnName("creado_por");

                    b.Property<string>("DescripcionMotivo")
                        .HasColumnType("TEXT")
                        .HasColumnName("descripcion_motivo");

                    // The three Destinatario columns are required TEXT, so every row names its
                    // recipient by type, number and name. No link to cliente exists.
                    b.Property<string>("DestinatarioNombre")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("destinatario_nombre");

                    b.Property<string>("DestinatarioNumDoc")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("destinatario_num_doc");

                    b.Property<string>("DestinatarioTipoDoc")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("destinatario_tipo_doc");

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

                    // FechaInicioTraslado is a DateOnly stored as a date with no time part.
                    // FechaEmision is a full DateTime and has its own index below.
                    b.Property<DateOnly>("FechaInicioTraslado")
                        .HasColumnType("TEXT")
                        .HasColumnName("fecha_inicio_traslado");

                    b.Property<string>("Hash")
                        .HasColumnType("TEXT")
                        .HasColumnName("hash");

                    b.Property<int>("Intentos")
                        .HasColumnType("INTEGER")
                        .HasColumnName("intentos");

                    // Both the Llegada and Partida address and ubigeo columns are required TEXT,
                    // so a row cannot be saved without both ends of the route. Their format is not
                    // checked by the database.
                    b.Property<string>("LlegadaDireccion")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("llegada_direccion");

                    b.Property<string>("LlegadaUbigeo")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("llegada_ubigeo");

                    b.Property<string>("MensajeRespuesta")
                        .HasColumnType("TEXT")
                        .HasColumnName("mensaje_respuesta");

                    b.Property<string>("Modalidad")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("modalidad");

                    b.Property<string>("Motivo")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("motivo");

                    b.Property<string>("Observacion")
                        .HasColumnType("TEXT")
                        .HasColumnName("observacion");

                    b.Property<string>("PartidaDireccion")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("partida_direccion");

                    b.Property<string>("PartidaUbigeo")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("partida_ubigeo");

                    b.Property<long>("PesoBrutoKg")
                        .HasColumnType("INTEGER")
                        .HasColumnName("peso_bruto_kg");

                    b.Property<string>("Placa")
                        .HasColumnType("TEXT")
                        .HasColumnName("placa");

                    b.Property<DateTime?>("ProximoIntentoEn")
                        .HasColumnType("TEXT")
                        .HasColumnName("proximo_intento_en");

                    // The three Relacionado columns are optional TEXT and describe a related
                    // document by value, not through a foreign key.
                    b.Property<string>("RelacionadoNumero")
                        .HasColumnType("TEXT")
                        .HasColumnName("relacionado_numero");

                    b.Property<string>("RelacionadoRuc")
                        .HasColumnType("TEXT")
                        .HasColumnName("relacionado_ruc");

                    b.Property<string>("RelacionadoTipo")
                        .HasColumnType("TEXT")
                        .HasColumnName("relacionado_tipo");

                    b.Property<string>("Serie")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("serie");

                    b.Property<string>("Ticket")
                        .HasColumnType("TEXT")
                        .HasColumnName("ticket");

                    b.Property<string>("TransportistaRazonSocial")
                        .HasColumnType("TEXT")
                        .HasColumnName("transportista_razon_social");

                    b.Property<string>("TransportistaRegistroMtc")
                        .HasColumnType("TEXT")
                        .HasColumnName("transportista_registro_mtc");

                    b.Property<string>("TransportistaRuc")
                        .HasColumnType("TEXT")
                        .HasColumnName("transportista_ruc");

                    b.Property<string>("UrlConsulta")
                        .HasColumnType("TEXT")
                        .HasColumnName("url_consulta");

                    b.Property<long>("UsuarioId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("usuario_id");

                    // The bool is stored as 0 or 1 under the column name vehiculo_m1o_l, which raw
                    // SQL must use exactly as written.
                    b.Property<bool>("VehiculoM1oL")
                        .HasColumnType("INTEGER")
                        .HasColumnName("vehiculo_m1o_l");

                    b.Property<string>("XmlFirmado")
                        .HasColumnType("TEXT")
                        .HasColumnName("xml_firmado");

                    b.HasKey("Id");

                    // The ComprobanteId index serves the optional foreign key. The FechaEmision
                    // index supports date-range listings, and the composite
                    // EstadoSunat/ProximoIntentoEn index works like the one on comprobante: seek
                    // by state, then range on the next-attempt time.
                    b.HasIndex("ComprobanteId")
                        .HasDatabaseName("ix_guia_remision_comprobante_id");

                    b.HasIndex("FechaEmision")
                        .HasDatabaseName("ix_guia_remision_fecha_emision");

                    b.HasIndex("EstadoSunat", "ProximoIntentoEn")
                        .HasDatabaseName("ix_guia_remision_estado_sunat_proximo_intento_en");

                    // Unique on Serie and Correlativo, with no Tipo column, unlike comprobante.
                    // Serie S with Correlativo 8 can exist once in this table, and a second insert
                    // of that pair fails.
                    b.HasIndex("Serie", "Correlativo")
                        .IsUnique()
                        .HasDatabaseName("ix_guia_remision_serie_correlativo");

                    b.ToTable("guia_remision", (string)null);
                });

            // GuiaRemisionId is a required link. ProductoId is optional, while Codigo, Descripcion
            // and UnidadMedida are required text, so a line still describes its item when no
            // producto row is linked. Cantidad is a required long.
            modelBuilder.Entity("PuntoVenta.Core.Entidades.GuiaRemisionDetalle", b =>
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

                    b.Property<string>("Descripcion")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("descripcion");

                    b.Property<long>("GuiaRemisionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("guia_remision_id");

                    b.Property<long?>("ProductoId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("producto_id");

                    b.Property<string>("UnidadMedida")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("unidad_medida");

                    b.HasKey("Id");

                    b.HasIndex("GuiaRemisionId")
                        .HasDatabaseName("ix_guia_remision_detalle_guia_remision_id");

                    b.HasIndex("ProductoId")
                        .HasDatabaseName("ix_guia_remision_detalle_producto_id");

                    b.ToTable("guia_remision_detalle", (string)null);
                });

            // Each Kardex row records a product movement: Tipo is required, Cantidad and
            // CostoUnitario are the movement values, and SaldoCantidad and SaldoCosto are stored
            // balances. ReferenciaTipo and ReferenciaId name a source row by type and id without a
            // foreign key. The schema does not recompute the balances from earlier rows.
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

                    // Because the index is keyed on ProductoId then Id, one product's rows can be
                    // read in Id order, or its highest Id found, straight from the index. The
                    // index also serves the Producto foreign key, so EF Core adds no separate one
                    // for it.
                    b.HasIndex("ProductoId", "Id")
                        .HasDatabaseName("ix_kardex_producto_id_id");

                    b.ToTable("kardex", (string)null);
                });

            // Lote rows are batches of a product, each with a required Numero, a required DateOnly
            // Vencimiento and a stored Cantidad. The database does not keep Cantidad in step with
            // sales or purchase lines.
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

                    // This index on Vencimiento alone supports date-range queries across all
                    // products. The composite below serves the same range for a single product.
                    b.HasIndex("Vencimiento")
                        .HasDatabaseName("ix_lote_vencimiento");

                    // A batch number is unique per product. Numero 'A1' can exist for product 3
                    // and for product 4, but only once for each. Because this index leads with
                    // ProductoId, it also serves the Producto foreign key.
                    b.HasIndex("ProductoId", "Numero")
                        .IsUnique()
                        .HasDatabaseName("ix_lote_producto_id_numero");

                    // This index orders one product's batches by Vencimiento, so listing them by
                    // date for product 3 needs no separate sort.
                    b.HasIndex("ProductoId", "Vencimiento")
                        .HasDatabaseName("ix_lote_producto_id_vencimiento");

                    b.ToTable("lote", (string)null);
                });

            // MovimientoCaja rows need a CajaSesionId, a required Concepto and Tipo, and a Monto.
            // ReferenciaId and UsuarioId are plain columns with no foreign key. Only the session
            // link is checked by the database.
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

                    b.Property<long?>("ReferenciaId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("referencia_id");

                    b.Property<string>("Tipo")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("tipo");

                    b.Property<long>("UsuarioId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("usuario_id");

                    b.HasKey("Id");

                    b.HasIndex("CajaSesionId")
                        .HasDatabaseName("ix_movimiento_caja_caja_sesion_id");

                    b.ToTable("movimiento_caja", (string)null);
                });

            // Pago rows are payments on a sale: VentaId is required, Medio is required TEXT, Monto
            // is a whole number and Referencia is optional. The database does not check that a
            // sale's payments add up to its Total.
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

                    b.HasIndex("VentaId")
                        .HasDatabaseName("ix_pago_venta_id");

                    b.ToTable("pago", (string)null);
                });

            // PagoCompra has a CompraId that is a required link. CajaSesionId here is a plain
            // nullable column with no relationship, unlike gasto.caja_sesion_id, and UsuarioId is
            // plain as well.
            modelBuilder.Entity("PuntoVenta.Core.Entidades.PagoCompra", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<DateTime>("ActualizadoEn")
                        .HasColumnType("TEXT")
                        .HasColumnName("actualizado_en");

                    b.Property<long?>("CajaSesionId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("caja_sesion_id");

                    b.Property<long>("CompraId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("compra_id");

                    b.Property<DateTime>("CreadoEn")
                        .HasColumnType("TEXT")
                        .HasColumnName("creado_en");

                    b.Property<long?>("CreadoPor")
                        .HasColumnType("INTEGER")
                        .HasColumnName("creado_por");

                    b.Property<DateTime>("Fecha")
                        .HasColumnType("TEXT")
                        .HasColumnName("fecha");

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

                    b.Property<long>("UsuarioId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("usuario_id");

                    b.HasKey("Id");

                    b.HasIndex("CompraId")
                        .HasDatabaseName("ix_pago_compra_compra_id");

                    b.ToTable("pago_compra", (string)null);
                });

            // Producto holds catalogue data, stock figures and flags. The flags (Activo,
            // ControlaStock, EsBolsaIcbper, EsPesable, EsVarios, UsaLote) are bools stored as 0 or
            // 1 with no configured defaults, so unset flags are saved as false.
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

                    // HasMaxLength(2) is metadata only: SQLite does not enforce the length of a
                    // TEXT column, so a longer value is stored unchanged unless checked before
                    // saving. The same column on venta_detalle and comprobante_detalle has no
                    // maximum length set at all.
                    b.Property<string>("AfectacionIgv")
                        .IsRequired()
                        .HasMaxLength(2)
                        .HasColumnType("TEXT")
                        .HasColumnName("afectacion_igv");

                    b.Property<long?>("CantidadMayoreo")
                        .HasColumnType("INTEGER")
                        .HasColumnName("cantidad_mayoreo");

                    b.Property<long?>("CategoriaId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("categoria_id");

                    b.Property<string>("CodigoBarras")
                        .HasColumnType("TEXT")
                        .HasColumnName("codigo_barras");

                    b.Property<string>("CodigoDigemid")
                        .HasColumnType("TEXT")
                        .HasColumnName("codigo_digemid");

                    b.Property<string>("CodigoInterno")
                        .HasColumnType("TEXT")
                        .HasColumnName("codigo_interno");

                    b.Property<string>("Concentracion")
                        .HasColumnType("TEXT")
                        .HasColumnName("concentracion");

                    b.Property<string>("CondicionVenta")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("condicion_venta");

                    b.Property<bool>("ControlaStock")
                        .HasColumnType("INTEGER")
                        .HasColumnName("controla_stock");

                    // CostoPromedio, PrecioVenta, Stock and StockMinimo are required whole
                    // numbers, and PrecioMayoreo and CantidadMayoreo are optional ones. The
                    // database does not derive Stock from kardex or lote rows, so these values
                    // change only when written.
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

                    b.Property<bool>("EsBolsaIcbper")
                        .HasColumnType("INTEGER")
                        .HasColumnName("es_bolsa_icbper");

                    b.Property<bool>("EsPesable")
                        .HasColumnType("INTEGER")
                        .HasColumnName("es_pesable");

                    b.Property<bool>("EsVarios")
                        .HasColumnType("INTEGER")
                        .HasColumnName("es_varios");

                    b.Property<string>("FormaFarmaceutica")
                        .HasColumnType("TEXT")
                        .HasColumnName("forma_farmaceutica");

                    b.Property<string>("Imagen")
                        .HasColumnType("TEXT")
                        .HasColumnName("imagen");

                    b.Property<string>("Laboratorio")
                        .HasColumnType("TEXT")
                        .HasColumnName("laboratorio");

                    // Nombre has a model maximum of 200 that SQLite does not enforce.
                    // NombreNormalizado is required with no length limit and gets its own
                    // non-unique index below, so lookups on it can seek.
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

                    b.Property<string>("PrincipioActivo")
                        .HasColumnType("TEXT")
                        .HasColumnName("principio_activo");

                    b.Property<string>("RegistroSanitario")
                        .HasColumnType("TEXT")
                        .HasColumnName("registro_sanitario");

                    b.Property<long>("Stock")
                        .HasColumnType("INTEGER")
                        .HasColumnName("stock");

                    b.Property<long>("StockMinimo")
                        .HasColumnType("INTEGER")
                        .HasColumnName("stock_minimo");

                    b.Property<string>("UnidadMedida")
                        .IsRequired()
                        .HasMaxLength(3)
                        .HasColumnType("TEXT")
                        .HasColumnName("unidad_medida");

                    b.Property<bool>("UsaLote")
                        .HasColumnType("INTEGER")
                        .HasColumnName("usa_lote");

                    b.HasKey("Id");

                    b.HasIndex("CategoriaId")
                        .HasDatabaseName("ix_producto_categoria_id");

                    // CodigoBarras is unique but nullable. SQLite treats NULLs as distinct in a
                    // unique index, so any number of products may have no barcode, while two
                    // products with the same non-null barcode fail on insert.
                    b.HasIndex("CodigoBarras")
                        .IsUnique()
                        .HasDatabaseName("ix_producto_codigo_barras");

                    // CodigoDigemid and CodigoInterno have plain, non-unique indexes, so
                    // duplicates are allowed and lookups by either code can still seek.
                    b.HasIndex("CodigoDigemid")
                        .HasDatabaseName("ix_producto_codigo_digemid");

                    b.HasIndex("CodigoInterno")
                        .HasDatabaseName("ix_producto_codigo_interno");

                    b.HasIndex("NombreNormalizado")
                        .HasDatabaseName("ix_producto_nombre_normalizado");

                    b.ToTable("producto", (string)null);
                });

            // Extra codes for a product: Codigo is required and unique across the whole table,
            // Factor is a required long, and ProductoId is a required link. The index on
            // producto_codigo.codigo is separate from the one on producto.codigo_barras, so the
            // database does not stop a code from appearing in both tables.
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

                    b.HasIndex("Codigo")
                        .IsUnique()
                        .HasDatabaseName("ix_producto_codigo_codigo");

                    b.HasIndex("ProductoId")
                        .HasDatabaseName("ix_producto_codigo_producto_id");

                    b.ToTable("producto_codigo", (string)null);
                });

            // In Proveedor, Ruc and RazonSocial are required, and Ruc is unique with binary
            // comparison. DiasCredito is a required int that is 0 when unset, and the contact
            // fields are optional.
            modelBuilder.Entity("PuntoVenta.Core.Entidades.Proveedor", b =>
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

                    b.Property<string>("Email")
                        .HasColumnType("TEXT")
                        .HasColumnName("email");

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

                    b.HasIndex("Ruc")
                        .IsUnique()
                        .HasDatabaseName("ix_proveedor_ruc");

                    b.ToTable("proveedor", (string)null);
                });

            // ResumenSunat rows have the same sending-state columns as comprobante. They also
            // store FechaGeneracion and FechaReferencia as DateOnly and a required NombreArchivo.
            // Correlativo is an int here, not a long as on comprobante and guia_remision.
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

                    // NombreArchivo is unique, so two rows cannot share a file name; a second
                    // insert with the same name fails.
                    b.HasIndex("NombreArchivo")
                        .IsUnique()
                        .HasDatabaseName("ix_resumen_sunat_nombre_archivo");

                    b.HasIndex("EstadoSunat", "ProximoIntentoEn")
                        .HasDatabaseName("ix_resumen_sunat_estado_sunat_proximo_intento_en");

                    // Unique on Tipo, FechaGeneracion and Correlativo. For one Tipo, the number
                    // must differ on each generation date: correlativo 1 can exist again on the
                    // next day, but not twice on the same day.
                    b.HasIndex("Tipo", "FechaGeneracion", "Correlativo")
                        .IsUnique()
                        .HasDatabaseName("ix_resumen_sunat_tipo_fecha_generacion_correlativo");

                    b.ToTable("resumen_sunat", (string)null);
                });

            // ResumenSunatDetalle links a comprobante row to a resumen_sunat row through two
            // required foreign keys and records a required Operacion text. No unique index covers
            // the pair, so one document can appear several times in the same summary.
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

            // Usuario rows store NombreUsuario under the column name usuario, not nombre_usuario,
            // which raw SQL must use. HashClave, Nombre and Rol are required TEXT, and Activo is a
            // bool stored as 0 or 1.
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

                    b.Property<string>("HashClave")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("hash_clave");

                    b.Property<string>("Nombre")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("nombre");

                    b.Property<string>("NombreUsuario")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("usuario");

                    b.Property<string>("Rol")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("rol");

                    b.HasKey("Id");

                    // The login name is unique, but the comparison is SQLite's default binary one.
                    // 'abc' and 'ABC' therefore count as two different users, unless something
                    // normalises case before saving.
                    b.HasIndex("NombreUsuario")
                        .IsUnique()
                        .HasDatabaseName("ix_usuario_usuario");

                    b.ToTable("usuario", (string)null);
                });

            // Each UsuarioPermiso row grants one Permiso string to one user.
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

                    // The pair is unique, so granting the same Permiso to the same user twice
                    // fails on insert. Because the index leads with UsuarioId, it also serves the
                    // Usuario foreign key.
                    b.HasIndex("UsuarioId", "Permiso")
                        .IsUnique()
                        .HasDatabaseName("ix_usuario_permiso_usuario_id_permiso");

                    b.ToTable("usuario_permiso", (string)null);
                });

            // Sale header. CajaSesionId and UsuarioId are required links, and ClienteId is
            // optional, so a sale may have no client. All totals here are non-nullable whole
            // numbers, and MotivoAnulacion is optional text next to the required Estado.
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

                    b.Property<long>("Icbper")
                        .HasColumnType("INTEGER")
                        .HasColumnName("icbper");

                    b.Property<long>("Igv")
                        .HasColumnType("INTEGER")
                        .HasColumnName("igv");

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

                    b.HasIndex("FechaHora")
                        .HasDatabaseName("ix_venta_fecha_hora");

                    // NumeroInterno is a unique long, so each value can be used only once across
                    // all sales. Two writers choosing the same next number collide here, and the
                    // later insert fails.
                    b.HasIndex("NumeroInterno")
                        .IsUnique()
                        .HasDatabaseName("ix_venta_numero_interno");

                    b.HasIndex("UsuarioId")
                        .HasDatabaseName("ix_venta_usuario_id");

                    b.ToTable("venta", (string)null);
                });

            // Sale lines. VentaId and ProductoId are required links. The line stores Descripcion,
            // UnidadMedida and AfectacionIgv as its own copies, plus Cantidad, Descuento and five
            // amounts, which the database stores without checking any arithmetic among them.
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

            // VentaDetalleLote records how much of a sale line came from one batch: Cantidad and
            // Devuelto are required longs, and both links are required. No unique index covers
            // VentaDetalleId with LoteId, so the same batch may appear twice for one line, and the
            // schema does not keep Devuelto at or below Cantidad.
            modelBuilder.Entity("PuntoVenta.Core.Entidades.VentaDetalleLote", b =>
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

                    b.Property<long>("Devuelto")
                        .HasColumnType("INTEGER")
                        .HasColumnName("devuelto");

                    b.Property<long>("LoteId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("lote_id");

                    b.Property<long>("VentaDetalleId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("venta_detalle_id");

                    b.HasKey("Id");

                    b.HasIndex("LoteId")
                        .HasDatabaseName("ix_venta_detalle_lote_lote_id");

                    b.HasIndex("VentaDetalleId")
                        .HasDatabaseName("ix_venta_detalle_lote_venta_detalle_id");

                    b.ToTable("venta_detalle_lote", (string)null);
                });

            // Second pass begins here: relationships for the entities already described. Every
            // relationship in this model uses DeleteBehavior.Restrict, so none cascades. Deleting
            // a row that is still referenced fails, and EF Core does not null out or remove the
            // rows that point at it.
            modelBuilder.Entity("PuntoVenta.Core.Entidades.CajaSesion", b =>
                {
                    // WithMany() with no name means usuario has no collection of its sessions,
                    // only the Usuario reference on this side. Because the link is required,
                    // caja_sesion.usuario_id must match an existing user. Besides sessions,
                    // cotizacion, usuario_permiso and venta also block deleting a usuario row.
                    b.HasOne("PuntoVenta.Core.Entidades.Usuario", "Usuario")
                        .WithMany()
                        .HasForeignKey("UsuarioId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Usuario");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.Compra", b =>
                {
                    // A purchase must name an existing proveedor. Restrict means a supplier with
                    // purchases cannot be deleted. Gasto rows that link the supplier block the
                    // delete too.
                    b.HasOne("PuntoVenta.Core.Entidades.Proveedor", "Proveedor")
                        .WithMany()
                        .HasForeignKey("ProveedorId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Proveedor");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.CompraDetalle", b =>
                {
                    // This line-to-purchase link also fills the Compra.Detalles collection. With
                    // Restrict, removing a purchase needs its compra_detalle and pago_compra rows
                    // deleted first. Deleting the header alone fails while any of those rows
                    // remain.
                    b.HasOne("PuntoVenta.Core.Entidades.Compra", "Compra")
                        .WithMany("Detalles")
                        .HasForeignKey("CompraId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // The batch link is optional, with no IsRequired, so lote_id may be null. When
                    // it is set, it must match a lote row, and that batch cannot be deleted while
                    // this line points at it.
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
                    // The null navigation name and WithMany() with no name give this
                    // self-reference no navigation property on either side; only the scalar
                    // ComprobanteReferenciaId exists. A referenced document cannot be deleted
                    // while another document points at it.
                    b.HasOne("PuntoVenta.Core.Entidades.Comprobante", null)
                        .WithMany()
                        .HasForeignKey("ComprobanteReferenciaId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Each document must belong to an existing sale. Besides comprobante, a venta
                    // row is also blocked from deletion by its venta_detalle and pago rows and by
                    // any cotizacion that links it.
                    b.HasOne("PuntoVenta.Core.Entidades.Venta", "Venta")
                        .WithMany()
                        .HasForeignKey("VentaId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Venta");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.ComprobanteDetalle", b =>
                {
                    // Lines fill the Comprobante.Detalles collection, and a document cannot be
                    // deleted while lines remain. A comprobante is also blocked by guia_remision
                    // and resumen_sunat_detalle rows that link it, and by other documents that
                    // reference it.
                    b.HasOne("PuntoVenta.Core.Entidades.Comprobante", "Comprobante")
                        .WithMany("Detalles")
                        .HasForeignKey("ComprobanteId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("PuntoVenta.Core.Entidades.Producto", "Producto")
                        .WithMany()
                        .HasForeignKey("ProductoId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // Each document line must match an existing venta_detalle row. That sale line
                    // cannot be deleted while a document line or a venta_detalle_lote row points
                    // at it, so deleting sale data runs from these rows upward.
                    b.HasOne("PuntoVenta.Core.Entidades.VentaDetalle", "VentaDetalle")
                        .WithMany()
                        .HasForeignKey("VentaDetalleId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Comprobante");

                    b.Navigation("Producto");

                    b.Navigation("VentaDetalle");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.Cotizacion", b =>
                {
                    // Client and sale links are optional, so cliente_id and venta_id may be null.
                    // The user link is required. A client or sale referenced by a quotation cannot
                    // be deleted until the quotation drops the link or is deleted.
                    b.HasOne("PuntoVenta.Core.Entidades.Cliente", "Cliente")
                        .WithMany()
                        .HasForeignKey("ClienteId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("PuntoVenta.Core.Entidades.Usuario", "Usuario")
                        .WithMany()
                        .HasForeignKey("UsuarioId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("PuntoVenta.Core.Entidades.Venta", "Venta")
                        .WithMany()
                        .HasForeignKey("VentaId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Cliente");

                    b.Navigation("Usuario");

                    b.Navigation("Venta");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.CotizacionDetalle", b =>
                {
                    // This link fills Cotizacion.Detalles. A quotation with lines cannot be
                    // deleted, and neither can a producto named on any line.
                    b.HasOne("PuntoVenta.Core.Entidades.Cotizacion", "Cotizacion")
                        .WithMany("Detalles")
                        .HasForeignKey("CotizacionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("PuntoVenta.Core.Entidades.Producto", "Producto")
                        .WithMany()
                        .HasForeignKey("ProductoId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Cotizacion");

                    b.Navigation("Producto");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.CreditoMovimiento", b =>
                {
                    // Credit movements require an existing client, and a client with movements
                    // cannot be deleted. Venta and cotizacion rows that link a client block its
                    // deletion in the same way.
                    b.HasOne("PuntoVenta.Core.Entidades.Cliente", "Cliente")
                        .WithMany()
                        .HasForeignKey("ClienteId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Cliente");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.Gasto", b =>
                {
                    // Both links are optional, so caja_sesion_id and proveedor_id may be null.
                    // When set, each must match an existing row, and that row cannot be deleted
                    // while the expense points at it.
                    b.HasOne("PuntoVenta.Core.Entidades.CajaSesion", "CajaSesion")
                        .WithMany()
                        .HasForeignKey("CajaSesionId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("PuntoVenta.Core.Entidades.Proveedor", "Proveedor")
                        .WithMany()
                        .HasForeignKey("ProveedorId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("CajaSesion");

                    b.Navigation("Proveedor");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.GuiaRemision", b =>
                {
                    // The document link is optional, so a guide can exist with no comprobante.
                    // When it is set, that comprobante cannot be deleted while the guide points at
                    // it.
                    b.HasOne("PuntoVenta.Core.Entidades.Comprobante", "Comprobante")
                        .WithMany()
                        .HasForeignKey("ComprobanteId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Comprobante");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.GuiaRemisionDetalle", b =>
                {
                    // Lines fill GuiaRemision.Detalles, and a guide with lines cannot be deleted.
                    // The product link is optional, so producto_id may be null; when set, it
                    // blocks deleting that product.
                    b.HasOne("PuntoVenta.Core.Entidades.GuiaRemision", "GuiaRemision")
                        .WithMany("Detalles")
                        .HasForeignKey("GuiaRemisionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("PuntoVenta.Core.Entidades.Producto", "Producto")
                        .WithMany()
                        .HasForeignKey("ProductoId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("GuiaRemision");

                    b.Navigation("Producto");
                });

            // Eight tables hold a required or optional link to producto: compra_detalle,
            // comprobante_detalle, cotizacion_detalle, guia_remision_detalle, kardex, lote,
            // producto_codigo and venta_detalle. A product referenced by any of them cannot be
            // deleted.
            modelBuilder.Entity("PuntoVenta.Core.Entidades.Kardex", b =>
                {
                    b.HasOne("PuntoVenta.Core.Entidades.Producto", "Producto")
                        .WithMany()
                        .HasForeignKey("ProductoId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Producto");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.Lote", b =>
                {
                    // Each batch must name an existing product. A lote row itself cannot be
                    // deleted while compra_detalle or venta_detalle_lote rows point at it.
                    b.HasOne("PuntoVenta.Core.Entidades.Producto", "Producto")
                        .WithMany()
                        .HasForeignKey("ProductoId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Producto");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.MovimientoCaja", b =>
                {
                    // A MovimientoCaja row must name an existing session. A caja_sesion row with
                    // movements, sales or linked expenses cannot be deleted.
                    b.HasOne("PuntoVenta.Core.Entidades.CajaSesion", "CajaSesion")
                        .WithMany()
                        .HasForeignKey("CajaSesionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("CajaSesion");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.Pago", b =>
                {
                    // This link fills Venta.Pagos, so payments can be loaded through the sale. A
                    // sale with payments cannot be deleted until they are.
                    b.HasOne("PuntoVenta.Core.Entidades.Venta", "Venta")
                        .WithMany("Pagos")
                        .HasForeignKey("VentaId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Venta");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.PagoCompra", b =>
                {
                    // This link fills Compra.Pagos. A purchase with payments cannot be deleted
                    // until they are removed.
                    b.HasOne("PuntoVenta.Core.Entidades.Compra", "Compra")
                        .WithMany("Pagos")
                        .HasForeignKey("CompraId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Compra");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.Producto", b =>
                {
                    // The category link is optional, so categoria_id may be null. A categoria that
                    // products still point at cannot be deleted.
                    b.HasOne("PuntoVenta.Core.Entidades.Categoria", "Categoria")
                        .WithMany()
                        .HasForeignKey("CategoriaId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Categoria");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.ProductoCodigo", b =>
                {
                    // This link fills Producto.Codigos. A product with extra codes cannot be
                    // deleted while those rows remain.
                    b.HasOne("PuntoVenta.Core.Entidades.Producto", "Producto")
                        .WithMany("Codigos")
                        .HasForeignKey("ProductoId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Producto");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.ResumenSunatDetalle", b =>
                {
                    // Both links are required, so every summary line names an existing document
                    // and an existing summary. The document cannot be deleted while a summary line
                    // points at it.
                    b.HasOne("PuntoVenta.Core.Entidades.Comprobante", "Comprobante")
                        .WithMany()
                        .HasForeignKey("ComprobanteId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // This link fills ResumenSunat.Detalles, and a summary with lines cannot be
                    // deleted until they are.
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
                    // Each permission row must name an existing user, so a user with permissions
                    // cannot be deleted until they are removed.
                    b.HasOne("PuntoVenta.Core.Entidades.Usuario", "Usuario")
                        .WithMany()
                        .HasForeignKey("UsuarioId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Usuario");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.Venta", b =>
                {
                    // A sale must belong to an existing caja_sesion row and an existing user,
                    // while the client is optional. These are the three links behind the
                    // CajaSesionId, ClienteId and UsuarioId indexes in the first pass.
                    b.HasOne("PuntoVenta.Core.Entidades.CajaSesion", "CajaSesion")
                        .WithMany()
                        .HasForeignKey("CajaSesionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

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
                    b.HasOne("PuntoVenta.Core.Entidades.Producto", "Producto")
                        .WithMany()
                        .HasForeignKey("ProductoId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // This link fills Venta.Detalles. With Restrict, clearing a sale means
                    // deleting in order: venta_detalle_lote and comprobante_detalle rows first,
                    // then venta_detalle, comprobante, pago and any linked cotizacion link, then
                    // the venta row.
                    b.HasOne("PuntoVenta.Core.Entidades.Venta", "Venta")
                        .WithMany("Detalles")
                        .HasForeignKey("VentaId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Producto");

                    b.Navigation("Venta");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.VentaDetalleLote", b =>
                {
                    // Both links are required. A lote or venta_detalle row cannot be deleted while
                    // a venta_detalle_lote row points at it.
                    b.HasOne("PuntoVenta.Core.Entidades.Lote", "Lote")
                        .WithMany()
                        .HasForeignKey("LoteId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("PuntoVenta.Core.Entidades.VentaDetalle", "VentaDetalle")
                        .WithMany()
                        .HasForeignKey("VentaDetalleId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Lote");

                    b.Navigation("VentaDetalle");
                });

            // Third pass: the collection navigations already named in the relationships above
            // (Detalles, Pagos, Codigos) are declared on their parent entities. This adds no
            // columns or constraints; it only registers the navigations in the model.
            modelBuilder.Entity("PuntoVenta.Core.Entidades.Compra", b =>
                {
                    b.Navigation("Detalles");

                    b.Navigation("Pagos");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.Comprobante", b =>
                {
                    b.Navigation("Detalles");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.Cotizacion", b =>
                {
                    b.Navigation("Detalles");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.GuiaRemision", b =>
                {
                    b.Navigation("Detalles");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.Producto", b =>
                {
                    b.Navigation("Codigos");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.ResumenSunat", b =>
                {
                    b.Navigation("Detalles");
                });

            // Venta exposes Detalles and Pagos, the collections filled by the venta_detalle and
            // pago relationships. Comprobante and Cotizacion, which also point at venta, get no
            // collection on this side.
            modelBuilder.Entity("PuntoVenta.Core.Entidades.Venta", b =>
                {
                    b.Navigation("Detalles");

                    b.Navigation("Pagos");
                });
#pragma warning restore 612, 618
        }
    }
}
