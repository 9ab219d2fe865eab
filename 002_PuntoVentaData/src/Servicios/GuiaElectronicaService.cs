using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Data;
using PuntoVenta.Sunat;

namespace PuntoVenta.Data.Servicios;

/// <summary>Borrador de guía de remisión electrónica.</summary>
public sealed class BorradorGuia
{
    /// <summary>Comprobante fuente (referencia documentaria). Null sólo para guías sin origen.</summary>
    public long? ComprobanteId { get; set; }
    public string Tipo { get; set; } = "09"; // "09" o "31"
    public string DestinatarioTipoDoc { get; set; } = "6";
    public string DestinatarioNumDoc { get; set; } = "";
    public string DestinatarioNombre { get; set; } = "";
    public string Motivo { get; set; } = "01"; // Venta (catálogo 20)
    public string? DescripcionMotivo { get; set; }
    public string Modalidad { get; set; } = "02"; // transporte privado (catálogo 18)
    /// <summary>
    /// Stored in kilograms; the unit is fixed here.
    /// </summary>
    public decimal PesoBrutoKg { get; set; }
    public int? Bultos { get; set; }
    public DateOnly FechaInicioTraslado { get; set; }
    public string PartidaUbigeo { get; set; } = "";
    public string PartidaDireccion { get; set; } = "";
    public string LlegadaUbigeo { get; set; } = "";
    public string LlegadaDireccion { get; set; } = "";
    // Modalidad pública (tipo 31)
    public string? TransportistaRuc { get; set; }
    public string? TransportistaRazonSocial { get; set; }
    public string? TransportistaRegistroMtc { get; set; }
    // Modalidad privada (09) con transporte M1/L
    public bool VehiculoM1oL { get; set; }
    public string? Placa { get; set; }
    /// <summary>
    /// Defaults to DNI even when no driver is given, so an empty driver still carries a document
    /// type.
    /// </summary>
    public string? ConductorTipoDoc { get; set; } = "1"; // DNI (catálogo 06)
    public string? ConductorNumDoc { get; set; }
    public string? ConductorNombres { get; set; }
    public string? ConductorApellidos { get; set; }
    public string? ConductorLicencia { get; set; }
    public string? Observacion { get; set; }
    public string? RelacionadoTipo { get; set; } // cat. 61: "01" factura, "03" boleta, "09" guía, …
    public string? RelacionadoNumero { get; set; } // serie-correlativo del documento relacionado
    /// <summary>
    /// Leaving the number null makes the issuer the sender, and the name and document type are then
    /// not needed.
    /// </summary>
    public string? RemitenteNumDoc { get; set; }   // si null, el emisor es el remitente
    public string? RemitenteNombre { get; set; }
    public string RemitenteTipoDoc { get; set; } = "6";
    /// <summary>
    /// Compared as exact text, so casing must match "Remitente" or "Ajeno"; the payer fields below
    /// matter only for "Ajeno".
    /// </summary>
    public string PagadorFlete { get; set; } = "Remitente"; // "Remitente" | "Ajeno"
    public string? PagadorNumDoc { get; set; }              // si PagadorFlete == Ajeno
    public string? PagadorNombre { get; set; }
    public string PagadorTipoDoc { get; set; } = "6";
    public string? Tuc { get; set; }              // tipo 31
    public string? PlacaSecundaria { get; set; }  // tipo 31
    public List<LineaBorradorGuia> Lineas { get; set; } = new();

    /// <summary>
    /// Only "31" counts as the carrier guide; any other value, including "09" or an unexpected
    /// code, is treated as the sender's guide.
    /// </summary>
    public bool EsTransportista => Tipo == "31";
}

/// <summary>Item de la guía: producto del catálogo o línea libre (sin código).</summary>
public sealed record LineaBorradorGuia(
    long? ProductoId,
    string? Codigo,
    string Descripcion,
    string UnidadMedida,
    decimal Cantidad);
