using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Formats.Asn1;
using XmlSigner.Models;

namespace XmlSigner.Services
{
    /// <summary>
    /// SignedXml wrapper that falls back to searching the signature's DataObject
    /// content so that "#xades-signed-props-N" URIs resolve to elements embedded
    /// inside our manually-created Signature element.
    /// </summary>
    internal sealed class XadesSignedXml : SignedXml
    {
        // Signing and validation both create this class, so ECDSA-SHA256 is known to either.
        static XadesSignedXml() =>
            CryptoConfig.AddAlgorithm(typeof(EcdsaSha256SignatureDescription), EcdsaSha256SignatureDescription.Url);

        public XadesSignedXml(XmlDocument doc) : base(doc) { }

        /// <summary>
        /// SignedXml calls this to resolve "#id" reference URIs; the base lookup misses elements
        /// that exist only in the signature's DataObject before the signature is attached to a
        /// document.
        /// </summary>
        public override XmlElement? GetIdElement(XmlDocument? document, string idValue)
        {
            // 1. Try the containing document first (normal path — no-op if nothing found)
            XmlElement? found = document != null ? base.GetIdElement(document, idValue) : null;
            // Elements found in the document win over those in the object list.
            if (found != null) return found;

            // 2. Walk DataObject content (handles QualifyingProperties inside a DataObject)
            foreach (DataObject obj in Signature.ObjectList)
            {
                if (obj.Data == null) continue;
                foreach (XmlNode node in obj.Data)
                {
                    if (node is not XmlElement el) continue;
                    var match = FindById(el, idValue);
                    if (match != null) return match;
                }
            }

            return null;
        }

        private static XmlElement? FindById(XmlElement root, string id)
        {
            // Matches only an attribute named exactly "Id", depth-first, returning the first hit.
            if (root.GetAttribute("Id") == id) return root;
            foreach (XmlNode child in root.ChildNodes)
            {
                if (child is not XmlElement childEl) continue;
                var found = FindById(childEl, id);
                if (found != null) return found;
            }
            return null;
        }
    }

    /// <summary>
    /// Signs an XML file using XMLDSig (SHA-256 + Exclusive C14N) with the certificate
    /// selected from the smart card.  Optionally applies an XAdES enveloped signature
    /// and an RFC 3161 timestamp embedded as xades:SignatureTimeStamp.
    /// </summary>
    public class XmlSigningService
    {
        // ── Signature constants ───────────────────────────────────────────────

        private const string XadesNs         = "http://uri.etsi.org/01903/v1.3.2#";
        private const string SignedPropsType = "http://uri.etsi.org/01903#SignedProperties";


        // ── Entry point ───────────────────────────────────────────────────────

