using System;
using System.Collections.Generic;
using System.Linq;
namespace PELDEBEX.Library.CommonLibrary
{
    /// <summary>
    /// Parsing and formatting of phone numbers.
    /// </summary>
    public static class Format
    {
        /// <summary>
        /// The digits of a string, in order.
        /// </summary>
        public static string GetNumericalString(string s)
        {
            return s == null ? "" : new string(s.Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Splits a number into country code, area code, local number and extension (after an "x" or "ext" mark).
        /// </summary>
        public static void ParsePhoneNumber(string number, out string countryCode, out string areaCode,
                                            out string localNumber, out string extension, out bool ifMobile)
        {
            int mark = number.IndexOfAny(new[] {'x', 'X'});
            string digits = GetNumericalString(mark < 0 ? number : number.Substring(0, mark));
            extension = mark < 0 ? null : GetNumericalString(number.Substring(mark + 1));
            countryCode = null;
            areaCode = null;
            localNumber = digits;
            ifMobile = false;

            if (digits.Length == 11 && digits[0] == '1')
            {
                countryCode = "1";
                digits = digits.Substring(1);
            }
            if (digits.Length == 10)
            {
                areaCode = digits.Substring(0, 3);
                localNumber = digits.Substring(3);
            }
        }

        /// <summary>
        /// Formats the parts of a number, e.g. "+1 (416) 555-1234 x12".
        /// </summary>
        public static string FormatPhoneNumber(string countryCode, string areaCode, string localNumber, string extension)
        {
            List<string> parts = new List<string>();
            if (!string.IsNullOrEmpty(countryCode))
                parts.Add("+" + countryCode);
            if (!string.IsNullOrEmpty(areaCode))
                parts.Add("(" + areaCode + ")");
            if (!string.IsNullOrEmpty(localNumber))
                parts.Add(localNumber.Length == 7 ? localNumber.Substring(0, 3) + "-" + localNumber.Substring(3) : localNumber);
            if (!string.IsNullOrEmpty(extension))
                parts.Add("x" + extension);
            return string.Join(" ", parts);
        }
    }
}
