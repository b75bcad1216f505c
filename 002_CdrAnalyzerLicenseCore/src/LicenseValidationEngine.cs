/*
 * Runs a licence through a fixed chain of checks and returns a LicenseValidationDetail that
 * records every stage. The JSON comes from the context or from the licence file and is parsed. It
 * is then checked in this order: public key, required fields, version, product, licence type,
 * signature, machine binding, clock tampering, issue date and expiry. The first failure returns at
 * once. Each step rebuilds the immutable detail, FailAt marks stages that were never reached, and
 * any unexpected exception becomes LicenseValidationError.
 */
namespace CdrAnalyzer.LicenseCore;

/// <summary>
/// Single authoritative license evaluation path.
/// </summary>
public static class LicenseValidationEngine
{
    public static LicenseValidationDetail Validate(LicenseValidationContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // Context values are copied in first so they appear in the detail even if validation stops
        // at the first stage. The public key check runs here, before any file access, but its
        // result is only acted on after parsing.
        var detail = new LicenseValidationDetail
        {
            CurrentMachineId = context.CurrentMachineId?.Trim().ToUpperInvariant(),
            SystemUtcTime = context.SystemUtc,
            SystemLocalTime = context.SystemLocal,
            EffectiveTrustedUtc = context.EffectiveUtc,
            LicenseFilePath = context.LicenseFilePath,
            PublicKeyAvailable = RsaLicenseSignature.IsPublicKeyAvailable()
                ? LicenseValidationStageStatus.Valid
                : LicenseValidationStageStatus.Invalid,
        };

        try
        {
            // Preloaded JSON takes precedence. The file path is only consulted when the preloaded
            // text is null or whitespace.
            var json = context.PreloadedLicenseJson;
            var filePath = context.LicenseFilePath;

            if (string.IsNullOrWhiteSpace(json))
            {
                // A blank path and a nonexistent file both report LicenseFileMissing. Only the
                // readable and parsed stages are marked Skipped; the other stages keep their
                // initial status.
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    detail = detail with
                    {
                        LicenseFileFound = LicenseValidationStageStatus.Invalid,
                        LicenseFileReadable = LicenseValidationStageStatus.Skipped,
                        LicenseParsed = LicenseValidationStageStatus.Skipped,
                    };

                    return detail.WithFinal(false, LicenseFailureReason.LicenseFileMissing);
                }

                detail = detail with { LicenseFileFound = LicenseValidationStageStatus.Valid };

                // Any exception from reading, such as denied access or a file removed after the
                // Exists check, is reported as a read error here rather than reaching the outer
                // catch.
                try
                {
                    json = File.ReadAllText(filePath);
                    detail = detail with { LicenseFileReadable = LicenseValidationStageStatus.Valid };
                }
                catch
                {
                    detail = detail with
                    {
                        LicenseFileReadable = LicenseValidationStageStatus.Invalid,
                        LicenseParsed = LicenseValidationStageStatus.Skipped,
                    };

                    return detail.WithFinal(false, LicenseFailureReason.LicenseFileReadError);
                }
            }
            else
            {
                // Preloaded text counts as both found and readable, because no file is touched.
                detail = detail with
                {
                    LicenseFileFound = LicenseValidationStageStatus.Valid,
                    LicenseFileReadable = LicenseValidationStageStatus.Valid,
                };
            }

            // A null result is reported as a parse error. An exception thrown while parsing falls
            // to the outer catch and is reported as LicenseValidationError instead.
            var dto = LicenseFileDto.FromJson(json);
            if (dto == null)
            {
                detail = detail with { LicenseParsed = LicenseValidationStageStatus.Invalid };
                return detail.WithFinal(false, LicenseFailureReason.LicenseParseError);
            }

            // Licence fields are recorded before any check, so the diagnostics show what the file
            // claimed even when it is rejected. The machine ID is trimmed and upper-cased for
            // display only.
            detail = detail with
            {
                LicenseParsed = LicenseValidationStageStatus.Valid,
                Product = dto.Product,
                LicenseType = dto.LicenseType,
                LicenseVersion = dto.LicenseVersion,
                LicensedMachineId = dto.MachineId?.Trim().ToUpperInvariant(),
                LicenseId = dto.LicenseId,
                IssuedDateUtc = NormalizeUtcDate(dto.IssuedDateUtc),
                ExpiryDateUtc = NormalizeUtcDate(dto.ExpiryDateUtc),
            };

            // The missing key is only acted on here so that the parsed fields above are still
            // recorded. The signature stage is marked Skipped because verification cannot run.
            if (detail.PublicKeyAvailable != LicenseValidationStageStatus.Valid)
            {
                return FailAt(
                    detail,
                    LicenseFailureReason.PublicKeyMissing,
                    signatureValid: LicenseValidationStageStatus.Skipped);
            }

            // Missing required fields are reported as a parse error, not as a separate reason.
            // LicenseVersion is not in this list; a null version fails the next check as
            // unsupported.
            if (string.IsNullOrWhiteSpace(dto.Product) ||
                string.IsNullOrWhiteSpace(dto.LicenseType) ||
                string.IsNullOrWhiteSpace(dto.MachineId) ||
                string.IsNullOrWhiteSpace(dto.Signature) ||
                !dto.ExpiryDateUtc.HasValue ||
                !dto.IssuedDateUtc.HasValue)
            {
                return FailAt(
                    detail,
                    LicenseFailureReason.LicenseParseError,
                    signatureValid: LicenseValidationStageStatus.Skipped);
            }

            // Only the exact string 1 is accepted, compared case-sensitively, so 1.0 or " 1"
            // fails.
            if (!string.Equals(dto.LicenseVersion, "1", StringComparison.Ordinal))
            {
                detail = detail with { LicenseVersionValid = LicenseValidationStageStatus.Invalid };
                return FailAt(
                    detail,
                    LicenseFailureReason.LicenseVersionUnsupported,
                    signatureValid: LicenseValidationStageStatus.Skipped);
            }

            detail = detail with { LicenseVersionValid = LicenseValidationStageStatus.Valid };

            // The comparison ignores case, so "cdr analyzer" passes, but surrounding spaces do
            // not.
            if (!string.Equals(dto.Product, "CDR Analyzer", StringComparison.OrdinalIgnoreCase))
            {
                detail = detail with { ProductValid = LicenseValidationStageStatus.Invalid };
                return FailAt(
                    detail,
                    LicenseFailureReason.ProductMismatch,
                    signatureValid: LicenseValidationStageStatus.Skipped);
            }

            detail = detail with { ProductValid = LicenseValidationStageStatus.Valid };

            // Version, product and type are all checked before the signature. Each of these
            // failures marks the signature Skipped so the detail shows it never ran.
            if (!LicenseConstants.IsSupportedLicenseType(dto.LicenseType))
            {
                detail = detail with { LicenseTypeValid = LicenseValidationStageStatus.Invalid };
                return FailAt(
                    detail,
                    LicenseFailureReason.LicenseTypeInvalid,
                    signatureValid: LicenseValidationStageStatus.Skipped);
            }

            detail = detail with { LicenseTypeValid = LicenseValidationStageStatus.Valid };

            // SignatureValid is set here directly, so the failure below uses WithFinal rather than
            // FailAt.
            var signatureOk = RsaLicenseSignature.Verify(dto);
            detail = detail with
            {
                SignatureValid = signatureOk ? LicenseValidationStageStatus.Valid : LicenseValidationStageStatus.Invalid,
            };

            if (!signatureOk)
            {
                return detail.WithFinal(false, LicenseFailureReason.SignatureInvalid);
            }

            // Tests the raw context value, so a whitespace-only ID counts as unavailable.
            // MachineIdMatch is marked Skipped.
            if (string.IsNullOrWhiteSpace(context.CurrentMachineId))
            {
                detail = detail with
                {
                    MachineIdAvailable = LicenseValidationStageStatus.Invalid,
                };
                return FailAt(
                    detail,
                    LicenseFailureReason.MachineIdUnavailable,
                    machineIdMatch: LicenseValidationStageStatus.Skipped);
            }

            detail = detail with { MachineIdAvailable = LicenseValidationStageStatus.Valid };

            // Whether binding is relaxed is decided by LicenseConstants from the type and the
            // licensed ID. A support-type licence must be relaxed; otherwise it is rejected as
            // LicenseTypeInvalid, with MachineIdMatch marked Invalid.
            var relaxedMachine = LicenseConstants.AllowsRelaxedMachineBinding(dto.LicenseType, dto.MachineId);
            if (LicenseConstants.IsSupportLicenseType(dto.LicenseType) &&
                !relaxedMachine)
            {
                detail = detail with { MachineIdMatch = LicenseValidationStageStatus.Invalid };
                return detail.WithFinal(false, LicenseFailureReason.LicenseTypeInvalid);
            }

            if (!relaxedMachine)
            {
                // Compares the untrimmed licence ID and the untrimmed context ID while ignoring
                // case, so abc-1 matches ABC-1.
                var machineOk = string.Equals(
                    dto.MachineId,
                    context.CurrentMachineId,
                    StringComparison.OrdinalIgnoreCase);

                detail = detail with
                {
                    MachineIdMatch = machineOk ? LicenseValidationStageStatus.Valid : LicenseValidationStageStatus.Invalid,
                };

                if (!machineOk)
                {
                    return detail.WithFinal(false, LicenseFailureReason.MachineIdMismatch);
                }
            }
            else
            {
                // With relaxed binding no comparison runs, so the stage is recorded as
                // NotApplicable rather than Valid.
                detail = detail with { MachineIdMatch = LicenseValidationStageStatus.NotApplicable };
            }

            // The tamper flag is only checked after the identity checks pass. It marks expiry as
            // Skipped and leaves IssuedDateValid at its initial status.
            if (context.ClockTampered)
            {
                detail = detail with { TrustedTimeValid = LicenseValidationStageStatus.Invalid };
                return FailAt(
                    detail,
                    LicenseFailureReason.TrustedTimeInvalid,
                    expiryValid: LicenseValidationStageStatus.Skipped);
            }

            detail = detail with { TrustedTimeValid = LicenseValidationStageStatus.Valid };

            // Both date checks use EffectiveUtc, not SystemUtc, and compare whole days. An expiry
            // at any time on a given day stays valid through that entire trusted day and fails
            // from the next day. The ! operators rely on the required-field check, which
            // guarantees both dates.
            var trustedDate = context.EffectiveUtc.Date;
            var issuedDate = detail.IssuedDateUtc!.Value.Date;
            var expiryDate = detail.ExpiryDateUtc!.Value.Date;

            // A trusted day earlier than the issue day is reported as not yet active, before
            // expiry is considered.
            if (trustedDate < issuedDate)
            {
                detail = detail with { IssuedDateValid = LicenseValidationStageStatus.Invalid };
                return detail.WithFinal(false, LicenseFailureReason.LicenseNotYetActive);
            }

            detail = detail with { IssuedDateValid = LicenseValidationStageStatus.Valid };

            if (trustedDate > expiryDate)
            {
                detail = detail with { ExpiryValid = LicenseValidationStageStatus.Invalid };
                return detail.WithFinal(false, LicenseFailureReason.LicenseExpired);
            }

            detail = detail with { ExpiryValid = LicenseValidationStageStatus.Valid };
            return detail.WithFinal(true, LicenseFailureReason.None);
        }
        catch
        {
            // Any other exception keeps the stage statuses reached so far and marks the run
            // failed.
            return detail.WithFinal(false, LicenseFailureReason.LicenseValidationError);
        }
    }

    /// <summary>
    /// Applies each given status only where the detail still holds Unknown, so an outcome that is
    /// already recorded is never overwritten, and then stamps the failure. Arguments left at
    /// Unknown change nothing.
    /// </summary>
    private static LicenseValidationDetail FailAt(
        LicenseValidationDetail detail,
        LicenseFailureReason reason,
        LicenseValidationStageStatus signatureValid = LicenseValidationStageStatus.Unknown,
        LicenseValidationStageStatus machineIdMatch = LicenseValidationStageStatus.Unknown,
        LicenseValidationStageStatus expiryValid = LicenseValidationStageStatus.Unknown)
    {
        if (signatureValid != LicenseValidationStageStatus.Unknown && detail.SignatureValid == LicenseValidationStageStatus.Unknown)
        {
            detail = detail with { SignatureValid = signatureValid };
        }

        if (machineIdMatch != LicenseValidationStageStatus.Unknown && detail.MachineIdMatch == LicenseValidationStageStatus.Unknown)
        {
            detail = detail with { MachineIdMatch = machineIdMatch };
        }

        if (expiryValid != LicenseValidationStageStatus.Unknown && detail.ExpiryValid == LicenseValidationStageStatus.Unknown)
        {
            detail = detail with { ExpiryValid = expiryValid };
        }

        return detail.WithFinal(false, reason);
    }

    /// <summary>
    /// Local values are converted to UTC. Unspecified values are relabelled as UTC without shifting
    /// the clock value, so an unspecified 10:00 stays 10:00 UTC.
    /// </summary>
    private static DateTime? NormalizeUtcDate(DateTime? value) =>
        value.HasValue
            ? value.Value.Kind switch
            {
                DateTimeKind.Utc => value.Value,
                DateTimeKind.Local => value.Value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(value.Value, DateTimeKind.Utc),
            }
            : null;
}
