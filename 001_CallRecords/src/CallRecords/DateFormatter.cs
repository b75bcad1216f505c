/*
 * Turns DateTime values into display text using format strings from App.UiText, and normalises
 * date text entered for particular fields. A null value and DateTime.MinValue both render as one
 * shared placeholder text. All formatting uses the current culture except FormatDateTimeInvariant.
 */
using System;
using System.Globalization;

namespace CallRecords;

public static class DateFormatter
{
    public const string DefaultDateTimeFormat = "dd.MM.yyyy HH:mm:ss";
    public const string FullDateTimeFormat = "dd.MM.yyyy HH:mm:ss";

    public static string FormatDateTime(DateTime value) =>
        value.ToString(App.UiText.eit());

    public static string FormatDateTimeInvariant(DateTime value) =>
        value.ToString(App.UiText.eiu(), CultureInfo.InvariantCulture);

    public static string FormatNullableDateTime(DateTime? value) =>
        !value.HasValue ? App.UiText.eiv() : value.Value.ToString(App.UiText.eit());

    /// <summary>
    /// Nothing is below DateTime.MinValue, so the &lt;= test matches only that exact value, which
    /// is treated like a missing date.
    /// </summary>
    public static string FormatDateTimeOrEmpty(DateTime value) =>
        value <= DateTime.MinValue ? App.UiText.eiv() : value.ToString(App.UiText.eit());

    public static string FormatNullableDateTimeOrEmpty(DateTime? value) =>
        !value.HasValue || value.Value <= DateTime.MinValue
            ? App.UiText.eiv()
            : FormatDateTime(value.Value);

    public static string FormatDateOnly(DateTime value) =>
        value.ToString(App.UiText.eiw());

    /// <summary>
    /// Blank input gives the placeholder. For the two recognised field names, compared ignoring
    /// case, the trimmed text is parsed exactly with one invariant-culture format; for the second
    /// field a suffix is appended first. A successful parse returns the date at midnight via
    /// FormatDateTime. Anything else returns the trimmed text unchanged.
    /// </summary>
    public static string ParseDateText(string field, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return App.UiText.eiv();

        string text = value.Trim();
        if (string.Equals(field, App.UiText.eee(), StringComparison.OrdinalIgnoreCase)
            && DateTime.TryParseExact(
                text,
                App.UiText.dvv(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime parsedDate))
        {
            return FormatDateTime(parsedDate.Date);
        }

        if (string.Equals(field, App.UiText.eeh(), StringComparison.OrdinalIgnoreCase)
            && DateTime.TryParseExact(
                text + App.UiText.eix(),
                App.UiText.dvv(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime parsedSearchboxValue))
        {
            return FormatDateTime(parsedSearchboxValue.Date);
        }

        return text;
    }
}
