/*
 * Builds SQL predicates, as string constants, that sort call rows by the text in their Direction,
 * CallType and OtherParty columns and by Duration. A data-session test is the base: every other
 * predicate embeds its negation, so a row matching it never appears as SMS, incoming or outgoing
 * traffic. SMS, incoming and outgoing tests are then combined into SMS and non-SMS sets for each
 * direction, and the outgoing ones subtract anything that also reads as incoming, so each row
 * lands on one side. The billable predicate joins the two non-SMS sets and requires a positive
 * Duration. Larger predicates repeat the full text of smaller ones, so a rule change must be
 * copied everywhere it appears.
 */
namespace CallRecords;

/// <summary>
/// Every member is a const string, so C# copies its text into each referencing call site at compile
/// time, and another assembly that reads these values sees a change only after it is rebuilt. The
/// predicates name Direction, CallType, OtherParty and Duration with no table prefix, so they must
/// be spliced into a query where those names resolve to a single table. Each public predicate is
/// wrapped in its own outer parentheses, which lets callers join it with AND or OR without SQLite's
/// operator precedence splitting its inner OR chains. COALESCE turns NULL text columns into empty
/// strings, so NOT and NOT IN never yield NULL for them and silently drop a row.
/// </summary>
public static class CallFilters
{
	/// <summary>Lowercase Direction + ' ' + CallType for SQL LIKE / IN checks.</summary>
	public const string DirectionAndCallTypeText = "LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,'')))";
	/// <summary>
	/// Yields the Direction column alone, trimmed and folded to lower case, with NULL mapped to an
	/// empty string. For example, a stored ' MT ' becomes 'mt', and NULL becomes ''. Comparing this
	/// single-column form with = or IN tests the whole value. The combined Direction-and-CallType
	/// text is different: LIKE patterns applied to it can match a word in either field, or across
	/// the joining space. SQLite's built-in LOWER folds only ASCII letters, so labels with accented
	/// or non-Latin letters keep their case and will not equal the lowercase literals the filters
	/// compare against.
	/// </summary>
	private const string DirOnlyLowerSql = "LOWER(TRIM(COALESCE(Direction,'')))";
	/// <summary>
	/// Gives CallType the same treatment. TRIM strips surrounding spaces, so ' SMS ' and 'sms'
	/// compare equal after lowering, and a NULL CallType becomes '' so that NOT IN tests return
	/// true for it rather than NULL. This matters in the SMS rule, where a Direction of 'mo' or
	/// 'mt' counts as a text message only when CallType is outside a short list of voice labels.
	/// With the COALESCE, an empty or missing CallType passes that NOT IN test, so such a row is
	/// classed as SMS.
	/// </summary>
	private const string CtOnlyLowerSql   = "LOWER(TRIM(COALESCE(CallType,'')))";