        public async Task SignXmlFile(
            string inputPath,
            string outputPath,
            X509Certificate2 certificate,
            bool useXades = false,
            TsaProfile? tsaProfile = null)
        {
            var xmlDoc = new XmlDocument { PreserveWhitespace = true };
            xmlDoc.Load(inputPath);

            if (xmlDoc.DocumentElement == null)
                throw new InvalidOperationException("XML datoteka je prazna ili nema korijenski element.");

            // Each signature gets a unique ID to avoid XMLDSig Id uniqueness violations
            int sigIndex  = CountExistingSignatures(xmlDoc) + 1;
            string sigId  = $"Signature-{sigIndex}";
            string propsId = $"xades-signed-props-{sigIndex}";

            // Clone the document for signing; existing ds:Signature elements stay in it, so the
            // new signature covers them and the enveloped transform removes only its own.
            var signingDoc = CreateSigningDocument(xmlDoc);
            var signedXml  = new XadesSignedXml(signingDoc);
            signedXml.Signature.Id    = sigId;

            // Chosen before SignatureMethod because the algorithm URI must match the key type; RSA
            // takes precedence when both exist.
            var privateKey = GetPrivateKey(certificate);
            signedXml.SigningKey      = privateKey;

            // Exclusive C14N (xml-exc-c14n#) — industry standard, handles namespace propagation
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            signedXml.SignedInfo.SignatureMethod        =
                privateKey is RSA
                    ? SignedXml.XmlDsigRSASHA256Url
                    : EcdsaSha256SignatureDescription.Url;

            // Reference 1 — enveloped signature transform + exclusive C14N, SHA-256 digest
            var reference = new Reference { Uri = "", DigestMethod = SignedXml.XmlDsigSHA256Url };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(reference);

            if (useXades)
            {
                // Build the QualifyingProperties element and embed it as
                // <Object><QualifyingProperties Target="#sig"/></Object>,
                // which our GetIdElement override resolves via the ObjectList.
                var qualProps = BuildQualifyingProperties(signingDoc, certificate, sigId, propsId);

                var fragment = signingDoc.CreateDocumentFragment();
                fragment.AppendChild(qualProps);

                var dataObject  = new DataObject { Data = fragment.ChildNodes };
                signedXml.AddObject(dataObject);

                // Reference 2 — covers the XAdES SignedProperties element
                var propsRef = new Reference
                {
                    Uri            = "#" + propsId,
                    Type           = SignedPropsType,
                    DigestMethod   = SignedXml.XmlDsigSHA256Url
                };
                propsRef.AddTransform(new XmlDsigExcC14NTransform());
                signedXml.AddReference(propsRef);
            }

            // Embed the signing certificate in KeyInfo before computing the signature
            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.KeyInfo = keyInfo;

            // The KeyInfo is not referenced, so the embedded certificate itself is not covered by
            // the signature.
            signedXml.ComputeSignature();

            // Append the signature to the original document
            var sigNode = xmlDoc.ImportNode(signedXml.GetXml(), deep: true);
            xmlDoc.DocumentElement!.AppendChild(sigNode);

            // Optionally embed an RFC 3161 timestamp
            if (useXades && tsaProfile != null)
                await AddTimestamp(xmlDoc, tsaProfile);

            xmlDoc.Save(outputPath);
        }

        // ── Signing document preparation ──────────────────────────────────────

        private static int CountExistingSignatures(XmlDocument doc)
        {
            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            // Counts every ds:Signature anywhere in the document, nested ones included.
            return doc.SelectNodes("//ds:Signature", nsmgr)?.Count ?? 0;
        }

        /// <summary>
        /// Returns a copy of the document, existing ds:Signature elements included, to sign on.
        /// </summary>
        private static XmlDocument CreateSigningDocument(XmlDocument original)
        {
            using var ms = new MemoryStream();
            // Round-tripping through a stream gives an independent copy; with PreserveWhitespace
            // on both sides, whitespace survives and digests stay consistent.
            original.Save(ms);
            ms.Position = 0;

            var clone = new XmlDocument { PreserveWhitespace = true };
            clone.Load(ms);

            return clone;
        }

        // ── XAdES SignedProperties ────────────────────────────────────────────

        private static XmlElement BuildQualifyingProperties(
            XmlDocument doc,
            X509Certificate2 cert,
            string signatureId,
            string signedPropsId)
        {
            var qp = doc.CreateElement("xades", "QualifyingProperties", XadesNs);
            // Explicit xmlns declarations keep both prefixes declared on this element, so the
            // exclusive C14N of SignedProperties sees them consistently.
            qp.SetAttribute("xmlns:xades", XadesNs);
            qp.SetAttribute("xmlns:ds",    "http://www.w3.org/2000/09/xmldsig#");
            qp.SetAttribute("Target",      "#" + signatureId);

            var signedProps = doc.CreateElement("xades", "SignedProperties", XadesNs);
            signedProps.SetAttribute("Id", signedPropsId);

            var signedSigProps = doc.CreateElement("xades", "SignedSignatureProperties", XadesNs);

            var signingTime = doc.CreateElement("xades", "SigningTime", XadesNs);
            // Seconds precision in UTC with a literal Z, e.g. 2024-03-05T14:07:09Z.
            signingTime.InnerText = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            signedSigProps.AppendChild(signingTime);

            var signingCert = doc.CreateElement("xades", "SigningCertificate", XadesNs);
            var certElem    = doc.CreateElement("xades", "Cert", XadesNs);
            var certDigest  = doc.CreateElement("xades", "CertDigest", XadesNs);

            var dm = doc.CreateElement("ds", "DigestMethod", "http://www.w3.org/2000/09/xmldsig#");
            dm.SetAttribute("Algorithm", SignedXml.XmlDsigSHA256Url);
            var dv = doc.CreateElement("ds", "DigestValue", "http://www.w3.org/2000/09/xmldsig#");
            // CertDigest is the SHA-256 of the DER certificate bytes, Base64 encoded.
            dv.InnerText = Convert.ToBase64String(SHA256.HashData(cert.RawData));
            certDigest.AppendChild(dm);
            certDigest.AppendChild(dv);

            var issuerSerial = doc.CreateElement("xades", "IssuerSerial", XadesNs);
            var xin = doc.CreateElement("ds", "X509IssuerName", "http://www.w3.org/2000/09/xmldsig#");
            xin.InnerText = cert.IssuerName.Name;
            var xsn = doc.CreateElement("ds", "X509SerialNumber", "http://www.w3.org/2000/09/xmldsig#");
            // The leading "0" keeps HexNumber parsing non-negative when the first hex digit is 8
            // or higher; "8A" alone would parse as -118, "08A" gives 138.
            xsn.InnerText = BigInteger.Parse("0" + cert.SerialNumber, NumberStyles.HexNumber).ToString();
            issuerSerial.AppendChild(xin);
            issuerSerial.AppendChild(xsn);

            certElem.AppendChild(certDigest);
            certElem.AppendChild(issuerSerial);
            signingCert.AppendChild(certElem);
            signedSigProps.AppendChild(signingCert);
            signedProps.AppendChild(signedSigProps);
            qp.AppendChild(signedProps);

            return qp;
        }

