/*
 * Checks the Free-plan limits and the activations that the LicenseManager singleton refuses. No
 * activation here succeeds, so each test can assert afterwards that the plan is still Free. The
 * limits are checked against the count already present: 49 invoices allow one more, 50 do not, and
 * one existing company blocks a second.
 */
using FinSuite.Licensing;

namespace FinSuite.Tests;

/// <summary>The licence jobs on the Free plan. The only key made here is an expired one, which
/// can't unlock anything.</summary>
public class LicenseTests
{
    private static LicenseManager Lm => LicenseManager.Instance;

    [Fact]
    public void Free_plan_allows_one_company_and_fifty_invoices_a_year()
    {
        Assert.True(Lm.IsFree);
        Assert.True(Lm.CanAddInvoice(49));
        Assert.False(Lm.CanAddInvoice(50));
        Assert.True(Lm.CanAddCompany(0));
        Assert.False(Lm.CanAddCompany(1));
        Assert.Equal("49 / 50 faktur letos", Lm.InvoiceLimitText(49));
        Assert.Equal("Free — max 50 faktur/rok", Lm.StatusText());
        Assert.True(Lm.IsUnlimited);
    }

    [Theory]
    [InlineData("ABC-123", "Neplatný formát klíče")]
    [InlineData("XYZ-0C5CZ1-1234-5678-ABCD", "Neznámý typ klíče 'XYZ'")]
    public void Activate_refuses_a_key_that_does_not_verify(string key, string message)
    {
        // Each malformed key is refused with its own message, and the plan stays as it was.
        var (ok, text) = Lm.Activate(key);

        Assert.False(ok);
        Assert.Contains(message, text);
        Assert.True(Lm.IsFree);
    }

    [Fact]
    public void Activate_refuses_an_expired_key_and_a_tampered_one()
    {
        // A Pro key generated with -1 expired yesterday, and the refusal shows that date in
        // dd.MM.yyyy.
        var expired = LicenseKeyGenerator.Generate(LicensePlan.Pro, -1);
        var (ok, text) = Lm.Activate(expired);
        Assert.False(ok);
        Assert.Equal($"Licence vypršela dne {DateTime.Today.AddDays(-1):dd.MM.yyyy}.", text);

        // Moving the expiry into the future breaks the signature.
        var parts = expired.Split('-');
        parts[1] = "0C5CZ1";
        // The changed key is refused on its signature, not on its expiry, so the plan remains
        // Free.
        Assert.Contains("podpis nesedí", Lm.Activate(string.Join('-', parts)).message);
        Assert.True(Lm.IsFree);
    }
}
