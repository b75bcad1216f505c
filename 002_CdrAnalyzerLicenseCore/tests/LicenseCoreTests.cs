/*
 * Exercises the licence core end to end: the stage-by-stage validation engine, machine ID
 * derivation from hardware text, signed licence building, diagnostic text and failure codes. Each
 * test runs on a fresh instance with its own temporary folder, which Dispose deletes with any
 * licence files written into it. ValidateFile writes JSON under the standard licence file name in
 * that folder, or writes nothing for null. It then validates against the fixed MachineId constant.
 * Licences are signed with keys made in the tests, so they never pass the engine's signature
 * stage.
 */
using System.Security.Cryptography;
using System.Text;
using CdrAnalyzer.LicenseCore;
using Xunit;

namespace CdrAnalyzer.LicenseCore.Tests;

public sealed class LicenseCoreTests : IDisposable
{
    private const string MachineId = "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF";
    private readonly string _folder = Directory.CreateTempSubdirectory("lic").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Validity runs from a day ago to thirty days ahead, so expiry never decides a result here.
    /// </summary>
    private static LicenseFileDto SignedWithCallerKey(RSA key, string licenseType = LicenseConstants.LicenseTypeFull) =>
        LicenseFileBuilder.CreateSignedLicense(MachineId, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30), key, "L-1", licenseType);

    private LicenseValidationDetail ValidateFile(string? json)
    {
        var path = Path.Combine(_folder, LicenseConstants.LicenseFileName);
        // With null the file stays absent and the engine reports it as missing. No preloaded JSON
        // is set, so the engine reads the path.
        if (json != null)
        {
            File.WriteAllText(path, json);
        }

        return LicenseValidationEngine.Validate(new LicenseValidationContext { LicenseFilePath = path, CurrentMachineId = MachineId });
    }

    [Fact]
    public void A_licence_file_signed_with_a_key_other_than_the_embedded_one_is_refused_at_the_signature()
    {
        using var key = RSA.Create(2048);
        var detail = ValidateFile(SignedWithCallerKey(key).ToJson());

        // Product and type pass before the signature is checked. After the signature fails, the
        // machine match is left Unknown rather than Skipped.
        Assert.False(detail.FinalResult);
        Assert.Equal(LicenseFailureReason.SignatureInvalid, detail.FailureReason);
        Assert.Equal(LicenseValidationStageStatus.Valid, detail.ProductValid);
        Assert.Equal(LicenseValidationStageStatus.Valid, detail.LicenseTypeValid);
        Assert.Equal(LicenseValidationStageStatus.Invalid, detail.SignatureValid);
        Assert.Equal(LicenseValidationStageStatus.Unknown, detail.MachineIdMatch);
    }

    [Fact]
    public void Validation_stops_at_the_first_failing_stage_with_its_reason()
    {
        Assert.Equal("LICENSE_FILE_MISSING", ValidateFile(null).FailureReasonCode);
        Assert.Equal(LicenseFailureReason.LicenseParseError, ValidateFile("{ not json").FailureReason);

        using var key = RSA.Create(2048);
        var wrongProduct = SignedWithCallerKey(key);
        // Changing a field after signing keeps the old signature. The product check fails first,
        // so the signature stage is marked Skipped.
        wrongProduct.Product = "Other Product";
        var detail = ValidateFile(wrongProduct.ToJson());
        Assert.Equal(LicenseFailureReason.ProductMismatch, detail.FailureReason);
        Assert.Equal(LicenseValidationStageStatus.Skipped, detail.SignatureValid);

        var wrongVersion = SignedWithCallerKey(key);
        wrongVersion.LicenseVersion = "1.0";
        Assert.Equal(LicenseFailureReason.LicenseVersionUnsupported, ValidateFile(wrongVersion.ToJson()).FailureReason);

        var supportType = SignedWithCallerKey(key);
        supportType.LicenseType = LicenseConstants.LicenseTypeSupport;
        Assert.Equal(LicenseFailureReason.LicenseTypeInvalid, ValidateFile(supportType.ToJson()).FailureReason);

        var noSignature = SignedWithCallerKey(key);
        // An empty signature counts as a parse error, not as a signature failure.
        noSignature.Signature = "";
        Assert.Equal(LicenseFailureReason.LicenseParseError, ValidateFile(noSignature.ToJson()).FailureReason);
    }

    [Fact]
    public void Preloaded_json_is_validated_without_touching_the_file()
    {
        // The path does not exist, yet the file stage is Valid because the preloaded JSON is used.
        // The literal JSON null yields no object, which is a parse error.
        var detail = LicenseValidationEngine.Validate(new LicenseValidationContext
        {
            LicenseFilePath = Path.Combine(_folder, "absent.lic"),
            PreloadedLicenseJson = "null",
        });

        Assert.Equal(LicenseValidationStageStatus.Valid, detail.LicenseFileFound);
        Assert.Equal(LicenseFailureReason.LicenseParseError, detail.FailureReason);
    }

    [Fact]
    public void The_machine_id_of_hardware_text_is_the_sha256_of_its_canonical_form()
    {
        var text = "Machine ID header\nCPU: Intel X\nBIOS:\nv1.2\nloose line";
        // The header line is dropped and spaces around the colon are removed. "BIOS:" has no
        // value, so it takes the next line, "v1.2". The line without a colon is kept as it is, and
        // all parts are joined with pipes.
        var canonical = MachineIdCalculator.NormalizeHardwareTextToCanonical(text);

        Assert.Equal("CPU:Intel X|BIOS:v1.2|loose line", canonical);
        var expected = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        Assert.Equal(expected, MachineIdCalculator.ComputeFromHardwareText(text));
        Assert.Equal(expected, MachineHardwareSnapshot.FromCanonical(canonical).MachineId);
    }

    [Fact]
    public void Hardware_text_rules_for_embedded_ids_and_canonical_lines()
    {
        // An embedded "Machine ID:" line is returned upper-cased instead of a hash, but an ID
        // trailing other text is not extracted. Empty pipe segments and outer spaces are dropped,
        // and whitespace-only text throws.
        Assert.Equal(MachineId, MachineIdCalculator.ComputeFromHardwareText("Machine ID: " + MachineId.ToLowerInvariant() + "\nCPU:x"));
        Assert.Null(MachineIdCalculator.TryExtractExistingMachineId("value " + MachineId));
        Assert.Equal("A:1|B:2", MachineIdCalculator.NormalizeHardwareTextToCanonical("A:1|| B:2 "));
        Assert.Throws<ArgumentException>(() => MachineIdCalculator.ComputeFromHardwareText(" \n "));

        // "CPU" has no colon and ":x" has no key, so both are left out of the components. Only the
        // first colon splits, which leaves the value "v1:2".
        var snapshot = MachineHardwareSnapshot.FromCanonical("CPU|:x|BIOS:v1:2");
        Assert.Equal(new[] { "BIOS" }, snapshot.Components.Select(c => c.Key));
        Assert.Equal("v1:2", snapshot.Components[0].Value);
    }

    [Fact]
    public void A_licence_built_with_a_callers_key_carries_a_signature_over_its_payload()
    {
        using var key = RSA.Create(2048);
        // The builder trims and upper-cases both the machine ID and the type, and cuts the issue
        // time to its date.
        var license = LicenseFileBuilder.CreateSignedLicense(MachineId.ToLowerInvariant() + " ", new DateTime(2026, 1, 2, 15, 30, 0), new DateTime(2027, 1, 2, 8, 0, 0), key, "L-7", " trial");
        var path = Path.Combine(_folder, "out.lic");
        LicenseFileBuilder.WriteLicenseFile(license, path);
        var read = LicenseFileDto.FromJson(File.ReadAllText(path))!;

        Assert.Equal(MachineId, read.MachineId);
        Assert.Equal("TRIAL", read.LicenseType);
        Assert.Equal(new DateTime(2026, 1, 2), read.IssuedDateUtc);
        var payload = Encoding.UTF8.GetBytes(LicenseSigningPayload.Build(read));
        // The signature verifies with the caller's key using SHA-256 and PSS over the payload
        // rebuilt from the file read back. It fails against the embedded key.
        Assert.True(key.VerifyData(payload, Convert.FromBase64String(read.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        Assert.False(RsaLicenseSignature.Verify(read));
    }

    [Fact]
    public void The_builder_refuses_unsupported_types_and_a_blank_machine_id()
    {
        using var key = RSA.Create(2048);
        // The support type is refused when building, just as the engine refuses it when
        // validating.
        Assert.Throws<ArgumentException>(() => SignedWithCallerKey(key, LicenseConstants.LicenseTypeSupport));
        Assert.Throws<ArgumentException>(() => LicenseFileBuilder.CreateSignedLicense(" ", DateTime.UtcNow, DateTime.UtcNow, key));
    }

    [Fact]
    public void The_diagnostics_text_shows_each_stage_and_the_failure_code()
    {
        var detail = ValidateFile(null);
        // For a missing file, later stages print SKIPPED and the machine ID is cut to 16
        // characters plus an ellipsis. Each snapshot component is listed indented as "key: value".
        var text = LicenseDiagnosticFormatter.Format(detail, "1.2.3", MachineHardwareSnapshot.FromCanonical("CPU:x"));

        Assert.Contains("Application Version: 1.2.3", text);
        Assert.Contains("License File: MISSING", text);
        Assert.Contains("Parsing: SKIPPED", text);
        Assert.Contains("Current Machine ID: 0123456789ABCDEF...", text);
        Assert.Contains("  CPU: x", text);
        Assert.Contains("FINAL RESULT: INVALID", text);
        Assert.Contains("REASON: LICENSE_FILE_MISSING", text);
    }

    [Fact]
    public void Failure_codes_map_each_reason_and_fall_back_for_unknown_values()
    {
        Assert.Equal("MACHINE_ID_MISMATCH", LicenseFailureReasonCodes.ToCode(LicenseFailureReason.MachineIdMismatch));
        // An unmapped enum value falls back to the generic code, and a true final result reports
        // NONE even when a reason is passed.
        Assert.Equal("LICENSE_VALIDATION_ERROR", LicenseFailureReasonCodes.ToCode((LicenseFailureReason)99));
        Assert.Equal("NONE", new LicenseValidationDetail().WithFinal(true, LicenseFailureReason.LicenseExpired).FailureReasonCode);
    }
}
