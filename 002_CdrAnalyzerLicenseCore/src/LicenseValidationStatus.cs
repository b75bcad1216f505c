/*
 * Two enums for reporting license checks: numbered reasons why licensed features are unavailable,
 * and the status of each validation stage.
 */
namespace CdrAnalyzer.LicenseCore;

/// <summary>
/// Machine-readable reasons explaining why licensed features are unavailable.
/// </summary>
public enum LicenseFailureReason
{
    /// <summary>
    /// Each member has an explicit number, so its integer value does not depend on its position in
    /// the list.
    /// </summary>
    None = 0,
    LicenseFileMissing = 1,
    LicenseFileReadError = 2,
    LicenseParseError = 3,
    SignatureInvalid = 4,
    PublicKeyMissing = 5,
    ProductMismatch = 6,
    LicenseVersionUnsupported = 7,
    LicenseTypeInvalid = 8,
    MachineIdUnavailable = 9,
    MachineIdMismatch = 10,
    LicenseExpired = 11,
    LicenseNotYetActive = 12,
    TrustedTimeInvalid = 13,
    LicenseValidationError = 14,
}

public enum LicenseValidationStageStatus
{
    /// <summary>
    /// Unknown is first, so it is the default value of an unset field of this type.
    /// </summary>
    Unknown,
    Valid,
    Invalid,
    NotApplicable,
    Skipped,
}
