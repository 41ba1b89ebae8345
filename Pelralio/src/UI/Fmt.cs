/*
 * Formats whole numbers with dot-separated thousands groups, independent of the current culture.
 */
using System.Globalization;
using System.Text;

namespace Pelralio.UI {
    public static class Fmt {
        // Thousands groups joined by '.', no decimals, never unit-localised.
        public static string Int(long n) {
            bool neg = n < 0;
            string digits = (neg ? -n : n).ToString(CultureInfo.InvariantCulture);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < digits.Length; i++) {
                // A dot goes before each digit that starts a group of three from the right: for
                // "1234567" (length 7), dots go before i=1 and i=4, giving "1.234.567".
                if (i > 0 && (digits.Length - i) % 3 == 0) sb.Append('.');
                sb.Append(digits[i]);
            }
            return (neg ? "-" : "") + sb;
        }
    }
}
