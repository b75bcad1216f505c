/*
 * Plain holder for three strings that describe one hardware identity item, each defaulting to
 * empty rather than null.
 */
namespace CdrAnalyzer.LicenseCore;

/// <summary>Collected hardware identity component.</summary>
public sealed class MachineHardwareComponent
{
    public string Key { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    public string CanonicalToken { get; init; } = string.Empty;
}
