/*
 * Turns one call detail record row, read through a column-layout profile and optional
 * CallTypeRules, into a CallRecord2 holding the owner number, counterparty, direction, call type
 * and a data-session flag. ResolveRouting first reads the direction and call-type cells and
 * gathers three party candidates: the owner, from fixed identity columns or the profile's AParty,
 * plus an originating party and a dialed party, each from profile columns with fixed fallback
 * column lists. Without usable rules it applies a fixed counterparty precedence. With rules it
 * classifies the row into a CallKind and picks the matching PartySourceFilter branch, whose source
 * names decide which candidate becomes the owner and which the counterparty.
 * ResolveRoutingFromText wraps a pipe-separated key=value line in a one-row DataTable so the same
 * path applies. Every classification helper compares trimmed, upper-cased text against UiText
 * tokens and fixed literals.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CallAnalysis;

namespace CallRecords {


    /// <summary>
    /// Maps CDR rows onto the analysis pillars:
    ///
    ///   1. OwnerMobile   – PK Mobile No. (device owner under investigation)
    ///   2. BParty        – counterparty as seen by the investigator
    ///   3. CallType      – either a combined direction+medium label
    ///                      or separate pillars Direction and CallType,
    ///                      depending on <see cref="CallTypeRules.CombineDirectionIntoCallType"/> / <see cref="CallTypeRules.NormalizeCallTypes"/>.
    ///
    /// Explicit party columns are preferred first, then fallback columns are tried.
    /// </summary>
    public static class CallRouter {


        /// <summary>
        /// All party candidates are read before the rules are consulted, so every branch below can
        /// fall back on any of them. A missing column or a null cell yields null rather than an
        /// error; only a null row or profile throws.
        /// </summary>
        public static CallAnalysis.CallRecord2 ResolveRouting(System.Data.DataRow row, CallRecord profile, CallTypeRules rules, string defaultOwnerOverride = null) {
            if(row == null) {
                throw new System.ArgumentNullException("row");
            }
            if(profile == null) {
                throw new System.ArgumentNullException("profile");
            }
            string rawDir = GetCellValue(row, profile.Direction);
            string rawCt = GetCellValue(row, profile.CallType);
            string owner = ResolveOwner(row, profile, defaultOwnerOverride);
            string bpRaw = ResolveOriginatingParty(row, profile);
            string counterpartySeed = ResolveDialedParty(row, profile);
            // The path without rules (rules null, or HasRules false) takes the counterparty from
            // the profile BParty cell, then the dialed party, then the originating party. Only a
            // null falls through the ?? chain, so a present but empty cell stays empty. Call types
            // are normalized when rules is null, otherwise as NormalizeCallTypes says.
            if(rules == null || !rules.HasRules) {
                string bLegacy = ((GetCellValue(row, profile.BParty) ?? counterpartySeed) ?? bpRaw);
                return new CallAnalysis.CallRecord2 {
                    OwnerMobile = NormalizeNumber(owner), BParty = NormalizePartyValue(bLegacy), Direction = NormalizeDirection(rawDir, rawCt),
                    CallType = NormalizeCallType(rawCt, rawDir, rules == null || rules.NormalizeCallTypes),
                    IsDataSession = IsDataSession(rawDir, rawCt)
                };
            }
            // The bucket chooses the rules branch. A null branch keeps the ResolveOwner value as
            // owner and supplies no mapped counterparty.
            CallKind dirBucket = Classify(rawDir, rawCt);
            PartySourceFilter branch = GetRuleBranch(rules, dirBucket);
            // The branch's source names map onto the owner, originating or dialed candidate; any
            // other non-null name is passed back unchanged by ResolveSourceColumn.
            string mappedOwnerSeed = branch == null ? owner : ResolveSourceColumn(branch.OwnerSource, owner, bpRaw, counterpartySeed);
            string mappedBParty = branch == null ? null : ResolveSourceColumn(branch.BPartySource, owner, bpRaw, counterpartySeed);
            string westernSubscriber = GetCellValue(row, profile.BParty);
            // Counterparty precedence with rules is: mapped branch value, profile BParty cell,
            // originating party, dialed party. The first one whose normalized number differs from
            // the owner wins. Example: if the mapped value normalizes to the same key as the owner
            // and the BParty cell holds another number, that BParty number is chosen.
            string bRawFinal = PickCounterparty(mappedOwnerSeed ?? owner, mappedBParty, westernSubscriber, bpRaw, counterpartySeed);
            // Data rows return early with Direction fbx. CallType is fbx when
            // CombineDirectionIntoCallType is set and fby otherwise. The counterparty falls back
            // through every candidate to the literal "Unknown".
            if(dirBucket == CallKind.Data || (rules.CombineDirectionIntoCallType && IsDataSession(rawDir, rawCt))) {
                return new CallAnalysis.CallRecord2 {
                    OwnerMobile = NormalizeNumber(mappedOwnerSeed ?? owner),
                    BParty = NormalizePartyValue(bRawFinal ?? counterpartySeed ?? bpRaw ?? westernSubscriber ?? "Unknown"),
                    Direction = App.UiText.fbx(), CallType = rules.CombineDirectionIntoCallType ? App.UiText.fbx() : App.UiText.fby(), IsDataSession = true
                };
            }
            string resolvedDirLabel;
            // SMS buckets share the voice direction labels fdm and fdl, so Direction alone does
            // not separate SMS from calls; only CallType carries that difference.
            switch(dirBucket) {
            case CallKind.Incoming:
            case CallKind.IncomingSms:
                resolvedDirLabel = App.UiText.fdm();
                break;
            case CallKind.Outgoing:
            case CallKind.OutgoingSms:
                resolvedDirLabel = App.UiText.fdl();
                break;
            default:
                // An Unknown bucket re-derives the direction from raw text, which ends in the raw
                // direction upper-cased when no token matches.
                resolvedDirLabel = NormalizeDirection(rawDir, rawCt);
                break;
            }
            string dirTok = resolvedDirLabel;
            // Combined mode yields one of the fixed English labels such as "Outgoing SMS";
            // separate mode yields the normalized call type, or the raw upper-cased value when
            // NormalizeCallTypes is off.
            string outCallType = rules.CombineDirectionIntoCallType ? ToCombinedCallType(dirBucket, rawDir, rawCt) : NormalizeCallType(rawCt, rawDir, rules.NormalizeCallTypes);
            // OwnerMobile uses mappedOwnerSeed alone here. It already equals owner when no branch
            // matched; if the branch's owner source resolves to null, NormalizeNumber turns that
            // null into an empty string.
            return new CallAnalysis.CallRecord2 {
                OwnerMobile = NormalizeNumber(mappedOwnerSeed), BParty = NormalizePartyValue(bRawFinal),
                Direction = dirTok, CallType = outCallType, IsDataSession = false
            };
        }


        /// <summary>
        /// Blank input returns null instead of throwing. Every parsed key becomes a string column,
        /// so the profile can only find the columns that the line actually names.
        /// </summary>
        public static CallAnalysis.CallRecord2 ResolveRoutingFromText(string rawRecordLine, CallRecord profile, CallTypeRules rules, string defaultOwnerOverride = null) {
            if(string.IsNullOrWhiteSpace(rawRecordLine)) {
                return null;
            }
            System.Data.DataTable tmp = new System.Data.DataTable();
            System.Collections.Generic.Dictionary<string, string> pairs = ParseKeyValues(rawRecordLine);
            foreach(string col in pairs.Keys) {
                if(!tmp.Columns.Contains(col)) {
                    tmp.Columns.Add(col, typeof(string));
                }
            }
            System.Data.DataRow row = tmp.NewRow();
            foreach(System.Collections.Generic.KeyValuePair<string, string> kv in pairs) {
                row[kv.Key] = kv.Value ?? string.Empty;
            }
            tmp.Rows.Add(row);
            return ResolveRouting(row, profile, rules, defaultOwnerOverride);
        }


        /// <summary>
        /// Splits on '|' and then at the first '=' of each chunk, trimming both sides. Keys compare
        /// case-insensitively and a later duplicate overwrites an earlier one. Chunks without '=',
        /// or starting with it, are dropped. Example: "A=1 | b = 2=3 | x" gives A→"1" and b→"2=3".
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> ParseKeyValues(string raw) {
            System.Collections.Generic.Dictionary<string, string> outMap =
                new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            if(string.IsNullOrWhiteSpace(raw)) {
                return outMap;
            }
            string[] chunks = raw.Split('|');
            foreach(string chunk in chunks) {
                string trimmed = chunk.Trim();
                int eq = trimmed.IndexOf('=');
                if(eq > 0) {
                    string key = trimmed.Substring(0, eq).Trim();
                    string val = trimmed.Substring(eq + 1).Trim();
                    if(!string.IsNullOrEmpty(key)) {
                        outMap[key] = val;
                    }
                }
            }
            return outMap;
        }


        /// <summary>
        /// Always produces the combined direction+medium label, whatever the rules say.
        /// </summary>
        public static string ResolveCallType(string direction, string callType) {
            return ToCombinedCallType(Classify(direction, callType), direction, callType);
        }

        /// <summary>
        /// Known buckets map straight to fixed labels. Unknown reruns the heuristics, using
        /// LooksLikeSms, which also searches the direction text, and defaults to "Outgoing Call"
        /// when nothing marks the row as incoming.
        /// </summary>
        private static string ToCombinedCallType(CallKind bucket, string direction, string callType) {
            switch(bucket) {
            case CallKind.Data:
                return App.UiText.fbx();
            case CallKind.IncomingSms:
                return "Incoming SMS";
            case CallKind.Incoming:
                return "Incoming Call";
            case CallKind.OutgoingSms:
                return "Outgoing SMS";
            case CallKind.Outgoing:
                return "Outgoing Call";
            default:
                if(IsDataSession(direction, callType)) {
                    return App.UiText.fbx();
                }
                if(LooksLikeSms(callType, direction)) {
                    return IsIncoming(direction, callType) ? "Incoming SMS" : "Outgoing SMS";
                }
                return IsIncoming(direction, callType) ? "Incoming Call" : "Outgoing Call";
            }
        }

        /// <summary>
        /// Data outranks everything else. An SMS bucket needs an SMS call type plus a recognized
        /// direction. A row that passes both the incoming and the outgoing test counts as incoming,
        /// because that test runs first.
        /// </summary>
        private static CallKind Classify(string direction, string callType) {
            if(IsDataSession(direction, callType)) {
                return CallKind.Data;
            }
            bool isSms = IsSmsCallType(callType);
            bool isIncoming = IsIncoming(direction, callType);
            bool isOutgoing = IsOutgoing(direction, callType);
            if(isSms & isIncoming) {
                return CallKind.IncomingSms;
            }
            if(isSms & isOutgoing) {
                return CallKind.OutgoingSms;
            }
            if(isIncoming) {
                return CallKind.Incoming;
            }
            if(isOutgoing) {
                return CallKind.Outgoing;
            }
            return CallKind.Unknown;
        }


        /// <summary>
        /// Direction is matched exactly against three tokens. Call type is matched exactly against
        /// four tokens and then by substring against two, all after trimming and upper-casing. Null
        /// inputs count as empty.
        /// </summary>
        public static bool IsDataSession(string direction, string callType) {
            string d = (direction ?? "").Trim().ToUpperInvariant();
            string c = (callType ?? "").Trim().ToUpperInvariant();
            bool ok1;
            if(d == App.UiText.fbx() || d == App.UiText.fby() || d == App.UiText.fec()) {
                ok1 = true;
            }
            else {
                ok1 = false;
            }
            if(ok1) {
                return true;
            }
            if(c == App.UiText.fby() || c == App.UiText.fbx() || c == App.UiText.fbw() || c == App.UiText.fec()) {
                ok1 = true;
            }
            else {
                ok1 = false;
            }
            if(ok1) {
                return true;
            }
            return c.Contains(App.UiText.fby()) || c.Contains(App.UiText.fbx());
        }


        /// <summary>
        /// With normalize false the value is only trimmed and upper-cased. Otherwise the order is:
        /// data gives fby, SMS gives fdq, either voice token list gives fdv, other non-empty text
        /// passes through upper-cased, and empty gives fdv.
        /// </summary>
        public static string NormalizeCallType(string callType, string direction, bool normalize = true) {
            if(!normalize) {
                return (callType ?? "").Trim().ToUpperInvariant();
            }
            if(IsDataSession(direction, callType)) {
                return App.UiText.fby();
            }
            if(IsSmsCallType(callType)) {
                return App.UiText.fdq();
            }
            string ct = (callType ?? "").Trim().ToUpperInvariant();
            bool isVoice;
            if(ct == App.UiText.fdm()
                || ct == App.UiText.fdl()
                || ct == App.UiText.fdr()
                || ct == App.UiText.fds()
                || ct == App.UiText.fdt()
                || ct == App.UiText.fdu()) {
                isVoice = true;
            }
            else {
                isVoice = false;
            }
            if(isVoice) {
                return App.UiText.fdv();
            }
            // This second list includes fdv itself, so an already normalized value maps back to
            // fdv.
            isVoice = ct == App.UiText.fdw()
                || ct == App.UiText.fdx()
                || ct == App.UiText.fdy()
                || ct == App.UiText.fdz()
                || ct == App.UiText.fea()
                || ct == "MT"
                || ct == App.UiText.fdv();
            if(isVoice) {
                return App.UiText.fdv();
            }
            if(!string.IsNullOrEmpty(ct)) {
                return ct;
            }
            return App.UiText.fdv();
        }


        /// <summary>
        /// Behaves exactly like NormalizeCallType with the same arguments.
        /// </summary>
        [System.Obsolete("Use NormalizeCallTypeSeparate or ToCombinedCallType depending on profile.")]
        public static string NormalizeCallTypeLegacy(string callType, string direction, bool normalize = true) {
            return NormalizeCallType(callType, direction, normalize);
        }


        /// <summary>
        /// The checks run in order: data token fbx, then incoming fdm, then outgoing fdl. If none
        /// matches, the raw direction is returned trimmed and upper-cased, or an empty string for
        /// null.
        /// </summary>
        public static string NormalizeDirection(string direction, string callType) {
            if(IsDataSession(direction, callType)) {
                return App.UiText.fbx();
            }
            if(IsIncoming(direction, callType)) {
                return App.UiText.fdm();
            }
            if(IsOutgoing(direction, callType)) {
                return App.UiText.fdl();
            }
            return (direction ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Exact matches against nine tokens come first. After that, any text containing fdq counts
        /// as SMS unless it also contains fdw or fdx.
        /// </summary>
        private static bool IsSmsCallType(string callType) {
            string u = (callType ?? "").Trim().ToUpperInvariant();
            if(string.IsNullOrEmpty(u)) {
                return false;
            }
            bool isSms;
            if(u == App.UiText.fdq()
                || u == App.UiText.fed()
                || u == App.UiText.fee()
                || u == App.UiText.fef()
                || u == App.UiText.feg()
                || u == App.UiText.feh()
                || u == App.UiText.fei()
                || u == App.UiText.fej()
                || u == App.UiText.fek()) {
                isSms = true;
            }
            else {
                isSms = false;
            }
            if(isSms) {
                return true;
            }
            return u.Contains(App.UiText.fdq()) && !u.Contains(App.UiText.fdw()) && !u.Contains(App.UiText.fdx());
        }

        /// <summary>
        /// Joins direction and call type with a space, where null parts concatenate as empty, and
        /// searches for three SMS tokens, so an SMS marker in the direction column alone is enough.
        /// </summary>
        private static bool LooksLikeSms(string callType, string direction) {
            if(IsSmsCallType(callType)) {
                return true;
            }
            string c = (direction + " " + callType).Trim().ToUpperInvariant();
            return c.Contains(App.UiText.fdq()) || c.Contains(App.UiText.fed()) || c.Contains(App.UiText.fee());
        }

        /// <summary>
        /// Data rows are never incoming. After the exact direction list, a substring fdm anywhere
        /// in the joined direction and call type also counts as incoming.
        /// </summary>
        private static bool IsIncoming(string direction, string callType) {
            if(IsDataSession(direction, callType)) {
                return false;
            }
            string dir = (direction ?? "").Trim().ToUpperInvariant();
            bool isIncomingDir;
            if(dir == App.UiText.fdm()
                || dir == "RECEIVED"
                || dir == App.UiText.fdr()
                || dir == "MT"
                || dir == App.UiText.fdt()
                || dir == App.UiText.fdz()
                || dir == "MOBILE_TERM"
                || dir == "I") {
                isIncomingDir = true;
            }
            else {
                isIncomingDir = false;
            }
            if(isIncomingDir) {
                return true;
            }
            string uc = string.Concat(direction, " ", callType).ToUpperInvariant();
            return uc.Contains(App.UiText.fdm());
        }

        /// <summary>
        /// Mirrors IsIncoming with outgoing tokens: data rows are excluded, and a substring fdl in
        /// the joined text is the last resort.
        /// </summary>
        private static bool IsOutgoing(string direction, string callType) {
            if(IsDataSession(direction, callType)) {
                return false;
            }
            string dir = (direction ?? "").Trim().ToUpperInvariant();
            bool isOutgoingDir;
            if(dir == App.UiText.fdl()
                || dir == App.UiText.fdu()
                || dir == App.UiText.fds()
                || dir == App.UiText.fdy()
                || dir == App.UiText.fea()
                || dir == "MOBILE_ORIG"
                || dir == "O") {
                isOutgoingDir = true;
            }
            else {
                isOutgoingDir = false;
            }
            if(isOutgoingDir) {
                return true;
            }
            return string.Concat(direction, " ", callType).ToUpperInvariant().Contains(App.UiText.fdl());
        }

        /// <summary>
        /// The profile column comes first, then five fixed column names in order. The first
        /// non-blank value wins, untrimmed beyond GetCellValue's trim; null when none is found.
        /// </summary>
        private static string ResolveOriginatingParty(System.Data.DataRow row, CallRecord profile) {
            string counterparty = GetCellValue(row, profile?.OriginatingParty);
            if(!string.IsNullOrWhiteSpace(counterparty)) {
                return counterparty;
            }
            string[] aBroad = new string[] {
                App.UiText.ehg(), App.UiText.ehh(), App.UiText.ehi(), App.UiText.ehj(), App.UiText.ehk()
            };
            foreach(string series in aBroad) {
                string v = GetCellValue(row, series);
                if(!string.IsNullOrWhiteSpace(v)) {
                    return v;
                }
            }
            return null;
        }

        /// <summary>
        /// The order is profile DialedParty, then profile BParty, then seven fixed column names.
        /// The first non-blank value is returned.
        /// </summary>
        private static string ResolveDialedParty(System.Data.DataRow row, CallRecord profile) {
            string head = GetCellValue(row, profile?.DialedParty);
            if(!string.IsNullOrWhiteSpace(head)) {
                return head;
            }
            head = GetCellValue(row, profile?.BParty);
            if(!string.IsNullOrWhiteSpace(head)) {
                return head;
            }
            string[] bBroad = new string[] {
                App.UiText.ehn(), App.UiText.eho(), App.UiText.ehp(), App.UiText.ehq(),
                App.UiText.ena(), App.UiText.enb(), App.UiText.eli()
            };
            foreach(string series in bBroad) {
                string v = GetCellValue(row, series);
                if(!string.IsNullOrWhiteSpace(v)) {
                    return v;
                }
            }
            return null;
        }


        /// <summary>
        /// SMS buckets fall back to the matching voice branch, and Unknown tries Outgoing and then
        /// Incoming. Data has no fallback, so the result can be null and the caller must handle
        /// that.
        /// </summary>
        private static PartySourceFilter GetRuleBranch(CallTypeRules rules, CallKind bucket) {
            switch(bucket) {
            case CallKind.IncomingSms:
                return rules.IncomingSms ?? rules.Incoming;
            case CallKind.OutgoingSms:
                return rules.OutgoingSms ?? rules.Outgoing;
            case CallKind.Incoming:
                return rules.Incoming;
            case CallKind.Outgoing:
                return rules.Outgoing;
            case CallKind.Data:
                return rules.Data;
            default:
                return rules.Outgoing ?? rules.Incoming;
            }
        }

        /// <summary>
        /// The three UiText names esb, esa and erz pick the owner, originating or dialed candidate.
        /// Matching is ordinal after trimming. A null name becomes empty, matches none of them and
        /// is passed back as null.
        /// </summary>
        private static string ResolveSourceColumn(string sourceColumn, string fallbackOwner, string fallbackB, string fallbackCounterparty) {
            string name = (sourceColumn ?? "").Trim();
            if(!(name == App.UiText.esb())) {
                if(name == App.UiText.esa()) {
                    return fallbackB;
                }
                if(name == App.UiText.erz()) {
                    return fallbackCounterparty;
                }
                return sourceColumn;
            }
            return fallbackOwner;
        }


        /// <summary>
        /// The fixed number columns outrank the profile's AParty, which outranks the SIM identity
        /// columns IMSI and ICCID. The override is used only when all of them are blank, so it may
        /// itself be null.
        /// </summary>
        private static string ResolveOwner(System.Data.DataRow row, CallRecord profile, string defaultOwnerOverride) {
            string[] otherParents = new string[] { "Msisdn", "MSISDN", "PK_Mobile_No", "SubscriberNumber", profile?.AParty, "IMSI", "ICCID" };
            foreach(string col in otherParents) {
                string cand = GetCellValue(row, col);
                if(!string.IsNullOrWhiteSpace(cand)) {
                    return cand;
                }
            }
            return defaultOwnerOverride;
        }

        /// <summary>
        /// Returns the first non-blank candidate, trimmed, whose normalized number differs from the
        /// owner's; with no owner key the first non-blank candidate wins. Example: owner "X" with
        /// candidates (null, "X", "Y") returns "Y", because the null is skipped and "X" equals the
        /// owner. If every candidate matches the owner, the result is null.
        /// </summary>
        private static string PickCounterparty(string owner, params string[] candidates) {
            string ownerKey = NormalizeNumber(owner);
            string first = null;
            foreach(string candidate in candidates) {
                if(!string.IsNullOrWhiteSpace(candidate)) {
                    string trimmed = candidate.Trim();
                    if(first == null) {
                        first = trimmed;
                    }
                    if(string.IsNullOrEmpty(ownerKey) || !string.Equals(NormalizeNumber(trimmed), ownerKey, System.StringComparison.Ordinal)) {
                        return trimmed;
                    }
                }
            }
            if(first == null) {
                return null;
            }
            if(!string.IsNullOrEmpty(ownerKey) && string.Equals(NormalizeNumber(first), ownerKey, System.StringComparison.Ordinal)) {
                return null;
            }
            return first;
        }

        /// <summary>
        /// Blank input gives an empty string, never null, and PickCounterparty treats that empty
        /// key as "no owner".
        /// </summary>
        private static string NormalizeNumber(string raw) {
            if(string.IsNullOrWhiteSpace(raw)) {
                return string.Empty;
            }
            return NumberNormalizer.Normalize(raw);
        }

        private static string NormalizePartyValue(string raw) {
            return NumberNormalizer.NormalizeNullable(raw);
        }

        /// <summary>
        /// Returns null for a missing row or table, a blank column name, an absent column, or a
        /// null or DBNull cell. Anything else comes back as trimmed text, which may be empty.
        /// </summary>
        private static string GetCellValue(System.Data.DataRow row, string columnName) {
            if(row?.Table == null || string.IsNullOrWhiteSpace(columnName)) {
                return null;
            }
            if(!row.Table.Columns.Contains(columnName)) {
                return null;
            }
            object cell = row[columnName];
            if(cell == null || cell == System.DBNull.Value) {
                return null;
            }
            return cell.ToString()?.Trim();
        }

        /// <summary>
        /// Unknown is chosen when neither the incoming nor the outgoing tests match and the row is
        /// not a data session.
        /// </summary>
        private enum CallKind {
            Incoming,
            Outgoing,
            IncomingSms,
            OutgoingSms,
            Data,
            Unknown
        }
    }
}
