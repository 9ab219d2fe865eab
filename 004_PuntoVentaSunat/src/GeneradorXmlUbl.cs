/*
 * Builds the UBL XML documents for Peruvian electronic receipts as in-memory XmlDocument trees:
 * invoices, sales receipts and credit or debit notes, the daily summary, the voiding notice, the
 * despatch advice, and the agent's retention and perception receipts. Each public builder first
 * validates its input and throws ArgumentException before any XML exists. It then creates a
 * private Escritor, declares the shared namespace prefixes on the root, adds the empty signature
 * extension and the cac:Signature block, and appends the remaining elements. Elements are appended
 * in call order, so the order of the calls is the element order of the output. ATexto then
 * serializes a finished tree to a UTF-8 string.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using PuntoVenta.Core.Tributos;

namespace PuntoVenta.Sunat;

/// <summary>
/// Genera el XML UBL del CPE: comprobantes, resumen diario, comunicación de
/// baja, guía de remisión y comprobantes de retención y percepción.
///
/// Los valores de línea usan hasta 10 decimales y los totales, dos.
/// </summary>
public static class GeneradorXmlUbl
{
    public const string NsInvoice = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    public const string NsSummary =
        "urn:sunat:names:specification:ubl:peru:schema:xsd:SummaryDocuments-1";
    public const string NsCac =
        "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    public const string NsCbc =
        "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    public const string NsExt =
        "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";
    public const string NsDs = "http://www.w3.org/2000/09/xmldsig#";
    public const string NsSac =
        "urn:sunat:names:specification:ubl:peru:schema:xsd:SunatAggregateComponents-1";

    // El Id de la firma: la envoltura la localiza por él.
    public const string IdFirma = "SignPuntoVenta";

    public const string NsCreditNote = "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2";
    public const string NsDebitNote = "urn:oasis:names:specification:ubl:schema:xsd:DebitNote-2";
    public const string NsDespatchAdvice =
        "urn:oasis:names:specification:ubl:schema:xsd:DespatchAdvice-2";
    public const string NsVoided =
        "urn:sunat:names:specification:ubl:peru:schema:xsd:VoidedDocuments-1";
    public const string NsRetention =
        "urn:sunat:names:specification:ubl:peru:schema:xsd:Retention-1";
    public const string NsPerception =
        "urn:sunat:names:specification:ubl:peru:schema:xsd:Perception-1";

    /// <summary>
    /// Every number and date is formatted with the invariant culture, so the output uses "." as the
    /// decimal separator, e.g. "18.50", even on a machine whose culture uses a comma.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Builds the XML for types 01, 03, 07 and 08. The root element, the quantity tag of each line
    /// and the total element all depend on the type. Elements are appended in the order of the
    /// calls below.
    /// </summary>
    public static XmlDocument Comprobante(DocumentoCpe d)
    {
        // Notes (07 credit, 08 debit) share the reference block; an invoice or receipt gets
        // InvoiceTypeCode instead.
        bool credito = d.TipoDocumento == "07", debito = d.TipoDocumento == "08", nota = credito || debito;
        if (d.TipoDocumento != "01" && d.TipoDocumento != "03" && d.TipoDocumento != "07" && d.TipoDocumento != "08")
            throw new ArgumentException("Solo factura (01), boleta (03), nota de crédito (07) o nota de débito (08).", nameof(d));
        if (d.Lineas.Count == 0)
            throw new ArgumentException("El comprobante no tiene líneas.", nameof(d));
        // The check for a missing reference runs before any output exists, so the later
        // `d.Referencia!` cannot be null.
        if (nota && d.Referencia is null)
            throw new ArgumentException("La nota necesita el comprobante que modifica.", nameof(d));

        // Each root is created in its own default namespace without a prefix. Every child element
        // gets a cac, cbc, ext, sac or ds prefix instead.
        var esc = debito ? new Escritor(NsDebitNote, "DebitNote")
                : credito ? new Escritor(NsCreditNote, "CreditNote")
                : new Escritor(NsInvoice, "Invoice");
        // Declaring the prefixes once on the root lets the child elements serialize without
        // repeating the xmlns declarations.
        esc.Raiz.SetAttribute("xmlns:cac", NsCac);
        esc.Raiz.SetAttribute("xmlns:cbc", NsCbc);
        esc.Raiz.SetAttribute("xmlns:ext", NsExt);
        esc.Raiz.SetAttribute("xmlns:ds", NsDs);

        // The UBLExtensions block is appended first, directly after the root is created, so it is
        // the root's first child.
        ExtensionFirma(esc, esc.Raiz);
        esc.Cbc(esc.Raiz, "UBLVersionID", "2.1");
        esc.Cbc(esc.Raiz, "CustomizationID", "2.0");
        esc.Cbc(esc.Raiz, "ID", d.NumeroCompleto);
        esc.Cbc(esc.Raiz, "IssueDate", d.FechaHoraEmision.ToString("yyyy-MM-dd", Inv));
        esc.Cbc(esc.Raiz, "IssueTime", d.FechaHoraEmision.ToString("HH:mm:ss", Inv));
        // Only 01 and 03 reach this branch, because notes skip it. TipoOperacion goes in the
        // listID attribute of the type code.
        if (!nota)
            esc.Cbc(esc.Raiz, "InvoiceTypeCode", d.TipoDocumento).SetAttribute("listID", d.TipoOperacion);
        // 1000: el monto en letras.
        esc.Cbc(esc.Raiz, "Note", d.MontoEnLetras).SetAttribute("languageLocaleID", "1000");
        // This second Note is written for any document type that has a Detraccion, with its own
        // languageLocaleID.
        if (d.Detraccion is not null)
            esc.Cbc(esc.Raiz, "Note", "Operacion sujeta a detraccion")
               .SetAttribute("languageLocaleID", "2006");
        esc.Cbc(esc.Raiz, "DocumentCurrencyCode", d.Moneda);
        if (nota)
        {
            // The null-forgiving operator is justified by the argument check above, which rejects
            // notes without a reference.
            var r = d.Referencia!;
            // Motivo de la nota y documento que modifica.
            var respuesta = esc.Cac(esc.Raiz, "DiscrepancyResponse");
            // The modified document's number appears twice: as ReferenceID inside
            // DiscrepancyResponse and as the ID of InvoiceDocumentReference.
            esc.Cbc(respuesta, "ReferenceID", r.NumeroCompleto);
            esc.Cbc(respuesta, "ResponseCode", r.MotivoCodigo);
            esc.CData(respuesta, "Description", r.MotivoDescripcion);
            // The nested Cac calls build BillingReference/InvoiceDocumentReference in one step.
            // The inner call returns the parent, and the outer call appends the child to it.
            var doc = esc.Cac(esc.Cac(esc.Raiz, "BillingReference"), "InvoiceDocumentReference");
            esc.Cbc(doc, "ID", r.NumeroCompleto);
            esc.Cbc(doc, "DocumentTypeCode", r.TipoDocumento);
        }

        // The signature block, the supplier and the customer are appended in this order after the
        // header and any note references.
        FirmaCac(esc, esc.Raiz, d.Emisor);
        Proveedor(esc, d.Emisor);
        Cliente(esc, d.Cliente);
        // The payment blocks are written only for factura 01. Receipts and notes carry neither the
        // detraction terms nor the payment-form terms.
        if (d.TipoDocumento == "01")
        {
            // With a detraction, PaymentMeans and a first PaymentTerms (ID "Detraccion") come
            // before the payment-form PaymentTerms. The detraction amount is always in PEN,
            // whatever the document currency.
            if (d.Detraccion is { } det)
            {
                var pago = esc.Cac(esc.Raiz, "PaymentMeans");
                esc.Cbc(pago, "ID", "Detraccion");
                esc.Cbc(pago, "PaymentMeansCode", det.MedioPago);
                esc.Cbc(esc.Cac(pago, "PayeeFinancialAccount"), "ID", det.Cuenta);
                var term = esc.Cac(esc.Raiz, "PaymentTerms");
                esc.Cbc(term, "ID", "Detraccion");
                esc.Cbc(term, "PaymentMeansID", det.CodigoBienServicio);
                esc.Cbc(term, "PaymentPercent", det.Porcentaje.ToString("0.00", Inv));
                esc.Monto(term, "Amount", det.Monto, "PEN");
            }
            // Forma de pago: al contado.
            var forma = esc.Cac(esc.Raiz, "PaymentTerms");
            esc.Cbc(forma, "ID", "FormaPago");
            esc.Cbc(forma, "PaymentMeansID", "Contado");
        }

        // The header tax block sits between the payment terms and the monetary total.
        TotalTributos(esc, esc.Raiz, d);

        // A debit note uses RequestedMonetaryTotal; the invoice, the receipt and the credit note
        // use LegalMonetaryTotal.
        var total = esc.Cac(esc.Raiz, debito ? "RequestedMonetaryTotal" : "LegalMonetaryTotal");
        // The line-extension amount is recomputed from the lines. For example, lines worth 100.00
        // and 50.00 give 150.00, independently of the document's own totals.
        var valorVenta = d.Lineas.Sum(l => l.ValorVenta); // la suma de los ValorVenta
        esc.Monto(total, "LineExtensionAmount", valorVenta, d.Moneda);
        // TaxInclusiveAmount and PayableAmount both come from d.Total.
        esc.Monto(total, "TaxInclusiveAmount", d.Total, d.Moneda);
        esc.Monto(total, "PayableAmount", d.Total, d.Moneda);

        // The lines go last, after the monetary total, in the order of d.Lineas.
        foreach (var l in d.Lineas)
            Linea(esc, d, l);

        return esc.Documento;
    }

    /// <summary>
    /// Writes AccountingSupplierParty. The RUC goes under schemeID 6, PartyName is added only when
    /// a trade name is given, and the full address is nested inside PartyLegalEntity.
    /// </summary>
    private static void Proveedor(Escritor x, EmisorCpe e)
    {
        var party = x.Cac(x.Cac(x.Raiz, "AccountingSupplierParty"), "Party");
        x.Cbc(x.Cac(party, "PartyIdentification"), "ID", e.Ruc)
         .SetAttribute("schemeID", "6");
        if (!string.IsNullOrWhiteSpace(e.NombreComercial))
            x.Cbc(x.Cac(party, "PartyName"), "Name", e.NombreComercial);
        var legal = x.Cac(party, "PartyLegalEntity");
        x.Cbc(legal, "RegistrationName", e.RazonSocial);
        // Inside RegistrationAddress, ID carries the Ubigeo value, and CitySubdivisionName is
        // skipped when Urbanizacion is blank. The country code is fixed to PE.
        var direccion = x.Cac(legal, "RegistrationAddress");
        x.Cbc(direccion, "ID", e.Ubigeo);
        // Código del establecimiento anexo del emisor.
        x.Cbc(direccion, "AddressTypeCode", e.CodigoEstablecimiento);
        if (!string.IsNullOrWhiteSpace(e.Urbanizacion))
            x.Cbc(direccion, "CitySubdivisionName", e.Urbanizacion);
        x.Cbc(direccion, "CityName", e.Provincia);
        x.Cbc(direccion, "CountrySubentity", e.Departamento);
        x.Cbc(direccion, "District", e.Distrito);
        x.Cbc(x.Cac(direccion, "AddressLine"), "Line", e.Direccion);
        x.Cbc(x.Cac(direccion, "Country"), "IdentificationCode", "PE");
    }

    /// <summary>
    /// Writes AccountingCustomerParty. A blank document number becomes "-" and a blank name becomes
    /// "CLIENTES VARIOS", so both elements are always present. The schemeID is copied from TipoDoc
    /// without any check.
    /// </summary>
    private static void Cliente(Escritor x, ClienteCpe c)
    {
        var party = x.Cac(x.Cac(x.Raiz, "AccountingCustomerParty"), "Party");
        // The NumDoc fallback applies only to the text; TipoDoc is written as given, even when the
        // number is replaced by "-".
        x.Cbc(x.Cac(party, "PartyIdentification"), "ID",
                string.IsNullOrWhiteSpace(c.NumDoc) ? "-" : c.NumDoc)
         .SetAttribute("schemeID", c.TipoDoc);
        var legal = x.Cac(party, "PartyLegalEntity");
        x.Cbc(legal, "RegistrationName",
            string.IsNullOrWhiteSpace(c.Nombre) ? "CLIENTES VARIOS" : c.Nombre);
        // La dirección del cliente solo se envía si se conoce.
        if (!string.IsNullOrWhiteSpace(c.Direccion))
            x.Cbc(x.Cac(x.Cac(legal, "RegistrationAddress"), "AddressLine"),
                    "Line", c.Direccion);
    }

    /// <summary>
    /// El bloque de impuestos de la cabecera: un subtotal por cada grupo
    /// (gravado, exonerado, inafecto, ICBPER) que tenga monto.
    /// </summary>
    private static void TotalTributos(Escritor x, XmlElement padre, DocumentoCpe d)
    {
        // The header TaxAmount is the IGV plus the ICBPER. For example, IGV 18.00 plus ICBPER 0.50
        // gives 18.50. Each group adds a TaxSubtotal only when its base or amount is above zero.
        var tax = x.Cac(padre, "TaxTotal");
        x.Monto(tax, "TaxAmount", d.TotalIgv + d.TotalIcbper, d.Moneda);
        if (d.TotalGravado > 0)
            SubtotalGlobal(x, tax, d.TotalGravado, d.TotalIgv, CodigoTributo.Igv, "IGV", "VAT", d.Moneda);
        if (d.TotalExonerado > 0)
            SubtotalGlobal(x, tax, d.TotalExonerado, 0m, CodigoTributo.Exonerado, "EXO", "VAT", d.Moneda);
        if (d.TotalInafecto > 0)
            SubtotalGlobal(x, tax, d.TotalInafecto, 0m, CodigoTributo.Inafecto, "INA", "FRE", d.Moneda);
        // ICBPER passes a null base, so its subtotal has only TaxAmount and no TaxableAmount.
        if (d.TotalIcbper > 0)
            SubtotalGlobal(x, tax, null, d.TotalIcbper, CodigoTributo.Icbper, "ICBPER", "OTH", d.Moneda);
    }

    // Grupo global: sin base imponible (ICBPER) no se escribe TaxableAmount.
    private static void SubtotalGlobal(Escritor x, XmlElement tax, decimal? baseImponible, decimal monto,
        string codigo, string nombre, string internacional, string moneda)
    {
        // Writes the optional base, then the tax amount, then the TaxCategory with its scheme, in
        // that order.
        var st = x.Cac(tax, "TaxSubtotal");
        if (baseImponible.HasValue)
            x.Monto(st, "TaxableAmount", baseImponible.Value, moneda);
        x.Monto(st, "TaxAmount", monto, moneda);
        Esquema(x, x.Cac(st, "TaxCategory"), codigo, nombre, internacional);
    }

    /// <summary>
    /// Writes one invoice, credit or debit line. It carries the quantity, the line value, the
    /// reference price, a TaxTotal with the IGV subtotal and an optional ICBPER subtotal, the item,
    /// and the unit price.
    /// </summary>
    private static void Linea(Escritor x, DocumentoCpe d, LineaCpe l)
    {
        // La línea y su cantidad cambian de nombre con el tipo de documento.
        var (linea, cantidad) = d.TipoDocumento switch
        {
            "07" => ("CreditNoteLine", "CreditedQuantity"),
            "08" => ("DebitNoteLine", "DebitedQuantity"),
            _ => ("InvoiceLine", "InvoicedQuantity"),
        };
        var line = x.Cac(x.Raiz, linea);
        x.Cbc(line, "ID", l.Numero.ToString(Inv));
        // Decimal10 rounds to ten decimals and drops trailing zeros. For example, 2.5000 is
        // written "2.5", 3 is written "3", and 0.12345678901234 is written "0.123456789".
        x.Cbc(line, cantidad, Decimal10(l.Cantidad))
         .SetAttribute("unitCode", l.UnidadMedida);

        // LineExtensionAmount has two decimals, but the prices below use MontoLibre with Decimal10
        // text, so they keep up to ten decimals.
        x.Monto(line, "LineExtensionAmount", l.ValorVenta, d.Moneda);
        var precio = x.Cac(x.Cac(line, "PricingReference"), "AlternativeConditionPrice");
        x.MontoLibre(precio, "PriceAmount", Decimal10(l.PrecioUnitarioConIgv), d.Moneda);
        x.Cbc(precio, "PriceTypeCode", "01");

        // El ICBPER de la línea: monto por bolsa por la cantidad de bolsas, redondeado.
        decimal icbper = l.BolsasIcbper > 0
            ? Redondeo.Monto(l.BolsasIcbper * d.IcbperPorBolsa) : 0m;
        // The ICBPER is computed before the TaxTotal, so the line's TaxAmount can include it. For
        // example, 3 bags at 0.50 give 1.50 before Redondeo.Monto; with an IGV of 18.00 the line
        // TaxAmount becomes 19.50.
        var impuestos = x.Cac(line, "TaxTotal");
        x.Monto(impuestos, "TaxAmount", l.Igv + icbper, d.Moneda);
        var subtotal = x.Cac(impuestos, "TaxSubtotal");
        x.Monto(subtotal, "TaxableAmount", l.ValorVenta, d.Moneda);
        x.Monto(subtotal, "TaxAmount", l.Igv, d.Moneda);
        var categoria = x.Cac(subtotal, "TaxCategory");
        // The percent is the document's IGV rate times 100. For example, 0.18 becomes "18.00". The
        // same document rate is written on every line, whatever the line's affectation.
        x.Cbc(categoria, "Percent", (d.TasaIgv * 100m).ToString("0.00", Inv));
        x.Cbc(categoria, "TaxExemptionReasonCode", l.AfectacionIgv);
        // The affectation code picks the scheme: "10" maps to IGV/VAT and "20" to EXO/VAT. Any
        // other value, including an unexpected one, falls through to INA/FRE.
        var (codigo, nombre, internacional) = l.AfectacionIgv switch
        {
            "10" => (CodigoTributo.Igv, "IGV", "VAT"),
            "20" => (CodigoTributo.Exonerado, "EXO", "VAT"),
            _ => (CodigoTributo.Inafecto, "INA", "FRE"),
        };
        Esquema(x, categoria, codigo, nombre, internacional);

        // El ICBPER de una línea que no lleva bolsas no se escribe.
        if (l.BolsasIcbper > 0)
        {
            // The second TaxSubtotal repeats the bag count as BaseUnitMeasure and the per-bag
            // amount as PerUnitAmount. PerUnitAmount uses two fixed decimals.
            var otro = x.Cac(impuestos, "TaxSubtotal");
            x.Monto(otro, "TaxAmount", icbper, d.Moneda);
            x.Cbc(otro, "BaseUnitMeasure", l.BolsasIcbper.ToString(Inv))
             .SetAttribute("unitCode", l.UnidadMedida);
            var tcat = x.Cac(otro, "TaxCategory");
            x.MontoLibre(tcat, "PerUnitAmount", d.IcbperPorBolsa.ToString("0.00", Inv), d.Moneda);
            Esquema(x, tcat, CodigoTributo.Icbper, "ICBPER", "OTH");
        }

        var item = x.Cac(line, "Item");
        // The description goes in a CDATA section, so markup characters in it are kept as text
        // rather than escaped.
        x.CData(item, "Description", l.Descripcion);
        if (!string.IsNullOrWhiteSpace(l.Codigo))
            x.Cbc(x.Cac(item, "SellersItemIdentification"), "ID", l.Codigo);
        // Price/PriceAmount takes ValorUnitario, while PricingReference above takes
        // PrecioUnitarioConIgv. Both use up to ten decimals.
        x.MontoLibre(x.Cac(line, "Price"), "PriceAmount", Decimal10(l.ValorUnitario), d.Moneda);
    }

    /// <summary>
    /// El resumen diario de boletas: hasta 500 líneas, cada una en el
    /// namespace sac.
    /// </summary>
    public static XmlDocument ResumenDiario(ResumenDiarioCpe r)
    {
        // Both empty summaries and summaries over ResumenDiarioCpe.MaximoLineas lines are rejected
        // before any XML is built.
        var lineas = r.Lineas.Count;
        if (lineas > ResumenDiarioCpe.MaximoLineas || lineas == 0)
            throw new ArgumentException(
                $"El resumen debe tener entre 1 y {ResumenDiarioCpe.MaximoLineas} líneas.", nameof(r));

        // The summary root uses UBL 2.0 with customization 1.1 and adds the sac prefix, because
        // each summary line is a sac element.
        var esc = new Escritor(NsSummary, "SummaryDocuments");
        esc.Raiz.SetAttribute("xmlns:cac", NsCac);
        esc.Raiz.SetAttribute("xmlns:cbc", NsCbc);
        esc.Raiz.SetAttribute("xmlns:ext", NsExt);
        esc.Raiz.SetAttribute("xmlns:ds", NsDs);
        esc.Raiz.SetAttribute("xmlns:sac", NsSac);

        ExtensionFirma(esc, esc.Raiz);
        esc.Cbc(esc.Raiz, "UBLVersionID", "2.0");
        esc.Cbc(esc.Raiz, "CustomizationID", "1.1");
        esc.Cbc(esc.Raiz, "ID", r.Identificador);
        // ReferenceDate es el día de las boletas; IssueDate, el día de envío.
        esc.Cbc(esc.Raiz, "ReferenceDate", r.FechaReferencia.ToString("yyyy-MM-dd", Inv));
        esc.Cbc(esc.Raiz, "IssueDate", r.FechaGeneracion.ToString("yyyy-MM-dd", Inv));
        // The order here is header, signature block, then the supplier account block.
        FirmaCac(esc, esc.Raiz, r.Emisor);

        // A diferencia de las líneas, estos nombres van en el namespace CBC.
        var emisor = esc.Cac(esc.Raiz, "AccountingSupplierParty");
        // The supplier is identified by CustomerAssignedAccountID and AdditionalAccountID "6"
        // directly under AccountingSupplierParty, not by a PartyIdentification.
        esc.Cbc(emisor, "CustomerAssignedAccountID", r.Emisor.Ruc);
        esc.Cbc(emisor, "AdditionalAccountID", "6");
        esc.CData(esc.Cac(esc.Cac(emisor, "Party"), "PartyLegalEntity"),
            "RegistrationName", r.Emisor.RazonSocial);

        // Each summary line becomes one sac:SummaryDocumentsLine in list order. All of its amounts
        // are written in PEN.
        foreach (var l in r.Lineas)
        {
            // Elemento is called with the sac namespace so the line element gets the sac prefix;
            // its children still use cbc and cac.
            var linea = esc.Elemento(esc.Raiz, NsSac, "sac", "SummaryDocumentsLine");
            esc.Cbc(linea, "LineID", l.Numero.ToString(Inv));
            // The line ID joins series and number with a hyphen. For example, B001 and 123 give
            // "B001-123", with no zero padding.
            esc.Cbc(linea, "DocumentTypeCode", l.TipoDocumento);
            // Serie y correlativo de la boleta.
            esc.Cbc(linea, "ID", $"{l.Serie}-{l.Correlativo}");
            // AccountingCustomerParty: solo si la boleta lleva cliente.
            if (l.Cliente is { TipoDoc: not "0" } cliente)
            {
                // The customer block is skipped when Cliente is null or its TipoDoc is "0".
                var identidad = esc.Cac(linea, "AccountingCustomerParty");
                esc.Cbc(identidad, "CustomerAssignedAccountID", cliente.NumDoc);
                esc.Cbc(identidad, "AdditionalAccountID", cliente.TipoDoc);
            }

            // Una NOTA (07/08) lleva su referencia: el documento que modifica.
            if (l.Referencia is { } refN)
            {
                // A line is given a BillingReference only when Referencia is set.
                var mod = esc.Cac(esc.Cac(linea, "BillingReference"), "InvoiceDocumentReference");
                esc.Cbc(mod, "ID", refN.NumeroCompleto);
                esc.Cbc(mod, "DocumentTypeCode", refN.TipoDocumento);
            }

            // Operacion is written as ConditionCode inside Status. The following TotalAmount is a
            // sac element, written with two decimals.
            esc.Cbc(esc.Cac(linea, "Status"), "ConditionCode", l.Operacion);
            esc.MontoEn(linea, NsSac, "sac", "TotalAmount", l.Total, "PEN");
            // Un BillingPayment por cada importe con monto.
            Pago(esc, linea, l.TotalGravado, "01");
            // Pago skips any import of zero or less. For example, a receipt with only a taxed
            // amount gets a single BillingPayment, with code "01".
            Pago(esc, linea, l.TotalExonerado, "02");
            Pago(esc, linea, l.TotalInafecto, "03");
            // The IGV TaxTotal is always written, even when TotalIgv is 0. Its TaxAmount and its
            // single subtotal carry the same value.
            var pagado = esc.Cac(linea, "TaxTotal");
            esc.Monto(pagado, "TaxAmount", l.TotalIgv, "PEN");
            var subtotal = esc.Cac(pagado, "TaxSubtotal");
            esc.Monto(subtotal, "TaxAmount", l.TotalIgv, "PEN");
            var categoria = esc.Cac(subtotal, "TaxCategory");
            esc.Cbc(categoria, "Percent", (r.TasaIgv * 100m).ToString("0.00", Inv));
            Esquema(esc, categoria, CodigoTributo.Igv, "IGV", "VAT");

            // ICBPER de la misma boleta: un segundo TaxTotal con su subtotal.
            // Se escribe solo si hubo bolsas.
            if (l.TotalIcbper > 0)
            {
                // The ICBPER gets a separate second TaxTotal, not a second subtotal under the IGV
                // one. This differs from how Linea places the bag tax.
                var otro = esc.Cac(linea, "TaxTotal");
                esc.Monto(otro, "TaxAmount", l.TotalIcbper, "PEN");
                var stotal = esc.Cac(otro, "TaxSubtotal");
                esc.Monto(stotal, "TaxAmount", l.TotalIcbper, "PEN");
                Esquema(esc, esc.Cac(stotal, "TaxCategory"), CodigoTributo.Icbper, "ICBPER", "OTH");
            }
        }

        return esc.Documento;
    }

    // sac:BillingPayment: el monto del importe y su código de instrucción.
    private static void Pago(Escritor x, XmlElement linea, decimal monto, string instruccion)
    {
        // Zero and negative amounts produce no element at all.
        if (monto <= 0m) return;
        var grupo = x.Elemento(linea, NsSac, "sac", "BillingPayment");
        x.Monto(grupo, "PaidAmount", monto, "PEN");
        x.Cbc(grupo, "InstructionID", instruccion);
    }

    private static void ExtensionFirma(Escritor x, XmlElement raiz)
    {
        // Builds ext:UBLExtensions/UBLExtension/ExtensionContent. It is called right after each
        // root is created, so the extension is always the root's first child.
        var extensiones = x.Elemento(raiz, NsExt, "ext", "UBLExtensions");
        var extension = x.Elemento(extensiones, NsExt, "ext", "UBLExtension");
        x.Elemento(extension, NsExt, "ext", "ExtensionContent"); // vacía: la firma va aquí
    }

    // El bloque de la firma: Id, RUC y razón social del emisor y la referencia
    // "#SignPuntoVenta".
    private static void FirmaCac(Escritor x, XmlElement raiz, EmisorCpe e)
    {
        // The signature block's ID and the URI "#" + IdFirma must stay consistent with the Id the
        // signing step looks for. Changing IdFirma updates both values here.
        var firma = x.Cac(raiz, "Signature");
        x.Cbc(firma, "ID", IdFirma);
        var party = x.Cac(firma, "SignatoryParty");
        x.Cbc(x.Cac(party, "PartyIdentification"), "ID", e.Ruc);
        x.CData(x.Cac(party, "PartyName"), "Name", e.RazonSocial);
        // The URI is a same-document fragment reference built from IdFirma.
        x.Cbc(x.Cac(x.Cac(firma, "DigitalSignatureAttachment"),
            "ExternalReference"), "URI", "#" + IdFirma);
    }

    private static void Esquema(Escritor x, XmlElement categoria, string codigo, string nombre, string internacional)
    {
        // Appends TaxScheme with the ID, Name and TaxTypeCode children in that order. Callers pass
        // the triple chosen for the tax group.
        var esquema = x.Cac(categoria, "TaxScheme");
        x.Cbc(esquema, "ID", codigo);
        x.Cbc(esquema, "Name", nombre);
        x.Cbc(esquema, "TaxTypeCode", internacional);
    }

    /// <summary>Hasta 10 decimales; sin ceros de cola.</summary>
    public static string Decimal10(decimal valor) =>
        Math.Round(valor, 10).ToString("0.##########", Inv);

    /// <summary>
    /// Serializes a finished document to a string. The UTF8Encoding(false) writes no byte-order
    /// mark, and indentation is off so the saved text has no whitespace beyond what the tree
    /// contains.
    /// </summary>
    public static string ATexto(XmlDocument documento)
    {
        var configuracion = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = false,               // el archivo firmado no se reindenta
            OmitXmlDeclaration = false,   // version="1.0" encoding="UTF-8"
        };
        // The XmlWriter is disposed in the inner using before the buffer is read, so its pending
        // output is flushed into the stream.
        using var memoria = new MemoryStream();
        using (var escritor = XmlWriter.Create(memoria, configuracion))
            documento.Save(escritor);
        // The bytes are decoded with the same encoding, also without a byte-order mark, so the
        // returned string does not start with one.
        return new UTF8Encoding(false).GetString(memoria.ToArray());
    }

    // =====================================================================
    //  Guía de remisión electrónica (remitente o transportista), UBL 2.1.
    // =====================================================================

    /// <summary>
    /// Genera el XML 2.1 de la guía, remitente (serie T) o transportista
    /// (serie V).
    /// </summary>
    public static XmlDocument GuiaRemision(GuiaRemisionCpe g)
    {
        // Validation depends on the guide type. A carrier guide needs a series starting with V, a
        // sender, a plate and a driver. A sender guide needs a series starting with T and the
        // transport data its modality requires.
        if (g.Lineas.Count == 0)
            throw new ArgumentException("La guía no tiene bienes a trasladar.", nameof(g));
        if (g.EsTransportista)
        {
            if (!g.Serie.StartsWith('V'))
                throw new ArgumentException("La serie de la guía transportista debe empezar con V.", nameof(g));
            if (g.Remitente is null)
                throw new ArgumentException("Guía transportista: indique el remitente.", nameof(g));
            if (string.IsNullOrWhiteSpace(g.Placa) || g.Conductor is null)
                throw new ArgumentException("Guía transportista: indique la placa y el conductor.", nameof(g));
            // A payer is required only when PagadorFlete is "Subcontratador" or "Tercero". Any
            // other value passes without one.
            if ((g.PagadorFlete is "Subcontratador" or "Tercero") && g.Pagador is null)
                throw new ArgumentException("Indique quién paga el flete.", nameof(g));
        }
        else
        {
            if (!g.Serie.StartsWith('T'))
                throw new ArgumentException("La serie de la guía remitente debe empezar con T.", nameof(g));
            // Public transport (01) needs a carrier unless VehiculoM1oL is set. Private transport
            // (02) needs a plate and a driver unless VehiculoM1oL is set.
            if (g.Modalidad == "01"
                && g.Transportista is null && !g.VehiculoM1oL)
                throw new ArgumentException("Transporte público: indique el transportista.", nameof(g));
            if (g.Modalidad == "02" && !g.VehiculoM1oL
                && (string.IsNullOrWhiteSpace(g.Placa) || g.Conductor is null))
                throw new ArgumentException("Transporte privado: indique la placa y el conductor.", nameof(g));
        }

        // The driver flag controls both DriverPerson and TransportEquipment below. For example, a
        // carrier guide is true, a private 02 guide without VehiculoM1oL is true, and a public 01
        // guide is false.
        bool esTransportista = g.EsTransportista;
        // El conductor se declara en la guía transportista y en la remitente de transporte privado.
        bool conConductor = esTransportista
            || (g.Modalidad == "02" && !g.VehiculoM1oL);
        var escritor = new Escritor(NsDespatchAdvice, "DespatchAdvice");
        escritor.Raiz.SetAttribute("xmlns:cac", NsCac);
        escritor.Raiz.SetAttribute("xmlns:cbc", NsCbc);
        escritor.Raiz.SetAttribute("xmlns:ext", NsExt);
        escritor.Raiz.SetAttribute("xmlns:ds", NsDs);

        ExtensionFirma(escritor, escritor.Raiz);
        escritor.Cbc(escritor.Raiz, "UBLVersionID", "2.1");
        escritor.Cbc(escritor.Raiz, "CustomizationID", "2.0");
        escritor.Cbc(escritor.Raiz, "ID", g.NumeroCompleto);
        escritor.Cbc(escritor.Raiz, "IssueDate", g.FechaHoraEmision.ToString("yyyy-MM-dd", Inv));
        escritor.Cbc(escritor.Raiz, "IssueTime", g.FechaHoraEmision.ToString("HH:mm:ss", Inv));
        // The document type code comes from g.Tipo and carries fixed list attributes.
        var tipoGuia = escritor.Cbc(escritor.Raiz, "DespatchAdviceTypeCode", g.Tipo);
        tipoGuia.SetAttribute("listAgencyName", "PE:SUNAT");
        tipoGuia.SetAttribute("listName", "Tipo de Documento");
        tipoGuia.SetAttribute("listURI", "urn:pe:gob:sunat:cpe:see:gem:catalogos:catalogo01");
        // The observation is collapsed to one line and cut at 250 characters. It is omitted when
        // blank.
        if (!string.IsNullOrWhiteSpace(g.Observacion))
            escritor.Cbc(escritor.Raiz, "Note", UnaLinea(g.Observacion, 250)); // ..250

        // Each related document adds one AdditionalDocumentReference, with its issuer identified
        // by RUC under schemeID 6.
        foreach (var relacionado in g.Relacionados)
        {
            var documento = escritor.Cac(escritor.Raiz, "AdditionalDocumentReference");
            escritor.Cbc(documento, "ID", relacionado.Numero);
            var tipoRelacionado = escritor.Cbc(documento, "DocumentTypeCode", relacionado.TipoCodigo);
            tipoRelacionado.SetAttribute("listAgencyName", "PE:SUNAT");
            tipoRelacionado.SetAttribute("listName", "Documento relacionado al transporte");
            tipoRelacionado.SetAttribute("listURI", "urn:pe:gob:sunat:cpe:see:gem:catalogos:catalogo61");
            escritor.Cbc(documento, "DocumentType", relacionado.Descripcion);
            DocumentoIdentidad(escritor, escritor.Cac(escritor.Cac(documento, "IssuerParty"),
                "PartyIdentification"), "6", relacionado.RucEmisor);
        }

        // In the despatch advice, the signature block follows the related documents and comes
        // before the parties.
        FirmaCac(escritor, escritor.Raiz, g.Emisor);

        var proveedor = escritor.Cac(escritor.Cac(escritor.Raiz, "DespatchSupplierParty"), "Party");
        DocumentoIdentidad(escritor, escritor.Cac(proveedor, "PartyIdentification"), "6", g.Emisor.Ruc);
        var entidadProveedor = escritor.Cac(proveedor, "PartyLegalEntity");
        // UnaLinea collapses the whitespace in the company name before cutting it at 250
        // characters.
        escritor.Cbc(entidadProveedor, "RegistrationName", UnaLinea(g.Emisor.RazonSocial, 250));
        // El registro MTC del emisor solo va en la guía transportista.
        if (esTransportista && !string.IsNullOrWhiteSpace(g.RegistroMtcEmisor))
            escritor.Cbc(entidadProveedor, "CompanyID", g.RegistroMtcEmisor.Trim().ToUpperInvariant());

        // The recipient's document type and number go through DocumentoIdentidad, which trims the
        // number.
        var cliente = escritor.Cac(escritor.Cac(escritor.Raiz, "DeliveryCustomerParty"), "Party");
        DocumentoIdentidad(escritor, escritor.Cac(cliente, "PartyIdentification"),
            g.Destinatario.TipoDoc, g.Destinatario.NumDoc);
        escritor.Cbc(escritor.Cac(cliente, "PartyLegalEntity"), "RegistrationName",
            UnaLinea(g.Destinatario.Nombre, 250));

        // En la guía transportista, quien paga el flete (subcontratador o tercero).
        if (esTransportista && (g.PagadorFlete is "Subcontratador" or "Tercero")
            && g.Pagador is { } pagador)
        {
            // OriginatorCustomerParty appears only in a carrier guide whose freight payer is a
            // subcontractor or third party and whose Pagador is set. The validation above
            // guarantees Pagador in that case.
            var originador = escritor.Cac(escritor.Cac(escritor.Raiz, "OriginatorCustomerParty"), "Party");
            DocumentoIdentidad(escritor, escritor.Cac(originador, "PartyIdentification"),
                pagador.TipoDoc, pagador.NumDoc);
            escritor.Cbc(escritor.Cac(originador, "PartyLegalEntity"), "RegistrationName",
                UnaLinea(pagador.Nombre, 250));
        }

        // Shipment always gets the fixed ID "SUNAT_Envio". The transfer reason (HandlingCode) is
        // written only for sender guides.
        var envio = escritor.Cac(escritor.Raiz, "Shipment");
        escritor.Cbc(envio, "ID", "SUNAT_Envio");
        if (!esTransportista)
        {
            var motivo = escritor.Cbc(envio, "HandlingCode", g.Motivo);
            motivo.SetAttribute("listAgencyName", "PE:SUNAT");
            motivo.SetAttribute("listName", "Motivo de traslado");
            motivo.SetAttribute("listURI", "urn:pe:gob:sunat:cpe:see:gem:catalogos:catalogo20");
            if (!string.IsNullOrWhiteSpace(g.DescripcionMotivo))
                escritor.Cbc(envio, "HandlingInstructions", UnaLinea(g.DescripcionMotivo, 100));
        }
        // The gross weight is rounded to three decimals and always printed with three. For
        // example, 12.3456 kg becomes "12.346" KGM.
        escritor.Cbc(envio, "GrossWeightMeasure",
            Math.Round(g.PesoBrutoKg, 3).ToString("0.000", Inv)).SetAttribute("unitCode", "KGM");
        // The package count is written only when it has a value above zero; null or 0 leaves it
        // out.
        if (g.Bultos is > 0)
            escritor.Cbc(envio, "TotalTransportHandlingUnitQuantity", g.Bultos.Value.ToString(Inv));
        // A sender guide can add the M1/L vehicle indicator, and a carrier guide can add the
        // freight-payer indicator. Each is a separate SpecialInstructions element.
        if (!esTransportista && g.VehiculoM1oL)
            escritor.Cbc(envio, "SpecialInstructions", "SUNAT_Envio_IndicadorTrasladoVehiculoM1L");
        if (esTransportista && !string.IsNullOrWhiteSpace(g.PagadorFlete))
            escritor.Cbc(envio, "SpecialInstructions", "SUNAT_Envio_IndicadorPagadorFlete_" + g.PagadorFlete);

        var etapa = escritor.Cac(envio, "ShipmentStage");
        // The modality code is written only for sender guides. A carrier guide has no
        // TransportModeCode.
        if (!esTransportista)
        {
            var modo = escritor.Cbc(etapa, "TransportModeCode", g.Modalidad);
            modo.SetAttribute("listName", "Modalidad de traslado");
            modo.SetAttribute("listAgencyName", "PE:SUNAT");
            modo.SetAttribute("listURI", "urn:pe:gob:sunat:cpe:see:gem:catalogos:catalogo18");
        }
        // The transit start date is written for carrier guides and private transport (02). Public
        // transport (01) writes the same date as LoadingTransportEvent/OccurrenceDate below
        // instead.
        if (esTransportista || g.Modalidad == "02")
            escritor.Cbc(escritor.Cac(etapa, "TransitPeriod"), "StartDate",
                g.FechaInicioTraslado.ToString("yyyy-MM-dd", Inv));
        if (!esTransportista && g.Modalidad == "01")
        {
            // The carrier party is optional here, because validation lets public transport with
            // VehiculoM1oL go without one.
            if (g.Transportista is { } transportista)
            {
                var carrier = escritor.Cac(etapa, "CarrierParty");
                DocumentoIdentidad(escritor, escritor.Cac(carrier, "PartyIdentification"), "6",
                    transportista.Ruc);
                var entidad = escritor.Cac(carrier, "PartyLegalEntity");
                escritor.Cbc(entidad, "RegistrationName", UnaLinea(transportista.RazonSocial, 250));
                if (!string.IsNullOrWhiteSpace(transportista.RegistroMtc))
                    escritor.Cbc(entidad, "CompanyID", transportista.RegistroMtc.Trim());
            }
        }
        if (!esTransportista && g.Modalidad == "01")
            escritor.Cbc(escritor.Cac(etapa, "LoadingTransportEvent"), "OccurrenceDate",
                g.FechaInicioTraslado.ToString("yyyy-MM-dd", Inv));
        // Las modalidades privada y transportista identifican al conductor.
        if (conConductor && g.Conductor is { } conductor)
        {
            // DocumentoIdentidad writes the driver's ID directly under DriverPerson, not under a
            // PartyIdentification. The licence is trimmed and upper-cased.
            var chofer = escritor.Cac(etapa, "DriverPerson");
            DocumentoIdentidad(escritor, chofer, conductor.TipoDoc, conductor.NumDoc);
            escritor.Cbc(chofer, "FirstName", UnaLinea(conductor.Nombres, 250));
            escritor.Cbc(chofer, "FamilyName", UnaLinea(conductor.Apellidos, 250));
            escritor.Cbc(chofer, "JobTitle", "Principal");
            escritor.Cbc(escritor.Cac(chofer, "IdentityDocumentReference"), "ID",
                conductor.Licencia.Trim().ToUpperInvariant());
        }

        // Delivery holds the arrival address first, then Despatch with the departure address. For
        // carrier guides, the sender follows as DespatchParty.
        var entrega = escritor.Cac(envio, "Delivery");
        DireccionEntrega(escritor, escritor.Cac(entrega, "DeliveryAddress"), g.Llegada);
        var salida = escritor.Cac(entrega, "Despatch");
        DireccionEntrega(escritor, escritor.Cac(salida, "DespatchAddress"), g.Partida);
        if (esTransportista && g.Remitente is { } remitente)
        {
            var partida = escritor.Cac(salida, "DespatchParty");
            DocumentoIdentidad(escritor, escritor.Cac(partida, "PartyIdentification"),
                remitente.TipoDoc, remitente.NumDoc);
            escritor.Cbc(escritor.Cac(partida, "PartyLegalEntity"), "RegistrationName",
                UnaLinea(remitente.Nombre, 250));
        }
        // The vehicle block needs both the driver flag and a non-blank plate. Placa normalizes the
        // main and secondary plates to at most eight letters and digits.
        if (conConductor && !string.IsNullOrWhiteSpace(g.Placa))
        {
            var equipo = escritor.Cac(escritor.Cac(envio, "TransportHandlingUnit"), "TransportEquipment");
            escritor.Cbc(equipo, "ID", Placa(g.Placa));
            // La TUC del vehículo, si se indicó.
            if (!string.IsNullOrWhiteSpace(g.Tuc))
                escritor.Cbc(escritor.Cac(equipo, "ApplicableTransportMeans"),
                    "RegistrationNationalityID", UnaLinea(g.Tuc, 15).ToUpperInvariant());
            // Placa secundaria, si se indicó.
            if (!string.IsNullOrWhiteSpace(g.PlacaSecundaria))
                escritor.Cbc(escritor.Cac(equipo, "AttachedTransportEquipment"), "ID",
                    Placa(g.PlacaSecundaria));
        }

        // Each goods line repeats its number as the DespatchLine ID and as
        // OrderLineReference/LineID.
        foreach (var linea in g.Lineas)
        {
            var despacho = escritor.Cac(escritor.Raiz, "DespatchLine");
            escritor.Cbc(despacho, "ID", linea.Numero.ToString(Inv));
            escritor.Cbc(despacho, "DeliveredQuantity", Decimal10(linea.Cantidad))
                    .SetAttribute("unitCode", linea.UnidadMedida);
            escritor.Cbc(escritor.Cac(despacho, "OrderLineReference"), "LineID",
                linea.Numero.ToString(Inv));
            var item = escritor.Cac(despacho, "Item");
            // The description is cut at 500 characters and the item code at 30, both after
            // whitespace is collapsed.
            escritor.Cbc(item, "Description", UnaLinea(linea.Descripcion, 500)); // ..500
            if (!string.IsNullOrWhiteSpace(linea.Codigo))
                escritor.Cbc(escritor.Cac(item, "SellersItemIdentification"), "ID",
                    UnaLinea(linea.Codigo, 30));
        }
        return escritor.Documento;
    }

    /// <summary>
    /// Writes a cbc:ID with the trimmed number and fixed scheme attributes, taking the type as
    /// schemeID. It appends to whatever parent it is given, so callers choose between
    /// PartyIdentification and DriverPerson.
    /// </summary>
    private static void DocumentoIdentidad(Escritor x, XmlElement padre, string tipo, string numero)
    {
        var id = x.Cbc(padre, "ID", numero.Trim());
        id.SetAttribute("schemeID", tipo);
        id.SetAttribute("schemeName", "Documento de Identidad");
        id.SetAttribute("schemeAgencyName", "PE:SUNAT");
        id.SetAttribute("schemeURI", "urn:pe:gob:sunat:cpe:see:gem:catalogos:catalogo06");
    }

    // Dirección de llegada o de partida: ubigeo del INEI, establecimiento anexo
    // (si se conoce) y la línea de dirección.
    private static void DireccionEntrega(Escritor x, XmlElement direccion, DireccionGre d)
    {
        // The ubigeo is written as given, with INEI scheme attributes and no length check.
        var id = x.Cbc(direccion, "ID", d.Ubigeo);
        id.SetAttribute("schemeAgencyName", "PE:INEI");
        id.SetAttribute("schemeName", "Ubigeos");
        // The establishment code is written only together with the RUC it belongs to, and that RUC
        // goes in listID. If either value is blank, AddressTypeCode is omitted.
        if (!string.IsNullOrWhiteSpace(d.CodigoEstablecimiento) && !string.IsNullOrWhiteSpace(d.Ruc))
        {
            var tipo = x.Cbc(direccion, "AddressTypeCode", d.CodigoEstablecimiento);
            tipo.SetAttribute("listID", d.Ruc);
            tipo.SetAttribute("listAgencyName", "PE:SUNAT");
            tipo.SetAttribute("listName", "Establecimientos anexos");
        }
        x.Cbc(x.Cac(direccion, "AddressLine"), "Line", UnaLinea(d.Direccion, 500));
    }

    /// <summary>
    /// Splitting with a null separator and RemoveEmptyEntries drops every run of whitespace,
    /// including line breaks. For example, "  Av.  Lima\n 123 " becomes "Av. Lima 123", which is
    /// then cut to maximo characters. A null texto throws.
    /// </summary>
    private static string UnaLinea(string texto, int maximo)
    {
        var uno = string.Join(' ', texto.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return uno.Length <= maximo ? uno : uno[..maximo];
    }

    /// <summary>
    /// Keeps only ASCII letters and digits, upper-cases them, and cuts the result at eight
    /// characters. For example, "abc-123" becomes "ABC123".
    /// </summary>
    public static string Placa(string placa)
    {
        var limpia = new string(placa.Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();
        return limpia.Length <= 8 ? limpia : limpia[..8];
    }

    /// <summary>
    /// Comunicación de baja de facturas y de sus notas de crédito o débito;
    /// las boletas se anulan en el resumen diario.
    /// </summary>
    public static XmlDocument ComunicacionBaja(ComunicacionBajaCpe c)
    {
        var lineas = c.Lineas.Count;
        // The document count must be between 1 and 500, a limit fixed here rather than read from a
        // shared constant.
        if (lineas > 500 || lineas == 0)
            throw new ArgumentException(
                "La comunicación de baja debe tener entre 1 y 500 documentos.",
                nameof(c));

        // Every line is validated before any XML is built, so one bad line rejects the whole
        // notice. Only types 01, 07 and 08 with an F series and a non-blank reason pass.
        foreach (var l in c.Lineas)
        {
            if (l.TipoDocumento is not ("01" or "07" or "08"))
                throw new ArgumentException(
                    "La comunicación de baja solo admite facturas y notas de crédito/débito de factura; "
                    + "las boletas se anulan en el resumen diario.", nameof(c));
            if (!l.Serie.StartsWith('F'))
                throw new ArgumentException($"Serie {l.Serie}: solo series de factura (F###).", nameof(c));
            if (string.IsNullOrWhiteSpace(l.Motivo))
                throw new ArgumentException("Cada documento necesita el motivo de baja.", nameof(c));
        }

        // The voiding notice uses UBL 2.0, customization 1.0 and the sac prefix. Its header has
        // the same shape as the daily summary's.
        var esc = new Escritor(NsVoided, "VoidedDocuments");
        esc.Raiz.SetAttribute("xmlns:cac", NsCac);
        esc.Raiz.SetAttribute("xmlns:cbc", NsCbc);
        esc.Raiz.SetAttribute("xmlns:ext", NsExt);
        esc.Raiz.SetAttribute("xmlns:ds", NsDs);
        esc.Raiz.SetAttribute("xmlns:sac", NsSac);

        ExtensionFirma(esc, esc.Raiz);
        esc.Cbc(esc.Raiz, "UBLVersionID", "2.0");
        esc.Cbc(esc.Raiz, "CustomizationID", "1.0");
        esc.Cbc(esc.Raiz, "ID", c.Identificador);
        esc.Cbc(esc.Raiz, "ReferenceDate", c.FechaReferencia.ToString("yyyy-MM-dd", Inv));
        esc.Cbc(esc.Raiz, "IssueDate", c.FechaGeneracion.ToString("yyyy-MM-dd", Inv));
        FirmaCac(esc, esc.Raiz, c.Emisor);

        var emisor = esc.Cac(esc.Raiz, "AccountingSupplierParty");
        esc.Cbc(emisor, "CustomerAssignedAccountID", c.Emisor.Ruc);
        esc.Cbc(emisor, "AdditionalAccountID", "6");
        // The company name is cut at 100 characters without collapsing its whitespace.
        esc.CData(esc.Cac(esc.Cac(emisor, "Party"), "PartyLegalEntity"),
            "RegistrationName", Recortar(c.Emisor.RazonSocial, 100));

        foreach (var l in c.Lineas)
        {
            // Each voided document becomes one sac:VoidedDocumentsLine. Series, number and reason
            // go in separate sac elements, written through Sac.
            var linea = esc.Elemento(esc.Raiz, NsSac, "sac", "VoidedDocumentsLine");
            esc.Cbc(linea, "LineID", l.Numero.ToString(Inv));
            esc.Cbc(linea, "DocumentTypeCode", l.TipoDocumento);
            Sac(esc, linea, "DocumentSerialID", l.Serie);
            Sac(esc, linea, "DocumentNumberID", l.Correlativo.ToString(Inv));
            // The reason is collapsed to one line and cut at 100 characters.
            Sac(esc, linea, "VoidReasonDescription", Recortar(UnaLinea(l.Motivo, 100), 100));
        }
        return esc.Documento;
    }

    // =======================================================================
    //  Comprobantes del agente (Retention / Perception), esquema 2.0.
    // =======================================================================

    /// <summary>
    /// Comprobante de retención (serie R): el agente declara lo que retuvo
    /// al proveedor.
    /// </summary>
    public static XmlDocument Retencion(RetencionCpe r)
    {
        // A retention needs at least one paid document, a series starting with R, and a supplier
        // whose TipoDoc is "6". The error message names that type as RUC.
        if (r.Documentos.Count == 0)
            throw new ArgumentException("La retención necesita al menos un comprobante pagado.",
                nameof(r));
        if (!r.Serie.StartsWith('R'))
            throw new ArgumentException("La serie del comprobante de retención empieza con R.",
                nameof(r));
        if (r.Proveedor.TipoDoc != "6")
            throw new ArgumentException("El proveedor retenido debe identificarse con RUC.",
                nameof(r));

        // Passes the retention-specific sac tag names and amounts to OtroCpe. The exceptional
        // indicator argument is null, so no ExceptionalIndicator element is written.
        return OtroCpe(NsRetention, "Retention", r.Emisor, r.Serie, r.Correlativo, r.FechaEmision,
            null, r.Proveedor, "SUNATRetentionSystemCode", r.Regimen, "SUNATRetentionPercent", r.Tasa,
            r.Observacion, r.TotalRetenido, "SUNATTotalPaid", r.TotalPagado,
            "SUNATRetentionDocumentReference",
            "SUNATRetentionInformation", "SUNATRetentionAmount", "SUNATRetentionDate",
            "SUNATNetTotalPaid", r.Documentos);
    }

    /// <summary>Comprobante de percepción (serie P): simétrico.</summary>
    public static XmlDocument Percepcion(PercepcionCpe p)
    {
        // A perception checks only the document count and the P series. The customer's document
        // type is not restricted.
        if (p.Documentos.Count == 0)
            throw new ArgumentException("La percepción necesita al menos un comprobante cobrado.",
                nameof(p));
        if (!p.Serie.StartsWith('P'))
            throw new ArgumentException("La serie del comprobante de percepción empieza con P.",
                nameof(p));

        // The same shared builder runs with the perception tag names. The Cliente is the receiver,
        // and the totals are the perceived and collected amounts.
        return OtroCpe(NsPerception, "Perception", p.Emisor, p.Serie, p.Correlativo, p.FechaEmision,
            null, p.Cliente, "SUNATPerceptionSystemCode", p.Regimen,
            "SUNATPerceptionPercent", p.Tasa,
            p.Observacion, p.TotalPercibido, "SUNATTotalCashed", p.TotalCobrado,
            "SUNATPerceptionDocumentReference", "SUNATPerceptionInformation",
            "SUNATPerceptionAmount", "SUNATPerceptionDate", "SUNATNetTotalCashed", p.Documentos);
    }

    // Lo común de los dos comprobantes del agente: la misma envoltura, con
    // las etiquetas que cambian como parámetros.
    private static XmlDocument OtroCpe(string ns, string raiz, EmisorCpe emisor, string serie,
        long correlativo, DateOnly fecha, string? indicadorExcepcional, ParteCpe receptor,
        string etiquetaRegimen, string regimen, string etiquetaTasa, decimal tasa,
        string? observacion, decimal totalImpuesto, string etiquetaTotal, decimal total,
        string etiquetaReferencia, string etiquetaInformacion, string etiquetaMonto,
        string etiquetaFecha, string etiquetaNeto, IReadOnlyList<DocumentoAfectadoCpe> documentos)
    {
        // The shared builder for both agent receipts. The root, the sac tags and the amounts come
        // in as parameters; everything else is fixed. All amounts are written in PEN.
        var esc = new Escritor(ns, raiz);
        esc.Raiz.SetAttribute("xmlns:cac", NsCac);
        esc.Raiz.SetAttribute("xmlns:cbc", NsCbc);
        esc.Raiz.SetAttribute("xmlns:ext", NsExt);
        esc.Raiz.SetAttribute("xmlns:ds", NsDs);
        esc.Raiz.SetAttribute("xmlns:sac", NsSac);

        // Here the signature block comes before the ID and the issue date, unlike the invoice
        // builder, which writes the header first.
        ExtensionFirma(esc, esc.Raiz);
        esc.Cbc(esc.Raiz, "UBLVersionID", "2.0");
        esc.Cbc(esc.Raiz, "CustomizationID", "1.0");
        FirmaCac(esc, esc.Raiz, emisor);
        // The ID is the series and number joined by a hyphen, without padding. For example, R001
        // and 15 give "R001-15".
        esc.Cbc(esc.Raiz, "ID", $"{serie}-{correlativo}");
        esc.Cbc(esc.Raiz, "IssueDate", fecha.ToString("yyyy-MM-dd", Inv));
        if (indicadorExcepcional is not null)
            Sac(esc, esc.Raiz, "ExceptionalIndicator", indicadorExcepcional);

        // The agent is written with RUC type "6" and its full address. The receiver gets only a
        // document, a name, an address line and a ubigeo, so it never has PartyName or city
        // fields.
        Parte(esc, esc.Cac(esc.Raiz, "AgentParty"), "6", emisor.Ruc, emisor.NombreComercial,
            emisor.RazonSocial, emisor.Direccion, emisor.Ubigeo, emisor.Urbanizacion,
            emisor.Provincia, emisor.Departamento, emisor.Distrito);
        Parte(esc, esc.Cac(esc.Raiz, "ReceiverParty"), receptor.TipoDoc, receptor.NumDoc, null,
            receptor.Nombre,
            receptor.Direccion, receptor.Ubigeo, null, null, null, null);

        Sac(esc, esc.Raiz, etiquetaRegimen, regimen);
        // The rate drops trailing zeros. For example, 3.00 is written "3" and 0.50 is written
        // "0.5".
        Sac(esc, esc.Raiz, etiquetaTasa, tasa.ToString("0.##", Inv));
        if (!string.IsNullOrWhiteSpace(observacion))
            esc.Cbc(esc.Raiz, "Note", UnaLinea(observacion, 250));
        // TotalInvoiceAmount carries the retained or perceived total, and the sac total element
        // that follows carries the paid or collected total.
        esc.Monto(esc.Raiz, "TotalInvoiceAmount", totalImpuesto, "PEN");
        esc.MontoEn(esc.Raiz, NsSac, "sac", etiquetaTotal, total, "PEN");

        // Each affected document becomes one sac reference element with its ID, issue date, total,
        // payment and a sac information block.
        foreach (var d in documentos)
        {
            var doc = esc.Elemento(esc.Raiz, NsSac, "sac", etiquetaReferencia);
            // The document's type code goes in the schemeID attribute of its number.
            esc.Cbc(doc, "ID", d.NumeroCompleto).SetAttribute("schemeID", d.TipoDocumento);
            esc.Cbc(doc, "IssueDate", d.FechaEmision.ToString("yyyy-MM-dd", Inv));
            esc.Monto(doc, "TotalInvoiceAmount", d.TotalDocumento, "PEN");
            var pago = esc.Cac(doc, "Payment");
            esc.Cbc(pago, "ID", d.NumeroPago.ToString(Inv));
            esc.Monto(pago, "PaidAmount", d.ImportePago, "PEN");
            esc.Cbc(pago, "PaidDate", d.FechaPago.ToString("yyyy-MM-dd", Inv));

            // The information block holds the retained or perceived amount, the payment date
            // reused as the tag's date, and the net amount, in that order.
            var resultado = esc.Elemento(doc, NsSac, "sac", etiquetaInformacion);
            esc.MontoEn(resultado, NsSac, "sac", etiquetaMonto, d.ImporteRetenido, "PEN");
            Sac(esc, resultado, etiquetaFecha, d.FechaPago.ToString("yyyy-MM-dd", Inv));
            esc.MontoEn(resultado, NsSac, "sac", etiquetaNeto, d.ImporteNeto, "PEN");
        }
        return esc.Documento;
    }

    /// <summary>
    /// Writes a party for the agent receipts. PartyIdentification is always written, PartyName is
    /// written only with a trade name, and PostalAddress is written only with a non-blank address.
    /// RegistrationName goes last, in CDATA.
    /// </summary>
    private static void Parte(Escritor x, XmlElement parte, string tipoDoc, string numDoc,
        string? nombreComercial, string razonSocial, string? direccion, string? ubigeo,
        string? urbanizacion, string? provincia, string? departamento, string? distrito)
    {
        x.Cbc(x.Cac(parte, "PartyIdentification"), "ID", numDoc).SetAttribute("schemeID", tipoDoc);
        if (!string.IsNullOrWhiteSpace(nombreComercial))
            x.CData(x.Cac(parte, "PartyName"), "Name", nombreComercial);
        if (!string.IsNullOrWhiteSpace(direccion))
        {
            var postal = x.Cac(parte, "PostalAddress");
            // The ubigeo is added only when it has exactly six characters. Any other length leaves
            // out the ID while keeping the rest of the address.
            if (ubigeo is not null && ubigeo.Length == 6) x.Cbc(postal, "ID", ubigeo);
            // The street is collapsed to one line and cut at 100 characters. The optional city
            // fields are cut at 30 without collapsing.
            x.Cbc(postal, "StreetName", Recortar(UnaLinea(direccion, 100), 100));
            if (!string.IsNullOrWhiteSpace(urbanizacion))
                x.Cbc(postal, "CitySubdivisionName", Recortar(urbanizacion, 30));
            if (!string.IsNullOrWhiteSpace(provincia))
                x.Cbc(postal, "CityName", Recortar(provincia, 30));
            if (!string.IsNullOrWhiteSpace(departamento))
                x.Cbc(postal, "CountrySubentity", Recortar(departamento, 30));
            if (!string.IsNullOrWhiteSpace(distrito))
                x.Cbc(postal, "District", Recortar(distrito, 30));
            x.Cbc(x.Cac(postal, "Country"), "IdentificationCode", "PE");
        }
        x.CData(x.Cac(parte, "PartyLegalEntity"), "RegistrationName", razonSocial);
    }

    /// <summary>
    /// Creates a sac-prefixed element with text content, which is escaped as usual. It is used for
    /// the sac fields that are not amounts.
    /// </summary>
    private static XmlElement Sac(Escritor x, XmlElement padre, string nombre, string valor)
    {
        var e = x.Elemento(padre, NsSac, "sac", nombre);
        e.InnerText = valor;
        return e;
    }

    /// <summary>
    /// Cuts at maximo characters without touching whitespace. For example, a 120-character name
    /// keeps its first 100 characters. A null texto throws.
    /// </summary>
    private static string Recortar(string texto, int maximo) =>
        texto.Length <= maximo ? texto : texto[..maximo];
    /// <summary>
    /// Owns one XmlDocument and its root element. All elements are created through this document,
    /// so every node belongs to the tree that is returned.
    /// </summary>
    private sealed class Escritor
    {
        public XmlElement Raiz { get; }
        /// <summary>
        /// With PreserveWhitespace set, the document keeps whitespace-only text nodes instead of
        /// dropping them. Only such nodes in the built tree are affected.
        /// </summary>
        public XmlDocument Documento { get; } = new() { PreserveWhitespace = true };

        /// <summary>
        /// Appends the XML declaration before the root, so it is the document's first node, then
        /// creates the root in the given namespace without a prefix.
        /// </summary>
        public Escritor(string ns, string nombreRaiz)
        {
            Documento.AppendChild(Documento.CreateXmlDeclaration("1.0", "UTF-8", null));
            Raiz = Documento.CreateElement(nombreRaiz, ns);
            Documento.AppendChild(Raiz);
        }

        public XmlElement Elemento(XmlElement padre, string ns, string prefijo, string nombre)
        {
            // Each call appends at the end of the parent's children, so repeated calls keep their
            // call order in the output.
            var e = Documento.CreateElement(prefijo, nombre, ns);
            padre.AppendChild(e);
            return e;
        }

        public XmlElement Cac(XmlElement padre, string nombre) =>
            Elemento(padre, NsCac, "cac", nombre);

        /// <summary>
        /// The text is set through InnerText, so characters such as "&lt;" and "&amp;" are escaped
        /// rather than treated as markup.
        /// </summary>
        public XmlElement Cbc(XmlElement padre, string nombre, string valor)
        {
            var e = Elemento(padre, NsCbc, "cbc", nombre);
            e.InnerText = valor;
            return e;
        }

        /// <summary>
        /// Wraps the value in a CDATA section instead of escaping it. It is used for descriptions,
        /// names and reasons.
        /// </summary>
        public XmlElement CData(XmlElement padre, string nombre, string valor)
        {
            var e = Elemento(padre, NsCbc, "cbc", nombre);
            e.AppendChild(Documento.CreateCDataSection(valor));
            return e;
        }

        // Monto con dos decimales y su moneda en @currencyID.
        public XmlElement Monto(XmlElement padre, string nombre, decimal valor, string moneda) =>
            MontoLibre(padre, nombre, valor.ToString("0.00", Inv), moneda);

        /// <summary>
        /// Takes the amount as ready-made text and adds currencyID. Monto passes two-decimal text,
        /// while the line prices pass Decimal10 text with up to ten decimals.
        /// </summary>
        public XmlElement MontoLibre(XmlElement padre, string nombre, string valor, string moneda)
        {
            var e = Cbc(padre, nombre, valor);
            e.SetAttribute("currencyID", moneda);
            return e;
        }

        /// <summary>
        /// Like Monto, but the caller picks the namespace and prefix, so sac amounts such as
        /// TotalAmount can carry currencyID as well.
        /// </summary>
        public XmlElement MontoEn(XmlElement padre, string ns, string prefijo, string nombre,
            decimal valor, string moneda)
        {
            var e = Elemento(padre, ns, prefijo, nombre);
            e.InnerText = valor.ToString("0.00", Inv);
            e.SetAttribute("currencyID", moneda);
            return e;
        }
    }
}
