using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ModernWakeup.App;

public sealed class ModernWakeupLicenseInfo(string product, string customer) {
    public string Product { get; } = product;
    public string Customer { get; } = customer;
}

/// <summary>
/// License keys: base64(payload).base64(signature), the payload being UTF-8 "product\ncustomer"
/// and the signature RSA PKCS#1 v1.5 with SHA-256 over the payload. Only the public key is here;
/// keys are signed elsewhere.
/// </summary>
public static class ModernWakeupLicense {
    private const string LicenseName = "License";

    /// <summary>The modulus of the vendor's RSA public key; its exponent is 65537.</summary>
    private const string PublicKeyModulus =
        "z63wAgwQ9cHzMhLASuZY5S+39BcDTzVuKmCALVyQ+bXCwGb9dLLEoZIZrcKX9gBWqmulYOwufzjVWGm2r/Vy" +
        "TMqIA3fkME4idl0eYSvVdInJdEMURnjLLGDDT9H0P5xvRRff4hjZ9MoYjw7U9gkUJ8yUWLo1FZm05yi54eoL" +
        "qzD6fRgA5JNzvV/jMZXILPY+R2norTSbV2NgC14od1qXMlrKN27Kyruc+u09B84ohEOuNLOSfmztUGyQObwP" +
        "uOpxhMKJR5zPxGG/V4dpZguwYdPoPYMBnGUKwnQEbdhf8pahl02YwbO+jcmpfUWGNpaV8TybAJaleA8OJBmZ" +
        "je1CzQ==";

    private const string SupporterKeyPath = @"Software\Elrafen Interactive\Elrafen PVR";

    /// <summary>The value of the first License= line, trimmed; null when there is none.</summary>
    public static string? FindLicenseKey(string configuration) {
        string[] lines = configuration.Split('\n');
        int index = FindLicenseLine(lines);
        return index < 0 ? null : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
    }

    /// <summary>
    /// The configuration with the License= line's value replaced, or with License=key added as
    /// the first line when there is none. The other lines stay as they are.
    /// </summary>
    public static string SetLicenseKey(string configuration, string key) {
        string[] lines = configuration.Split('\n');
        int index = FindLicenseLine(lines);
        if (index < 0) {
            return $"{LicenseName}={key}{Environment.NewLine}{configuration}";
        }
        string line = lines[index];
        lines[index] = line.Substring(0, line.IndexOf('=') + 1) + key +
            (line.EndsWith("\r", StringComparison.Ordinal) ? "\r" : string.Empty);
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Checks the key's signature against the public key. Null, empty, malformed and badly signed
    /// keys give false, and info is then null.
    /// </summary>
    public static bool TryValidate(string? key, out ModernWakeupLicenseInfo info) {
        info = null!;
        string[] parts = key?.Split('.') ?? [];
        if (parts.Length != 2) {
            return false;
        }
        byte[] payload;
        byte[] signature;
        try {
            payload = Convert.FromBase64String(parts[0]);
            signature = Convert.FromBase64String(parts[1]);
        } catch (FormatException) {
            return false;
        }
        using (RSA rsa = RSA.Create()) {
            rsa.ImportParameters(new RSAParameters {
                Modulus = Convert.FromBase64String(PublicKeyModulus),
                Exponent = [1, 0, 1],
            });
            if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1)) {
                return false;
            }
        }
        string[] fields = Encoding.UTF8.GetString(payload).Split('\n');
        if (fields.Length != 2) {
            return false;
        }
        info = new ModernWakeupLicenseInfo(fields[0], fields[1]);
        return true;
    }

    /// <summary>
    /// A supporter of Elrafen PVR has its license key in the user's registry; when that key
    /// validates, the supporter is its customer.
    /// </summary>
    public static bool TryLoadSupporter(out string supporter) {
        supporter = string.Empty;
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(SupporterKeyPath);
        if (!TryValidate(key?.GetValue("LicenseKey") as string, out ModernWakeupLicenseInfo info)) {
            return false;
        }
        supporter = info.Customer;
        return true;
    }

    /// <summary>
    /// The index of the first License= line, the name matched without regard to case and split
    /// from its value at the first '='. A comment, "# License=...", has another name. -1 when there
    /// is none.
    /// </summary>
    private static int FindLicenseLine(string[] lines) {
        for (int index = 0; index < lines.Length; index++) {
            string line = lines[index].Trim();
            int equals = line.IndexOf('=');
            if (equals > 0 && string.Equals(line.Substring(0, equals).Trim(), LicenseName,
                    StringComparison.OrdinalIgnoreCase)) {
                return index;
            }
        }
        return -1;
    }
}
