/*
 * The first class drives LicenseStateCalculator.Calculate at a fixed moment through each status it
 * can return, with the days left and write permission that go with it. The second gives
 * LicenseCodec.TryVerify texts that must fail, and checks that it reports failure through its
 * result and error instead of throwing.
 */
using System.Buffers.Text;
using System.Text;
using Norvalix.Licensing;
using Xunit;

namespace Norvalix.Tests.Licensing;

/// <summary>One test per branch of <see cref="LicenseStateCalculator.Calculate"/>.</summary>
public class LicenseStateCalculatorTests
{
    /// <summary>
    /// A fixed moment keeps every expiry and day count the same on each run.
    /// </summary>
    static readonly DateTimeOffset Now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a subscription that expires daysToExpiry days after Now, with an optional renewal
    /// deadline.
    /// </summary>
    static LicenseState Paid(double daysToExpiry, DateTimeOffset? renewBefore = null) =>
        LicenseStateCalculator.Calculate(
            new LicenseInfo(LicensePlan.Subscription, Now.AddDays(daysToExpiry), RenewBeforeUtc: renewBefore), Now);

    [Fact]
    public void No_licence_is_unlicensed_and_blocks_writes()
    {
        var state = LicenseStateCalculator.Calculate(null, Now);
        Assert.Equal(LicenseStatus.Unlicensed, state.Status);
        Assert.False(state.IsWriteAllowed);
    }

    [Fact]
    public void Far_from_expiry_is_active()
    {
        var state = Paid(30);
        Assert.Equal(LicenseStatus.Active, state.Status);
        // DaysLeft stays null outside the warning window.
        Assert.Null(state.DaysLeft);
    }

    [Fact]
    public void Within_warning_window_is_expiring_soon_with_days_left()
    {
        var state = Paid(2.5);
        Assert.Equal(LicenseStatus.ExpiringSoon, state.Status);
        // 2.5 days left is shown as 3, so part of a day counts as a whole day.
        Assert.Equal(3, state.DaysLeft);
        Assert.True(state.IsWriteAllowed);
    }

    [Fact]
    public void After_expiry_is_grace_counting_down_to_grace_end()
    {
        var state = Paid(-2);
        Assert.Equal(LicenseStatus.Grace, state.Status);
        // Two days past expiry with 5 left means grace ends 7 days after expiry.
        Assert.Equal(5, state.DaysLeft);
        Assert.True(state.IsWriteAllowed);
    }

    [Fact]
    public void After_grace_is_read_only()
    {
        var state = Paid(-8);
        // Eight days past expiry is beyond that 7-day grace, so writes stop.
        Assert.Equal(LicenseStatus.ReadOnly, state.Status);
        Assert.False(state.IsWriteAllowed);
    }

    [Fact]
    public void Passed_renewal_date_makes_an_active_licence_read_only()
    {
        // A renewal date in the past makes the licence read-only even with 30 days left before
        // expiry.
        var state = Paid(30, renewBefore: Now.AddDays(-1));
        Assert.Equal(LicenseStatus.ReadOnly, state.Status);
        Assert.True(state.RenewalOverdue);
        Assert.Null(state.DaysLeft);
    }
}

/// <summary>Licence texts that must not verify.</summary>
public class LicenseCodecTests
{
    // An EC P-256 public key already in the tree (backup recovery key, BackupPaths.cs); nobody here
    // holds its private half, so it stands for "a key that did not sign this text".
    const string OtherKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEyo7w2yqdwJ22ZEMy9j4wo+yW0scu\nwoi/iU1Ikany/eJJbEmZBPCQ1gwBQIfVKbuT6+r7SJkTDccnDW4FKmkhEA==\n-----END PUBLIC KEY-----";

    [Theory]
    [InlineData("not a licence")]
    [InlineData("WPL1.@@@.***")]
    public void Garbage_text_is_rejected_without_throwing(string text)
    {
        // Neither text parses, so the document stays null and an error is given.
        Assert.False(LicenseCodec.TryVerify(text, [OtherKeyPem], out var document, out var error));
        Assert.Null(document);
        Assert.NotNull(error);
    }

    [Fact]
    public void Well_formed_text_without_a_matching_key_is_rejected()
    {
        // The payload parses, but the signature is 64 zero bytes, which no key produces.
        var payload = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(
            """{"id":"L-1","machineId":"0000-0000-0000-0000","plan":"lifetime"}"""));
        var signature = Base64Url.EncodeToString(new byte[64]);
        var text = $"WPL1.{payload}\n.{signature}";

        Assert.False(LicenseCodec.TryVerify(text, [OtherKeyPem], out var document, out var error));
        Assert.Null(document);
        // The error value shows parsing succeeded and the check failed only at the signature.
        Assert.Equal("signature", error);

        // LicenseKeys.All is empty, so no text can verify against the built-in key list.
        Assert.Empty(LicenseKeys.All);
        Assert.False(LicenseCodec.TryVerify(text, LicenseKeys.All, out _, out _));
    }
}
