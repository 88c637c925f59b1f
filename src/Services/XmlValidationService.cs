/*
 * Loads an XML file, finds every ds:Signature element and builds one SignatureValidationDetail per
 * signature, which are then wrapped in a ValidationResultItem. For each signature, a separate copy
 * of the document is made by saving and reloading it, and every signature after the current one in
 * document order is removed from that copy before SignedXml checks it. The certificate used is the
 * first one found in KeyInfo X509Data, and its chain is built without revocation lookups. XAdES
 * level and timestamp details are read from the original signature element, and the RFC 3161 token
 * is walked by hand with AsnReader. Failures come back as error text in the result objects instead
 * of being thrown.
 */
using System.Collections;
using System.Formats.Asn1;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using XmlSigner.Models;

namespace XmlSigner.Services;

/// <summary>
/// Validira digitalne potpise unutar XML dokumenata (XMLDSig i XAdES).
/// Svaki potpis se validira na kopiji dokumenta bez potpisa dodanih nakon njega.
/// </summary>
public class XmlValidationService
{
    // ── Javni API ────────────────────────────────────────────────────

    public ValidationResultItem Validate(string filePath)
    {
        try
        {
            // Whitespace must be preserved, because dropping whitespace nodes changes the
            // canonicalized bytes and digests would no longer match.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(filePath);

            var nsm = new XmlNamespaceManager(doc.NameTable);
            nsm.AddNamespace("ds",    "http://www.w3.org/2000/09/xmldsig#");
            nsm.AddNamespace("xades", "http://uri.etsi.org/01903/v1.3.2#");

            // Matches signatures anywhere in the tree, in document order. The 1-based position
            // passed on relies on the reloaded clone listing them in the same order.
            var signatureNodes = doc.SelectNodes("//ds:Signature", nsm);
            // A file with no signature is reported as an error result with count 0, not thrown.
            if (signatureNodes == null || signatureNodes.Count == 0)
            {
                return new ValidationResultItem
                {
                    IsAllSignaturesValid = false,
                    SignatureCount       = 0,
                    Error                = "XML dokument ne sadrži digitalni potpis (element ds:Signature nije pronađen)."
                };
            }

            var details = new List<SignatureValidationDetail>();

            for (int i = 0; i < signatureNodes.Count; i++)
            {
                if (signatureNodes[i] is XmlElement sigElement)
                    details.Add(ValidateSingleSignature(doc, sigElement, nsm, i + 1));
            }

            // The Count check is needed because All returns true on an empty list. Only the
            // cryptographic result counts here; trust, expiry and revocation do not affect this
            // flag.
            bool allValid = details.Count > 0 && details.All(d => d.IsSignatureValid);

            return new ValidationResultItem
            {
                IsAllSignaturesValid = allValid,
                SignatureCount       = details.Count,
                Signatures           = details.AsReadOnly()
            };
        }
        catch (Exception ex)
        {
            // Catches load and parse failures of the file itself. Per-signature failures are
            // already caught inside ValidateSingleSignature.
            return new ValidationResultItem
            {
                IsAllSignaturesValid = false,
                SignatureCount       = 0,
                Error                = $"Greška pri učitavanju XML datoteke: {ex.Message}"
            };
        }
    }

    // ── Privatne metode ──────────────────────────────────────────────

