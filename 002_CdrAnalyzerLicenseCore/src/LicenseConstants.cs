/*
 * Holds the product name, license type strings, file name and version values that the license
 * builder and checks share, plus helpers that classify a license type or machine ID. The helpers
 * trim the input and ignore case. IsSupportedLicenseType accepts only FULL and TRIAL, so the
 * builder rejects every other type before anything is signed.
 */
namespace CdrAnalyzer.LicenseCore;

/// <summary>Shared licensing constants for RSA-signed host-generated licenses.</summary>
public static class LicenseConstants
{
    /// <summary>
    /// Written into every new license and used as the first field of the signed payload, so
    /// changing it changes the text that every signature covers.
    /// </summary>
    public const string ProductName = "CDR Analyzer";

    /// <summary>License types supported by the signed license format (case-insensitive on validation).</summary>
    public const string LicenseTypeFull = "FULL";
    public const string LicenseTypeTrial = "TRIAL";
    public const string LicenseTypeSupport = "SUPPORT";

    /// <summary>
    /// Support license generation and activation are disabled.
    /// Set to true to re-enable SUPPORT license type handling (generation + activation).
    /// </summary>
    public const bool SupportLicensesEnabled = false;

    /// <summary>Reserved sentinel stored in LicensedMachineId for SUPPORT licenses (not a hardware hash).</summary>
    public const string SupportMachineIdMarker =
        "C2DC2EFF3C6C35FE35D1C523A242588A9D27BE859E3A28E0CD6E68F6869C113C";

    /// <summary>Default SUPPORT license validity (calendar days from issued date).</summary>
    public const int DefaultSupportExpiryDays = 20;

    /// <summary>Maximum SUPPORT license validity window.</summary>
    public const int MaxSupportExpiryDays = 365;

    /// <summary>
    /// Stamped into each new license and included in the signed payload.
    /// </summary>
    public const string CurrentLicenseVersion = "1";
    public const string LicenseFileName = "CdrLicense.lic";

    /// <summary>Machine ID algorithm version embedded in licenses.</summary>
    public const int CurrentMachineIdVersion = 1;

    /// <summary>
    /// Returns true only for FULL or TRIAL after trimming, ignoring case, so " trial " passes while
    /// SUPPORT does not; null, empty or whitespace input returns false.
    /// </summary>
    public static bool IsSupportedLicenseType(string? licenseType)
    {
        if (string.IsNullOrWhiteSpace(licenseType))
        {
            return false;
        }

        var trimmed = licenseType.Trim();

        return string.Equals(trimmed, LicenseTypeFull, StringComparison.OrdinalIgnoreCase)
               || string.Equals(trimmed, LicenseTypeTrial, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null input makes ?.Trim() yield null, and string.Equals treats that as unequal to the
    /// non-null constant, so these helpers return false for null.
    /// </summary>
    public static bool IsTrialLicenseType(string? licenseType) =>
        string.Equals(licenseType?.Trim(), LicenseTypeTrial, StringComparison.OrdinalIgnoreCase);

    public static bool IsFullLicenseType(string? licenseType) =>
        string.Equals(licenseType?.Trim(), LicenseTypeFull, StringComparison.OrdinalIgnoreCase);

    public static bool IsSupportLicenseType(string? licenseType) =>
        string.Equals(licenseType?.Trim(), LicenseTypeSupport, StringComparison.OrdinalIgnoreCase);

    public static bool IsSupportMachineMarker(string? machineId) =>
        string.Equals(machineId?.Trim(), SupportMachineIdMarker, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// SUPPORT licenses are not supported. Only exact machine match is allowed (relaxed binding disabled).
    /// </summary>
    public static bool AllowsRelaxedMachineBinding(string? licenseType, string? machineId) => false;
}
