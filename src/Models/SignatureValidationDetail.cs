using ComponentModel = System.ComponentModel;
using X509 = System.Security.Cryptography.X509Certificates;

namespace XmlSigner.Models;

/// <summary>
/// Detaljne informacije o validaciji jednog potpisa.
/// </summary>
public class SignatureValidationDetail : ComponentModel.INotifyPropertyChanged
{
    public event ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void Notify(string name) =>
        PropertyChanged?.Invoke(this, new ComponentModel.PropertyChangedEventArgs(name));

    // ── Osnovne informacije ──────────────────────────────────────────

    /// <summary>Redni broj potpisa (1-based).</summary>
    public int Index { get; init; }

    /// <summary>True ako je kriptografska provjera potpisa prošla.</summary>
    public bool IsSignatureValid { get; init; }

    /// <summary>Detalji greške ako je potpis nevalidan.</summary>
    public string? Error { get; init; }

    // ── Informacije o potpisniku ─────────────────────────────────────

    /// <summary>Subject DN certifikata.</summary>
    public string? SignerSubject { get; init; }

    /// <summary>Issuer DN certifikata.</summary>
    public string? SignerIssuer { get; init; }

    /// <summary>Datum početka valjanosti certifikata.</summary>
    public DateTime? CertNotBefore { get; init; }

    /// <summary>Datum isteka certifikata.</summary>
    public DateTime? CertNotAfter { get; init; }

    /// <summary>Thumbprint (SHA-1 otisak) certifikata.</summary>
    public string? CertThumbprint { get; init; }

    /// <summary>Da li je certifikat istekao.</summary>
    public bool IsCertExpired { get; init; }

    /// <summary>Da li je certifikat pouzdan (lanac povjerenja valjan).</summary>
    public bool IsCertTrusted { get; init; }

    /// <summary>Detalji statusa lanca povjerenja (ako lanac nije validan).</summary>
    public string? CertChainStatusDetails { get; init; }

    /// <summary>Certifikat ugrađen u potpis.</summary>
    public X509.X509Certificate2? EmbeddedCertificate { get; init; }

    // ── Kriptografski detalji ────────────────────────────────────────

    /// <summary>Algoritam potpisa (URI).</summary>
    public string? SignatureAlgorithm { get; init; }

    /// <summary>Algoritam hash digesta (URI).</summary>
    public string? DigestAlgorithm { get; init; }

    // ── XAdES detalji ────────────────────────────────────────────────

    /// <summary>Tip potpisa: XMLDSig, XAdES-BES ili XAdES-T.</summary>
    public string SignatureType { get; init; } = "XMLDSig";

    /// <summary>Vrijeme potpisivanja prema XAdES SigningTime elementu.</summary>
    public string? XadesSigningTime { get; init; }

    /// <summary>Da li potpis sadrži XAdES-BES SigningCertificate referencu.</summary>
    public bool HasSigningCertificate { get; init; }

    // ── Vremenski žig (XAdES-T) ──────────────────────────────────────

    /// <summary>Da li potpis sadrži vremenski žig (RFC 3161).</summary>
    public bool HasTimestamp { get; init; }

    /// <summary>Vrijeme TSA tokena.</summary>
    public string? TimestampTime { get; init; }

    /// <summary>Subject vremenske žig autoriteta.</summary>
    public string? TimestampSignerSubject { get; init; }

    /// <summary>Certifikat TSA potpisa.</summary>
    public X509.X509Certificate2? TimestampCertificate { get; init; }

    // ── Rezultat provjere opoziva — POTPISNIK ────────────────────────

    private bool _isExpanded;
    public bool IsExpanded
    {
        get => _isExpanded;
        // Returns early on an unchanged value so bindings get no spurious events; ExpandChevron is
        // computed from IsExpanded, so it must be notified as well.
        set { if (_isExpanded == value) return; _isExpanded = value; Notify(nameof(IsExpanded)); Notify(nameof(ExpandChevron)); }
    }
    public string ExpandChevron => IsExpanded ? "▲" : "▼";

    private bool _isCheckingRevocation;
    /// <summary>
    /// Every revocation flag setter calls NotifyOverallStatus because the combined status
    /// properties are computed from these flags and raise no events of their own.
    /// </summary>
    public bool IsCheckingRevocation { get => _isCheckingRevocation; set { _isCheckingRevocation = value; Notify(nameof(IsCheckingRevocation)); NotifyOverallStatus(); } }

    private bool _hasRevocationResult;
    public bool HasRevocationResult { get => _hasRevocationResult; set { _hasRevocationResult = value; Notify(nameof(HasRevocationResult)); NotifyOverallStatus(); } }

