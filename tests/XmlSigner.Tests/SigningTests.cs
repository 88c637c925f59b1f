/*
 * Signs the sample invoice from TestFiles with XmlSigningService, then reads the output back with
 * XmlValidationService and checks each signature's details and the aggregate status text. xUnit
 * builds a new instance for each test, so every test gets its own temp folder, which Dispose
 * deletes afterwards.
 */
using System.Security.Cryptography.Xml;
using System.Xml;
using XmlSigner.Services;

namespace XmlSigner.Tests;

public class SigningTests : IDisposable
{
    private readonly TestFiles _files = new();
    private readonly XmlSigningService _signer = new();
    private readonly XmlValidationService _validator = new();

    public void Dispose() => _files.Dispose();

    [Fact]
    public async Task XmlDsigSignatureValidates()
    {
        var output = _files.PathOf("xmldsig.xml");
        // With useXades false the output is plain XMLDSig, and the expected subject comes from the
        // default CN in TestFiles.RsaCertificate.
        await _signer.SignXmlFile(_files.Input, output, TestFiles.RsaCertificate(), useXades: false);

        var result = _validator.Validate(output);

        Assert.Null(result.Error);
        var sig = Assert.Single(result.Signatures);
        Assert.True(sig.IsSignatureValid);
        Assert.Equal("XMLDSig", sig.SignatureType);
        Assert.Equal("CN=Test Potpisnik, O=Test", sig.SignerSubject);
        Assert.Equal("RSA-SHA256", sig.SignatureAlgorithmShort);
        Assert.Equal("SHA-256", sig.DigestAlgorithmShort);
    }

    [Fact]
    public async Task XadesBesSignatureValidatesWithSigningTimeAndCertificateReference()
    {
        var output = _files.PathOf("xades-bes.xml");
        await _signer.SignXmlFile(_files.Input, output, TestFiles.RsaCertificate(), useXades: true);

        var sig = Assert.Single(_validator.Validate(output).Signatures);

        Assert.True(sig.IsSignatureValid);
        Assert.Equal("XAdES-BES", sig.SignatureType);
        Assert.True(sig.HasSigningCertificate);
        Assert.False(sig.HasTimestamp);
        // The signing time is parsed to UTC; the window from five minutes before now to one minute
        // after accepts a time written during this test.
        var signingTime = DateTime.Parse(sig.XadesSigningTime!, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
        Assert.InRange(signingTime, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(1));
    }

    [Fact]
    public async Task EcdsaCertificateSignsXadesBesAndValidates()
    {
        var output = _files.PathOf("ecdsa.xml");
        await _signer.SignXmlFile(_files.Input, output, TestFiles.EcdsaCertificate(), useXades: true);

        var sig = Assert.Single(_validator.Validate(output).Signatures);

        Assert.True(sig.IsSignatureValid, sig.Error);
        Assert.Equal("XAdES-BES", sig.SignatureType);
        Assert.Equal("ECDSA-SHA256", sig.SignatureAlgorithmShort);
    }

    [Fact]
    public async Task SignedFileGetsASecondSignatureAndBothValidate()
    {
        var once = _files.PathOf("once.xml");
        var twice = _files.PathOf("twice.xml");
        await _signer.SignXmlFile(_files.Input, once, TestFiles.RsaCertificate("Prvi"), useXades: true);
        // The second signing takes the first output as its input; the distinct CNs let the order
        // check below tell the two signatures apart.
        await _signer.SignXmlFile(once, twice, TestFiles.RsaCertificate("Drugi"), useXades: true);

        var result = _validator.Validate(twice);

        Assert.Equal(2, result.SignatureCount);
        Assert.All(result.Signatures, s => Assert.True(s.IsSignatureValid, s.Error));
        // Signatures are expected in document order, with the first signer first.
        Assert.Equal(new[] { "Prvi", "Drugi" }, result.Signatures.Select(s => s.SignerSubjectCN));
        Assert.Contains("Id=\"Signature-2\"", File.ReadAllText(twice));
        // The second signature covers the file as it was signed, first signature included, so
        // any XMLDSig verifier accepts it in the finished file.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.Load(twice);
        var last = new SignedXml(doc);
        // Index 1 is the second ds:Signature in document order; CheckSignature with no key
        // argument uses the key from that signature's KeyInfo.
        last.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[1]!);
        Assert.True(last.CheckSignature());
        // Self-signed test certificates are not trusted, so both are valid with a warning.
        Assert.Equal("POTPISI S UPOZORENJIMA", result.AggregateStatusText);
    }

    [Fact]
    public async Task ChangedSignedFileIsInvalid()
    {
        var output = _files.PathOf("changed.xml");
        await _signer.SignXmlFile(_files.Input, output, TestFiles.RsaCertificate(), useXades: true);
        // The amount 125.00 is signed content, so changing it makes the reference digest no longer
        // match.
        File.WriteAllText(output, File.ReadAllText(output).Replace("125.00", "925.00"));

        var result = _validator.Validate(output);

        var sig = Assert.Single(result.Signatures);
        Assert.False(sig.IsSignatureValid);
        Assert.NotNull(sig.Error);
        Assert.False(result.AreAllEffectivelyValid);
        Assert.Equal("POTPIS NEVALIDAN", result.AggregateStatusText);
    }

    /// <summary>
    /// The first case is well-formed XML with no signature, and the second is malformed because
    /// Iznos is never closed; both must give an error, no signatures and the NEMA POTPISA status.
    /// </summary>
    [Theory]
    [InlineData("<Racun><Iznos>1</Iznos></Racun>", "ne sadrži digitalni potpis")]
    [InlineData("<Racun><Iznos>1</Racun>", "Greška pri učitavanju")]
    public void UnsignedOrMalformedFileGivesAnErrorAndNoSignatures(string xml, string expectedError)
    {
        var path = _files.PathOf("ulaz.xml");
        File.WriteAllText(path, xml);

        var result = _validator.Validate(path);

        Assert.Contains(expectedError, result.Error);
        Assert.Empty(result.Signatures);
        Assert.Equal("NEMA POTPISA", result.AggregateStatusText);
    }
}