        // ── RFC 3161 Timestamp ────────────────────────────────────────────────

        private static async Task AddTimestamp(XmlDocument xmlDoc, TsaProfile tsa)
        {
            var nsm = new XmlNamespaceManager(xmlDoc.NameTable);
            nsm.AddNamespace("ds",    "http://www.w3.org/2000/09/xmldsig#");
            nsm.AddNamespace("xades", XadesNs);

            var sigValueNodes = xmlDoc.SelectNodes("//ds:Signature/ds:SignatureValue", nsm);
            if (sigValueNodes == null || sigValueNodes.Count == 0)
                throw new InvalidOperationException("Element SignatureValue nije pronađen.");

            // Takes the last SignatureValue in document order, which is the one just appended to
            // the root element.
            var sigValueNode = sigValueNodes[sigValueNodes.Count - 1]!;
            // The imprint covers the ds:SignatureValue element in the declared inclusive C14N.
            var c14n = new XmlDsigC14NTransform();
            c14n.LoadInput(sigValueNode.SelectNodes(
                "descendant-or-self::node()|descendant-or-self::*/@*|descendant-or-self::*/namespace::*")!);
            byte[] sigBytes    = ((MemoryStream)c14n.GetOutput(typeof(Stream))).ToArray();
            byte[] tsaRequest  = BuildTimestampRequest(sigBytes);
            byte[] tsaToken    = await FetchTimestampToken(tsa, tsaRequest);

            var qpNodes = xmlDoc.SelectNodes("//ds:Signature/ds:Object/xades:QualifyingProperties", nsm);
            if (qpNodes == null || qpNodes.Count == 0)
                throw new InvalidOperationException("QualifyingProperties nije pronađen.");

            // The last QualifyingProperties, matching the signature just added.
            var qp = qpNodes[qpNodes.Count - 1]!;

            var unsignedProps = (XmlElement?)qp.SelectSingleNode("xades:UnsignedProperties", nsm)
                               ?? AppendNewElement(xmlDoc, "xades", "UnsignedProperties", XadesNs, qp);

            var unsignedSigProps = (XmlElement?)unsignedProps.SelectSingleNode(
                                       "xades:UnsignedSignatureProperties", nsm)
                                   ?? AppendNewElement(xmlDoc, "xades", "UnsignedSignatureProperties",
                                                       XadesNs, unsignedProps);

            var sigTs = xmlDoc.CreateElement("xades", "SignatureTimeStamp", XadesNs);

            var canonMethod = xmlDoc.CreateElement("ds", "CanonicalizationMethod",
                                                   "http://www.w3.org/2000/09/xmldsig#");
            // Inclusive C14N, as used for the message imprint of the SignatureValue element.
            canonMethod.SetAttribute("Algorithm", "http://www.w3.org/TR/2001/REC-xml-c14n-20010315");
            sigTs.AppendChild(canonMethod);

            var encTs = xmlDoc.CreateElement("xades", "EncapsulatedTimeStamp", XadesNs);
            encTs.InnerText = Convert.ToBase64String(tsaToken);
            sigTs.AppendChild(encTs);

            unsignedSigProps.AppendChild(sigTs);
        }

