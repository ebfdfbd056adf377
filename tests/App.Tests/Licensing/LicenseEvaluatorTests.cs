/*
 * Tests LicenseEvaluator.Evaluate. It takes an optional token, a trial start, the current day and
 * a revoked flag, and returns a status with mode, reason, days left and feature checks. All dates
 * are offsets from one fixed Today, so the boundaries are exact day counts.
 */
using App.Core.Licensing;
using App.Licensing;

namespace App.Tests.Licensing;

public class LicenseEvaluatorTests
{
    private static readonly DateOnly Today = new(2026, 6, 15);

    /// <summary>
    /// Both dates are day offsets from Today, and negative offsets lie in the past.
    /// </summary>
    private static LicenseToken Token(int validDays, int checkByDays, params string[] features) => new()
    {
        LicenseId = "L-1", DeviceHash = "dev-1", IssuedAt = DateTimeOffset.UnixEpoch, Features = features,
        ValidUntil = Today.AddDays(validDays), CheckBy = Today.AddDays(checkByDays),
    };

    [Fact]
    public void Trial_RunsThirtyDaysAsPro_ThenReadOnly()
    {
        // A trial that started 29 days ago leaves 1 day, so the trial lasts 30 days and grants pro
        // features while it runs.
        var running = LicenseEvaluator.Evaluate(null, Today.AddDays(-29), Today);
        Assert.Equal((LicenseMode.Trial, LicenseReason.TrialRunning, 1), (running.Mode, running.Reason, running.DaysLeft));
        Assert.True(running.Has(ProductFeature.AdvancedReports));

        // At 30 days the trial has ended, the mode is read-only and finalizing is blocked.
        var over = LicenseEvaluator.Evaluate(null, Today.AddDays(-30), Today);
        Assert.Equal((LicenseMode.ReadOnly, LicenseReason.TrialOver), (over.Mode, over.Reason));
        Assert.False(over.CanFinalize);
    }

    /// <summary>
    /// 31 days left counts as plain active, while 30 already warns of expiry. Expired yesterday
    /// means read-only. Revoked overrides a valid token. A check-by date 14 days past is still
    /// offline grace, while 15 days past is too long.
    /// </summary>
    [Theory]
    [InlineData(31, 7, false, LicenseMode.Active, LicenseReason.Active)]
    [InlineData(30, 7, false, LicenseMode.Active, LicenseReason.ExpiresSoon)]
    [InlineData(-1, 7, false, LicenseMode.ReadOnly, LicenseReason.Expired)]
    [InlineData(365, 7, true, LicenseMode.ReadOnly, LicenseReason.Revoked)]
    [InlineData(365, -14, false, LicenseMode.Active, LicenseReason.OfflineGrace)]
    [InlineData(365, -15, false, LicenseMode.ReadOnly, LicenseReason.OfflineTooLong)]
    public void Token_GivesStatus(int validDays, int checkByDays, bool revoked, LicenseMode mode, LicenseReason reason)
    {
        // The trial start lies far back, so the trial cannot hide what the token yields.
        var status = LicenseEvaluator.Evaluate(Token(validDays, checkByDays), Today.AddDays(-400), Today, revoked);

        Assert.Equal((mode, reason), (status.Mode, status.Reason));
    }

    [Fact]
    public void BasicLicense_GatesFeaturesNotInToken()
    {
        // A token that lists only "projects" gives the basic edition, and features missing from it
        // report a blocked reason.
        var status = LicenseEvaluator.Evaluate(Token(365, 7, "projects"), Today.AddDays(-400), Today);

        Assert.Equal(ProductEdition.Basic, status.ProductEdition);
        Assert.True(status.Has(ProductFeature.Projects));
        Assert.False(status.Has(ProductFeature.AdvancedReports));
        Assert.NotNull(status.FeatureBlockedReason(ProductFeature.AdvancedReports));
    }
}
