/*
 * Loads a PKCS#12 certificate with its private key, signs a UBL invoice with an enveloped XMLDSig
 * signature, and checks such signatures. Firmar re-serializes the input through
 * GeneradorXmlUbl.ATexto and reloads it with whitespace preserved. It then signs the whole
 * document with RSA-SHA256 and appends the Signature under the first ext:ExtensionContent. It
 * returns the signed text together with the first DigestValue. Verificar reloads signed text and
 * checks its first Signature element.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace PuntoVenta.Sunat;

/// <summary>
/// Firma factura XML con <see cref="SignedXml"/> (XMLDSig enveloped).
/// Carga el .pfx SUNAT completo (clave incluida) y firma con SHA-256.
/// Emite InvalidOperationException si no hay clave RSA o el cert está vencido.
/// </summary>
public static class FirmadorXml
{
    public static X509Certificate2 CargarCertificado(string rutaPfx, string clave)
    {
        // EphemeralKeySet keeps the private key in memory instead of persisting it to a key store.
        return new X509Certificate2(
            rutaPfx,
            clave,
            X509KeyStorageFlags.EphemeralKeySet);
    }

    public static X509Certificate2 CargarCertificado(byte[] pfx, string clave)
    {
        return new X509Certificate2(pfx, clave, X509KeyStorageFlags.EphemeralKeySet);
    }

    public static XmlFirmado Firmar(XmlDocument documento, X509Certificate2 certificado)
    {
        // The RSA key is disposed when Firmar returns; a certificate without an RSA private key
        // yields null and stops here.
        using var rsa = certificado.GetRSAPrivateKey()
            ?? throw new InvalidOperationException(
                "El certificado no tiene clave privada RSA. Use el archivo .pfx completo.");

        // Rejects the certificate once the local clock passes its expiry, before any XML work is
        // done.
        if (DateTime.Now > certificado.NotAfter)
        {
            throw new InvalidOperationException(
                $"El certificado digital venció el {certificado.NotAfter:dd/MM/yyyy}. Renuévelo antes de emitir.");
        }

        // Clonar el documento preservando los espacios en blanco antes de firmar
        var textoXml = GeneradorXmlUbl.ATexto(documento);
        // Whitespace is preserved so the signed bytes match the returned text; reformatting after
        // signing would change the digest.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(textoXml);

        var extensionContent = (XmlElement?)doc
            .GetElementsByTagName("ExtensionContent", "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2")
            .Item(0);

        if (extensionContent == null)
        {
            throw new InvalidOperationException("El XML no tiene ext:ExtensionContent para la firma.");
        }

        var signed = new SignedXml(doc) { SigningKey = rsa };
        signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigCanonicalizationUrl;
        signed.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;

        // An empty Uri references the whole document, and the enveloped transform drops the
        // Signature from the digest input, so placing it inside ExtensionContent afterwards keeps
        // the digest valid.
        var reference = new Reference
        {
            Uri = "",
            DigestMethod = SignedXml.XmlDsigSHA256Url
        };
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        signed.AddReference(reference);

        var keyInfo = new KeyInfo();
        keyInfo.AddClause(new KeyInfoX509Data(certificado));
        signed.KeyInfo = keyInfo;
        signed.Signature.Id = GeneradorXmlUbl.IdFirma;

        signed.ComputeSignature();

        // GetXml builds the element outside doc, so it must be imported before it can be appended.
        var signatureNode = extensionContent.OwnerDocument!.ImportNode(signed.GetXml(), true);
        extensionContent.AppendChild(signatureNode);

        var digestNode = doc
            .GetElementsByTagName("DigestValue", SignedXml.XmlDsigNamespaceUrl)
            .Item(0) as XmlElement;

        // Empty string when no DigestValue element is found.
        var digestValue = digestNode?.InnerText ?? string.Empty;
        return new XmlFirmado(GeneradorXmlUbl.ATexto(doc), digestValue);
    }

    public static bool Verificar(string xmlFirmado, X509Certificate2? certificadoEsperado = null)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(xmlFirmado);

        // A document with no Signature returns false instead of throwing.
        if (doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).Item(0) is not XmlElement nodo)
        {
            return false;
        }

        var signed = new SignedXml(doc);
        signed.LoadXml(nodo);

        // With an expected certificate only the cryptographic signature is checked against its
        // key, without chain validation; otherwise the key from KeyInfo is used.
        return certificadoEsperado != null
            ? signed.CheckSignature(certificadoEsperado, verifySignatureOnly: true)
            : signed.CheckSignature();
    }
}
