/*
 * Plain data shapes that carry input for bulk initial inventory, articles, sales, purchases,
 * customers, categories, branches and credit notes, with no logic of their own. Only the bulk
 * inventory types fix their JSON keys with JsonPropertyName; the rest take whatever naming the
 * serializer settings apply. Lists start empty and strings start empty or at fixed text, so a
 * fresh or partly bound object has no null collections. Line items of sales, purchases and credit
 * notes are nested classes, referenced as Parent.Item.
 */
using System.Text.Json.Serialization;

namespace PuntoVenta.Data.Servicios
{
    /// <summary>
    /// Positional record, so two entries with the same id and quantity compare equal; nothing stops
    /// a list holding the same ComponenteId twice.
    /// </summary>
    public sealed record ComponenteIngresado(long ComponenteId, decimal Cantidad);

    public class CrearInventarioInicialMasivo
    {
        [JsonPropertyName("articulos")]
        public List<ArticuloInventarioInicialData> Articulos { get; set; } = [];
    }
    /// <summary>
    /// JsonPropertyName overrides any naming policy, so these camelCase keys must match the
    /// incoming JSON exactly or the property stays at its initializer.
    /// </summary>
    public class ArticuloInventarioInicialData
    {
        [JsonPropertyName("articuloId")]
        public long ArticuloId { get; set; }
        [JsonPropertyName("codigo")]
        public string Codigo { get; set; } = string.Empty;
        [JsonPropertyName("nombre")]
        public string Nombre { get; set; } = string.Empty;
        [JsonPropertyName("precioCompra")]
        public decimal PrecioCompra { get; set; }
        [JsonPropertyName("stockInicial")]
        public decimal StockInicial { get; set; }
        [JsonPropertyName("stockMinimo")]
        public decimal StockMinimo { get; set; }
        /// <summary>
        /// When the JSON omits this and equivalenciaUnidades, the deserializer leaves the
        /// initializers in place, giving false and 1.
        /// </summary>
        [JsonPropertyName("usaDosUnidades")]
        public bool UsaDosUnidades { get; set; } = false;
        [JsonPropertyName("equivalenciaUnidades")]
        public decimal EquivalenciaUnidades { get; set; } = 1;
        /// <summary>
        /// Defaults to empty here, while ArticuloRequest defaults the same field to "UNIDAD", so
        /// the two paths differ when the value is omitted.
        /// </summary>
        [JsonPropertyName("unidadCompra")]
        public string UnidadCompra { get; set; } = string.Empty;
    }

    public class ArticuloProveedorRequest
    {
        public long ArticuloId { get; set; }
        public long ProveedorId { get; set; }
        public string CodigoProveedor { get; set; } = "";
    }



    /// <summary>
    /// Carries an article together with its supplier links and combo components in one object; Id
    /// is a plain long, so an unset id reads as 0.
    /// </summary>
    public class ArticuloRequest
    {
        public long Id { get; set; }
        public string Codigo { get; set; } = "";
        public string Nombre { get; set; } = "";
        public long? CategoriaId { get; set; }
        public decimal PrecioCompra { get; set; }
        public string? ImagenRuta { get; set; }
        public bool EsCombo { get; set; } = false;
        public bool UsaDosUnidades { get; set; } = false;
        public decimal EquivalenciaUnidades { get; set; } = 1;
        public decimal StockMinimo { get; set; } = 0;
        public string UnidadCompra { get; set; } = "UNIDAD";
        public List<ArticuloProveedorRequest> Proveedores { get; set; } = [];
        /// <summary>
        /// Each entry pairs a component id with a quantity; the list stays empty unless filled,
        /// whatever EsCombo says, since this class ties the two together in no way.
        /// </summary>
        public List<ComponenteIngresado> Componentes { get; set; } = [];
    }
    public class ArticuloDetalleRequest
    {
        public string? Titulo { get; set; }
        public int ArticuloId { get; set; }
        public string? Detalle { get; set; }

    }

