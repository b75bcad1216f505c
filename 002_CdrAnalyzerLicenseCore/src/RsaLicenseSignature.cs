/*
 * Signs a license by applying RSA-PSS with SHA-256 to the UTF-8 bytes of
 * LicenseSigningPayload.Build, and verifies against the embedded public key. Verification returns
 * false and never throws.
 */
using System.Security.Cryptography;
using System.Text;

namespace CdrAnalyzer.LicenseCore;

/// <summary>
/// RSA-PSS / SHA256 over the canonical signature payload.
/// </summary>
public static class RsaLicenseSignature
{
    public static string Sign(LicenseFileDto license, RSA privateKey)
    {
        // Sign and Verify must both build the payload through this same call, otherwise a valid
        // signature would stop matching.
        var payload = LicenseSigningPayload.Build(license);
        var bytes = Encoding.UTF8.GetBytes(payload);
        return Convert.ToBase64String(privateKey.SignData(
            bytes,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pss));
    }

    /// <summary>Returns true only when an embedded public key exists, loads, and is at least 2048 bits.</summary>
    public static bool IsPublicKeyAvailable()
    {
        try
        {
            // An empty key, a key that fails to load, or a key under 2048 bits all make this
            // false. Verify then rejects every license.
            if (string.IsNullOrWhiteSpace(LicensePublicKeys.PublicKeyXml)) { return false; }
            using var rsa = RSA.Create();
            rsa.FromXmlString(LicensePublicKeys.PublicKeyXml);
            return rsa.KeySize >= 2048;
        }
        catch
        {
            return false;
        }
    }

    public static bool Verify(LicenseFileDto license)
    {
        if (license is null || string.IsNullOrWhiteSpace(license.Signature)) { return false; }
        if (!IsPublicKeyAvailable()) { return false; }

        try
        {
            // Malformed base64 throws here, and the catch below turns that into false.
            var sigBytes = Convert.FromBase64String(license.Signature);
            var payload = LicenseSigningPayload.Build(license);
            var data = Encoding.UTF8.GetBytes(payload);
            using var rsa = RSA.Create();
            rsa.FromXmlString(LicensePublicKeys.PublicKeyXml);
            return rsa.VerifyData(data, sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch
        {
            return false;
        }
    }
}
