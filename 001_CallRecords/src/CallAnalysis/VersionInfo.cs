/*
 * Release-wide texts that the analysis models copy into their results.
 */
namespace CallAnalysis
{
    public static class VersionInfo
    {
        public const string InterpretationWarning = CrossDatasetFindings.cautionText;
    }
}
