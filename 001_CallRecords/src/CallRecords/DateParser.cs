/*
 * Parses record dates from several text forms into date-only DateTime values and writes them back
 * in one fixed form. TryParseDate rejects blank text and placeholder words, tries exact formats on
 * a year-first prefix, and then tries general parsing in the invariant culture and finally in the
 * current culture. FormatDate produces yyyy-MM-dd text, which the first exact format reads back
 * unchanged.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CallRecords
{
    /// <summary>
    /// Инварианты разбора и сериализации календарной даты обработки.
    /// </summary>
    public static class DateParser
    {
        /// <summary>
        /// Допустимые формы даты обработки: старые редакции БД
        /// и двузначный год Excel-выгрузки.
        /// </summary>
        private static readonly string[] DateFormats = new[]
        {
            "yyyy-MM-dd",
            "yyyy-M-d",
            "yyyy-MM_dd",
            "yyyy-M_d",
            "yyyy.MM.dd",
            "yyyy.M.d",
            "dd.MM.yyyy",
            "d.M.yyyy",
            "dd.MM.yy",
            "yyyy",
            "yyyy-MM",
        };

        /// <summary>
        /// Разбирает календарную дату в одной из форм обработки или
        /// Excel-выгрузки и возвращает календарную дату без времени суток;
        /// пустые значения, метки-заполнители и неразбираемые значения
        /// возвращают ложь.
        /// </summary>
        public static bool TryParseDate(string text, out DateTime date)
        {
            // The date stays at its default value on every false return.
            date = default(DateTime);
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string normalized = Regex.Replace(text.Trim(), @"([\./#])0+(?=\d)", "$1").Trim();
            // Placeholder words are rejected regardless of case, so "NULL" and "global" return
            // false instead of reaching the general parsers.
            if (normalized.Equals("Global", System.StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("null", System.StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("-", System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Only the leading year-first part is captured, so trailing time text is ignored. For
            // example, "2021-3-7 14:00" yields "2021-3-7", which the "yyyy-M-d" format reads as 7
            // March 2021.
            var match = Regex.Match(normalized, @"^(\d{4}[-_.]\d{1,2}[-_.]\d{1,2})", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                string datePart = match.Groups[1].Value;
                if (DateTime.TryParseExact(datePart, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime exact))
                {
                    date = exact.Date;
                    return true;
                }

                // A prefix that no exact format accepts still gets a free-form invariant-culture
                // attempt before the whole string is tried.
                if (DateTime.TryParse(datePart, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
                {
                    date = parsed.Date;
                    return true;
                }
            }

            // The invariant culture is tried first. The current culture is the last resort, so
            // dates accepted only by that attempt depend on the machine's regional settings.
            // Taking .Date drops any time of day.
            if (DateTime.TryParse(normalized, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime value)
                || DateTime.TryParse(normalized, out value))
            {
                date = value.Date;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Сериализует календарную дату обработки в каноническую форму
        /// yyyy-MM-dd для сохранения в БД.
        /// </summary>
        public static string FormatDate(DateTime date)
        {
            // The invariant culture keeps the separators and digits fixed whatever the regional
            // settings are.
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
