/*
 * Checks the UBL invoice generator, the XML signer and the file-name rules against one three-line
 * document. Documento builds a taxed line, an exempt line and a zero-priced bag line that is
 * charged a per-unit bag tax, with document totals that the assertions recompute. The signing test
 * makes a throwaway self-signed certificate, loads it back from PKCS#12, and checks that changing
 * the signed text makes verification fail.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using PuntoVenta.Sunat;
using Xunit;

namespace PuntoVenta.Tests.Sunat;

public class XmlUblTests
{
    private const string Cbc = GeneradorXmlUbl.NsCbc, Cac = GeneradorXmlUbl.NsCac;

    /// <summary>
    /// Invoices (01) get client document type 6 with an 11-digit number, and other types get type 1
    /// with 8 digits. The trailing amounts add up as 20 + 5 + 3.60 + 1 = 29.60, where 3.60 is 18%
    /// of the taxed 20 and 1 is 2 bags at 0.50.
    /// </summary>
    internal static DocumentoCpe Documento(string tipo, string serie) => new(
        new EmisorCpe("20123456789", "BODEGA SAC", "BODEGA", "AV. LIMA 123", "150101",
            "LIMA", "LIMA", "LIMA", "", "0000"),
        tipo, serie, 15, new DateTime(2024, 3, 5, 14, 30, 0),
        tipo == "01" ? new ClienteCpe("6", "20131312955", "CLIENTE SAC") : new ClienteCpe("1", "12345678", "JUAN PEREZ"),
        [
            new LineaCpe(1, "P1", "ARROZ", "NIU", 2m, 11.80m, 10m, 20m, 3.60m, "10", 0),
            new LineaCpe(2, "P2", "LIBRO", "NIU", 1m, 5m, 5m, 5m, 0m, "20", 0),
            new LineaCpe(3, "B1", "BOLSA", "NIU", 2m, 0m, 0m, 0m, 0m, "10", 2)
        ],
        20m, 5m, 0m, 3.60m, 1m, 29.60m, 0.18m, 0.50m, "VEINTINUEVE CON 60/100 SOLES");

    /// <summary>
    /// Returns the text of the first descendant with that name in document order, and throws if
    /// there is none.
    /// </summary>
    private static string Valor(XmlNode padre, string ns, string nombre) =>
        ((XmlElement)padre).GetElementsByTagName(nombre, ns).Item(0)!.InnerText;

    [Theory]
    [InlineData("01", "F001")]
    [InlineData("03", "B001")]
    public void ElComprobanteLlevaSusTotales(string tipo, string serie)
    {
        var xml = GeneradorXmlUbl.Comprobante(Documento(tipo, serie));
        var raiz = xml.DocumentElement!;

        var total = raiz.GetElementsByTagName("LegalMonetaryTotal", Cac).Item(0)!;
        // 25.00 = 20 taxed + 5 exempt; the zero-priced bag line adds nothing.
        Assert.Equal("25.00", Valor(total, Cbc, "LineExtensionAmount"));
        Assert.Equal("29.60", Valor(total, Cbc, "PayableAmount"));
        // Single over the direct children picks the document-level TaxTotal and skips the per-line
        // ones. Its 4.60 is 3.60 plus the 1.00 bag tax.
        var impuestos = raiz.ChildNodes.OfType<XmlElement>().Single(e => e.LocalName == "TaxTotal");
        Assert.Equal("4.60", Valor(impuestos, Cbc, "TaxAmount"));
        Assert.Equal(3, raiz.GetElementsByTagName("InvoiceLine", Cac).Count);
        Assert.Equal(serie + "-15", Valor(raiz, Cbc, "ID"));
        Assert.Equal(tipo, Valor(raiz, Cbc, "InvoiceTypeCode"));
        // Solo la factura lleva la forma de pago.
        Assert.Equal(tipo == "01", raiz.GetElementsByTagName("PaymentTerms", Cac).Count == 1);
        // ICBPER de la línea de bolsas: 2 x 0.50.
        var bolsa = (XmlElement)raiz.GetElementsByTagName("InvoiceLine", Cac).Item(2)!;
        Assert.Equal("1.00", Valor(bolsa.GetElementsByTagName("TaxTotal", Cac).Item(0)!, Cbc, "TaxAmount"));
    }

    [Fact]
    public void LaFirmaSeVerificaYSeRompeAlCambiarElXml()
    {
        using var rsa = RSA.Create(2048);
        var pedido = new CertificateRequest("CN=20123456789", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var propio = pedido.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        // The certificate reaches the signer through the PKCS#12 loader, with its private key
        // included in the export.
        using var cert = FirmadorXml.CargarCertificado(propio.Export(X509ContentType.Pkcs12, "clave"), "clave");

        var firmado = FirmadorXml.Firmar(GeneradorXmlUbl.Comprobante(Documento("01", "F001")), cert);

        Assert.NotEqual("", firmado.Hash);
        Assert.True(FirmadorXml.Verificar(firmado.Xml));
        Assert.True(FirmadorXml.Verificar(firmado.Xml, cert));
        // Replacing 29.60 alters the signed content, so verification must fail.
        Assert.False(FirmadorXml.Verificar(firmado.Xml.Replace("29.60", "19.60")));
    }

    [Fact]
    public void NombresDeArchivo()
    {
        // A name is the taxpayer number, type, series and number joined by hyphens. The summary
        // form uses the date as yyyyMMdd followed by a sequence number.
        Assert.Equal("20123456789-01-F001-15", NombreArchivoSunat.Comprobante("20123456789", "01", "F001", 15));
        Assert.Equal("20123456789-RA-20240305-2", NombreArchivoSunat.Resumen("20123456789", "RA", new DateOnly(2024, 3, 5), 2));
        Assert.Equal("20123456789-01-F001-15.zip", NombreArchivoSunat.Zip(Documento("01", "F001").NombreArchivo));
        Assert.Equal("R-20123456789-01-F001-15.zip", NombreArchivoSunat.Cdr("20123456789-01-F001-15"));
        // A lowercase series, a 10-digit taxpayer number and number 0 are each rejected.
        Assert.Throws<ArgumentException>(() => NombreArchivoSunat.Comprobante("20123456789", "01", "f001", 15));
        Assert.Throws<ArgumentException>(() => NombreArchivoSunat.Comprobante("2012345678", "01", "F001", 15));
        Assert.Throws<ArgumentOutOfRangeException>(() => NombreArchivoSunat.Comprobante("20123456789", "01", "F001", 0));
    }
}
