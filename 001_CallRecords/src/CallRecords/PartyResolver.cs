/*
 * Picks the other party's number for a call record from the call's direction and call type, the
 * subscriber's own (target) number, and the calling and called numbers. ExtractPartiesFromRow
 * gathers those five values from a DataRow and hands them to SelectNumber. SelectNumber classifies
 * the call with IsOutboundCall, IsInboundCallType and IsOutboundCallType, then prefers whichever
 * side does not match the target. GetOtherPartyNumber and HasExtractableRawNumber handle stored
 * records whose other party equals the subscriber, recovering a number from the raw record text.
 * Number equality is delegated to NumberNormalizer.
 */
using System;
using System.Data;

namespace CallRecords;

public static class PartyResolver
{
    /// <summary>
    /// Tried in array order by GetFirstValue; the first present column with a non-blank value wins.
    /// </summary>
    private static readonly string[] CallingNumberColumns = new string[]
    {
        App.UiText.ehg(),
        App.UiText.ehh(),
        App.UiText.ehi(),
        App.UiText.ehj(),
        App.UiText.ehk(),
        App.UiText.ehl(),
        App.UiText.ehm()
    };

    /// <summary>
    /// Consulted only when the mapping's BParty column yields null or a blank value.
    /// </summary>
    private static readonly string[] CalledNumberColumns = new string[]
    {
        App.UiText.ehn(),
        App.UiText.eho(),
        App.UiText.ehp(),
        App.UiText.ehq(),
        App.UiText.ehr(),
        App.UiText.ehs()
    };

    /// <summary>
    /// When none of these yields a value, the mapping's AParty column supplies the target.
    /// </summary>
    private static readonly string[] TargetNumberColumns = new string[]
    {
        App.UiText.eht(),
        App.UiText.ehu()
    };

    /// <summary>
    /// Returns the trimmed other-party number, or null when both sides are blank. Calls
    /// IsOutboundCall accepts take the called side, inbound types prefer calling, and every other
    /// call prefers called. Example: an inbound call with target 9876, calling 9876 and called 1234
    /// skips calling as the target and returns 1234.
    /// </summary>
    public static string SelectNumber(
      string direction,
      string callType,
      string targetNumber,
      string callingNumber,
      string calledNumber)
    {
        var target = CleanNumber(targetNumber);
        string calling = CleanNumber(callingNumber);
        string called = CleanNumber(calledNumber);
        // The target plays no part here: the called number wins whenever it is non-blank, then the
        // calling number, and if both are blank the result is null.
        if (IsOutboundCall(direction, callType))
        {
            return called ?? calling ?? TrimValue(calledNumber ?? callingNumber);
        }
        if (IsInboundCallType(direction, callType))
        {
            if (!string.IsNullOrWhiteSpace(callingNumber) && !AreSameNumber(callingNumber, target))
            {
                return CleanNumber(callingNumber) ?? TrimValue(callingNumber);
            }
            if (!string.IsNullOrWhiteSpace(calledNumber) && !AreSameNumber(calledNumber, target))
            {
                return CleanNumber(calledNumber) ?? TrimValue(calledNumber);
            }
            // Reached when each side is blank or matches the target; the first non-null raw value
            // is trimmed, giving null if that value is blank.
            return CleanNumber(callingNumber ?? calledNumber) ?? TrimValue(callingNumber ?? calledNumber);
        }
        if (IsOutboundCallType(direction, callType))
        {
            if (!string.IsNullOrWhiteSpace(calledNumber) && !AreSameNumber(calledNumber, target))
            {
                return CleanNumber(calledNumber) ?? TrimValue(calledNumber);
            }
            if (!string.IsNullOrWhiteSpace(callingNumber) && !AreSameNumber(callingNumber, target))
            {
                return CleanNumber(callingNumber) ?? TrimValue(callingNumber);
            }
            return CleanNumber(calledNumber ?? callingNumber) ?? TrimValue(calledNumber ?? callingNumber);
        }
        // Calls matching no direction rule fall through to the called-first preference.
        if (!string.IsNullOrWhiteSpace(calledNumber) && !AreSameNumber(calledNumber, target))
        {
            return CleanNumber(calledNumber) ?? TrimValue(calledNumber);
        }
        if (!string.IsNullOrWhiteSpace(callingNumber) && !AreSameNumber(callingNumber, target))
        {
            return CleanNumber(callingNumber) ?? TrimValue(callingNumber);
        }
        return CleanNumber(calledNumber ?? callingNumber) ?? TrimValue(calledNumber ?? callingNumber);
    }

