using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using PuntoVenta.Data;

#nullable disable

namespace PuntoVenta.Data.Migraciones
{
    [DbContext(typeof(PuntoVentaDbContext))]
    [Migration("20260913041530_CotizacionesPedidos")]
    partial class CotizacionesPedidos
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "8.0.11");

            modelBuilder.Entity("PuntoVenta.Core.Entidades.Auditoria", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<string>("Accion")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("accion");

                    b.Property<DateTime>("ActualizadoEn")
                        .HasColumnType("TEXT")
                        .HasColumnName("actualizado_en");

                    b.Property<DateTime>("CreadoEn")
                        .HasColumnType("TEXT")
                        .HasColumnName("creado_en");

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

                    b.Property<long?>("UsuarioId")
                        .HasColumnType("INTEGER")
                        .HasColumnName("usuario_id");

                    b.Property<string>("ValorAnterior")
                        .HasColumnType("TEXT")
                        .HasColumnName("valor_anterior");

                    b.Property<string>("ValorNuevo")
                        .HasColumnType("TEXT")
                        .HasColumnName("valor_nuevo");

                    b.HasKey("Id");

                    b.HasIndex("Tabla", "RegistroId")
                        .HasDatabaseName("ix_auditoria_tabla_registro_id");

                    b.ToTable("auditoria", (string)null);
                });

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

                    b.Property<long?>("Diferencia")
                        .HasColumnType("INTEGER")
                        .HasColumnName("diferencia");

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

                    b.HasIndex("UsuarioId")
                        .HasDatabaseName("ix_caja_sesion_usuario_id");

                    b.HasIndex("Estado", "UsuarioId")
                        .HasDatabaseName("ix_caja_sesion_estado_usuario_id");

                    b.ToTable("caja_sesion", (string)null);
                });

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

                    b.HasIndex("TipoDoc", "NumDoc")
                        .IsUnique()
                        .HasDatabaseName("ix_cliente_tipo_doc_num_doc");

                    b.ToTable("cliente", (string)null);
                });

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

                    b.HasIndex("EstadoPago")
                        .HasDatabaseName("ix_compra_estado_pago");

                    b.HasIndex("Fecha")
                        .HasDatabaseName("ix_compra_fecha");

                    b.HasIndex("ProveedorId", "TipoComprobante", "Serie", "Numero")
                        .IsUnique()
                        .HasDatabaseName("ix_compra_proveedor_id_tipo_comprobante_serie_numero");

                    b.ToTable("compra", (string)null);
                });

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

                    b.HasIndex("CompraId")
                        .HasDatabaseName("ix_compra_detalle_compra_id");

                    b.HasIndex("LoteId")
                        .HasDatabaseName("ix_compra_detalle_lote_id");

                    b.HasIndex("ProductoId")
                        .HasDatabaseName("ix_compra_detalle_producto_id");

                    b.ToTable("compra_detalle", (string)null);
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.Comprobante", b =>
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

                    b.HasIndex("ComprobanteReferenciaId")
                        .HasDatabaseName("ix_comprobante_comprobante_referencia_id");

                    b.HasIndex("VentaId")
                        .HasDatabaseName("ix_comprobante_venta_id");

                    b.HasIndex("EstadoSunat", "ProximoIntentoEn")
                        .HasDatabaseName("ix_comprobante_estado_sunat_proximo_intento_en");

                    b.HasIndex("Tipo", "Serie", "Correlativo")
                        .IsUnique()
                        .HasDatabaseName("ix_comprobante_tipo_serie_correlativo");

                    b.ToTable("comprobante", (string)null);
                });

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

                    b.HasIndex("Clave")
                        .IsUnique()
                        .HasDatabaseName("ix_configuracion_clave");

                    b.ToTable("configuracion", (string)null);
                });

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

                    b.HasIndex("Estado", "Fecha")
                        .HasDatabaseName("ix_cotizacion_estado_fecha");

                    b.HasIndex("Tipo", "Numero")
                        .IsUnique()
                        .HasDatabaseName("ix_cotizacion_tipo_numero");

                    b.ToTable("cotizacion", (string)null);
                });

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

                    b.HasIndex("ClienteId")
                        .HasDatabaseName("ix_credito_movimiento_cliente_id");

                    b.ToTable("credito_movimiento", (string)null);
                });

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

                    b.HasIndex("ProductoId", "Id")
                        .HasDatabaseName("ix_kardex_producto_id_id");

                    b.ToTable("kardex", (string)null);
                });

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

                    b.HasIndex("ProductoId", "Vencimiento")
                        .HasDatabaseName("ix_lote_producto_id_vencimiento");

                    b.ToTable("lote", (string)null);
                });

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

                    b.Property<string>("CodigoInterno")
                        .HasColumnType("TEXT")
                        .HasColumnName("codigo_interno");

                    b.Property<bool>("ControlaStock")
                        .HasColumnType("INTEGER")
                        .HasColumnName("controla_stock");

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

                    b.Property<string>("Imagen")
                        .HasColumnType("TEXT")
                        .HasColumnName("imagen");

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

                    b.HasIndex("CodigoBarras")
                        .IsUnique()
                        .HasDatabaseName("ix_producto_codigo_barras");

                    b.HasIndex("CodigoInterno")
                        .HasDatabaseName("ix_producto_codigo_interno");

                    b.HasIndex("NombreNormalizado")
                        .HasDatabaseName("ix_producto_nombre_normalizado");

                    b.ToTable("producto", (string)null);
                });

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

                    b.HasIndex("NombreArchivo")
                        .IsUnique()
                        .HasDatabaseName("ix_resumen_sunat_nombre_archivo");

                    b.HasIndex("EstadoSunat", "ProximoIntentoEn")
                        .HasDatabaseName("ix_resumen_sunat_estado_sunat_proximo_intento_en");

                    b.HasIndex("Tipo", "FechaGeneracion", "Correlativo")
                        .IsUnique()
                        .HasDatabaseName("ix_resumen_sunat_tipo_fecha_generacion_correlativo");

                    b.ToTable("resumen_sunat", (string)null);
                });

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

                    b.HasIndex("NombreUsuario")
                        .IsUnique()
                        .HasDatabaseName("ix_usuario_usuario");

                    b.ToTable("usuario", (string)null);
                });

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

                    b.HasIndex("UsuarioId", "Permiso")
                        .IsUnique()
                        .HasDatabaseName("ix_usuario_permiso_usuario_id_permiso");

                    b.ToTable("usuario_permiso", (string)null);
                });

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

                    b.HasIndex("NumeroInterno")
                        .IsUnique()
                        .HasDatabaseName("ix_venta_numero_interno");

                    b.HasIndex("UsuarioId")
                        .HasDatabaseName("ix_venta_usuario_id");

                    b.ToTable("venta", (string)null);
                });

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

            modelBuilder.Entity("PuntoVenta.Core.Entidades.CajaSesion", b =>
                {
                    b.HasOne("PuntoVenta.Core.Entidades.Usuario", "Usuario")
                        .WithMany()
                        .HasForeignKey("UsuarioId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Usuario");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.Compra", b =>
                {
                    b.HasOne("PuntoVenta.Core.Entidades.Proveedor", "Proveedor")
                        .WithMany()
                        .HasForeignKey("ProveedorId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Proveedor");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.CompraDetalle", b =>
                {
                    b.HasOne("PuntoVenta.Core.Entidades.Compra", "Compra")
                        .WithMany("Detalles")
                        .HasForeignKey("CompraId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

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
                    b.HasOne("PuntoVenta.Core.Entidades.Comprobante", null)
                        .WithMany()
                        .HasForeignKey("ComprobanteReferenciaId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("PuntoVenta.Core.Entidades.Venta", "Venta")
                        .WithMany()
                        .HasForeignKey("VentaId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Venta");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.ComprobanteDetalle", b =>
                {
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
                    b.HasOne("PuntoVenta.Core.Entidades.Cliente", "Cliente")
                        .WithMany()
                        .HasForeignKey("ClienteId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Cliente");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.Gasto", b =>
                {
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
                    b.HasOne("PuntoVenta.Core.Entidades.Producto", "Producto")
                        .WithMany()
                        .HasForeignKey("ProductoId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Producto");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.MovimientoCaja", b =>
                {
                    b.HasOne("PuntoVenta.Core.Entidades.CajaSesion", "CajaSesion")
                        .WithMany()
                        .HasForeignKey("CajaSesionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("CajaSesion");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.Pago", b =>
                {
                    b.HasOne("PuntoVenta.Core.Entidades.Venta", "Venta")
                        .WithMany("Pagos")
                        .HasForeignKey("VentaId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Venta");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.PagoCompra", b =>
                {
                    b.HasOne("PuntoVenta.Core.Entidades.Compra", "Compra")
                        .WithMany("Pagos")
                        .HasForeignKey("CompraId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Compra");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.Producto", b =>
                {
                    b.HasOne("PuntoVenta.Core.Entidades.Categoria", "Categoria")
                        .WithMany()
                        .HasForeignKey("CategoriaId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.Navigation("Categoria");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.ProductoCodigo", b =>
                {
                    b.HasOne("PuntoVenta.Core.Entidades.Producto", "Producto")
                        .WithMany("Codigos")
                        .HasForeignKey("ProductoId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Producto");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.ResumenSunatDetalle", b =>
                {
                    b.HasOne("PuntoVenta.Core.Entidades.Comprobante", "Comprobante")
                        .WithMany()
                        .HasForeignKey("ComprobanteId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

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
                    b.HasOne("PuntoVenta.Core.Entidades.Usuario", "Usuario")
                        .WithMany()
                        .HasForeignKey("UsuarioId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Usuario");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.Venta", b =>
                {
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

                    b.HasOne("PuntoVenta.Core.Entidades.Venta", "Venta")
                        .WithMany("Detalles")
                        .HasForeignKey("VentaId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Producto");

                    b.Navigation("Venta");
                });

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

            modelBuilder.Entity("PuntoVenta.Core.Entidades.Producto", b =>
                {
                    b.Navigation("Codigos");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.ResumenSunat", b =>
                {
                    b.Navigation("Detalles");
                });

            modelBuilder.Entity("PuntoVenta.Core.Entidades.Venta", b =>
                {
                    b.Navigation("Detalles");

                    b.Navigation("Pagos");
                });
#pragma warning restore 612, 618
        }
    }
}
