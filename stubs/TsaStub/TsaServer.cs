// Stand-in (stubs/): a small RFC 3161 time-stamp server in place of the public TSA servers that
// XmlSigner's XAdES-T signing calls. It signs each time-stamp query with a self-signed TSA
// certificate made at start. Not part of the product and not a trusted time source.
using System.Formats.Asn1;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace TsaStub;

public sealed class TsaServer
{
    private const string TstInfoContentType = "1.2.840.113549.1.9.16.1.4"; // id-ct-TSTInfo
    private const string TimeStampingUsage  = "1.3.6.1.5.5.7.3.8";         // id-kp-timeStamping
    private const string PolicyId           = "2.5.29.32.0";               // anyPolicy

    private readonly HttpListener _listener = new();

    public TsaServer(string url)
    {
        _listener.Prefixes.Add(url);
        Certificate = CreateCertificate();
    }

    /// <summary>The TSA certificate that signs every token.</summary>
    public X509Certificate2 Certificate { get; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Stop() => _listener.Close();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            Answer(context);
        }
    }

    private void Answer(HttpListenerContext context)
    {
        using var query = new MemoryStream();
        context.Request.InputStream.CopyTo(query);
        var response = context.Response;

        // A query that fails to decode gets a bare HTTP 400 with no body here, whereas RFC 3161
        // has a TSA answer with a TimeStampResp carrying a rejection status; any decodable query
        // is granted, whatever hash algorithm or policy it names.
        if (Rfc3161TimestampRequest.TryDecode(query.ToArray(), out var request, out _))
        {
            response.ContentType = "application/timestamp-reply";
            response.OutputStream.Write(BuildResponse(request));
        }
        else
        {
            response.StatusCode = (int)HttpStatusCode.BadRequest;
        }
        response.Close();
    }

    private byte[] BuildResponse(Rfc3161TimestampRequest request)
    {
        byte[] serial = new BigInteger(RandomNumberGenerator.GetBytes(16), isUnsigned: true).ToByteArray(isBigEndian: true);
        var info = new Rfc3161TimestampTokenInfo(
            new Oid(PolicyId), request.HashAlgorithmId, request.GetMessageHash(), serial,
            DateTimeOffset.UtcNow, nonce: request.GetNonce());

        var token = new SignedCms(new ContentInfo(new Oid(TstInfoContentType), info.Encode()));
        token.ComputeSignature(new CmsSigner(Certificate)
        {
            IncludeOption = request.RequestSignerCertificate ? X509IncludeOption.EndCertOnly : X509IncludeOption.None,
        });

        // TimeStampResp ::= SEQUENCE { status PKIStatusInfo, timeStampToken ContentInfo }
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            using (writer.PushSequence())
                writer.WriteInteger(0); // granted
            writer.WriteEncodedValue(token.Encode());
        }
        return writer.Encode();
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=TSA Stub, O=XmlSigner stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(
            new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(TimeStampingUsage) }, critical: true));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }
}
