/*
 * Turns an operator source string and a cell identifier into a sector number 1..3 and an angle.
 * ParseSector trims the identifier and recognises the operator with TryParseOperator, which also
 * decides whether the leading or trailing digit run is read. It then takes one digit with
 * TryExtractDigit and maps it with TryMapDigitToSector. Each failing step returns early, leaving
 * only a readable reason in SectorSource plus whatever fields were already set. TryValidateSector
 * applies a stricter prefix rule to entered source values, PickSectorSource chooses which of three
 * column values feeds ParseSector, and SectorAngle turns a number into degrees. The operator codes
 * are listed both in TryParseOperator and in StartsWithOperatorCode, and a code missing from the
 * second list makes validation reject values the first one accepts.
 */
using System.Text.RegularExpressions;

namespace CallRecords
{
    /// <summary>
    /// Определение номера сектора в диапазоне 1..3 по цифре идентификатора.
    /// Оператор определяется по строке-источнику и задаёт, берётся ли
    /// первая или последняя группа цифр идентификатора.
    /// </summary>
    public static class SectorParser
    {
        /// <summary>
        /// Описание разрешения номера сектора из его идентификатора:
        /// выведенный номер, использованная цифра, пояснение, оператор и
        /// позиция цифры.
        /// </summary>
        public sealed class ParseResult
        {
            /// <summary>
            /// Выведенный номер сектора; отсутствует, если идентификатор
            /// не позволил определить номер.
            /// </summary>
            public int? SectorId { get; set; }

            /// <summary>
            /// Использованная цифра номера; отсутствует, пока цифра
            /// не определена.
            /// </summary>
            public int? SectorDigit { get; set; }

            /// <summary>
            /// Текстовое пояснение, как получен номер сектора.
            /// </summary>
            public string SectorSource { get; set; }

            /// <summary>
            /// Каноническое имя оператора.
            /// </summary>
            public string OperatorKey { get; set; }

            /// <summary>
            /// Положение цифры внутри номера.
            /// </summary>
            public PositionKind? DigitPosition { get; set; }

            /// <summary>
            /// Истина, если номер сектора определён и лежит в пределах 1..3.
            /// </summary>
            public bool IsResolved => SectorId.HasValue
                && SectorId.Value >= 1 && SectorId.Value <= 3;
        }

        /// <summary>
        /// Положение цифры внутри номера.
        /// </summary>
        public enum PositionKind
        {
            /// <summary>
            /// Цифра на первой позиции номера.
            /// </summary>
            Leading = 0,

            /// <summary>
            /// Цифра на последней позиции номера.
            /// </summary>
            Trailing = 1,
        }

        /// <summary>
        /// Built once and shared by all calls. Each match is a maximal run of digits, and in .NET
        /// \d also matches non-ASCII decimal digits.
        /// </summary>
        private static readonly Regex DigitsPattern = new Regex(@"\d+", RegexOptions.Compiled);

        /// <summary>
        /// Разрешает номер сектора по строке-источнику оператора и
        /// идентификатору.
        /// </summary>
        public static ParseResult ParseSector(string source, string identifier)
        {
            // A result object is returned on every path, so callers test IsResolved rather than
            // checking for null.
            var result = new ParseResult();
            // A null identifier counts as empty, so null, empty and whitespace-only identifiers
            // all stop here with no operator fields set.
            string trimmed = (identifier ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                result.SectorSource = "номер сектора не определён: идентификатор наблюдения пуст";
                return result;
            }

            string operatorKey;
            PositionKind position;
            // The operator is resolved before any digit is read because it fixes which digit run
            // is used.
            if (!TryParseOperator(source, out operatorKey, out position))
            {
                result.SectorSource = "номер сектора не определён: исходный индекс датчика \""
                    + Truncate((source ?? string.Empty).Trim(), 40) + "\" не распознан";
                return result;
            }

            result.OperatorKey = operatorKey;
            result.DigitPosition = position;

            int digit;
            string reason;
            // When this fails, OperatorKey and DigitPosition are already set, while SectorDigit
            // and SectorId stay null.
            if (!TryExtractDigit(trimmed, position, out digit, out reason))
            {
                result.SectorSource = operatorKey + App.UiText.foh() + DescribePosition(position)
                    + App.UiText.foi() + Truncate(trimmed, 32) + "\" не соответствует " + reason;
                return result;
            }

            int sector;
            // This branch is reachable because \d can match a non-ASCII digit whose offset from
            // '0' is far above 9. The raw value is kept in SectorDigit, SectorId stays null, and
            // IsResolved is false.
            if (!TryMapDigitToSector(digit, out sector))
            {
                result.SectorDigit = digit;
                result.SectorSource = operatorKey + App.UiText.foh() + DescribePosition(position)
                    + App.UiText.foi() + Truncate(trimmed, 32) + "; из цифры " + digit.ToString()
                    + " получен круговой сдвиг без сектора (модуль 0)";
                return result;
            }

            result.SectorDigit = digit;
            result.SectorId = sector;
            // With a Leading operator the identifier "A12-3" gives digit 1 and sector 1; with a
            // Trailing operator it gives digit 3 and sector 3.
            result.SectorSource = operatorKey + App.UiText.foh() + DescribePosition(position)
                + App.UiText.foi() + Truncate(trimmed, 32) + "; из цифры " + digit.ToString()
                + " получен круговой сдвиг " + sector.ToString();
            return result;
        }

