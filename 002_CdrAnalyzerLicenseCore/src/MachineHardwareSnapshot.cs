/*
 * Parses a canonical hardware string of KEY:value segments joined by '|' into a snapshot holding
 * the trimmed string, its parsed components and the machine identifier that MachineIdCalculator
 * hashes from that whole trimmed string. FromCanonical does all the parsing, and Compare reuses it
 * for the current string. DescribeComponentKeys only returns display notes about how stable each
 * key tends to be.
 */
namespace CdrAnalyzer.LicenseCore;

public sealed class MachineHardwareSnapshot
{
    public const int CurrentMachineIdVersion = 1;

    public string CanonicalString { get; init; } = string.Empty;
    public string MachineId { get; init; } = string.Empty;
    public int MachineIdVersion { get; init; } = CurrentMachineIdVersion;
    public IReadOnlyList<MachineHardwareComponent> Components { get; init; } = Array.Empty<MachineHardwareComponent>();

    public static MachineHardwareSnapshot FromCanonical(string canonicalString)
    {
        // A null input becomes empty, so it yields no components and an empty MachineId instead of
        // reaching the calculator, which throws on blank input.
        var t = canonicalString?.Trim() ?? string.Empty;
        var comps = new List<MachineHardwareComponent>();
        foreach (var seg in t.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = seg.Trim();
            var idx = trimmed.IndexOf(':');
            // A segment is skipped when it has no colon or starts with one, so "CPU" and ":x" are
            // dropped, while "CPU:" is kept with an empty value.
            if (idx <= 0)
            {
                continue;
            }

            // The split is at the first colon only, so "BIOS:v1:2" gives key BIOS and value
            // "v1:2".
            var key = trimmed.Substring(0, idx).Trim();
            var val = trimmed.Substring(idx + 1).Trim();
            comps.Add(new MachineHardwareComponent
            {
                Key = key,
                Value = val,
                CanonicalToken = key + ":" + val
            });
        }

        // The hash covers the trimmed string t and not the rebuilt tokens, so segments that were
        // skipped or extra spaces inside segments still change the identifier.
        var machineId = string.IsNullOrEmpty(t)
            ? string.Empty
            : MachineIdCalculator.ComputeFromCanonical(t);

        return new MachineHardwareSnapshot
        {
            CanonicalString = t,
            MachineId = machineId,
            MachineIdVersion = CurrentMachineIdVersion,
            Components = comps
        };
    }

    /// <summary>
    /// Builds a snapshot from the current canonical hardware string.
    /// </summary>
    public static MachineHardwareSnapshot Compare(string licensedMachineId, string currentCanonical)
    {
        var cur = FromCanonical(currentCanonical);
        return new MachineHardwareSnapshot
        {
            CanonicalString = cur.CanonicalString,
            MachineId = cur.MachineId,
            MachineIdVersion = cur.MachineIdVersion,
            Components = cur.Components
        };
    }

    /// <summary>
    /// A new array is built on every call, and its entries are plain text for display and are never
    /// parsed.
    /// </summary>
    public static IReadOnlyList<string> DescribeComponentKeys() => new[]
    {
        "BIOS / BIOS_VER — may change after BIOS/firmware updates",
        "MB_SERIAL / MB_PRODUCT — usually stable; WMI may alternate fallbacks",
        "SYS_SERIAL / SYS_PRODUCT — usually stable; WMI may alternate fallbacks",
        "DISK_PHYS — may change if boot disk is replaced",
        "CPU — generally stable but WMI/registry paths can differ",
        "UNIQUE_ID — MachineGuid from registry; stable unless OS reinstall"
    };
}