    /// <summary>
    /// One long per comprobante type name, each 0 until assigned.
    /// </summary>
    public class NombresTipoComprobante
    {
        public long Factura { get; set; }
        public long BoletaVenta { get; set; }
        public long NotaVenta { get; set; }
        public long TicketVenta { get; set; }
        public long VentaTransferenciaGratuita { get; set; }
        public long GuiaRemision { get; set; }
    }

    /// <summary>
    /// All totals arrive precomputed; nothing here checks that BaseGravada, TotalExonerada and
    /// TotalIgv add up to Total or match the items.
    /// </summary>
    public class VentaRequest
    {
        /// <summary>
        /// An omitted date leaves DateTime.MinValue, not the current time.
        /// </summary>
        public DateTime Fecha { get; set; }
        public bool PrecioConImpuesto { get; set; } = false;
        public string FormaPago { get; set; } = "EFECTIVO";
        public decimal BaseGravada { get; set; }
        public decimal TotalExonerada { get; set; }
        public decimal TotalIgv { get; set; }
        public decimal Total { get; set; }
        public long PuntoEmisionId { get; set; }
        /// <summary>
        /// Nullable, so a sale with no customer is distinguishable from customer id 0.
        /// </summary>
        public long? ClienteId { get; set; }
        public string NombreTipoComprobante { get; set; } = "";
        public List<ItemVentaRequest> Items { get; set; } = [];
        /// <summary>
        /// Installments are independent of FormaPago here; a cash sale can still carry cuotas if
        /// the caller sends them.
        /// </summary>
        public List<CuotaFormaPagoRequest> Cuotas { get; set; } = [];
        /// <summary>
        /// Holds each amount both with and without tax plus its tax split; none of these values is
        /// derived from another inside this class.
        /// </summary>
        public class ItemVentaRequest
        {
            public long ArticuloId { get; set; }
            public string NombreArticulo { get; set; } = "";
            public decimal Cantidad { get; set; }
            public decimal PrecioUnitarioConImpuesto { get; set; }
            public decimal PrecioUnitarioSinImpuesto { get; set; }
            public decimal Referencial { get; set; }
            public decimal SubtotalConImpuesto { get; set; }
            public decimal SubtotalSinImpuesto { get; set; }
            public decimal TotalImpuesto { get; set; }
            public decimal PrecioTotal { get; set; }
            public decimal MontoDescuento { get; set; }
            public decimal MontoDescuentoBase { get; set; }
            public decimal MontoDescuentoImpuesto { get; set; }
            public decimal MontoIgv { get; set; }
            public decimal MontoIgvBase { get; set; }
            public decimal MontoIgvImpuesto { get; set; }
            public decimal Isc { get; set; }
            public decimal TasaIgv { get; set; }
            public string? TipoPrecioSunat { get; set; }
            /// <summary>
            /// TipoAfectacion and CodigoTipoAfectacion default as a pair; changing one without the
            /// other leaves them out of step.
            /// </summary>
            public string TipoAfectacion { get; set; } = "GRAVADO";
            public string CodigoTipoAfectacion { get; set; } = "10";
            public string? NombreTributo { get; set; }
            public string? CodigoInternacionalTributo { get; set; }
            public decimal TasaIsc { get; set; }
            public decimal MontoIsc { get; set; }
            public decimal MontoIscBase { get; set; }
            public decimal MontoIscImpuesto { get; set; }
        }
    }

    public class CuotaFormaPagoRequest
    {
        public decimal Monto { get; set; }
        public int DiasPlazo { get; set; }
    }

    /// <summary>
    /// Subset of ArticuloRequest with no id, unit settings, suppliers or components.
    /// </summary>
    public class CrearArticuloRequest
    {
        public string Codigo { get; set; } = "";
        public string Nombre { get; set; } = "";
        public long? CategoriaId { get; set; }
        public decimal PrecioCompra { get; set; }
        public string? ImagenRuta { get; set; }
        public bool EsCombo { get; set; } = false;
    }