	/// <summary>Data / internet sessions — never SMS or voice.</summary>
	public const string DataCallFilter = @"(
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            )";

	/// <summary>
	/// Matches text-message rows. The first block is the data rule copied verbatim and negated, so
	/// no row that DataCallFilter accepts counts as SMS; the two sets stay disjoint only while both
	/// copies are identical. The second block accepts exact SMS codes in CallType, SMS words
	/// anywhere in the combined text, or bare 'mo'/'mt' markers. A Direction of 'mo' or 'mt' reads
	/// as SMS unless CallType is 'moc', 'mtc', 'call', 'incoming' or 'outgoing'. So Direction 'MT'
	/// with CallType '' or 'Voice' is SMS, while 'MT' with 'MTC' is not. Direction '' with CallType
	/// 'SMS' gives ' sms', which '%sms%' catches.
	/// </summary>
	public const string NonDataSmsFilter = @"(
                NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            )
                AND (
                    LOWER(TRIM(COALESCE(CallType,''))) IN ('incoming sms','outgoing sms','sms','smt','smo','sms-mt','sms-mo','sms_mt','sms_mo','smsmt','smsmo')
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%incoming sms%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%outgoing sms%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%text%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smt%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smo%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%short message%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%messaging%'
                    OR LOWER(TRIM(COALESCE(Direction,''))) IN ('smt','smo','sms')
                    OR (LOWER(TRIM(COALESCE(CallType,''))) = 'mo')
                    OR (LOWER(TRIM(COALESCE(CallType,''))) = 'mt')
                    OR (LOWER(TRIM(COALESCE(Direction,''))) = 'mo' AND LOWER(TRIM(COALESCE(CallType,''))) NOT IN ('moc','mtc','call','incoming','outgoing'))
                    OR (LOWER(TRIM(COALESCE(Direction,''))) = 'mt' AND LOWER(TRIM(COALESCE(CallType,''))) NOT IN ('moc','mtc','call','incoming','outgoing'))
                )
            )";

	/// <summary>
	/// Accepts every non-data row whose labels read as incoming, text messages included: CallType
	/// 'Incoming SMS' passes both through the exact IN list and through '%incoming%'. Direction
	/// codes such as 'in', 'i', 'inc', 'mt' and 'mtc', and the numerals '1' and '01', count as
	/// incoming, as do most of the same codes in CallType. In SQLite LIKE the underscore matches
	/// any single character, so '%sms_in%' and '%in_call%' also accept a space or hyphen in that
	/// position. '% call in%' needs a space before 'call': Direction '' with CallType 'Call in'
	/// gives ' call in', which matches. Any label containing 'receive' matches, with or without a
	/// trailing 'd'.
	/// </summary>
	public const string IncomingCallFilter = @"(
                NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            )
                AND (
                    LOWER(TRIM(COALESCE(CallType,''))) IN ('incoming','incoming sms')
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%incoming%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%inbound%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%in-bound%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%inward%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%received%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%receive%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%terminating%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%terminated%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%terminate%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms-in%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms_in%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smsin%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms-mt%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms mt%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%in_call%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%in-call%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '% call in%'
                    OR LOWER(TRIM(COALESCE(Direction,''))) IN ('in','i','inc','incoming','inbound','mt','mtc','receive','received',
                        'terminating','terminated','1','01')
                    OR LOWER(TRIM(COALESCE(CallType,''))) IN ('in','i','inc','inbound','mt','mtc','receive','received',
                        'terminating','terminated','sms-mt','sms_mt','smsmt','1','01')
                )
            )";

	/// <summary>
	/// Mirrors the incoming rule for the originating side, counting codes 'out', 'o', 'mo', 'moc',
	/// 'send' and 'sent' and the numerals '2' and '02'. Nothing here excludes incoming markers. A
	/// row with Direction 'MT' and CallType 'Outgoing' therefore satisfies both this filter and
	/// IncomingCallFilter; the composed filters below assign such rows to the incoming side.
	/// CallType 'mo' is accepted here and also counts as SMS in NonDataSmsFilter. With an empty
	/// Direction it reads as outgoing but not incoming, so it lands in the outgoing SMS set rather
	/// than the outgoing non-SMS set.
	/// </summary>
	public const string OutgoingCallFilter = @"(
                NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            )
                AND (
                    LOWER(TRIM(COALESCE(CallType,''))) IN ('outgoing','outgoing sms')
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%outgoing%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%outbound%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%out-bound%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%outward%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%originating%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%originated%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%originate%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms-out%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms_out%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smsout%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms-mo%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms mo%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%out_call%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%out-call%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '% call out%'
                    OR LOWER(TRIM(COALESCE(Direction,''))) IN ('out','o','outgoing','outbound','mo','moc','send','sent',
                        'originating','originated','2','02')
                    OR LOWER(TRIM(COALESCE(CallType,''))) IN ('out','o','outbound','mo','moc','send','sent',
                        'originating','originated','sms-mo','sms_mo','smsmo','2','02')
                )
            )";

	/// <summary>
	/// Intersects three conditions, each pasted in full: the SMS rule, the incoming rule and a
	/// final data exclusion. The first two already negate the data rule, so data rows are rejected
	/// three times over, and changing what counts as data means editing every copy here alike. No
	/// outgoing test is applied, so a text carrying both incoming and outgoing markers lands in
	/// this set. Direction 'MT' with CallType 'Outgoing SMS' is SMS by its CallType, incoming by
	/// its Direction and outgoing by its CallType. It is counted here only, because
	/// OutgoingSmsFilter subtracts incoming rows.
	/// </summary>
	public const string IncomingSmsFilter = @"((
                NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            )
                AND (
                    LOWER(TRIM(COALESCE(CallType,''))) IN ('incoming sms','outgoing sms','sms','smt','smo','sms-mt','sms-mo','sms_mt','sms_mo','smsmt','smsmo')
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%incoming sms%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%outgoing sms%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%text%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smt%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smo%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%short message%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%messaging%'
                    OR LOWER(TRIM(COALESCE(Direction,''))) IN ('smt','smo','sms')
                    OR (LOWER(TRIM(COALESCE(CallType,''))) = 'mo')
                    OR (LOWER(TRIM(COALESCE(CallType,''))) = 'mt')
                    OR (LOWER(TRIM(COALESCE(Direction,''))) = 'mo' AND LOWER(TRIM(COALESCE(CallType,''))) NOT IN ('moc','mtc','call','incoming','outgoing'))
                    OR (LOWER(TRIM(COALESCE(Direction,''))) = 'mt' AND LOWER(TRIM(COALESCE(CallType,''))) NOT IN ('moc','mtc','call','incoming','outgoing'))
                )
            ) AND (
                NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            )
                AND (
                    LOWER(TRIM(COALESCE(CallType,''))) IN ('incoming','incoming sms')
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%incoming%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%inbound%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%in-bound%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%inward%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%received%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%receive%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%terminating%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%terminated%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%terminate%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms-in%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms_in%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smsin%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms-mt%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms mt%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%in_call%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%in-call%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '% call in%'
                    OR LOWER(TRIM(COALESCE(Direction,''))) IN ('in','i','inc','incoming','inbound','mt','mtc','receive','received',
                        'terminating','terminated','1','01')
                    OR LOWER(TRIM(COALESCE(CallType,''))) IN ('in','i','inc','inbound','mt','mtc','receive','received',
                        'terminating','terminated','sms-mt','sms_mt','smsmt','1','01')
                )
            ) AND NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            ))";

	/// <summary>
	/// Intersects the SMS rule with the outgoing rule, then subtracts the incoming rule, so rows
	/// marked both ways are left to IncomingSmsFilter and the two SMS sets never overlap. The
	/// subtraction is written as NOT (non-data AND incoming), which on its own would still admit
	/// data rows; the first block and the trailing data exclusion keep them out. Example: Direction
	/// 'MO' with an empty CallType is SMS, because a bare 'mo' Direction passes the NOT IN test. It
	/// is outgoing because 'mo' is in the Direction list, and not incoming, so it is counted here.
	/// </summary>
	public const string OutgoingSmsFilter = @"((
                NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            )
                AND (
                    LOWER(TRIM(COALESCE(CallType,''))) IN ('incoming sms','outgoing sms','sms','smt','smo','sms-mt','sms-mo','sms_mt','sms_mo','smsmt','smsmo')
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%incoming sms%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%outgoing sms%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%text%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smt%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smo%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%short message%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%messaging%'
                    OR LOWER(TRIM(COALESCE(Direction,''))) IN ('smt','smo','sms')
                    OR (LOWER(TRIM(COALESCE(CallType,''))) = 'mo')
                    OR (LOWER(TRIM(COALESCE(CallType,''))) = 'mt')
                    OR (LOWER(TRIM(COALESCE(Direction,''))) = 'mo' AND LOWER(TRIM(COALESCE(CallType,''))) NOT IN ('moc','mtc','call','incoming','outgoing'))
                    OR (LOWER(TRIM(COALESCE(Direction,''))) = 'mt' AND LOWER(TRIM(COALESCE(CallType,''))) NOT IN ('moc','mtc','call','incoming','outgoing'))
                )
            ) AND (
                NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            )
                AND (
                    LOWER(TRIM(COALESCE(CallType,''))) IN ('outgoing','outgoing sms')
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%outgoing%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%outbound%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%out-bound%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%outward%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%originating%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%originated%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%originate%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms-out%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms_out%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smsout%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms-mo%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms mo%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%out_call%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%out-call%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '% call out%'
                    OR LOWER(TRIM(COALESCE(Direction,''))) IN ('out','o','outgoing','outbound','mo','moc','send','sent',
                        'originating','originated','2','02')
                    OR LOWER(TRIM(COALESCE(CallType,''))) IN ('out','o','outbound','mo','moc','send','sent',
                        'originating','originated','sms-mo','sms_mo','smsmo','2','02')
                )
            ) AND NOT (
                NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            )
                AND (
                    LOWER(TRIM(COALESCE(CallType,''))) IN ('incoming','incoming sms')
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%incoming%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%inbound%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%in-bound%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%inward%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%received%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%receive%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%terminating%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%terminated%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%terminate%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms-in%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms_in%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smsin%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms-mt%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms mt%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%in_call%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%in-call%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '% call in%'
                    OR LOWER(TRIM(COALESCE(Direction,''))) IN ('in','i','inc','incoming','inbound','mt','mtc','receive','received',
                        'terminating','terminated','1','01')
                    OR LOWER(TRIM(COALESCE(CallType,''))) IN ('in','i','inc','inbound','mt','mtc','receive','received',
                        'terminating','terminated','sms-mt','sms_mt','smsmt','1','01')
                )
            ) AND NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            ))";

	/// <summary>
	/// Keeps incoming, non-data rows that the SMS rule rejects, which leaves voice and other
	/// non-message traffic. The leading NOT wraps the whole SMS block, data exclusion included, so
	/// on its own it would pass data rows; the incoming block and the trailing NOT exclude them.
	/// Because the SMS rule is broad, Direction 'MT' with CallType 'Voice' counts as SMS and is
	/// absent here. Direction 'MT' with CallType 'MTC' is not SMS and is present. Rows carrying
	/// both incoming and outgoing markers are kept, matching how the SMS filters assign such rows
	/// to the incoming side.
	/// </summary>
	public const string NonSmsIncomingFilter = @"(NOT (
                NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            )
                AND (
                    LOWER(TRIM(COALESCE(CallType,''))) IN ('incoming sms','outgoing sms','sms','smt','smo','sms-mt','sms-mo','sms_mt','sms_mo','smsmt','smsmo')
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%incoming sms%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%outgoing sms%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%text%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smt%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smo%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%short message%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%messaging%'
                    OR LOWER(TRIM(COALESCE(Direction,''))) IN ('smt','smo','sms')
                    OR (LOWER(TRIM(COALESCE(CallType,''))) = 'mo')
                    OR (LOWER(TRIM(COALESCE(CallType,''))) = 'mt')
                    OR (LOWER(TRIM(COALESCE(Direction,''))) = 'mo' AND LOWER(TRIM(COALESCE(CallType,''))) NOT IN ('moc','mtc','call','incoming','outgoing'))
                    OR (LOWER(TRIM(COALESCE(Direction,''))) = 'mt' AND LOWER(TRIM(COALESCE(CallType,''))) NOT IN ('moc','mtc','call','incoming','outgoing'))
                )
            ) AND (
                NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            )
                AND (
                    LOWER(TRIM(COALESCE(CallType,''))) IN ('incoming','incoming sms')
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%incoming%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%inbound%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%in-bound%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%inward%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%received%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%receive%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%terminating%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%terminated%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%terminate%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms-in%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms_in%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smsin%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms-mt%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms mt%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%in_call%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%in-call%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '% call in%'
                    OR LOWER(TRIM(COALESCE(Direction,''))) IN ('in','i','inc','incoming','inbound','mt','mtc','receive','received',
                        'terminating','terminated','1','01')
                    OR LOWER(TRIM(COALESCE(CallType,''))) IN ('in','i','inc','inbound','mt','mtc','receive','received',
                        'terminating','terminated','sms-mt','sms_mt','smsmt','1','01')
                )
            ) AND NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            ))";

	/// <summary>
	/// Selects non-data, non-SMS rows that read as outgoing, minus any row that also reads as
	/// incoming. This keeps the set disjoint from NonSmsIncomingFilter, so counts taken with the
	/// two filters add up without counting a row twice. Direction 'MO' with CallType 'MOC' is not
	/// SMS, because 'moc' stops a bare 'mo' Direction from being read as SMS. It is outgoing
	/// through both columns, so it belongs here. Direction '2' with CallType 'Call' lands here too.
	/// Direction '2' with CallType 'Received' matches '%received%' and goes to the incoming set.
	/// </summary>
	public const string NonSmsOutgoingFilter = @"(NOT (
                NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            )
                AND (
                    LOWER(TRIM(COALESCE(CallType,''))) IN ('incoming sms','outgoing sms','sms','smt','smo','sms-mt','sms-mo','sms_mt','sms_mo','smsmt','smsmo')
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%incoming sms%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%outgoing sms%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%text%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smt%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smo%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%short message%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%messaging%'
                    OR LOWER(TRIM(COALESCE(Direction,''))) IN ('smt','smo','sms')
                    OR (LOWER(TRIM(COALESCE(CallType,''))) = 'mo')
                    OR (LOWER(TRIM(COALESCE(CallType,''))) = 'mt')
                    OR (LOWER(TRIM(COALESCE(Direction,''))) = 'mo' AND LOWER(TRIM(COALESCE(CallType,''))) NOT IN ('moc','mtc','call','incoming','outgoing'))
                    OR (LOWER(TRIM(COALESCE(Direction,''))) = 'mt' AND LOWER(TRIM(COALESCE(CallType,''))) NOT IN ('moc','mtc','call','incoming','outgoing'))
                )
            ) AND (
                NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            )
                AND (
                    LOWER(TRIM(COALESCE(CallType,''))) IN ('outgoing','outgoing sms')
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%outgoing%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%outbound%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%out-bound%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%outward%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%originating%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%originated%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%originate%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms-out%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms_out%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smsout%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms-mo%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms mo%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%out_call%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%out-call%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '% call out%'
                    OR LOWER(TRIM(COALESCE(Direction,''))) IN ('out','o','outgoing','outbound','mo','moc','send','sent',
                        'originating','originated','2','02')
                    OR LOWER(TRIM(COALESCE(CallType,''))) IN ('out','o','outbound','mo','moc','send','sent',
                        'originating','originated','sms-mo','sms_mo','smsmo','2','02')
                )
            ) AND NOT (
                NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            )
                AND (
                    LOWER(TRIM(COALESCE(CallType,''))) IN ('incoming','incoming sms')
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%incoming%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%inbound%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%in-bound%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%inward%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%received%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%receive%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%terminating%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%terminated%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%terminate%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms-in%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms_in%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smsin%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms-mt%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms mt%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%in_call%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%in-call%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '% call in%'
                    OR LOWER(TRIM(COALESCE(Direction,''))) IN ('in','i','inc','incoming','inbound','mt','mtc','receive','received',
                        'terminating','terminated','1','01')
                    OR LOWER(TRIM(COALESCE(CallType,''))) IN ('in','i','inc','inbound','mt','mtc','receive','received',
                        'terminating','terminated','sms-mt','sms_mt','smsmt','1','01')
                )
            ) AND NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            ))";

	/// <summary>
	/// Requires Duration above zero and membership in one of the two non-SMS direction sets, so
	/// data sessions and text messages never count, whatever Duration they carry. Rows with no
	/// direction marker at all fall in neither set and are excluded even with a positive Duration.
	/// Direction '' with CallType 'Voice' is one such row. Duration is compared without COALESCE: a
	/// NULL makes the comparison NULL, and a WHERE clause drops the row, as it does for 0.
	/// Direction 'Incoming', CallType 'Voice' and Duration 45 pass through the incoming branch. The
	/// same row with Duration 0 fails the first condition, so no label rule can admit it.
	/// </summary>
	public const string BillableDurationFilter = @"(Duration > 0 AND ((NOT (
                NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            )
                AND (
                    LOWER(TRIM(COALESCE(CallType,''))) IN ('incoming sms','outgoing sms','sms','smt','smo','sms-mt','sms-mo','sms_mt','sms_mo','smsmt','smsmo')
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%incoming sms%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%outgoing sms%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%text%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smt%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smo%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%short message%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%messaging%'
                    OR LOWER(TRIM(COALESCE(Direction,''))) IN ('smt','smo','sms')
                    OR (LOWER(TRIM(COALESCE(CallType,''))) = 'mo')
                    OR (LOWER(TRIM(COALESCE(CallType,''))) = 'mt')
                    OR (LOWER(TRIM(COALESCE(Direction,''))) = 'mo' AND LOWER(TRIM(COALESCE(CallType,''))) NOT IN ('moc','mtc','call','incoming','outgoing'))
                    OR (LOWER(TRIM(COALESCE(Direction,''))) = 'mt' AND LOWER(TRIM(COALESCE(CallType,''))) NOT IN ('moc','mtc','call','incoming','outgoing'))
                )
            ) AND (
                NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            )
                AND (
                    LOWER(TRIM(COALESCE(CallType,''))) IN ('incoming','incoming sms')
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%incoming%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%inbound%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%in-bound%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%inward%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%received%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%receive%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%terminating%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%terminated%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%terminate%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms-in%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms_in%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smsin%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms-mt%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms mt%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%in_call%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%in-call%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '% call in%'
                    OR LOWER(TRIM(COALESCE(Direction,''))) IN ('in','i','inc','incoming','inbound','mt','mtc','receive','received',
                        'terminating','terminated','1','01')
                    OR LOWER(TRIM(COALESCE(CallType,''))) IN ('in','i','inc','inbound','mt','mtc','receive','received',
                        'terminating','terminated','sms-mt','sms_mt','smsmt','1','01')
                )
            ) AND NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            )) OR (NOT (
                NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            )
                AND (
                    LOWER(TRIM(COALESCE(CallType,''))) IN ('incoming sms','outgoing sms','sms','smt','smo','sms-mt','sms-mo','sms_mt','sms_mo','smsmt','smsmo')
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%incoming sms%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%outgoing sms%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%text%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smt%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smo%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%short message%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%messaging%'
                    OR LOWER(TRIM(COALESCE(Direction,''))) IN ('smt','smo','sms')
                    OR (LOWER(TRIM(COALESCE(CallType,''))) = 'mo')
                    OR (LOWER(TRIM(COALESCE(CallType,''))) = 'mt')
                    OR (LOWER(TRIM(COALESCE(Direction,''))) = 'mo' AND LOWER(TRIM(COALESCE(CallType,''))) NOT IN ('moc','mtc','call','incoming','outgoing'))
                    OR (LOWER(TRIM(COALESCE(Direction,''))) = 'mt' AND LOWER(TRIM(COALESCE(CallType,''))) NOT IN ('moc','mtc','call','incoming','outgoing'))
                )
            ) AND (
                NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            )
                AND (
                    LOWER(TRIM(COALESCE(CallType,''))) IN ('outgoing','outgoing sms')
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%outgoing%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%outbound%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%out-bound%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%outward%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%originating%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%originated%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%originate%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms-out%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms_out%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smsout%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms-mo%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms mo%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%out_call%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%out-call%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '% call out%'
                    OR LOWER(TRIM(COALESCE(Direction,''))) IN ('out','o','outgoing','outbound','mo','moc','send','sent',
                        'originating','originated','2','02')
                    OR LOWER(TRIM(COALESCE(CallType,''))) IN ('out','o','outbound','mo','moc','send','sent',
                        'originating','originated','sms-mo','sms_mo','smsmo','2','02')
                )
            ) AND NOT (
                NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            )
                AND (
                    LOWER(TRIM(COALESCE(CallType,''))) IN ('incoming','incoming sms')
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%incoming%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%inbound%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%in-bound%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%inward%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%received%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%receive%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%terminating%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%terminated%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%terminate%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms-in%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms_in%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%smsin%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms-mt%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%sms mt%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%in_call%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%in-call%'
                    OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '% call in%'
                    OR LOWER(TRIM(COALESCE(Direction,''))) IN ('in','i','inc','incoming','inbound','mt','mtc','receive','received',
                        'terminating','terminated','1','01')
                    OR LOWER(TRIM(COALESCE(CallType,''))) IN ('in','i','inc','inbound','mt','mtc','receive','received',
                        'terminating','terminated','sms-mt','sms_mt','smsmt','1','01')
                )
            ) AND NOT (
                LOWER(TRIM(COALESCE(CallType,''))) = 'data'
                OR LOWER(TRIM(COALESCE(Direction,''))) IN ('data','gprs','ps')
                OR LOWER(TRIM(COALESCE(CallType,''))) IN ('gprs','internet','ps')
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%gprs%'
                OR LOWER(TRIM(COALESCE(Direction,'')) || ' ' || TRIM(COALESCE(CallType,''))) LIKE '%data%'
                OR LOWER(TRIM(COALESCE(OtherParty,''))) IN ('internet','gprs','data')
            ))))";
}