        // ── TSA helpers ───────────────────────────────────────────────────────

        private static XmlElement AppendNewElement(XmlDocument doc, string prefix, string localName,
                                                   string ns, XmlNode parent)
        {
            var el = doc.CreateElement(prefix, localName, ns);
            parent.AppendChild(el);
            return el;
        }

        private static byte[] BuildTimestampRequest(byte[] dataToHash)
        {
            // The imprint is the SHA-256 of the canonical SignatureValue element.
            byte[] hash = SHA256.HashData(dataToHash);

            // TimeStampReq ::= SEQUENCE {
            //   version          INTEGER { v1(1) },
            //   messageImprint   MessageImprint,
            //   certReq          BOOLEAN
            // }
            // MessageImprint ::= SEQUENCE { AlgorithmIdentifier, OCTET STRING }
            var writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
            {
                // version
                writer.WriteInteger(1);

                // messageImprint
                using (writer.PushSequence())
                {
                    using (writer.PushSequence())        // AlgorithmIdentifier
                    {
                        // The AlgorithmIdentifier carries an explicit NULL parameter after the
                        // SHA-256 OID.
                        writer.WriteObjectIdentifier("2.16.840.1.101.3.4.2.1"); // SHA-256
                        writer.WriteNull();
                    }
                    writer.WriteOctetString(hash);
                }

                // certReq = TRUE (request TSA cert in response)
                writer.WriteBoolean(true);
            }

            return writer.Encode();
        }

        private static async Task<byte[]> FetchTimestampToken(TsaProfile tsa, byte[] requestBytes)
        {
            // A new client per call, with a 30-second limit on the whole request.
            using var http = new HttpClient { Timeout = System.TimeSpan.FromSeconds(30) };

            // Basic auth is sent only when a username is set; a null password becomes an empty
            // string after the colon.
            if (!string.IsNullOrEmpty(tsa.Username))
            {
                string credentials = Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(tsa.Username + ":" + tsa.Password));
                http.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", credentials);
            }

            var content = new ByteArrayContent(requestBytes);
            content.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("application/timestamp-query");

            http.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/timestamp-reply"));

            var response = await http.PostAsync(tsa.Url, content);
            response.EnsureSuccessStatusCode();

            byte[] responseBytes = await response.Content.ReadAsByteArrayAsync();
            return ExtractTimestampToken(responseBytes);
        }

        private static byte[] ExtractTimestampToken(byte[] tsaResponse)
        {
            // TimeStampResp ::= SEQUENCE { status PKIStatusInfo, timeStampToken TimeStampToken OPTIONAL }
            // We don't need to fully decode; we check the status integer (first element).
            var outerReader = new AsnReader(tsaResponse, AsnEncodingRules.DER)
                                  .ReadSequence();

            var statusSeq  = outerReader.ReadSequence();
            // If the status cannot be read as an integer it stays 0 and is treated as granted.
            statusSeq.TryReadInt32(out int status);
            // Statuses 0 (granted) and 1 (granted with modifications) are accepted; anything
            // higher throws.
            if (status > 1)
                throw new System.InvalidOperationException(
                    $"TSA vratio status greške {status}. Provjeri URL i kredencijale.");

            // timeStampToken is the second element — the full DER-encoded CMS blob
            return outerReader.ReadEncodedValue().ToArray();
        }

        // ── Key selection (RSA + ECDSA) ───────────────────────────────────────

        /// <summary>
        /// Returns the certificate's private key as <see cref="AsymmetricAlgorithm"/>,
        /// trying RSA first and falling back to ECDSA.  Throws if neither is available.
        /// </summary>
        private static AsymmetricAlgorithm GetPrivateKey(X509Certificate2 certificate)
        {
            AsymmetricAlgorithm? key = certificate.GetRSAPrivateKey();
            key ??= certificate.GetECDsaPrivateKey();

            if (key == null)
                throw new InvalidOperationException(
                    "Certifikat nema dostupan privatni ključ (RSA ili ECDSA). " +
                    "Provjerite da je pametna kartica ili token priključen.");

            return key;
        }
    }
}