    public class ArquetipoVendedorRequest
    {
        public long ArquetipoId { get; set; }
        public long VendedorId { get; set; }
        public string Unidad { get; set; } = "";
        public decimal Cantidad { get; set; }
        public decimal PrecioVenta { get; set; }
        public decimal PrecioReal { get; set; }
        public decimal Comision { get; set; }
    }
    public class CategoriaConjuntoRequest
    {
        public long ConjuntoId { get; set; }
        public long CategoriaId { get; set; }
    }
    /// <summary>
    /// CategoriaParentId is not nullable, so a category sent without a parent reads as parent 0.
    /// </summary>
    public class CategoriaRequest        
    {
        public long CategoriaId { get; set; }
        public long CategoriaParentId { get; set; }
        public string NombreCategoria { get; set; } = "";

    }
    /// <summary>
    /// EsCliente and EsProveedor are separate flags, so one record can be both or neither.
    /// </summary>
    public class ClienteRequest
    {
        public string TipoDocumento { get; set; }="";
        public string NumeroDocumento { get; set; }="";
        public string NombreCompleto { get; set; }="";
        public string CodigoPais { get; set; } = "PE";
        public bool EsCliente { get; set; }
        public bool EsProveedor { get; set; }
    }
    /// <summary>
    /// TipoCambio starts at 1.0 and the paid and owed amounts at 0, so a request that omits them
    /// reads as fully unpaid at a 1:1 rate.
    /// </summary>
    public class CompraRequest
    {
        public DateTime Fecha { get; set; }
        public string TipoComprobante { get; set; } ="";
        public string Serie { get; set; } ="";
        public string Numero { get; set; } ="";
        public decimal BaseGravada { get; set; }
        public decimal MontoExonerado { get; set; }
        public decimal Igv { get; set; }
        public decimal Total { get; set; }
        public decimal TipoCambio { get; set; } = 1.0m;
        public decimal MontoPagado { get; set; } = 0;
        public decimal MontoPorPagar { get; set; } = 0;
        public long ProveedorId { get; set; }
        public string BodegaCodigo { get; set; } = "";
        public List<ItemCompraRequest> Items { get; set; } =[];
        /// <summary>
        /// Per line amounts are supplied by the caller; TipoAfectacion is nullable, unlike the sale
        /// item's non-null default.
        /// </summary>
        public class ItemCompraRequest
        {
            public long ArticuloId { get; set; }
            public decimal Cantidad { get; set; }
            public decimal CostoUnitario { get; set; }
            public decimal ImporteBaseGravada { get; set; }
            public decimal ImporteExonerado { get; set; }
            public decimal Igv { get; set; }
            public decimal Total { get; set; }
            public string? TipoAfectacion { get; set; }
            public decimal MontoIgvBase { get; set; }
        }
    }
    /// <summary>
    /// Carries both a due date and a day count; nothing here keeps them consistent with each other.
    /// </summary>
    public class CuotaCompraRequest
    {
        public decimal Monto { get; set; }
        public DateTime FechaVencimiento { get; set; }
        public int DiasPlazo { get; set; }
    }
    /// <summary>
    /// The emission point is optional; a null value means the request carries only the branch name.
    /// </summary>
    public class SucursalRequest
    {
        public string NombreSucursal { get; set; } = "";
        public PuntoEmisionRequest? PuntoEmision {               get;set; }
    }
    public class PuntoEmisionRequest
    {
        public string NombrePuntoEmision { get; set; } = "";
    }

    /// <summary>
    /// AnulacionTotal and DetallesParaDevolver are not tied together here, so a total annulment may
    /// still list items and a partial one may list none.
    /// </summary>
    public class NotaCreditoRequest
    {
        public long VentaId { get; set; }
        public bool AnulacionTotal { get; set; }
        public string MotivoCodigo { get; set; } = "";
        public string MotivoDescripcion { get; set; } = "";
        public List<ProductoNotaCreditoRequest> DetallesParaDevolver { get; set; } = [];
        /// <summary>
        /// Points at the original sale line by DetalleVentaId and carries the article id and
        /// quantity alongside, with no check that they match that line.
        /// </summary>
        public class ProductoNotaCreditoRequest
        {
            public long DetalleVentaId { get; set; }
            public long ArticuloId { get; set; }
            public decimal CantidadADevolver { get; set; }
            public string MotivoDevolucion { get; set; } = "";
        }
    }
}
