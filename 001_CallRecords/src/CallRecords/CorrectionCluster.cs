/*
 * Holds one group of suspect numbers that share a digit string, with its suggested correction,
 * matched prefix, count and parties.
 */
namespace CallRecords;

/// <summary>
/// Questionable number detected in CDR data.
/// </summary>
public sealed class CorrectionCluster
{
    public string? OriginalDigits { get; set; }
    public string? SuggestedCorrection { get; set; }
    public string? MatchedPrefix { get; set; }
    public int Count { get; set; }
    public List<string> Parties { get; set; } = new();
}
