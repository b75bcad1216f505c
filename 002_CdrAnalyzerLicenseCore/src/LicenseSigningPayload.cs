/*
 * Joins seven fields with "|" in a fixed order, writing nulls as empty and dates as round-trip ISO
 * 8601 UTC text. Any change to the field order or date format changes the text that the signature
 * covers.
 */
namespace CdrAnalyzer.LicenseCore;

/// <summary>Canonical payload for RSA signing/verification (delimiter-based, Signature excluded).</summary>
public static class LicenseSigningPayload
{
    public static string Build(LicenseFileDto license)
    {
        return string.Join("|",
            license.Product ?? string.Empty,
            license.LicenseType ?? string.Empty,
            license.MachineId ?? string.Empty,
            license.LicenseId ?? string.Empty,
            license.LicenseVersion ?? string.Empty,
            FormatDate(license.IssuedDateUtc),
            FormatDate(license.ExpiryDateUtc));
    }

    internal static string FormatDate(DateTime? dt)
    {
        if (dt == null)
        {
            return string.Empty;
        }

        return dt.Value.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);
    }
}
