/*
 * Turns raw phone strings from call records into comparable forms, classifies them, and finds
 * numbers fused with a known short prefix. Each entry point first runs CleanInput, then screens
 * out special tokens, then strips non-digits. TryNormalize is the one place that decides whether a
 * mobile number can be derived, and the other checks build on it. TrySplitPrefix looks only at
 * strings TryNormalize rejects, and GroupSamples feeds each sample through it to build
 * CorrectionCluster entries keyed by digit string. All patterns, tokens and prefixes come from
 * App.UiText and are read once into static fields.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace CallRecords;

public static class NumberNormalizer
{
    /// <summary>
    /// Minimum number of digits for a number that is not a short code.
    /// </summary>
    public const int MinDigitCount = 7;

    /// <summary>
    /// Normalizes a phone number string for consistent comparison and matching.
    /// Returns the mobile number when it can be derived with certainty, otherwise the digits,
    /// otherwise the cleaned input.
    /// </summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string cleaned = CleanInput(value);
        if (string.IsNullOrEmpty(cleaned))
        {
            return string.Empty;
        }

        if (IsSpecialToken(cleaned))
        {
            // Special tokens are returned as cleaned text rather than digits, so they stay
            // distinguishable from numbers.
            return cleaned;
        }

        // A derivable mobile number takes priority over raw digits, so separators and any
        // international or country prefix that TryNormalize strips are dropped only on this path.
        if (TryNormalize(cleaned, out string? normalized))
        {
            return normalized!;
        }

        // Otherwise the method falls back to the bare digits, so a six-digit short code stays as
        // its six digits. A string with no digits at all is returned as cleaned text.
        string digits = StripNonDigits(cleaned);
        if (digits.Length > 0)
        {
            return digits;
        }

        return cleaned;
    }

    /// <summary>
    /// Normalizes for display. Returns null when the input is blank.
    /// </summary>
    public static string? NormalizeNullable(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string cleaned = CleanInput(value);
        if (string.IsNullOrEmpty(cleaned))
        {
            return null;
        }

        if (IsSpecialToken(cleaned))
        {
            return cleaned;
        }

        if (TryNormalize(cleaned, out string? normalized))
        {
            return normalized;
        }

        // Unlike Normalize, a value that cannot be derived is returned as the trimmed original
        // input, without cleaning or digit stripping.
        return value.Trim();
    }

    /// <summary>
    /// True if the string is, or normalizes to, a valid full mobile number.
    /// </summary>
    public static bool IsValid(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // The raw, uncleaned value is tested first, so a number already in full form passes
        // without normalization. Otherwise the derived number must itself match the full pattern,
        // and a result built with the national prefix also has to pass that test.
        if (FullNumberRegex.IsMatch(value))
        {
            return true;
        }

        return TryNormalize(value, out string? normalized) && FullNumberRegex.IsMatch(normalized!);
    }

    /// <summary>
    /// True only when a valid mobile number can be derived with certainty.
    /// </summary>
    public static bool HasCode(string? value)
    {
        // The derived number is discarded; only whether derivation succeeded matters.
        return TryNormalize(value ?? string.Empty, out string? _);
    }

    /// <summary>
    /// Classifies a normalized or raw number string for UI and filtering.
    /// </summary>
    public static string ClassifyCode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return App.UiText.NoNumberCategory();
        }

        string cleaned = CleanInput(value);
        if (string.IsNullOrEmpty(cleaned))
        {
            return App.UiText.NoNumberCategory();
        }

        // Cleaned text equal to the no-number labels, the bare national prefix or the placeholder
        // number counts as no number. This check runs before any digit check could class such text
        // as short or other.
        if (cleaned.Equals(App.UiText.NoNumberCategory(), StringComparison.OrdinalIgnoreCase)
            || cleaned.Equals(App.UiText.NoNumberToken(), StringComparison.OrdinalIgnoreCase)
            || cleaned == App.UiText.NationalPrefix()
            || cleaned == App.UiText.PlaceholderNumber())
        {
            return App.UiText.NoNumberCategory();
        }

        if (IsSpecialToken(cleaned))
        {
            return App.UiText.SpecialCategory();
        }

        // The order of checks decides the category. No digits gives special; fewer than
        // MinDigitCount digits (e.g. five) gives a short code; a derivable number gives mobile;
        // anything else, such as nine digits that fit no pattern, gives another number.
        string digits = StripNonDigits(cleaned);
        if (digits.Length == 0)
        {
            return App.UiText.SpecialCategory();
        }

        if (digits.Length < MinDigitCount)
        {
            return App.UiText.ShortCodeCategory();
        }

        if (TryNormalize(cleaned, out _))
        {
            return App.UiText.MobileCategory();
        }

        return App.UiText.OtherNumberCategory();
    }

    /// <summary>
    /// True when the value is classified as a short code.
    /// </summary>
    public static bool IsShortCode(string? value)
    {
        // Compares against the same UiText label that ClassifyCode returns.
        return ClassifyCode(value) == App.UiText.ShortCodeCategory();
    }

    /// <summary>
    /// True when two number strings refer to the same mobile number (after full normalization).
    /// </summary>
    public static bool AreEquivalent(string? first, string? second)
    {
        string? firstNormalized = Normalize(first);
        string? secondNormalized = Normalize(second);
        // Exact ordinal comparison is used only when both sides normalize to valid full numbers,
        // so differently formatted forms of one mobile number compare equal.
        if (!string.IsNullOrEmpty(firstNormalized) && !string.IsNullOrEmpty(secondNormalized)
            && IsValid(firstNormalized) && IsValid(secondNormalized))
        {
            return string.Equals(firstNormalized, secondNormalized, StringComparison.Ordinal);
        }

        // Fallback: compare the trimmed input, ignoring case.
        return string.Equals((first ?? App.UiText.EmptyText()).Trim(), (second ?? App.UiText.EmptyText()).Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gets the mobile number when it can be derived with certainty from the raw string.
    /// </summary>
    public static bool TryNormalize(string? value, out string? normalized)
    {
        normalized = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string cleaned = CleanInput(value);
        if (string.IsNullOrEmpty(cleaned))
        {
            return false;
        }

        if (IsSpecialToken(cleaned))
        {
            return false;
        }

        string digits = StripNonDigits(cleaned);
        if (digits.Length == 0)
        {
            return false;
        }

        // The international prefix is checked before the country code, and each needs a minimum
        // length. A 14-digit string loses its first four digits and a 12-digit one loses two, both
        // leaving 10; shorter strings keep all their digits.
        if (digits.StartsWith(App.UiText.InternationalPrefix(), StringComparison.Ordinal) && digits.Length >= 14)
        {
            digits = digits.Substring(4);
        }
        else if (digits.StartsWith(App.UiText.CountryCodePrefix(), StringComparison.Ordinal) && digits.Length >= 12)
        {
            digits = digits.Substring(2);
        }

        // A full number is returned as is. A national number gets the national prefix put in front
        // of it.
        if (FullNumberRegex.IsMatch(digits))
        {
            normalized = digits;
            return true;
        }

        if (NationalNumberRegex.IsMatch(digits))
        {
            normalized = App.UiText.NationalPrefix() + digits;
            return true;
        }

        // As a last try, leading zeros are trimmed and the rest must be exactly ten digits
        // matching the national pattern. For example, two zeros plus ten national digits succeed,
        // while a trim that leaves nine digits fails.
        string withoutZeros = digits.TrimStart('0');
        if (withoutZeros.Length == 10 && NationalNumberRegex.IsMatch(withoutZeros))
        {
            normalized = App.UiText.NationalPrefix() + withoutZeros;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Digits of the cleaned input only (does not require a valid mobile number).
    /// </summary>
    public static string ExtractDigits(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // There is no validity check, so short codes and malformed numbers still yield their
        // digits.
        string cleaned = CleanInput(value);
        return StripNonDigits(cleaned);
    }

    /// <summary>
    /// Takes a digit string that is not a valid number by itself and of at least the minimum length,
    /// and checks whether it is a known short prefix followed by a valid mobile number.
    /// The suggestion and prefix are set only when a known prefix matches.
    /// </summary>
    public static bool TrySplitPrefix(string? value, out string? digits, out string? suggestion, out string? prefix)
    {
        digits = null;
        suggestion = null;
        prefix = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string cleaned = CleanInput(value);
        if (string.IsNullOrEmpty(cleaned))
        {
            return false;
        }

        if (IsSpecialToken(cleaned))
        {
            return false;
        }

        // Strings that already yield a mobile number are rejected here, and so are strings with
        // fewer than MinDigitCount digits below.
        if (TryNormalize(cleaned, out _))
        {
            return false;
        }

        string allDigits = StripNonDigits(cleaned);
        if (allDigits.Length < MinDigitCount)
        {
            return false;
        }

        // From this point the method returns true with the digit string set, whether or not a
        // prefix matches. Callers that need a match must also check suggestion and prefix, as
        // HasCompletePrefix does.
        digits = allDigits;
        // Codes are tried in array order and the first one whose remainder normalizes wins. A code
        // at least as long as the digits is skipped, so the remainder is never empty.
        foreach (string code in PrefixCodes)
        {
            if (string.IsNullOrEmpty(code) || allDigits.Length <= code.Length)
            {
                continue;
            }

            if (!allDigits.StartsWith(code, StringComparison.Ordinal))
            {
                continue;
            }

            if (TryNormalize(allDigits.Substring(code.Length), out string? normalized))
            {
                suggestion = normalized;
                prefix = code;
                break;
            }
        }

        return true;
    }

    /// <summary>
    /// True when the normalized string contains a known short-number prefix fused with a valid mobile number.
    /// </summary>
    public static bool TryGetPrefix(string? value, out string? digits, out string? suggestion)
    {
        return HasCompletePrefix(value, out digits, out suggestion, out _);
    }

    /// <summary>
    /// True when the normalized string contains a known short-number prefix fused with a valid mobile number.
    /// </summary>
    public static bool HasCompletePrefix(string? value, out string? digits, out string? suggestion, out string? prefix)
    {
        // Narrows TrySplitPrefix to cases where a prefix actually matched, because that method
        // also returns true for suspect numbers without a match.
        return TrySplitPrefix(value, out digits, out suggestion, out prefix) && !string.IsNullOrEmpty(suggestion) && !string.IsNullOrEmpty(prefix);
    }

    /// <summary>
    /// Groups number/party pairs whose number is not a valid mobile number by itself.
    /// Returns one entry per distinct digit string, sorted by descending Count.
    /// </summary>
    public static List<CorrectionCluster> GroupSamples(IEnumerable<(string Number, string Party)> samples)
    {
        // Keys are the digit strings from TrySplitPrefix, compared ordinally, so inputs that
        // differ only in separators or spacing fall into one cluster.
        var map = new Dictionary<string, CorrectionCluster>(StringComparer.Ordinal);
        if (samples == null)
        {
            return new List<CorrectionCluster>();
        }

        foreach (var s in samples)
        {
            string raw = s.Number;
            string party = s.Party;
            // Derivable numbers, special tokens and strings under MinDigitCount digits are
            // rejected by TrySplitPrefix and skipped.
            if (!TrySplitPrefix(raw, out string? key, out string? suggested, out string? matchedPrefix))
            {
                continue;
            }

            // Suggestion and prefix come from the first sample with a key. They depend only on the
            // digits, so later samples with the same key would give the same values.
            if (!map.TryGetValue(key!, out CorrectionCluster? e))
            {
                e = new CorrectionCluster
                {
                    OriginalDigits = key,
                    SuggestedCorrection = suggested,
                    MatchedPrefix = matchedPrefix,
                    Count = 0,
                    Parties = new List<string>()
                };
                map[key!] = e;
            }

            // Count includes every sample, duplicates too. Parties are listed once each ignoring
            // case, and blank parties are left out.
            e.Count++;
            if (!string.IsNullOrWhiteSpace(party) && !e.Parties.Contains(party, StringComparer.OrdinalIgnoreCase))
            {
                e.Parties.Add(party);
            }
        }

        // Clusters are ordered by highest count first; ties are ordered by digit string, compared
        // ordinally.
        return map.Values
            .OrderByDescending(x => x.Count)
            .ThenBy(x => x.OriginalDigits, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Cleans a raw phone string: decodes HTML entities and removes noise and quote artifacts.
    /// </summary>
    public static string CleanInput(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string cleaned = value.Trim();
        try
        {
            // Entities are decoded before the noise and quote patterns run, so those patterns see
            // decoded characters. Any exception leaves the trimmed raw text.
            cleaned = WebUtility.HtmlDecode(cleaned);
        }
        catch
        {
            // Use raw string if HTML decode fails
        }

        cleaned = NoiseRegex.Replace(cleaned, App.UiText.EmptyText());
        // Trimming after each removal step drops whitespace left at the ends by the removed text.
        cleaned = cleaned.Trim();

        cleaned = Regex.Replace(cleaned, App.UiText.QuoteArtifactPattern(), App.UiText.EmptyText());

        return cleaned.Trim();
    }

    private static string StripNonDigits(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return NonDigitRegex.Replace(value, App.UiText.EmptyText());
    }

    private static bool IsSpecialToken(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        // A pattern match counts as special only with fewer than MinDigitCount digits. A matching
        // string that carries a full-length number is still treated as a number.
        if (Regex.IsMatch(value, App.UiText.SpecialTokenPattern())
            && StripNonDigits(value).Length < MinDigitCount)
        {
            return true;
        }

        // The input is upper-cased and then compared exactly, so a listed token matches regardless
        // of input case only if it is stored in upper case.
        string upper = value.ToUpperInvariant();
        return upper == App.UiText.SpecialToken1()
            || upper == App.UiText.SpecialToken2()
            || upper == App.UiText.SpecialToken3()
            || upper == App.UiText.SpecialToken4()
            || upper == App.UiText.SpecialToken5()
            || upper == App.UiText.SpecialToken6()
            || upper == App.UiText.SpecialToken7()
            || upper == App.UiText.NoNumberToken()
            || upper == App.UiText.SpecialToken8()
            || upper == App.UiText.SpecialToken9()
            || upper == App.UiText.SpecialToken10()
            || upper == App.UiText.SpecialToken11();
    }

    /// <summary>
    /// Order matters: TrySplitPrefix takes the first code whose remainder normalizes, so a code
    /// listed earlier wins over any later code that could also match.
    /// </summary>
    public static readonly string[] PrefixCodes = new[]
    {
        App.UiText.ShortPrefix1(),
        App.UiText.ShortPrefix2(),
        App.UiText.ShortPrefix3(),
        App.UiText.ShortPrefix4(),
        App.UiText.ShortPrefix5(),
        App.UiText.ShortPrefix6(),
        App.UiText.ShortPrefix7(),
        App.UiText.ShortPrefix8(),
        App.UiText.ShortPrefix9(),
        App.UiText.ShortPrefix10()
    };

    /// <summary>
    /// Built once at type initialization from App.UiText patterns and shared by all methods.
    /// </summary>
    private static readonly Regex FullNumberRegex = new Regex(App.UiText.FullNumberPattern(), RegexOptions.Compiled);
    private static readonly Regex NationalNumberRegex = new Regex(App.UiText.NationalNumberPattern(), RegexOptions.Compiled);
    private static readonly Regex NonDigitRegex = new Regex(App.UiText.NonDigitPattern(), RegexOptions.Compiled);
    private static readonly Regex NoiseRegex = new Regex(App.UiText.NoisePattern(), RegexOptions.Compiled);
}