    private bool _isRevocationValid;
    public bool IsRevocationValid { get => _isRevocationValid; set { _isRevocationValid = value; Notify(nameof(IsRevocationValid)); NotifyOverallStatus(); } }

    private string? _revocationStatusText;
    /// <summary>
    /// Only the text itself is notified, since no computed property depends on it.
    /// </summary>
    public string? RevocationStatusText { get => _revocationStatusText; set { _revocationStatusText = value; Notify(nameof(RevocationStatusText)); } }

    // ── Rezultat provjere opoziva — TSA ──────────────────────────────

    private bool _isTsaCheckingRevocation;
    public bool IsTsaCheckingRevocation { get => _isTsaCheckingRevocation; set { _isTsaCheckingRevocation = value; Notify(nameof(IsTsaCheckingRevocation)); NotifyOverallStatus(); } }

    private bool _tsaHasRevocationResult;
    public bool TsaHasRevocationResult { get => _tsaHasRevocationResult; set { _tsaHasRevocationResult = value; Notify(nameof(TsaHasRevocationResult)); NotifyOverallStatus(); } }

    private bool _isTsaRevocationValid;
    public bool IsTsaRevocationValid { get => _isTsaRevocationValid; set { _isTsaRevocationValid = value; Notify(nameof(IsTsaRevocationValid)); NotifyOverallStatus(); } }

    private string? _tsaRevocationStatusText;
    public string? TsaRevocationStatusText { get => _tsaRevocationStatusText; set { _tsaRevocationStatusText = value; Notify(nameof(TsaRevocationStatusText)); } }

    // ── Kombinirani status ───────────────────────────────────────────

    /// <summary>Potpisnik certifikat je opozvan/suspendiran (tek nakon provjere).</summary>
    public bool IsSignerRevoked => HasRevocationResult && !IsRevocationValid;

    /// <summary>TSA certifikat je opozvan/suspendiran (tek nakon provjere).</summary>
    public bool IsTsaRevoked => TsaHasRevocationResult && !IsTsaRevocationValid;

    /// <summary>Ukupan status: KS prolazi I nije opozvan (potpisnik ni TSA).</summary>
    public bool IsEffectivelyValid => IsSignatureValid && !IsSignerRevoked && !IsTsaRevoked;

    /// <summary>True ako je KS matematički ispravan ali certifikat NIJE povjerljiv.</summary>
    public bool HasChainWarning => IsSignatureValid && !IsCertTrusted && EmbeddedCertificate is not null;

    /// <summary>
    /// True until a signer revocation check has started or produced a result. It counts as a
    /// warning, so an unchecked signature never shows plain green.
    /// </summary>
    public bool RevocationNotDone => !HasRevocationResult && !IsCheckingRevocation;
    /// <summary>
    /// Applies only when a timestamp was found and its certificate could be read; a timestamp whose
    /// token failed to parse never asks for a TSA check.
    /// </summary>
    public bool TsaRevocationNotDone => HasTimestamp && TimestampCertificate is not null && !TsaHasRevocationResult && !IsTsaCheckingRevocation;

    /// <summary>True ako ima ikakvih upozorenja ili nedostajućih provjera.</summary>
    public bool HasAnyWarning => IsEffectivelyValid && (HasChainWarning || RevocationNotDone || TsaRevocationNotDone);

    /// <summary>Hex boja ukupnog statusa: zelena, narančasta (upozorenje) ili crvena.</summary>
    public string EffectiveStatusColor => IsEffectivelyValid
        ? (HasAnyWarning ? "#E67E22" : "#27AE60")
        : "#E74C3C";

    /// <summary>
    /// A signature that fails the cryptographic check or is revoked is always NEVALIDAN; warnings
    /// are weighed only for effectively valid signatures, so red is never turned into orange.
    /// </summary>
    public string EffectiveStatusText => IsEffectivelyValid
        ? (HasAnyWarning ? "UPOZORENJE" : "VALIDAN")
        : "NEVALIDAN";

    /// <summary>Hex boja pozadine kartice E-potpisa.</summary>
    public string CardBackgroundHex => HasAnyWarning ? "#FFFBEC" : IsEvenSignature ? "#F2F5FB" : "#FFFFFF";

