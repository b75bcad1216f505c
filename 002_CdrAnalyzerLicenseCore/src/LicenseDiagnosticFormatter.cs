/*
 * Builds a plain-text report from a LicenseValidationDetail, walking through the validation stages
 * in order: file, parsing, key, signature, product, type, version, machine binding, an optional
 * hardware breakdown, dates, and then the final result. StageLabel turns each stage status into a
 * label. All dates are shown in UTC, IDs are cut to sixteen characters, and missing values print
 * as a dash.
 */
using System.Text;

namespace CdrAnalyzer.LicenseCore;

/// <summary>Human-readable diagnostic output for support and troubleshooting.</summary>
public static class LicenseDiagnosticFormatter
{
    /// <summary>
    /// hardware and licensedMachineIdFromFile are fallbacks, used only when detail has no value of
    /// its own for the current or licensed machine ID; a non-null hardware also adds the component
    /// section.
    /// </summary>
    public static string Format(
        LicenseValidationDetail detail,
        string applicationVersion,
        MachineHardwareSnapshot? hardware = null,
        string? licensedMachineIdFromFile = null)
    {
        var sb = new StringBuilder();

        sb.AppendLine("CDR Analyzer License Diagnostic");
        sb.AppendLine(new string('-', 40));
        sb.AppendLine($"Application Version: {applicationVersion}");
        sb.AppendLine();

        sb.AppendLine($"License File: {StageLabel(detail.LicenseFileFound, "FOUND", "MISSING", "N/A")}");
        if (!string.IsNullOrEmpty(detail.LicenseFilePath))
        {
            sb.AppendLine($"Path: {detail.LicenseFilePath}");
        }

        sb.AppendLine($"Readable: {StageLabel(detail.LicenseFileReadable, "VALID", "INVALID", "N/A")}");
        sb.AppendLine($"Parsing: {StageLabel(detail.LicenseParsed, "VALID", "INVALID", "N/A")}");
        sb.AppendLine($"Public Key: {StageLabel(detail.PublicKeyAvailable, "VALID", "INVALID", "N/A")}");
        sb.AppendLine($"Signature: {StageLabel(detail.SignatureValid, "VALID", "INVALID", "N/A")}");
        sb.AppendLine($"Product: {StageLabel(detail.ProductValid, "VALID", "INVALID", "N/A")}{(detail.Product != null ? $" ({detail.Product})" : string.Empty)}");
        sb.AppendLine($"License Type: {detail.LicenseType ?? "—"}");
        sb.AppendLine($"License Version: {StageLabel(detail.LicenseVersionValid, "VALID", "INVALID", "N/A")}{(detail.LicenseVersion != null ? $" ({detail.LicenseVersion})" : string.Empty)}");
        if (!string.IsNullOrEmpty(detail.LicenseId))
        {
            sb.AppendLine($"License ID: {TruncateId(detail.LicenseId)}");
        }

        sb.AppendLine();

        // The detail value wins over the file value through ??; when both are null or blank,
        // TruncateId prints a dash.
        sb.AppendLine($"Licensed Machine ID: {TruncateId(detail.LicensedMachineId ?? licensedMachineIdFromFile)}");
        sb.AppendLine($"Current Machine ID: {TruncateId(detail.CurrentMachineId ?? hardware?.MachineId)}");
        sb.AppendLine($"Machine ID Available: {StageLabel(detail.MachineIdAvailable, "VALID", "INVALID", "N/A")}");
        sb.AppendLine($"Machine Match: {StageLabel(detail.MachineIdMatch, "YES", "NO", "N/A")}");
        sb.AppendLine();

        if (hardware != null)
        {
            sb.AppendLine("Machine ID Diagnostic");
            sb.AppendLine(new string('-', 40));
            sb.AppendLine($"Machine ID Version: {hardware.MachineIdVersion}");
            sb.AppendLine($"Canonical: {hardware.CanonicalString}");
            sb.AppendLine("Components:");
            foreach (var component in hardware.Components)
            {
                sb.AppendLine($"  {component.Key}: {component.Value}");
            }

            sb.AppendLine();
        }

        sb.AppendLine("Date / Time");
        sb.AppendLine(new string('-', 40));
        sb.AppendLine($"System Local: {FormatDate(detail.SystemLocalTime)}");
        sb.AppendLine($"System UTC: {FormatDate(detail.SystemUtcTime)}");
        sb.AppendLine($"Effective Trusted UTC: {FormatDate(detail.EffectiveTrustedUtc)}");
        sb.AppendLine($"Issued UTC: {FormatDate(detail.IssuedDateUtc)}");
        sb.AppendLine($"Expiry UTC: {FormatDate(detail.ExpiryDateUtc)}");
        sb.AppendLine($"Issued Valid: {StageLabel(detail.IssuedDateValid, "VALID", "INVALID", "N/A")}");
        sb.AppendLine($"Expiry Valid: {StageLabel(detail.ExpiryValid, "VALID", "INVALID", "N/A")}");
        sb.AppendLine($"Trusted Time: {StageLabel(detail.TrustedTimeValid, "VALID", "INVALID", "N/A")}");
        sb.AppendLine();

        // The REASON line is added only on failure, and it prints FailureReasonCode exactly as
        // stored.
        sb.AppendLine($"FINAL RESULT: {(detail.FinalResult ? "VALID" : "INVALID")}");
        if (!detail.FinalResult)
        {
            sb.AppendLine($"REASON: {detail.FailureReasonCode}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Callers pass their own words for the valid, invalid and not-applicable cases, for example
    /// YES and NO for machine match. Skipped always prints SKIPPED, and any value outside the enum
    /// prints UNKNOWN instead of throwing.
    /// </summary>
    private static string StageLabel(
        LicenseValidationStageStatus status,
        string validLabel = "VALID",
        string invalidLabel = "INVALID",
        string naLabel = "N/A")
    {
        return status switch
        {
            LicenseValidationStageStatus.Valid => validLabel,
            LicenseValidationStageStatus.Invalid => invalidLabel,
            LicenseValidationStageStatus.NotApplicable => naLabel,
            LicenseValidationStageStatus.Skipped => "SKIPPED",
            _ => "UNKNOWN"
        };
    }

    /// <summary>
    /// Converts to UTC before formatting, so a Local value shifts by the machine offset, and
    /// ToUniversalTime treats an Unspecified kind as local; the month abbreviation follows the
    /// current culture.
    /// </summary>
    private static string FormatDate(DateTime? dt)
    {
        if (dt == null)
        {
            return "—";
        }

        return dt.Value.ToUniversalTime().ToString("dd-MMM-yyyy HH:mm:ss 'UTC'");
    }

    /// <summary>
    /// Trims the ID and keeps its first 16 characters followed by "...", so a 64-character hash
    /// shows as 16 characters plus three dots, while IDs of 16 or fewer characters are returned
    /// whole.
    /// </summary>
    private static string TruncateId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return "—";
        }

        var trimmed = id.Trim();
        return trimmed.Length <= 16 ? trimmed : trimmed[..16] + "...";
    }
}
