/*
 * Checks how ModernWakeupLicense finds and rewrites the License line in configuration text, and
 * that TryValidate refuses keys that are missing, malformed or wrongly signed.
 */
using System;
using System.Text;
using ModernWakeup.App;
using Xunit;

namespace ModernWakeup.Tests;

public class ModernWakeupLicenseTests {
    [Fact]
    public void FindLicenseKeySkipsCommentsAndSplitsAtTheFirstEquals() {
        // Lines starting with # are skipped and the key name matches regardless of case. Key and
        // value are trimmed, the split falls at the first equals sign, and the first License line
        // wins.
        Assert.Equal("ab=cd", ModernWakeupLicense.FindLicenseKey(
            "# License=old\r\n license = ab=cd \r\nLicense=later\r\n"));
        Assert.Null(ModernWakeupLicense.FindLicenseKey("# License=old\nrule"));
    }

    [Fact]
    public void SetLicenseKeyReplacesTheValueOrAddsTheLineFirst() {
        Assert.Equal("# comment\r\nLicense=new\r\nrule\r\n", ModernWakeupLicense.SetLicenseKey(
            "# comment\r\nLicense=<license key>\r\nrule\r\n", "new"));
        // With no active License line, the new line goes first, ended by Environment.NewLine,
        // while the rest keeps its LF endings.
        Assert.Equal("License=new" + Environment.NewLine + "# License=old\nrule\n",
            ModernWakeupLicense.SetLicenseKey("# License=old\nrule\n", "new"));
    }

    [Fact]
    public void TryValidateRefusesMissingMalformedAndBadlySignedKeys() {
        string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("Modern Wakeup\nCustomer"));
        // The last key is a base64 payload and a base64 signature joined by a dot, so only the
        // signature check can refuse it.
        string wrongSignature = Convert.ToBase64String(new byte[256]);

        foreach (string? key in new[] { null, "", "no-separator", "!!!.???", $"{payload}.{wrongSignature}" }) {
            Assert.False(ModernWakeupLicense.TryValidate(key, out _));
        }
    }
}