    /// <summary>
    /// Raises a change for every property computed from revocation state. A new dependent property
    /// must be added here or the view keeps showing its old value.
    /// </summary>
    private void NotifyOverallStatus()
    {
        Notify(nameof(IsSignerRevoked)); Notify(nameof(IsTsaRevoked));
        Notify(nameof(IsEffectivelyValid)); Notify(nameof(HasChainWarning));
        Notify(nameof(RevocationNotDone)); Notify(nameof(TsaRevocationNotDone));
        Notify(nameof(HasAnyWarning)); Notify(nameof(EffectiveStatusColor));
        Notify(nameof(EffectiveStatusText)); Notify(nameof(CardBackgroundHex));
    }

    // ── Vrati računata svojstva za prikaz ────────────────────────────

    public string StatusColor => IsSignatureValid ? "#27AE60" : "#E74C3C";
    public string StatusText => IsSignatureValid ? "VALIDAN" : "NEVALIDAN";

    public string CertStatusColor => IsCertExpired ? "#E74C3C" : "#27AE60";
    /// <summary>
    /// Reflects the IsCertExpired flag fixed at validation time, unlike the TSA status below, which
    /// reads the clock on each access.
    /// </summary>
    public string CertStatusText => IsCertExpired ? "Istekao" : "Validan";

    public string CertTrustStatusColor => IsCertTrusted ? "#27AE60" : "#E74C3C";
    public string CertTrustStatusText => IsCertTrusted ? "Pouzdan lanac" : "Nije pouzdan";

    /// <summary>
    /// Any type string other than the two XAdES values, including the default XMLDSig, gets the
    /// grey colour.
    /// </summary>
    public string SignatureTypeColor => SignatureType switch
    {
        "XAdES-T"   => "#8E44AD",  // ljubičasta — s vremenskim žigom
        "XAdES-BES" => "#2471A3",  // tamnoplava — XAdES-BES
        _           => "#636E72"   // siva — obični XMLDSig
    };

    public string? SignerSubjectCN => GetCN(SignerSubject) ?? SignerSubject;
    public string? SignerIssuerCN => GetCN(SignerIssuer) ?? SignerIssuer;

    // TSA certifikat
    public string? TimestampSignerCN => GetCN(TimestampSignerSubject) ?? TimestampSignerSubject;
    public string? TimestampCertIssuerCN => GetCN(TimestampCertIssuer) ?? TimestampCertIssuer;
    public string? TimestampCertIssuer      => TimestampCertificate?.IssuerName.Name;
    public DateTime? TimestampCertNotBefore => TimestampCertificate?.NotBefore;
    public DateTime? TimestampCertNotAfter  => TimestampCertificate?.NotAfter;
    public string?  TimestampCertThumbprint => TimestampCertificate?.Thumbprint;
    /// <summary>
    /// Compared against the local clock on every read, so the result can change while the app runs
    /// without raising a notification.
    /// </summary>
    public bool      IsTimestampCertExpired  => TimestampCertificate is not null
                                                && TimestampCertificate.NotAfter < DateTime.Now;
    public string TimestampCertStatusColor => IsTimestampCertExpired ? "#E74C3C" : "#27AE60";
    public string TimestampCertStatusText  => IsTimestampCertExpired ? "Istekao"  : "Validan";

    /// <summary>
    /// Index is 1-based, so the second, fourth and later even signatures get the alternate card
    /// background.
    /// </summary>
    public bool IsEvenSignature => Index % 2 == 0;

    public string? SignatureAlgorithmShort => SimplifyUrl(SignatureAlgorithm);
    public string? DigestAlgorithmShort => SimplifyUrl(DigestAlgorithm);

    /// <summary>
    /// Known XMLDSig algorithm URIs map to short labels; unknown URIs pass through unchanged and
    /// null becomes the unknown label.
    /// </summary>
    private static string? SimplifyUrl(string? url) => url switch
    {
        "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256" => "RSA-SHA256",
        "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256" => "ECDSA-SHA256",
        "http://www.w3.org/2000/09/xmldsig#rsa-sha1" => "RSA-SHA1 (zastarjelo)",
        "http://www.w3.org/2001/04/xmlenc#sha256" => "SHA-256",
        "http://www.w3.org/2000/09/xmldsig#sha1" => "SHA-1 (zastarjelo)",
        null => "Nepoznato",
        _ => url
    };

    /// <summary>
    /// Same rule as the certificate model's CN helper but accepts null: returns the first CN= value
    /// or null, and callers then fall back to the full DN.
    /// </summary>
    private static string? GetCN(string? dn)
    {
        if (dn == null) return null;
        foreach (var part in dn.Split(','))
        {
            var trimmed = part.Trim();
            if (trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                return trimmed[3..].Trim();
        }
        return null;
    }
}
