using System.Security.Cryptography;

namespace XmlSigner.Services;

/// <summary>
/// Opis potpisa ECDSA-SHA256 (xmldsig-more#ecdsa-sha256), kojeg SignedXml nema ugrađenog.
/// ECDsa.SignHash/VerifyHash rade s r||s oblikom potpisa, onim koji XML-DSig koristi.
/// Registrira ga statički konstruktor klase XadesSignedXml.
/// </summary>
public sealed class EcdsaSha256SignatureDescription : SignatureDescription
{
    public const string Url = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";

    // SignedXml checks the key's type against this before verifying.
    public EcdsaSha256SignatureDescription() => KeyAlgorithm = typeof(ECDsa).AssemblyQualifiedName;

    public override HashAlgorithm CreateDigest() => SHA256.Create();

    public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key) =>
        new Formatter { Key = (ECDsa)key };

    public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key) =>
        new Deformatter { Key = (ECDsa)key };

    private sealed class Formatter : AsymmetricSignatureFormatter
    {
        public ECDsa Key { get; set; } = null!;
        public override void SetKey(AsymmetricAlgorithm key) => Key = (ECDsa)key;
        public override void SetHashAlgorithm(string strName) { }
        public override byte[] CreateSignature(byte[] rgbHash) => Key.SignHash(rgbHash);
    }

    private sealed class Deformatter : AsymmetricSignatureDeformatter
    {
        public ECDsa Key { get; set; } = null!;
        public override void SetKey(AsymmetricAlgorithm key) => Key = (ECDsa)key;
        public override void SetHashAlgorithm(string strName) { }
        public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature) => Key.VerifyHash(rgbHash, rgbSignature);
    }
}
