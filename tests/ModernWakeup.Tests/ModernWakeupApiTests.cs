/*
 * Checks that ModernWakeupApi's describers give known source and event codes their names, write
 * unknown ones as Unknown(n), and word each status message by its case.
 */
using ModernWakeup.App;
using Xunit;

namespace ModernWakeup.Tests;

public class ModernWakeupApiTests {
    [Fact]
    public void DescriptionsNameKnownValuesAndNumberTheRest() {
        Assert.Equal("ConsoleDisplay", ModernWakeupApi.DescribeSource(1));
        Assert.Equal("Unknown(7)", ModernWakeupApi.DescribeSource(7));

        Assert.Equal("Off", ModernWakeupApi.DescribeEventValue(1, 0));
        Assert.Equal("On", ModernWakeupApi.DescribeEventValue(1, 1));
        Assert.Equal("Dimmed", ModernWakeupApi.DescribeEventValue(1, 2));
        Assert.Equal("Unknown(5)", ModernWakeupApi.DescribeEventValue(1, 5));
        // For source 2 the value 1 comes back as plain digits, not as a name.
        Assert.Equal("1", ModernWakeupApi.DescribeEventValue(2, 1));

        Assert.Contains("allowlist is in force", ModernWakeupApi.DescribeStatusMessage(0));
        Assert.Contains("allowlist could not be read", ModernWakeupApi.DescribeStatusMessage(1));
        Assert.Contains("trial has ended", ModernWakeupApi.DescribeStatusMessage(2));
        // An unknown status gives a lower-case "unknown (9)" with a space, unlike the Unknown(7)
        // form above.
        Assert.Contains("unknown (9)", ModernWakeupApi.DescribeStatusMessage(9));
    }
}
