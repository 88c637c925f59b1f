/*
 * Covers XAdES-T in three cases: signing through a TsaServer on a free loopback port and checking
 * the embedded token, a hand-added SignatureTimeStamp with no token, and a TSA URL with no
 * listener, which must abort signing.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Xml;
using TsaStub;
using XmlSigner.Models;
using XmlSigner.Services;

namespace XmlSigner.Tests;

public class TimestampTests : IDisposable
{
    private readonly TestFiles _files = new();
    private readonly XmlSigningService _signer = new();

    private const string DsNs = "http://www.w3.org/2000/09/xmldsig#";
    private const string XadesNs = "http://uri.etsi.org/01903/v1.3.2#";

    public void Dispose() => _files.Dispose();

    [Fact]
    public async Task XadesTSignatureCarriesTheStandInTsaTimestamp()
    {
        string url = $"http://127.0.0.1:{TestFiles.FreeLoopbackPort()}/";
        var tsa = new TsaServer(url);
        tsa.Start();
        var output = _files.PathOf("xades-t.xml");
        try
        {
            await _signer.SignXmlFile(_files.Input, output, TestFiles.RsaCertificate(), useXades: true,
                                      new TsaProfile { Name = "Lokalni", Url = url });
        }
        finally { tsa.Stop(); }

        var sig = Assert.Single(new XmlValidationService().Validate(output).Signatures);

        Assert.True(sig.IsSignatureValid, sig.Error);
        Assert.Equal("XAdES-T", sig.SignatureType);
        Assert.True(sig.HasTimestamp);
        Assert.NotNull(sig.TimestampTime);
        Assert.Equal(tsa.Certificate.Subject, sig.TimestampSignerSubject);
        // The stub makes its certificate when it is constructed, so a matching subject and
        // thumbprint show that the token came from this server.
        Assert.Equal(tsa.Certificate.Thumbprint, sig.TimestampCertificate?.Thumbprint);

        // The imprint is the SHA-256 of the inclusive-C14N ds:SignatureValue element.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.Load(output);
        var sigValue = doc.GetElementsByTagName("SignatureValue", DsNs)[0]!.InnerText;
        var token = doc.GetElementsByTagName("EncapsulatedTimeStamp", XadesNs)[0]!.InnerText;
        var cms = new SignedCms();
        cms.Decode(Convert.FromBase64String(token));
        Assert.True(Rfc3161TimestampTokenInfo.TryDecode(cms.ContentInfo.Content, out var info, out _));
        // The expected bytes are built by hand as the canonical form of an unprefixed
        // SignatureValue with no attributes, declaring the ds namespace as the default and holding
        // the base64 text unchanged.
        var canonical = $"<SignatureValue xmlns=\"{DsNs}\">{sigValue}</SignatureValue>";
        Assert.Equal(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)), info!.GetMessageHash().ToArray());
    }

    [Fact]
    public async Task SignatureTimeStampWithoutAnEncapsulatedTokenKeepsTheSignatureValid()
    {
        var output = _files.PathOf("xml-timestamp.xml");
        await _signer.SignXmlFile(_files.Input, output, TestFiles.RsaCertificate(), useXades: true);
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.Load(output);
        var qp = doc.GetElementsByTagName("QualifyingProperties", XadesNs)[0]!;
        // UnsignedProperties fall outside what the XAdES signature covers, so adding them after
        // signing must leave the signature valid.
        var unsigned = qp.AppendChild(doc.CreateElement("xades", "UnsignedProperties", XadesNs))!
                         .AppendChild(doc.CreateElement("xades", "UnsignedSignatureProperties", XadesNs))!;
        unsigned.AppendChild(doc.CreateElement("xades", "SignatureTimeStamp", XadesNs))!
                .AppendChild(doc.CreateElement("xades", "XMLTimeStamp", XadesNs));
        doc.Save(output);

        var sig = Assert.Single(new XmlValidationService().Validate(output).Signatures);

        Assert.True(sig.IsSignatureValid, sig.Error);
        Assert.Equal("XAdES-T", sig.SignatureType);
        Assert.Null(sig.TimestampTime);
    }

    [Fact]
    public async Task UnreachableTsaFailsTheSignatureAndWritesNoFile()
    {
        var output = _files.PathOf("bez-ziga.xml");
        // The port was free when probed and nothing listens on it, so the connection fails;
        // ThrowsAnyAsync also accepts types derived from HttpRequestException.
        var tsa = new TsaProfile { Name = "Nedostupan", Url = $"http://127.0.0.1:{TestFiles.FreeLoopbackPort()}/" };

        await Assert.ThrowsAnyAsync<HttpRequestException>(() =>
            _signer.SignXmlFile(_files.Input, output, TestFiles.RsaCertificate(), useXades: true, tsa));

        // A failed time stamp must leave no output file behind.
        Assert.False(File.Exists(output));
    }
}
