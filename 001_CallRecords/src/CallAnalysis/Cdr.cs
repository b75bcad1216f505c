/*
 * Holds two static classes of string constants, one for the direction a call record carries and
 * one for the role a party plays in a record. Because they are const, every caller compiles the
 * literal text into its own code, so changing a value only reaches assemblies that are rebuilt.
 */
namespace CallAnalysis
{
    /// <summary>
    /// Values are not uniform: Data is all upper case and both SMS values contain a space, so an
    /// exact, case-sensitive match against source text needs those literal forms.
    /// </summary>
    public static class CallRecordTypes
    {
        /// <summary>
        /// Direction for incoming call.
        /// </summary>
        public const string Incoming = "Incoming";

        /// <summary>
        /// Direction for outgoing call.
        /// </summary>
        public const string Outgoing = "Outgoing";

        /// <summary>
        /// Direction for incoming SMS.
        /// </summary>
        public const string IncomingSms = "Incoming SMS";

        /// <summary>
        /// Direction for outgoing SMS.
        /// </summary>
        public const string OutgoingSms = "Outgoing SMS";

        /// <summary>
        /// Direction for data call.
        /// </summary>
        public const string Data = "DATA";
    }

    // Identifies a column in the source data.
    public static class CallPartyRoles
    {
        /// <summary>
        /// Identifier for subscriber's column
        /// </summary>
        public const string Subscriber = "Subscriber";

        /// <summary>
        /// Identifier for link partner's column
        /// </summary>
        public const string Originating = "Originating";

        /// <summary>
        /// Identifier for link partner's column in case of outgoing call.
        /// </summary>
        public const string Dialed = "Dialed";
    }
}