    /// <summary>
    /// Returns null for a null row or mapping. The target prefers the fixed columns over AParty,
    /// the called number prefers BParty over the fixed columns, and the calling number comes only
    /// from the fixed list.
    /// </summary>
    public static string ExtractPartiesFromRow(
      System.Data.DataRow row,
      CallRecord mapping)
    {
        if (row == null || mapping == null)
        {
            return null;
        }
        string targetNumber = PartyResolver.GetFirstValue(row, PartyResolver.TargetNumberColumns)
            ?? PartyResolver.GetColumnValue(row, mapping.AParty);
        string callingNumber = PartyResolver.GetFirstValue(row, PartyResolver.CallingNumberColumns);
        string calledNumber = PartyResolver.CleanNumber(PartyResolver.GetColumnValue(row, mapping.BParty))
            ?? PartyResolver.GetFirstValue(row, PartyResolver.CalledNumberColumns);
        string direction = PartyResolver.GetColumnValue(row, mapping.Direction);
        string callType = PartyResolver.GetColumnValue(row, mapping.CallType);
        return PartyResolver.SelectNumber(direction, callType, targetNumber, callingNumber, calledNumber);
    }

    /// <summary>
    /// For an inbound call whose OtherParty equals the subscriber's own MobileNumber, a number read
    /// from RawRecord replaces it. Otherwise, or if none is found, OtherParty is returned.
    /// </summary>
    public static string GetOtherPartyNumber(CallRecord2 record)
    {
        if (record == null)
        {
            return null;
        }
        string rawNumber = PartyResolver.ExtractNumberFromRaw(record.RawRecord);
        if (!string.IsNullOrEmpty(rawNumber)
            && PartyResolver.IsInboundCallType(record.Direction, record.CallType)
            && PartyResolver.AreSameNumber(record.OtherParty, record.MobileNumber))
        {
            return rawNumber;
        }
        return record.OtherParty;
    }

    /// <summary>
    /// Applies the same inbound and self-match tests as GetOtherPartyNumber, so true means that
    /// method would substitute a raw-record number.
    /// </summary>
    public static bool HasExtractableRawNumber(CallRecord2 record)
    {
        if (record == null)
        {
            return false;
        }
        if (!PartyResolver.IsInboundCallType(record.Direction, record.CallType)
            || string.IsNullOrWhiteSpace(record.RawRecord)
            || !PartyResolver.AreSameNumber(record.OtherParty, record.MobileNumber))
        {
            return false;
        }
        return !string.IsNullOrEmpty(PartyResolver.ExtractNumberFromRaw(record.RawRecord));
    }

