/*
 * Carries the inputs to LicenseValidationEngine.Validate: the licence source, the current machine
 * ID and the clock readings. The time defaults are captured when each instance is created, so a
 * reused context keeps its earlier times.
 */
namespace CdrAnalyzer.LicenseCore;

/// <summary>Inputs for authoritative license evaluation.</summary>
public sealed class LicenseValidationContext
{
    public string? LicenseFilePath { get; init; }
    public string? PreloadedLicenseJson { get; init; }
    public string? CurrentMachineId { get; init; }
    public DateTime SystemUtc { get; init; } = DateTime.UtcNow;
    public DateTime SystemLocal { get; init; } = DateTime.Now;
    public DateTime EffectiveUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// When true, the clock is considered tampered and validation fails.
    /// </summary>
    public bool ClockTampered { get; init; }
}
