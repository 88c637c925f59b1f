/*
 * Checks that a failed revocation check, on either the signer certificate or the time-stamp
 * certificate, makes a cryptographically valid signature count as invalid. It also checks that the
 * ValidationResultItem aggregate follows and raises change notifications for its text and color.
 */
using XmlSigner.Models;

namespace XmlSigner.Tests;

public class StatusRuleTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FailedRevocationMakesAValidSignatureInvalidAndTheAggregateFollows(bool tsaCertificate)
    {
        var detail = new SignatureValidationDetail { Index = 1, IsSignatureValid = true, HasTimestamp = tsaCertificate };
        var result = new ValidationResultItem { IsAllSignaturesValid = true, SignatureCount = 1, Signatures = new[] { detail } };
        var raised = new List<string?>();
        // Collecting the raised property names lets the test show that bindings on the aggregate
        // status would refresh, not only that its getters return new values.
        result.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        Assert.True(result.AreAllEffectivelyValid);

        // As ValidationViewModel writes a failed CRL/OCSP result.
        if (tsaCertificate)
        {
            detail.IsTsaRevocationValid = false;
            detail.TsaHasRevocationResult = true;
        }
        else
        {
            detail.IsRevocationValid = false;
            detail.HasRevocationResult = true;
        }

        // The raw cryptographic result stays true; only the effective status changes.
        Assert.True(detail.IsSignatureValid);
        Assert.False(detail.IsEffectivelyValid);
        Assert.Equal("NEVALIDAN", detail.EffectiveStatusText);
        Assert.False(result.AreAllEffectivelyValid);
        Assert.Equal("POTPIS NEVALIDAN", result.AggregateStatusText);
        Assert.Equal("#E74C3C", result.AggregateStatusColor);
        Assert.Contains(nameof(ValidationResultItem.AggregateStatusText), raised);
        Assert.Contains(nameof(ValidationResultItem.AggregateStatusColor), raised);
    }
}
