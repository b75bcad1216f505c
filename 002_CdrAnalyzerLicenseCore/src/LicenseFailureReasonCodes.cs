/*
 * Defines fixed uppercase text codes for each failure reason and maps the LicenseFailureReason
 * enum onto them. Reports and support therefore carry a stable string rather than an enum number.
 * Because the codes are shown as text, renaming one changes what support staff see.
 */
namespace CdrAnalyzer.LicenseCore;

/// <summary>Stable failure reason codes for diagnostics and customer support.</summary>
public static class LicenseFailureReasonCodes
{
    public const string None = "NONE";
    public const string LicenseFileMissing = "LICENSE_FILE_MISSING";
    public const string LicenseFileReadError = "LICENSE_FILE_READ_ERROR";
    public const string LicenseParseError = "LICENSE_PARSE_ERROR";
    public const string SignatureInvalid = "SIGNATURE_INVALID";
    public const string PublicKeyMissing = "PUBLIC_KEY_MISSING";
    public const string ProductMismatch = "PRODUCT_MISMATCH";
    public const string LicenseVersionUnsupported = "LICENSE_VERSION_UNSUPPORTED";
    public const string LicenseTypeInvalid = "LICENSE_TYPE_INVALID";
    public const string MachineIdUnavailable = "MACHINE_ID_UNAVAILABLE";
    public const string MachineIdMismatch = "MACHINE_ID_MISMATCH";
    public const string LicenseExpired = "LICENSE_EXPIRED";
    public const string LicenseNotYetActive = "LICENSE_NOT_YET_ACTIVE";
    public const string TrustedTimeInvalid = "TRUSTED_TIME_INVALID";
    /// <summary>
    /// Also the fallback that ToCode returns for any reason it does not recognise.
    /// </summary>
    public const string LicenseValidationError = "LICENSE_VALIDATION_ERROR";

    /// <summary>
    /// Maps each enum member one-to-one to its code. An undefined value, such as one cast from an
    /// out-of-range integer, falls back to LICENSE_VALIDATION_ERROR rather than throwing. A new
    /// enum member needs its own arm here, or it too will be reported as that generic code.
    /// </summary>
    public static string ToCode(LicenseFailureReason reason)
    {
        return reason switch
        {
            LicenseFailureReason.None => None,
            LicenseFailureReason.LicenseFileMissing => LicenseFileMissing,
            LicenseFailureReason.LicenseFileReadError => LicenseFileReadError,
            LicenseFailureReason.LicenseParseError => LicenseParseError,
            LicenseFailureReason.SignatureInvalid => SignatureInvalid,
            LicenseFailureReason.PublicKeyMissing => PublicKeyMissing,
            LicenseFailureReason.ProductMismatch => ProductMismatch,
            LicenseFailureReason.LicenseVersionUnsupported => LicenseVersionUnsupported,
            LicenseFailureReason.LicenseTypeInvalid => LicenseTypeInvalid,
            LicenseFailureReason.MachineIdUnavailable => MachineIdUnavailable,
            LicenseFailureReason.MachineIdMismatch => MachineIdMismatch,
            LicenseFailureReason.LicenseExpired => LicenseExpired,
            LicenseFailureReason.LicenseNotYetActive => LicenseNotYetActive,
            LicenseFailureReason.TrustedTimeInvalid => TrustedTimeInvalid,
            LicenseFailureReason.LicenseValidationError => LicenseValidationError,
            _ => LicenseValidationError
        };
    }
}
