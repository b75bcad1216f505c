/*
 * Carries the license fields that Newtonsoft.Json writes to and reads from the JSON license file,
 * with product, type and version defaulting to the current constants. FromJson returns null for
 * blank text or any parse failure, so callers get a single null result instead of an exception.
 */
using Newtonsoft.Json;

namespace CdrAnalyzer.LicenseCore;

/// <summary>Serialized license document bound to a hardware machine ID and signed offline.</summary>
public sealed class LicenseFileDto
{
    public string Product { get; set; } = LicenseConstants.ProductName;

    /// <summary>FULL, TRIAL, or SUPPORT (see <see cref="LicenseConstants"/>).</summary>
    public string LicenseType { get; set; } = LicenseConstants.LicenseTypeFull;

    public string MachineId { get; set; } = string.Empty;

    /// <summary>
    /// Nullable so that a file missing a date deserializes to null, which the signing payload then
    /// writes as an empty field.
    /// </summary>
    public DateTime? IssuedDateUtc { get; set; }

    public DateTime? ExpiryDateUtc { get; set; }

    public string LicenseVersion { get; set; } = LicenseConstants.CurrentLicenseVersion;

    public string LicenseId { get; set; } = string.Empty;

    /// <summary>Base64 RSA signature over canonical payload (Signature field cleared before signing).</summary>
    public string Signature { get; set; } = string.Empty;

    public string ToJson() => JsonConvert.SerializeObject(this, Formatting.Indented);

    public static LicenseFileDto? FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonConvert.DeserializeObject<LicenseFileDto>(json);
        }
        catch
        {
            return null;
        }
    }
}
