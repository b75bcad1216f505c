/*
 * A dataset paired with its owner's normalised mobile number, as CdrLinkAnalyzer indexes them.
 */
namespace CallRecords
{
    public sealed record MobileDatasetEntry<TDatasetId, TMobile>(TDatasetId DatasetId, TMobile Mobile);
}

namespace System.Runtime.CompilerServices { internal static class IsExternalInit { } }
