using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Zendabex.Core.Models;

namespace Licensing
{
    /// <summary>
    /// Reads numbers and dates as they are written in documents and turns a snip's text into the
    /// invariant value that is written into its cell.
    /// </summary>
    public sealed class DateParser
    {
        /// <summary>The invariant form of a date snip's cell value.</summary>
        public const string WorkbookDateFormat = "yyyy-MM-dd";

        private static readonly string[] DateFormats =
        {
            "d.M.yyyy", "d.M.yy", "yyyy-M-d", "d/M/yyyy", "d-M-yyyy", "d MMMM yyyy", "d. MMMM yyyy", "d MMM yyyy", "d. MMM yyyy"
        };

        /// <summary>
        /// Accepts "1.234,56", "1,234.56", "1'234.56", "-12", "(12)" and a currency sign. A single
        /// separator followed by exactly three digits groups thousands; otherwise it is the decimal
        /// point.
        /// </summary>
        public bool TryParseNumber(string text, out decimal value)
        {
            value = 0;
            var s = Regex.Replace((text ?? string.Empty).Trim(), @"[\s\u00A0\u2009\u202F'’€$£]|CHF|EUR|USD", string.Empty);
            var negative = false;
            if (s.Length > 1 && s[0] == '(' && s[s.Length - 1] == ')') { negative = true; s = s.Substring(1, s.Length - 2); }
            if (s.StartsWith("-") || s.StartsWith("+")) { negative |= s[0] == '-'; s = s.Substring(1); }
            else if (s.EndsWith("-")) { negative = true; s = s.Substring(0, s.Length - 1); }
            if (!Regex.IsMatch(s, @"^\d[\d.,]*$") || !char.IsDigit(s[s.Length - 1])) return false;

            var separators = s.Where(c => c == '.' || c == ',').ToList();
            char? decimalPoint = null;
            if (separators.Distinct().Count() == 2) decimalPoint = s[s.LastIndexOfAny(new[] { '.', ',' })];
            else if (separators.Count == 1 && !Regex.IsMatch(s, @"^[1-9]\d{0,2}[.,]\d{3}$")) decimalPoint = separators[0];

            var point = decimalPoint.HasValue ? s.LastIndexOf(decimalPoint.Value) : s.Length;
            var integerPart = s.Substring(0, point);
            var fraction = point < s.Length ? s.Substring(point + 1) : string.Empty;
            if (fraction.Any(c => !char.IsDigit(c))) return false;
            // Thousands groups must have three digits each, after a first group of one to three.
            if (integerPart.Any(c => !char.IsDigit(c)) && !Regex.IsMatch(integerPart, @"^\d{1,3}(?:[.,]\d{3})+$")) return false;

            var digits = new string(integerPart.Where(char.IsDigit).ToArray()) + (fraction.Length > 0 ? "." + fraction : string.Empty);
            if (!decimal.TryParse(digits, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)) return false;
            if (negative) value = -value;
            return true;
        }

        /// <summary>Parses a date in one of the document formats; throws FormatException for anything else.</summary>
        public static DateTime ParseDate(string text)
        {
            return DateTime.ParseExact((text ?? string.Empty).Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);
        }

        /// <summary>A date, else a number, else text.</summary>
        public static SnipType InferType(string text)
        {
            if (TryParseDate(text, out _)) return SnipType.Date;
            return new DateParser().TryParseNumber(text, out _) ? SnipType.Number : SnipType.Text;
        }

        /// <summary>
        /// Numbers become invariant decimals ("1234.5"), dates <see cref="WorkbookDateFormat"/>,
        /// other types the trimmed text. A number or date that cannot be read throws FormatException.
        /// </summary>
        public string NormalizeForWorkbook(SnipType type, string text)
        {
            switch (type)
            {
                case SnipType.Number:
                case SnipType.Sum:
                    if (!TryParseNumber(text, out var number)) throw new FormatException("The text is not a number: " + text);
                    return number.ToString(CultureInfo.InvariantCulture);
                case SnipType.Date:
                    return ParseDate(text).ToString(WorkbookDateFormat, CultureInfo.InvariantCulture);
                default:
                    return (text ?? string.Empty).Trim();
            }
        }

        /// <summary>The cell formula of sum snips: their invariant values added up, "=SUM(1234.5,-12)".</summary>
        public static string BuildFormula(IEnumerable<SnipRecord> snips)
        {
            return "=SUM(" + string.Join(",", snips.Select(snip => snip.ExtractedValue)) + ")";
        }

        private static bool TryParseDate(string text, out DateTime date)
        {
            return DateTime.TryParseExact((text ?? string.Empty).Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date);
        }
    }
}
