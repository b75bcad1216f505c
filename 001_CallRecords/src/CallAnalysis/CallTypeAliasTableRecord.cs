/*
 * PartySourceFilter pairs an owner source with a B-party source, and CallTypeRules holds one such
 * pair per call type plus two flags. HasRules reports whether any pair is complete or direction
 * combining is on. CopyWithSources builds a copy whose pairs are new objects, so editing the
 * copy's sources leaves the original unchanged.
 */
namespace CallAnalysis
{
    public class PartySourceFilter
    {
        public string OwnerSource { get; set; }
        public string BPartySource { get; set; }
    }

    public class CallTypeRules
    {
        /// <summary>
        /// Incoming and Outgoing start as empty filters, but the SMS and Data filters start null;
        /// both helpers below accept null.
        /// </summary>
        public PartySourceFilter Incoming { get; set; } = new PartySourceFilter();
        public PartySourceFilter Outgoing { get; set; } = new PartySourceFilter();
        public PartySourceFilter IncomingSms { get; set; }
        public PartySourceFilter OutgoingSms { get; set; }
        public PartySourceFilter Data { get; set; }
        public bool CombineDirectionIntoCallType { get; set; }
        public bool NormalizeCallTypes { get; set; } = true;

        /// <summary>
        /// A pair counts only when both sources are non-blank, so OwnerSource "A" with BPartySource
        /// " " is ignored; NormalizeCallTypes alone never makes this true.
        /// </summary>
        public bool HasRules =>
            HasMapping(Incoming) ||
            HasMapping(Outgoing) ||
            HasMapping(IncomingSms) ||
            HasMapping(OutgoingSms) ||
            HasMapping(Data) ||
            CombineDirectionIntoCallType;

        public CallTypeRules CopyWithSources()
        {
            return new CallTypeRules
            {
                Incoming = CloneMapping(Incoming),
                Outgoing = CloneMapping(Outgoing),
                IncomingSms = CloneMapping(IncomingSms),
                OutgoingSms = CloneMapping(OutgoingSms),
                Data = CloneMapping(Data),
                CombineDirectionIntoCallType = CombineDirectionIntoCallType,
                NormalizeCallTypes = NormalizeCallTypes
            };
        }

        private static bool HasMapping(PartySourceFilter mapping)
        {
            return mapping != null &&
                   !string.IsNullOrWhiteSpace(mapping.OwnerSource) &&
                   !string.IsNullOrWhiteSpace(mapping.BPartySource);
        }

        private static PartySourceFilter CloneMapping(PartySourceFilter mapping)
        {
            // Null stays null, so a copy of a null Incoming or Outgoing replaces the property's
            // empty default with null.
            if (mapping == null)
                return null;

            return new PartySourceFilter
            {
                OwnerSource = mapping.OwnerSource,
                BPartySource = mapping.BPartySource
            };
        }
    }
}
