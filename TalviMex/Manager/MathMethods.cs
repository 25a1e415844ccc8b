/*
 * Classifies expression tokens and formats numbers: IsParam tells which characters continue a name
 * or number, Priority ranks a token for precedence, and IsNumber and IsTextOrNumber recognise
 * literals. LongNumber writes a double out in full, and the System variants swap the standard '.'
 * for the culture's decimal symbol.
 */
using System;
using System.Globalization;

namespace TalviMex.Manager
{
    /// <summary>
    /// Parsing and number formatting helpers.
    /// </summary>
    public static class MathMethods
    {
        /// <summary>
        /// The single-character operators; a one-character token outside this string ranks 12 like
        /// a name.
        /// </summary>
        const String operators = "@=:≡≠<≤>≥+-±∓*/†&|¤¬^!";

        /// <summary>
        /// Whether the char continues a name, a number or a unit.
        /// </summary>
        public static Boolean IsParam(ref Char c)
        {
            // Besides letters and digits, the decimal point, both quote marks, '#', '∞', '°',
            // backslash and '_' continue a token, so "x_1", "2.5" and "30°" each read as one.
            return Char.IsLetterOrDigit(c) || c == GlobalProfile.DecimalSymbolStandard || c == '\'' || c == '#' ||
                   c == '∞' || c == '°' || c == '\\' || c == '_' || c == '"';
        }

        /// <summary>
        /// 0 for brackets and the argument separator, 2..10 for operators, 12 for names and numbers.
        /// </summary>
        public static Int32 Priority(String value)
        {
            if (value == "(" || value == ")" || value == "{" || value == "}" || value == " " ||
                value == GlobalProfile.ArgumentsSeparatorStandard.ToString())
                return 0;
            // Longer tokens, and single characters not in operators, rank 12: "sin" and "x" both
            // give 12, while "-" reaches the switch and gives 6.
            if (value.Length != 1 || operators.IndexOf(value[0]) < 0)
                return 12;
            switch (value)
            {
                case "@": return 2;
                case "=": return 3;
                case ":": return 4;
                case "+": case "-": case "±": case "∓": return 6;
                case "*": case "/": case "†": case "&": case "|": case "¤": return 7;
                case "¬": return 8;
                case "^": return 9;
                case "!": return 10;
                // Reached by "≡", "≠", "<", "≤", ">" and "≥", which rank between ":" at 4 and the
                // additive signs at 6.
                default: return 5;
            }
        }

        public static Boolean IsNumber(String value)
        {
            // The first character must be a digit, and no sign or exponent is allowed, so "-1",
            // ".5" and "1E5" are not numbers while "2.5" is.
            if (String.IsNullOrEmpty(value) || !Char.IsDigit(value[0]))
                return false;
            Double result;
            return Double.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result);
        }

        public static Boolean IsTextOrNumber(IPrimitive value)
        {
            return value.Type == TermType.Operand && (IsNumber(value.Text) || value.Text.StartsWith("\""));
        }

        /// <summary>
        /// The number in full, with the standard decimal symbol and no exponent.
        /// </summary>
        public static String LongNumber(Double value)
        {
            if (Double.IsNaN(value) || Double.IsInfinity(value))
                return value.ToString(CultureInfo.InvariantCulture);
            // "R" keeps the digits needed to round-trip but may give exponent form, which the
            // steps below expand.
            var text = value.ToString("R", CultureInfo.InvariantCulture);
            var e = text.IndexOf('E');
            if (e < 0)
                return text;
            var sign = text.StartsWith("-") ? "-" : String.Empty;
            var mantissa = text.Substring(sign.Length, e - sign.Length);
            var exponent = Int32.Parse(text.Substring(e + 1), CultureInfo.InvariantCulture);
            var point = mantissa.IndexOf('.');
            var digits = mantissa.Replace(".", String.Empty);
            // The point's place moves by the exponent: "1.5E-05" gives digits "15" at position -4,
            // hence "0.000015"; "1E+20" gives position 21, hence 1 and 20 zeros.
            var position = (point < 0 ? mantissa.Length : point) + exponent;
            if (position <= 0)
                return sign + "0." + new String('0', -position) + digits;
            if (position >= digits.Length)
                return sign + digits + new String('0', position - digits.Length);
            return sign + digits.Substring(0, position) + "." + digits.Substring(position);
        }

        public static String LongNumberSystem(Double value)
        {
            return LongNumber(value).Replace(GlobalProfile.DecimalSymbolStandard, GlobalProfile.DecimalSymbolSystem);
        }

        public static String ParseString(String value)
        {
            return value.Replace(GlobalProfile.DecimalSymbolStandard, GlobalProfile.DecimalSymbolSystem);
        }

        public static String SetSystemSeparator(String value)
        {
            // Quoted text is left as is, while ParseString above replaces in every string.
            return value.StartsWith("\"") ? value : value.Replace(GlobalProfile.DecimalSymbolStandard, GlobalProfile.DecimalSymbolSystem);
        }
    }
}
