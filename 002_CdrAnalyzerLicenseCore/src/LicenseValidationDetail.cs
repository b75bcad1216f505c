/*
 * Immutable record of one validation run: a status for each checked stage, the final verdict with
 * its reason, and the licence and clock values that were seen. The engine builds it step by step
 * with with-expressions and closes every return path through WithFinal.
 */
namespace CdrAnalyzer.LicenseCore;

/// <summary>
/// Per-stage validation outcomes for diagnostics.
/// </summary>
public sealed record LicenseValidationDetail
{
    public LicenseValidationStageStatus LicenseFileFound { get; init; }
    public LicenseValidationStageStatus LicenseFileReadable { get; init; }
    public LicenseValidationStageStatus LicenseParsed { get; init; }
    public LicenseValidationStageStatus SignatureValid { get; init; }
    public LicenseValidationStageStatus PublicKeyAvailable { get; init; }
    public LicenseValidationStageStatus ProductValid { get; init; }
    public LicenseValidationStageStatus LicenseTypeValid { get; init; }
    public LicenseValidationStageStatus LicenseVersionValid { get; init; }
    public LicenseValidationStageStatus MachineIdAvailable { get; init; }
    public LicenseValidationStageStatus MachineIdMatch { get; init; }
    public LicenseValidationStageStatus IssuedDateValid { get; init; }
    public LicenseValidationStageStatus ExpiryValid { get; init; }
    public LicenseValidationStageStatus TrustedTimeValid { get; init; }
    public bool FinalResult { get; init; }
    public LicenseFailureReason FailureReason { get; init; }
    /// <summary>
    /// Starts as NONE so that it agrees with the code WithFinal assigns to a successful result.
    /// </summary>
    public string FailureReasonCode { get; init; } = "NONE";
    public string? LicenseFilePath { get; init; }
    public string? LicensedMachineId { get; init; }
    public string? CurrentMachineId { get; init; }
    public string? LicenseType { get; init; }
    public string? LicenseId { get; init; }
    public string? Product { get; init; }
    public string? LicenseVersion { get; init; }
    public DateTime? IssuedDateUtc { get; init; }
    public DateTime? ExpiryDateUtc { get; init; }
    public DateTime? SystemLocalTime { get; init; }
    public DateTime? SystemUtcTime { get; init; }
    public DateTime? EffectiveTrustedUtc { get; init; }

    /// <summary>
    /// Returns a copy that carries the verdict. When allowed is true, the passed reason is ignored
    /// and both reason fields reset to None and NONE, so a success never carries a failure code.
    /// Otherwise the code string comes from LicenseFailureReasonCodes.ToCode.
    /// </summary>
    public LicenseValidationDetail WithFinal(bool allowed, LicenseFailureReason reason) =>
        this with
        {
            FinalResult = allowed,
            FailureReason = allowed ? LicenseFailureReason.None : reason,
            FailureReasonCode = allowed ? "NONE" : LicenseFailureReasonCodes.ToCode(reason),
        };
}