    /// <summary>
    /// Tries each marker in turn, ignoring case, and takes the trimmed text after it up to the next
    /// delimiter. A marker followed only by blank text moves on to the next marker; null means
    /// neither marker produced a number.
    /// </summary>
    public static string ExtractNumberFromRaw(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        string[] markers = new string[]
        {
            App.UiText.efx(),
            App.UiText.efy()
        };
        foreach (string marker in markers)
        {
            int markerIndex = raw.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (markerIndex >= 0)
            {
                int start = markerIndex + marker.Length;
                int end = raw.IndexOf(App.UiText.efz(), start, StringComparison.Ordinal);
                // end >= start rejects only a missing delimiter (-1), in which case the rest of
                // the string is taken; a delimiter directly after the marker gives an empty field.
                string number = end >= start
                    ? raw.Substring(start, end - start).Trim()
                    : raw.Substring(start).Trim();
                if (!string.IsNullOrEmpty(number))
                {
                    return CleanNumber(number) ?? TrimValue(number);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Null inputs become the default text, then both are trimmed and lower-cased. Direction needs
    /// an exact match; call type is matched exactly and then by two substrings, so a longer
    /// call-type label containing either still counts.
    /// </summary>
    public static bool IsOutboundCall(string direction, string callType)
    {
        string directionText = (direction ?? App.UiText.dtb()).Trim().ToLowerInvariant();
        string callTypeText = (callType ?? App.UiText.dtb()).Trim().ToLowerInvariant();
        if (directionText == App.UiText.ega()
            || directionText == App.UiText.egb()
            || directionText == App.UiText.egc())
        {
            return true;
        }
        if (callTypeText == App.UiText.egb()
            || callTypeText == App.UiText.ega()
            || callTypeText == App.UiText.egd()
            || callTypeText == App.UiText.egc())
        {
            return true;
        }
        return callTypeText.Contains(App.UiText.egb())
            || callTypeText.Contains(App.UiText.ega());
    }

    /// <summary>
    /// Never true for anything IsOutboundCall accepts. An exact direction match against twelve
    /// values wins. Failing that, direction and call type are joined with a separator and searched
    /// for four substrings, so a match in either field suffices.
    /// </summary>
    public static bool IsInboundCallType(string direction, string callType)
    {
        if (PartyResolver.IsOutboundCall(direction, callType))
        {
            return false;
        }
        string text = (direction ?? App.UiText.dtb()).Trim().ToLowerInvariant();
        bool isKnownType = text == App.UiText.ege()
            || text == App.UiText.egf()
            || text == App.UiText.egg()
            || text == App.UiText.egh()
            || text == App.UiText.egi()
            || text == App.UiText.egj()
            || text == App.UiText.egk()
            || text == App.UiText.egl()
            || text == App.UiText.egm()
            || text == App.UiText.egn()
            || text == App.UiText.ego()
            || text == App.UiText.egp();
        if (isKnownType)
        {
            return true;
        }
        string text3 = (direction + App.UiText.eat() + callType).Trim().ToLowerInvariant();
        return text3.Contains(App.UiText.ege()) || text3.Contains(App.UiText.egk()) || text3.Contains(App.UiText.egq()) || text3.Contains(App.UiText.egr());
    }

    /// <summary>
    /// Same structure as IsInboundCallType, with its own values.
    /// </summary>
    public static bool IsOutboundCallType(string direction, string callType)
    {
        if (PartyResolver.IsOutboundCall(direction, callType))
        {
            return false;
        }
        string text = (direction ?? App.UiText.dtb()).Trim().ToLowerInvariant();
        bool isKnownType = text == App.UiText.egs()
            || text == App.UiText.egt()
            || text == App.UiText.egu()
            || text == App.UiText.egv()
            || text == App.UiText.egx()
            || text == App.UiText.egy()
            || text == App.UiText.egz()
            || text == App.UiText.eha()
            || text == App.UiText.egw()
            || text == App.UiText.ehb()
            || text == App.UiText.ehc()
            || text == App.UiText.ehd();
        if (isKnownType)
        {
            return true;
        }
        string text3 = (direction + App.UiText.eat() + callType).Trim().ToLowerInvariant();
        return text3.Contains(App.UiText.egs())
            || text3.Contains(App.UiText.egt())
            || text3.Contains(App.UiText.ehe())
            || text3.Contains(App.UiText.ehf());
    }

    /// <summary>
    /// Returns the first trimmed, non-blank value among present columns, skipping null and DBNull;
    /// null if none qualifies or the row has no table.
    /// </summary>
    private static string GetFirstValue(
      System.Data.DataRow row,
      string[] columns)
    {
        if (row?.Table == null)
        {
            return null;
        }
        foreach (string text in columns)
        {
            if (row.Table.Columns.Contains(text))
            {
                object obj = row[text];
                if (obj != null && obj != DBNull.Value)
                {
                    string text2 = obj.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(text2))
                    {
                        return text2;
                    }
                }
            }
        }
        return null;
    }

    private static string GetColumnValue(System.Data.DataRow row, string column)
    {
        if (row?.Table == null || string.IsNullOrWhiteSpace(column))
        {
            return null;
        }
        if (!row.Table.Columns.Contains(column))
        {
            return null;
        }
        object obj = row[column];
        if (obj == null || obj == DBNull.Value)
        {
            return null;
        }
        // A present but blank cell trims to an empty string rather than null, so a ?? fallback
        // after this call does not reach the next source.
        return obj.ToString()?.Trim();
    }

    /// <summary>
    /// Maps null or whitespace-only input to null and otherwise returns the trimmed value.
    /// </summary>
    private static string CleanNumber(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        return value.Trim();
    }

    private static string TrimValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        return value.Trim();
    }

    /// <summary>
    /// Every target and self-match comparison in this class follows
    /// NumberNormalizer.AreEquivalent's rules.
    /// </summary>
    public static bool AreSameNumber(string first, string second)
    {
        return NumberNormalizer.AreEquivalent(first, second);
    }
}