        /// <summary>
        /// Угол сектора в градусах для номера сектора:
        /// 120 × ((номер − 1) mod 3).
        /// </summary>
        public static double SectorAngle(int sector)
        {
            // In C#, % keeps the sign of the dividend, so 3 is added before the second modulo to
            // keep the result non-negative. Sector 0 gives -1 % 3 = -1, then 2, so 240°; sector 4
            // gives 0°; sector 2 gives 120°.
            return ((sector - 1) % 3 + 3) % 3 * 120.0;
        }

        /// <summary>
        /// Определяет каноническое имя оператора и положение цифры сектора
        /// по строке-источнику.
        /// </summary>
        public static bool TryParseOperator(string source, out string operatorKey, out PositionKind position)
        {
            // The outputs are set first, so a false return always leaves a null key and Trailing.
            operatorKey = null;
            position = PositionKind.Trailing;
            string trimmed = (source ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return false;
            }

            // Upper-casing once makes the ordinal checks below ignore case for these ASCII codes,
            // so "zds-1" is recognised.
            string upper = trimmed.ToUpperInvariant();
            // Codes are searched for anywhere in the string, not only at its start, and the groups
            // are tried in this order. A source that holds codes from two groups gets the key of
            // the earlier group.
            if (ContainsOrdinal(upper, "POLIMASTER")
                || ContainsOrdinal(upper, "LOMASTER")
                || ContainsOrdinal(upper, "MOLIMASTER"))
            {
                operatorKey = "Polimaster";
                position = PositionKind.Leading;
                return true;
            }

            if (ContainsOrdinal(upper, "ZDS")
                || ContainsOrdinal(upper, "3DS"))
            {
                operatorKey = "ZDS 500";
                position = PositionKind.Leading;
                return true;
            }

            if (ContainsOrdinal(upper, "SDP410")
                || ContainsOrdinal(upper, "BDP410")
                || ContainsOrdinal(upper, "2DP410"))
            {
                operatorKey = "ТДП 410";
                position = PositionKind.Trailing;
                return true;
            }

            // The last group takes its code and key from App.UiText.ekq() and App.UiText.ekt().
            // StartsWithOperatorCode calls the same two members, so both lists stay matched.
            if (ContainsOrdinal(upper, App.UiText.ekq()))
            {
                operatorKey = App.UiText.ekt();
                position = PositionKind.Trailing;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Проверяет, принимается ли значение исходного индекса как
        /// источник оператора: пустое значение и значение, начинающееся с
        /// цифры, не принимаются; значение должно начинаться с известного
        /// кода оператора.
        /// </summary>
        public static bool TryValidateSector(string source, out string error)
        {
            error = null;
            string trimmed = (source ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                error = "пустое значение разбирается иначе: переключение рисует всю вырезку";
                return false;
            }

            // A leading digit is rejected before any operator lookup, so "410ZDS" fails here even
            // though it contains a code.
            if (char.IsDigit(trimmed[0]))
            {
                error = "значение, начинающееся с цифры, разбирается как идентификатор сектора";
                return false;
            }

            string operatorKey;
            PositionKind position;
            if (!TryParseOperator(trimmed, out operatorKey, out position))
            {
                error = "исходный индекс датчика не распознаётся обработкой";
                return false;
            }

            // TryParseOperator accepts a code anywhere in the value, and this check then requires
            // the code to start it. "X ZDS" is recognised but rejected here, while "ZDS-500"
            // passes. Only the codes of the group that TryParseOperator picked are compared.
            if (!StartsWithOperatorCode(trimmed, operatorKey))
            {
                error = "значение начинается сначала с известного кода оператора,"
                    + " а не с почтового нуля (например, 242, 403, 410)";
                return false;
            }
            return true;
        }

        private static bool StartsWithOperatorCode(string source, string operatorKey)
        {
            string trimmed = (source ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return false;
            }

            string[] codes;
            // The keys must equal the strings assigned in TryParseOperator exactly. An unknown key
            // yields an empty list, so the method then returns false.
            if (operatorKey == "Polimaster")
            {
                codes = new[] { "LOMASTER", "MOLIMASTER", "POLIMASTER" };
            }
            else if (operatorKey == "ZDS 500")
            {
                codes = new[] { "ZDS", "3DS" };
            }
            else if (operatorKey == "ТДП 410")
            {
                codes = new[] { "2DP410", "BDP410", "SDP410" };
            }
            else if (operatorKey == App.UiText.ekt())
            {
                codes = new[] { App.UiText.ekq() };
            }
            else
            {
                codes = System.Array.Empty<string>();
            }

            var upper = trimmed.ToUpperInvariant();
            foreach (var code in codes)
            {
                // The character after the code must not be a letter. "ZDS500" and "ZDS-1" pass,
                // but "ZDSX" fails, and a value that is exactly the code also passes.
                if (upper.StartsWith(code, System.StringComparison.Ordinal)
                    && (upper.Length == code.Length || !char.IsLetter(upper[code.Length])))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Источник оператора для строки таблицы: предпочитает первое
        /// распознаваемое значение, затем первое непустое.
        /// </summary>
        public static string PickSectorSource(string primary, string secondary, string fallback)
        {
            // A recognised value beats one that is merely non-blank. For example, primary "abc"
            // with secondary " ZDS-1 " returns "ZDS-1". Only when none of the three is recognised
            // does the first non-blank value win, and if all are blank the result is an empty
            // string.
            if (!string.IsNullOrWhiteSpace(primary) && TryParseOperator(primary, out _, out _))
            {
                return primary.Trim();
            }

            if (!string.IsNullOrWhiteSpace(secondary) && TryParseOperator(secondary, out _, out _))
            {
                return secondary.Trim();
            }

            if (!string.IsNullOrWhiteSpace(fallback) && TryParseOperator(fallback, out _, out _))
            {
                return fallback.Trim();
            }

            if (!string.IsNullOrWhiteSpace(primary))
            {
                return primary.Trim();
            }

            if (!string.IsNullOrWhiteSpace(secondary))
            {
                return secondary.Trim();
            }

            return (fallback ?? string.Empty).Trim();
        }

        /// <summary>
        /// Номер сектора 1..3 для десятичной цифры 0..9; для значения вне
        /// этого диапазона номер не определён.
        /// </summary>
        public static bool TryMapDigitToSector(int digit, out int sector)
        {
            sector = 0;
            // Any value outside 0..9, such as a non-ASCII digit offset, is rejected here with
            // sector 0.
            if (digit < 0 || digit > 9)
            {
                return false;
            }

            switch (digit)
            {
                // Zero joins 1, 4 and 7 in sector 1. The other digits follow their remainder mod
                // 3, with remainder 0 going to sector 3, so 8 maps to 2 and 9 maps to 3.
                case 0:
                case 1:
                case 4:
                case 7:
                    sector = 1;
                    return true;
                case 2:
                case 5:
                case 8:
                    sector = 2;
                    return true;
                case 3:
                case 6:
                case 9:
                    sector = 3;
                    return true;
                default:
                    return false;
            }
        }

        private static bool TryExtractDigit(string identifier, PositionKind position, out int digit, out string reason)
        {
            digit = 0;
            reason = null;
            string trimmed = identifier.Trim();
            if (trimmed.EndsWith("PANOR", System.StringComparison.Ordinal) && trimmed.Length > 2)
            {
                trimmed = trimmed.Substring(0, trimmed.Length - 2);
            }

            var matches = DigitsPattern.Matches(trimmed);
            if (matches.Count == 0)
            {
                reason = "содержит долю досок вырезки без десятичных цифр почтового нуля";
                return false;
            }

            // Leading reads the first character of the first digit run and Trailing reads the last
            // character of the last one. For "A12-3" that gives '1' and '3'.
            string lastRun = matches[matches.Count - 1].Value;
            char digitChar = position == PositionKind.Leading ? matches[0].Value[0] : lastRun[lastRun.Length - 1];
            // Subtracting '0' yields 0..9 only for ASCII digits.
            digit = digitChar - '0';
            reason = "имеет десятичную цифру " + digit.ToString();
            return true;
        }

        private static string DescribePosition(PositionKind position)
        {
            return position == PositionKind.Leading ? "первая цифра" : "последняя цифра";
        }

        private static bool ContainsOrdinal(string text, string value)
        {
            return text.IndexOf(value, System.StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Null becomes an empty string. A longer text is cut to maxLength and gets an ellipsis, so
        /// the output can be maxLength + 1 characters long.
        /// </summary>
        private static string Truncate(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
            {
                return text ?? string.Empty;
            }

            return text.Substring(0, maxLength) + "…";
        }
    }
}
