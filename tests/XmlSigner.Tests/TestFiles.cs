/*
 * Gives each test a fresh temp folder holding the sample invoice racun.xml, plus helpers that make
 * throwaway self-signed RSA or P-256 ECDSA certificates and find a free loopback port. Dispose
 * deletes the folder along with everything the tests wrote into it.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace XmlSigner.Tests;

/// <summary>A temp folder with a sample XML file and a self-signed signing certificate.</summary>
public sealed class TestFiles : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("xmlsigner-").FullName;

    public string Input => Path.Combine(Folder, "racun.xml");

    public TestFiles() =>
        File.WriteAllText(Input, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Racun broj=\"7\">\n  <Iznos>125.00</Iznos>\n</Racun>\n");

    public string PathOf(string name) => Path.Combine(Folder, name);

    public static X509Certificate2 RsaCertificate(string cn = "Test Potpisnik")
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={cn}, O=Test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // CreateSelfSigned returns the certificate with its private key attached, which signing
        // needs; validity starts a day back, so the certificate is already valid now.
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    public static X509Certificate2 EcdsaCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Test ECDSA, O=Test", key, HashAlgorithmName.SHA256);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    public static int FreeLoopbackPort()
    {
        // Binding to port 0 makes the OS choose an unused loopback port; the probe is stopped so
        // that the caller can bind that port.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => Directory.Delete(Folder, recursive: true);
}
