/*
 * Checks the 30-day trial window that ModernWakeupSetup.GetTrialInfo computes from an optional
 * start time. Also checks that, with no installed allowlist, the shipped license configuration
 * carries a placeholder key.
 */
using System;
using System.IO;
using ModernWakeup.App;
using Xunit;

namespace ModernWakeup.Tests;

public class ModernWakeupSetupTests {
    [Fact]
    public void TrialLastsThirtyDaysCountingAPartDayAsWhole() {
        var started = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        ModernWakeupTrialInfo notStarted = ModernWakeupSetup.GetTrialInfo(null, started);
        Assert.False(notStarted.Started);
        Assert.False(notStarted.Active);

        // 10 days and 1 hour in, 19 days 23 hours remain, which counts as 20 because a part day
        // counts whole; expiry is the start plus 30 days.
        ModernWakeupTrialInfo running = ModernWakeupSetup.GetTrialInfo(started,
            started.AddDays(10).AddHours(1));
        Assert.True(running.Active);
        Assert.Equal(20, running.DaysRemaining);
        Assert.Equal(started.AddDays(30), running.ExpiresUtc);

        // At exactly 30 days the trial counts as started but no longer active.
        ModernWakeupTrialInfo ended = ModernWakeupSetup.GetTrialInfo(started, started.AddDays(30));
        Assert.True(ended.Started);
        Assert.False(ended.Active);
    }

    [Fact]
    public void WithNoInstalledAllowlistTheShippedOneHoldsTheLicensePlaceholder() {
        // This test fails on any machine where an installed allowlist exists.
        Assert.False(File.Exists(ModernWakeupSetup.InstalledAllowlistPath));

        string? key = ModernWakeupLicense.FindLicenseKey(ModernWakeupSetup.LoadLicenseConfiguration());

        // EnterLicenseButton_Click treats a key starting with '<' as no key.
        Assert.NotNull(key);
        Assert.StartsWith("<", key);
    }
}
