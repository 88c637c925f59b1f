/*
 * Holds the outcome of validating a document's signatures and derives summary status for binding.
 * The init-only Signatures setter subscribes to each detail's change events. When a detail reports
 * a change in its effective validity or warning state, the four aggregate properties are raised
 * again so bound views refresh. The legacy StatusColor and StatusText read only the init-time
 * IsAllSignaturesValid flag and are never re-raised.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace XmlSigner.Models;

public class ValidationResultItem : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private void Notify(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Set at construction and read only by the legacy StatusColor and StatusText, not by the
    /// aggregate properties.
    /// </summary>
    public bool IsAllSignaturesValid { get; init; }
    /// <summary>
    /// Kept apart from Signatures.Count: the aggregates test this value, while EmbeddedCertificate
    /// tests the list itself.
    /// </summary>
    public int SignatureCount { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// Per-signature details. Setter subscribes to each detail's
    /// PropertyChanged so the aggregate properties
    /// (<see cref="AreAllEffectivelyValid"/> etc.) re-fire when a
    /// signature's effective validity or warning state changes.
    /// </summary>
    private IReadOnlyList<SignatureValidationDetail> _signatures = System.Array.Empty<SignatureValidationDetail>();
    public IReadOnlyList<SignatureValidationDetail> Signatures
    {
        get => _signatures;
        init
        {
            // Subscribing here means any later change on these details reaches OnSignatureChanged.
            _signatures = value;
            foreach (var d in _signatures)
                d.PropertyChanged += OnSignatureChanged;
        }
    }

    /// <summary>
    /// Other property names on a detail are ignored, so unrelated changes do not trigger four
    /// notifications.
    /// </summary>
    private void OnSignatureChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(SignatureValidationDetail.IsEffectivelyValid)
            or nameof(SignatureValidationDetail.HasAnyWarning))
            NotifyAggregate();
    }

    /// <summary>
    /// Each aggregate is computed from the detail list on every read and holds no stored state, so
    /// all four are raised together.
    /// </summary>
    private void NotifyAggregate()
    {
        Notify(nameof(AreAllEffectivelyValid));
        Notify(nameof(AnyHasWarning));
        Notify(nameof(AggregateStatusColor));
        Notify(nameof(AggregateStatusText));
    }

    /// <summary>
    /// The count check is needed because All over an empty list is true; with a count of 0 this
    /// yields false, even if details exist.
    /// </summary>
    public bool AreAllEffectivelyValid =>
        SignatureCount > 0 && _signatures.All(s => s.IsEffectivelyValid);

    public bool AnyHasWarning => _signatures.Any(s => s.HasAnyWarning);

    /// <summary>
    /// Card-border colour, three-state for the multi-signature case.
    /// No signatures is treated as red.
    /// </summary>
    public string AggregateStatusColor =>
        SignatureCount == 0 ? "#E74C3C" :
        AreAllEffectivelyValid ? (AnyHasWarning ? "#E67E22" : "#27AE60") :
        "#E74C3C";

    /// <summary>Count-aware status text.</summary>
    public string AggregateStatusText =>
        SignatureCount == 0 ? "NEMA POTPISA" :
        AreAllEffectivelyValid ? (AnyHasWarning
            ? (SignatureCount == 1 ? "POTPIS S UPOZORENJEM" : "POTPISI S UPOZORENJIMA")
            : (SignatureCount == 1 ? "POTPIS VALIDAN"        : "SVI POTPISI VALJANI")) :
        (SignatureCount == 1 ? "POTPIS NEVALIDAN"
                             : "JEDAN ILI VIŠE POTPISA NEVALIDNO");

    /// <summary>Legacy alias kept for any remaining converter bindings.</summary>
    public string StatusColor => IsAllSignaturesValid ? "#27AE60" : "#E74C3C";

    /// <summary>Legacy alias — count-aware.</summary>
    public string StatusText => SignatureCount == 0 ? "NEMA POTPISA" :
        IsAllSignaturesValid ? (SignatureCount == 1 ? "POTPIS VALIDAN" : "SVI POTPISI VALJANI") :
        (SignatureCount == 1 ? "POTPIS NEVALIDAN" : "JEDAN ILI VIŠE POTPISA NEVALIDNO");

    /// <summary>First signature's embedded cert.</summary>
    public X509Certificate2? EmbeddedCertificate =>
        _signatures.Count > 0 ? _signatures[0].EmbeddedCertificate : null;
}
