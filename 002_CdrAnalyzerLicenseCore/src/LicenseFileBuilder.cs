/*
 * Turns a machine ID, dates and an optional ID into a signed license. It checks and normalizes the
 * type, uppercases the trimmed machine ID, cuts both dates to midnight UTC, fills in product and
 * version from the constants, and signs the result with the caller's RSA private key.
 * WriteLicenseFile saves the result as indented JSON.
 */
using System.Security.Cryptography;

namespace CdrAnalyzer.LicenseCore;

/// <summary>Creates signed license files using the developer RSA private key.</summary>
public static class LicenseFileBuilder
{
    public static LicenseFileDto CreateSignedLicense(
        string machineId,
        DateTime issuedUtc,
        DateTime expiryUtc,
        RSA privateKey,
        string? licenseId = null,
        string licenseType = LicenseConstants.LicenseTypeFull)
    {
        if (string.IsNullOrWhiteSpace(licenseType))
        {
            throw new ArgumentException("License type is required.", nameof(licenseType));
        }

        if (!LicenseConstants.IsSupportedLicenseType(licenseType))
        {
            throw new ArgumentException($"Unsupported license type: {licenseType}", nameof(licenseType));
        }

        // Uppercasing keeps the signed text the same however the caller cased the type; for
        // example, " trial" becomes TRIAL.
        var normalizedType = licenseType.Trim().ToUpperInvariant();
        string normalizedMachineId;

        if (LicenseConstants.IsSupportLicenseType(normalizedType))
        {
            normalizedMachineId = LicenseConstants.SupportMachineIdMarker.ToUpperInvariant();
        }
        else
        {
            if (string.IsNullOrWhiteSpace(machineId))
            {
                throw new ArgumentException("Machine ID is required.", nameof(machineId));
            }

            // The machine ID is trimmed and uppercased, so hex IDs given in lower case produce the
            // same stored and signed value.
            normalizedMachineId = machineId.Trim().ToUpperInvariant();
        }

        var license = new LicenseFileDto
        {
            Product = LicenseConstants.ProductName,
            LicenseType = normalizedType,
            MachineId = normalizedMachineId,
            IssuedDateUtc = DateTime.SpecifyKind(issuedUtc.Date, DateTimeKind.Utc),
            ExpiryDateUtc = DateTime.SpecifyKind(expiryUtc.Date, DateTimeKind.Utc),
            LicenseVersion = LicenseConstants.CurrentLicenseVersion,
            LicenseId = licenseId ?? Guid.NewGuid().ToString("N")
        };

        license.Signature = string.Empty;
        license.Signature = RsaLicenseSignature.Sign(license, privateKey);
        return license;
    }

    public static void WriteLicenseFile(LicenseFileDto license, string outputPath) =>
        File.WriteAllText(outputPath, license.ToJson());
}
