using TsaStub;
using XmlSigner.Models;
using XmlSigner.Services;

namespace XmlSigner.Tests;

public class TimestampTests : IDisposable
{
    private readonly TestFiles _files = new();
    private readonly XmlSigningService _signer = new();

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
        Assert.Equal(tsa.Certificate.Thumbprint, sig.TimestampCertificate?.Thumbprint);
    }

    [Fact]
    public async Task UnreachableTsaFailsTheSignatureAndWritesNoFile()
    {
        var output = _files.PathOf("bez-ziga.xml");
        var tsa = new TsaProfile { Name = "Nedostupan", Url = $"http://127.0.0.1:{TestFiles.FreeLoopbackPort()}/" };

        await Assert.ThrowsAnyAsync<HttpRequestException>(() =>
            _signer.SignXmlFile(_files.Input, output, TestFiles.RsaCertificate(), useXades: true, tsa));

        Assert.False(File.Exists(output));
    }
}