    private static SignatureValidationDetail ValidateSingleSignature(
        XmlDocument xmlDoc,
        XmlElement signatureElement,
        XmlNamespaceManager nsm,
        int index)
    {
        try
        {
            // Example: for signature 2 of 3, the clone keeps signatures 1 and 2 and has signature
            // 3 removed.
            var (isolatedDoc, isolatedSigElement) = CreateIsolatedDocument(xmlDoc, index);

            var signedXml = new XadesSignedXml(isolatedDoc);
            // The signature element is loaded from the clone, so references are resolved against
            // the clone and not against the full document.
            signedXml.LoadXml(isolatedSigElement);

            X509Certificate2? cert = ExtractCertificate(signedXml);

            // Reads from the original element, which is fine because it only looks inside that
            // signature's own subtree.
            var (sigType, signingTime, hasCertRef,
                 hasTimestamp, tsaTime, tsaSigner, tsaCert) = DetectXadesLevel(signatureElement, nsm);

            // Only the first Reference's digest method is reported, so other references with a
            // different digest are not shown.
            string? sigAlgUrl = signedXml.SignedInfo?.SignatureMethod;
            string? digestUrl = null;
            var refs = signedXml.SignedInfo?.References;
            if (refs != null && refs.Count > 0 &&
                refs[0] is System.Security.Cryptography.Xml.Reference firstRef)
                digestUrl = firstRef.DigestMethod;

            bool isTrusted = false;
            string? chainStatus = null;
            if (cert != null)
                (isTrusted, chainStatus) = ValidateCertificateChain(cert);

            // Matematička verifikacija potpisa
            bool cryptoValid;
            string? cryptoError = null;
            try
            {
                // With a certificate, verifySignatureOnly checks the signature value and
                // references but skips certificate checks; trust is judged separately by
                // ValidateCertificateChain. Without one, CheckSignature() uses the key found in
                // KeyInfo.
                cryptoValid = cert != null
                    ? signedXml.CheckSignature(cert, verifySignatureOnly: true)
                    : signedXml.CheckSignature();
            }
            catch (Exception cryptoEx)
            {
                cryptoValid = false;
                cryptoError = $"Greška pri kriptografskoj provjeri: {cryptoEx.Message}";
            }

            return new SignatureValidationDetail
            {
                Index                   = index,
                IsSignatureValid        = cryptoValid,
                Error                   = cryptoError ?? (cryptoValid ? null : "Matematička provjera potpisa nije uspjela — dokument je možda izmijenjen."),
                SignerSubject           = cert?.Subject,
                SignerIssuer            = cert?.IssuerName.Name,
                CertNotBefore           = cert?.NotBefore,
                CertNotAfter            = cert?.NotAfter,
                CertThumbprint          = cert?.Thumbprint,
                IsCertExpired           = cert != null && cert.NotAfter < DateTime.Now,
                IsCertTrusted           = isTrusted,
                CertChainStatusDetails  = chainStatus,
                EmbeddedCertificate     = cert,
                SignatureAlgorithm      = sigAlgUrl,
                DigestAlgorithm         = digestUrl,
                SignatureType           = sigType,
                XadesSigningTime        = signingTime,
                HasSigningCertificate   = hasCertRef,
                HasTimestamp            = hasTimestamp,
                TimestampTime           = tsaTime,
                TimestampSignerSubject  = tsaSigner,
                TimestampCertificate    = tsaCert
            };
        }
        catch (Exception ex)
        {
            // Fallback detail has only Index and Error set, so all certificate and XAdES fields
            // keep their defaults.
            return new SignatureValidationDetail
            {
                Index            = index,
                IsSignatureValid = false,
                Error            = $"Greška pri obradi potpisa #{index}: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Kreira klon dokumenta kakav je bio pri potpisivanju: bez potpisa koji slijede traženi.
    /// </summary>
    private static (XmlDocument isolatedDoc, XmlElement sigElement) CreateIsolatedDocument(
        XmlDocument xmlDoc, int index)
    {
        // Saving and reloading gives a copy that is independent of the original, so nodes removed
        // here do not affect later iterations that reuse xmlDoc.
        using var ms = new MemoryStream();
        xmlDoc.Save(ms);
        var clonedBytes = ms.ToArray();

        var clonedDoc = new XmlDocument { PreserveWhitespace = true };
        clonedDoc.Load(new MemoryStream(clonedBytes));

        var cloneNsm = new XmlNamespaceManager(clonedDoc.NameTable);
        cloneNsm.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");

        var cloneSigNodes = clonedDoc.SelectNodes("//ds:Signature", cloneNsm);
        if (cloneSigNodes == null || cloneSigNodes.Count == 0)
            throw new InvalidOperationException($"Potpis #{index} nije pronađen u izoliranom dokumentu.");

        XmlElement? cloneSigElement = null;
        var toRemove = new List<XmlNode>();

        // Signatures before the target stay in place, and only those after it are collected. They
        // are removed after the loop so the tree is not changed while the node list is still being
        // read.
        for (int k = 0; k < cloneSigNodes.Count; k++)
        {
            if (k == index - 1)
                cloneSigElement = cloneSigNodes[k] as XmlElement;
            else if (k > index - 1 && cloneSigNodes[k] != null)
                toRemove.Add(cloneSigNodes[k]!);
        }

        foreach (var node in toRemove)
            node.ParentNode?.RemoveChild(node);

        // When the clone has fewer signatures than index, or the node is not an element, this
        // throws, and ValidateSingleSignature turns it into an error detail.
        return cloneSigElement != null
            ? (clonedDoc, cloneSigElement)
            : throw new InvalidOperationException($"Potpis #{index} nije XmlElement.");
    }

    private static (string sigType, string? signingTime, bool hasCertRef,
                    bool hasTimestamp, string? tsaTime, string? tsaSigner, X509Certificate2? tsaCert) DetectXadesLevel(
        XmlElement signatureElement, XmlNamespaceManager nsm)
    {
        // QualifyingProperties must be a direct child of a ds:Object that is itself a direct child
        // of the signature. Without it, the signature is treated as plain XMLDSig.
        var qpNode = signatureElement.SelectSingleNode(
            "ds:Object/xades:QualifyingProperties", nsm);

        if (qpNode == null)
            return ("XMLDSig", null, false, false, null, null, null);

        // SigningTime is kept as raw trimmed text and is not parsed.
        string? signingTime = qpNode.SelectSingleNode(
            "xades:SignedProperties/xades:SignedSignatureProperties/xades:SigningTime", nsm)
            ?.InnerText?.Trim();

        bool hasCertRef = qpNode.SelectSingleNode(
            "xades:SignedProperties/xades:SignedSignatureProperties/xades:SigningCertificate", nsm) != null;

        var tsNode = qpNode.SelectSingleNode(
            "xades:UnsignedProperties/xades:UnsignedSignatureProperties/xades:SignatureTimeStamp", nsm);

        string? tsaTime   = null;
        string? tsaSigner = null;
        X509Certificate2? tsaCert = null;

        if (tsNode != null)
        {
            // The second query matches EncapsulatedTimeStamp in any namespace by its local name.
            var encTsElement = tsNode.SelectSingleNode("xades:EncapsulatedTimeStamp", nsm)
                            ?? tsNode.SelectSingleNode("*[local-name()='EncapsulatedTimeStamp']");

            var encTsText = encTsElement?.InnerText;
            if (encTsText != null && encTsText.Length > 0)
            {
                try
                {
                    // A bad base64 string is caught here, which leaves the TSA fields null.
                    var tokenBytes = Convert.FromBase64String(encTsText.Trim());
                    (tsaTime, tsaSigner, tsaCert) = ExtractTimestampInfo(tokenBytes);
                }
                catch { /* ignoriraj greške pri ekstrakciji */ }
            }
        }

        // XAdES-T depends only on a SignatureTimeStamp being present, even if its token could not
        // be parsed. Any other QualifyingProperties gives XAdES-BES, even without
        // SigningCertificate.
        return tsNode != null
            ? ("XAdES-T", signingTime, hasCertRef, true, tsaTime, tsaSigner, tsaCert)
            : ("XAdES-BES", signingTime, hasCertRef, false, null, null, null);
    }

    /// <summary>
    /// Parsira RFC 3161 TimeStampToken (CMS SignedData) za ekstrakciju TSA vremena i certifikata.
    /// </summary>
    private static (string? tsaTime, string? tsaSigner, X509Certificate2? tsaCert)
        ExtractTimestampInfo(byte[] der)
    {
        string? tsaTime   = null;
        string? tsaSigner = null;
        X509Certificate2? tsaCert = null;

        try
        {
            // BER rules also accept DER input. The path read is ContentInfo, then explicit [0],
            // then SignedData.
            var r = new AsnReader(der, AsnEncodingRules.BER);
            var outer = r.ReadSequence();              // ContentInfo
            outer.ReadObjectIdentifier();              // id-signedData OID

            var content    = outer.ReadSequence(
                new Asn1Tag(TagClass.ContextSpecific, 0, true));    // [0] EXPLICIT
            var signedData = content.ReadSequence();   // SignedData SEQUENCE

            signedData.ReadInteger();                  // version
            signedData.ReadSetOf();                    // digestAlgorithms SET OF

            // encapContentInfo SEQUENCE { eContentType OID, eContent [0] OCTET STRING }
            var encapContent = signedData.ReadSequence();
            encapContent.ReadObjectIdentifier();                    // eContentType OID
            // eContent is read as an explicit [0] wrapper holding the OCTET STRING with the
            // TSTInfo bytes.
            var eContentWrapper = encapContent.ReadSequence(
                new Asn1Tag(TagClass.ContextSpecific, 0, true));    // [0] EXPLICIT
            var tstInfoData = eContentWrapper.ReadOctetString();    // TSTInfo bytes

            // TSTInfo SEQUENCE { version, policy OID, messageImprint, serialNumber, genTime, ... }
            try
            {
                // Has its own try so a TSTInfo failure still lets certificate extraction run. The
                // 'UTC' suffix is a literal; the time is not converted.
                var tstInfoReader = new AsnReader(tstInfoData, AsnEncodingRules.BER);
                var tstInfo = tstInfoReader.ReadSequence();
                tstInfo.ReadInteger();               // version
                tstInfo.ReadObjectIdentifier();      // policy OID
                tstInfo.ReadSequence();              // messageImprint
                tstInfo.ReadInteger();               // serialNumber
                var genTime = tstInfo.ReadGeneralizedTime();
                tsaTime = genTime.ToString("yyyy-MM-dd HH:mm:ss 'UTC'");
            }
            catch { /* TSTInfo parsing optional */ }

            // [0] IMPLICIT SET OF Certificate
            if (signedData.HasData)
            {
                // The certificates field is optional in SignedData, so the tag is peeked first. If
                // it is not a constructed [0], no certificate is read.
                var certsTag = signedData.PeekTag();
                if (certsTag.TagClass == TagClass.ContextSpecific &&
                    certsTag.TagValue == 0 && certsTag.IsConstructed)
                {
                    try
                    {
                        var certSetTag = new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true);
                        var certsReader = signedData.ReadSetOf(certSetTag);
                        if (certsReader.HasData)
                        {
                            // Only the first certificate in the set is used. It is not matched
                            // against SignerInfos, so it is whichever certificate the token lists
                            // first.
                            var certEncoded = certsReader.ReadEncodedValue();
                            tsaCert   = new X509Certificate2(certEncoded.ToArray());
                            tsaSigner = tsaCert.Subject;
                        }
                    }
                    catch { /* certificate extraction optional */ }
                }
            }
        }
        catch { /* ASN.1 parsing optional — token structure may vary */ }

        // If an outer step fails, whatever fields were filled before it are still returned.
        return (tsaTime, tsaSigner, tsaCert);
    }

    private static (bool isTrusted, string? statusDetails) ValidateCertificateChain(X509Certificate2 cert)
    {
        using var chain = new X509Chain();
        // No CRL or OCSP lookups are made, so RevocationFlag has no effect under NoCheck.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
        // Checks at the current time, so an expired certificate fails the chain even if the
        // signature was made while it was valid.
        chain.ChainPolicy.VerificationTime = DateTime.Now;

        try
        {
            bool isValid = chain.Build(cert);
            string? details = isValid ? null : string.Join("; ",
                chain.ChainStatus.Select(s => s.StatusInformation.Trim())
                                  .Where(s => !string.IsNullOrEmpty(s)));
            // When Build fails but no status carries text, a generic message is returned instead.
            return (isValid, isValid ? null : (string.IsNullOrEmpty(details) ? "Lančana validacija neuspješna." : details));
        }
        catch (Exception ex)
        {
            return (false, "Greška pri provjeri lanca povjerenja: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the first certificate found across all X509Data clauses. It is not matched against
    /// issuer-serial or subject entries.
    /// </summary>
    private static X509Certificate2? ExtractCertificate(SignedXml signedXml)
    {
        if (signedXml.KeyInfo == null) return null;

        foreach (KeyInfoClause clause in signedXml.KeyInfo)
        {
            if (clause is KeyInfoX509Data x509Data)
            {
                foreach (object? certObj in x509Data.Certificates ?? new ArrayList())
                {
                    if (certObj is X509Certificate2 x509Cert) return x509Cert;
                    // A plain X509Certificate is turned into an X509Certificate2 by exporting its
                    // DER bytes.
                    if (certObj is X509Certificate raw)
                        return new X509Certificate2(raw.Export(X509ContentType.Cert));
                }
            }
        }
        return null;
    }
}
