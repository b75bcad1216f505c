/*
 * Turns hardware evidence into a 64-character uppercase hex machine identifier, which is a SHA-256
 * hash. When the text already carries such an identifier it is extracted and returned unchanged.
 * Otherwise the diagnostics lines are normalized into '|'-joined KEY:value form and that string is
 * hashed. The class keeps no state beyond two compiled regexes, which are only read.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CdrAnalyzer.LicenseCore;

/// <summary>
/// Converts hardware fingerprint evidence (canonical string or diagnostics text) into Machine ID (SHA256 hex).
/// No persistence, no network.
/// </summary>
public static class MachineIdCalculator
{
    /// <summary>
    /// The word boundaries make only a standalone run of exactly 64 hex digits match, so a 65-digit
    /// run produces no match.
    /// </summary>
    private static readonly Regex MachineIdHex = new(@"\b([0-9A-Fa-f]{64})\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The key must start with an uppercase letter and may go on with uppercase letters, digits or
    /// underscores. The value may be empty, and the normalizer uses that case to pair the key with
    /// the next line.
    /// </summary>
    private static readonly Regex LabeledHardwareLine = new(@"^([A-Z][A-Z0-9_]*)\s*:\s*(.*)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool IsMachineIdHex(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) { return false; }
        var t = text.Trim();
        // Uri.IsHexDigit accepts both cases, so both lowercase and uppercase identifiers pass.
        return t.Length == 64 && t.All(Uri.IsHexDigit);
    }

    /// <summary>Returns an existing 64-char hex Machine ID if the text contains one.</summary>
    public static string? TryExtractExistingMachineId(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) { return null; }
        var t = text.Trim();
        if (IsMachineIdHex(t))
        {
            return t.ToUpperInvariant();
        }

        // A 64-digit run found inside longer text is trusted only if the text labels it as a
        // Machine ID or MachineId, or if the text without line breaks is nothing but that hex.
        var m = MachineIdHex.Match(t);
        if (!m.Success)
        {
            return null;
        }

        if (t.Contains("Machine ID", StringComparison.OrdinalIgnoreCase)
            || t.Contains("MachineId", StringComparison.OrdinalIgnoreCase)
            || IsMachineIdHex(t.Replace("\r", "").Replace("\n", "").Trim()))
        {
            return m.Groups[1].Value.ToUpperInvariant();
        }

        // This step is reached only when a standalone run exists without a label. It succeeds only
        // if removing every kind of whitespace leaves exactly 64 hex digits.
        var squashed = Regex.Replace(t, @"\s+", "");
        if (IsMachineIdHex(squashed))
        {
            return squashed.ToUpperInvariant();
        }

        return null;
    }

    public static string ComputeFromCanonical(string canonicalHardware)
    {
        if (string.IsNullOrWhiteSpace(canonicalHardware))
        {
            throw new ArgumentException("Canonical hardware string is required.", nameof(canonicalHardware));
        }

        using var sha = SHA256.Create();
        // Convert.ToHexString yields uppercase, which matches the ToUpperInvariant used on
        // extracted identifiers, so values from both paths compare equal.
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(canonicalHardware.Trim()));
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Normalizes diagnostics text (one KEY:value per line) into canonical form (KEY:value segments joined by '|').
    /// </summary>
    public static string NormalizeHardwareTextToCanonical(string? hardwareText)
    {
        if (string.IsNullOrWhiteSpace(hardwareText))
        {
            return string.Empty;
        }

        var t = hardwareText.Replace("\r\n", "\n").Trim();
        // Single-line text that already has '|' is treated as canonical and only tidied, so
        // "A:1||B: 2" becomes "A:1|B:2".
        if (t.Contains('|') && !t.Contains('\n'))
        {
            return CollapseDuplicateSeparators(t);
        }

        var segments = new List<string>();
        // This holds a key whose value was empty, so "BIOS:" followed by the line "v1.2" becomes
        // "BIOS:v1.2". If a labeled line comes next, the pending key is dropped.
        string? biosPending = null;

        foreach (var rawLine in t.Split('\n'))
        {
            var line = rawLine.Trim();
            if (string.IsNullOrEmpty(line)) { continue; }
            // Header, icon and identifier lines are skipped so that their presence does not change
            // the hash of the hardware lines.
            if (line.StartsWith("Machine ID", StringComparison.OrdinalIgnoreCase)) { continue; }
            if (line.StartsWith("All Hrd", StringComparison.OrdinalIgnoreCase)) { continue; }
            if (line.StartsWith("🔐", StringComparison.Ordinal)) { continue; }
            if (IsMachineIdHex(line)) { continue; }

            var m = LabeledHardwareLine.Match(line);
            if (m.Success)
            {
                var key = m.Groups[1].Value.Trim();
                var val = m.Groups[2].Value.Trim();
                if (string.IsNullOrEmpty(val))
                {
                    biosPending = key;
                    continue;
                }

                segments.Add($"{key}:{val}");
                biosPending = null;
                continue;
            }

            if (biosPending is not null)
            {
                segments.Add($"{biosPending}:{line}");
                biosPending = null;
                continue;
            }

            // An unlabeled line with nothing pending is kept verbatim as its own segment.
            segments.Add(line);
        }

        if (segments.Count == 0)
        {
            return string.Empty;
        }

        // Line order is kept, so reordering the same lines produces a different identifier.
        return string.Join('|', segments);
    }

    private static string CollapseDuplicateSeparators(string canonical)
        => string.Join('|', canonical.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).Where(t => !string.IsNullOrEmpty(t)));

    /// <summary>
    /// If text contains an embedded Machine ID, returns it; otherwise computes from normalized hardware evidence.
    /// </summary>
    public static string ComputeFromHardwareText(string? hardwareText)
    {
        // An embedded identifier wins even when hardware lines are also present, and those lines
        // are then ignored.
        var existing = TryExtractExistingMachineId(hardwareText);
        if (existing is not null)
        {
            return existing;
        }

        var canonical = NormalizeHardwareTextToCanonical(hardwareText);
        if (string.IsNullOrEmpty(canonical))
        {
            throw new ArgumentException("Hardware text is empty after normalization.");
        }

        return ComputeFromCanonical(canonical);
    }
}
