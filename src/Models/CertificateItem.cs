using System.Security.Cryptography.X509Certificates;

namespace XmlSigner.Models;

/// <summary>
/// Predstavlja jedan certifikat učitan iz Windows Certificate Storea.
/// </summary>
public class CertificateItem
{
    /// <summary>
    /// The certificate is kept as given and never disposed here; all other members read from it on
    /// each access.
    /// </summary>
    public X509Certificate2 Certificate    { get; }
    public StoreLocation    StoreLocation  { get; }

    public CertificateItem(X509Certificate2 certificate, StoreLocation storeLocation)
    {
        Certificate   = certificate;
        StoreLocation = storeLocation;
    }

    /// <summary>Prikazno ime — CN iz Subject DN-a ili puni Subject ako CN ne postoji.</summary>
    public string DisplayName => GetCN(Certificate.Subject) ?? Certificate.Subject;

    /// <summary>CN izdavatelja ili puni Issuer DN ako CN ne postoji.</summary>
    public string Issuer => GetCN(Certificate.IssuerName.Name) ?? Certificate.IssuerName.Name;

    /// <summary>Puni Subject DN.</summary>
    public string Subject => Certificate.Subject;

    /// <summary>Datum početka valjanosti.</summary>
    public DateTime NotBefore => Certificate.NotBefore;

    /// <summary>Datum isteka valjanosti.</summary>
    public DateTime NotAfter => Certificate.NotAfter;

    /// <summary>Da li certifikat ima privatni ključ (može potpisivati).</summary>
    public bool HasPrivateKey => Certificate.HasPrivateKey;

    /// <summary>Serijski broj.</summary>
    public string SerialNumber => Certificate.SerialNumber;

    /// <summary>Thumbprint (SHA-1 otisak).</summary>
    public string Thumbprint => Certificate.Thumbprint;

    /// <summary>Lokacija u Store-u (CurrentUser / LocalMachine).</summary>
    public string StoreLocationLabel => StoreLocation == StoreLocation.CurrentUser
        ? "CurrentUser"
        : "LocalMachine";

    /// <summary>Algoritam javnog ključa.</summary>
    public string KeyAlgorithm
    {
        get
        {
            try
            {
                using var rsa = Certificate.GetRSAPublicKey();
                // Any certificate without an RSA public key is labelled ECDSA; an exception while
                // reading the key yields the fallback label instead of propagating.
                return rsa != null ? "RSA" : "ECDSA";
            }
            catch
            {
                return "Nepoznato";
            }
        }
    }

    /// <summary>Boja statusa — zelena ako je validan, narančasta ako ističe za manje od 30 dana, crvena ako je istekao.</summary>
    public string StatusColor
    {
        get
        {
            var now  = DateTime.Now;
            // The expiry check must come first: an expired certificate also passes the 30-day test
            // and would otherwise show orange. Times are compared in local time.
            if (Certificate.NotAfter < now)
                return "#E74C3C"; // crvena — istekao
            if (Certificate.NotAfter < now.AddDays(30))
                return "#E67E22"; // narančasta — ističe uskoro
            return "#27AE60";     // zelena — OK
        }
    }

    public string StatusText
    {
        get
        {
            // Uses the same thresholds and order as StatusColor; keep both in step so text and
            // colour agree.
            var now = DateTime.Now;
            if (Certificate.NotAfter < now) return "Istekao";
            if (Certificate.NotAfter < now.AddDays(30)) return "Uskoro";
            return "Validan";
        }
    }

    /// <summary>
    /// Returns the first CN= value, trimmed, or null when there is none, so callers fall back to
    /// the whole DN. Example: "CN=Signer, O=Org" gives "Signer".
    /// </summary>
    private static string? GetCN(string dn)
    {
        foreach (var part in dn.Split(','))
        {
            var trimmed = part.Trim();
            if (trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                return trimmed[3..].Trim();
        }
        return null;
    }
}
