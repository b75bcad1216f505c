/*
 * The licence gate of import and analysis. It validates the licence file named by
 * LicenseConstants.LicenseFileName, kept in the program's data folder, against this machine's id
 * (MachineIdCalculator over the hardware text that Fingerprint gathers). One licence covers every
 * module, so the module name only tells the caller which gate asked.
 */
using System.IO;
using CdrAnalyzer.LicenseCore;

namespace CallRecords
{
    public sealed class LicenseGuardResult
    {
        public LicenseGuardResult(bool ok, string code)
        {
            Ok = ok;
            Code = code;
        }

        public bool Ok { get; }

        public string Code { get; }
    }

    public sealed class LicenseGuardException : Exception
    {
        public LicenseGuardException(string code) : base(code)
        {
            Code = code;
        }

        public string Code { get; }
    }

    public static class LicenseGuard
    {
        public static string LicenseFilePath => Path.Combine(AppEnvironment.DataFolder, LicenseConstants.LicenseFileName);

        public static LicenseGuardResult ValidateLicense(string module)
        {
            var detail = Validate();
            return new LicenseGuardResult(detail.FinalResult, detail.FailureReasonCode);
        }

        public static LicenseValidationDetail Validate() =>
            LicenseValidationEngine.Validate(new LicenseValidationContext
            {
                LicenseFilePath = LicenseFilePath,
                CurrentMachineId = CurrentMachineId(),
            });

        /// <summary>Null when the hardware text gives nothing to hash; validation then reports it.</summary>
        public static string CurrentMachineId()
        {
            try
            {
                return MachineIdCalculator.ComputeFromHardwareText(Fingerprint.BuildIdentifier());
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }

    public static class LicenseChecker
    {
        /// <summary>Runs the licence check and, on refusal, shows its diagnostics to the user.</summary>
        public static bool ValidateWithDialog(IWin32Window owner)
        {
            var detail = LicenseGuard.Validate();
            if (detail.FinalResult)
                return true;
            var version = typeof(LicenseChecker).Assembly.GetName().Version.ToString();
            MessageBox.Show(owner, LicenseDiagnosticFormatter.Format(detail, version), LicenseConstants.ProductName,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }
}
