/*
 * Turns a double into postfix terms for display, either in full or rounded by the profile's
 * settings. The parameterless constructor sets full, which makes Round and DropNegligible return
 * their input unchanged and writes the magnitude through LongNumber. The other constructor keeps
 * the rounding settings. Callers first call DropNegligible, then Round to decide which parts show
 * as zero, and only then call Add for each part that shows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TalviMex.Manager;

namespace TalviMex.Math.Numeric
{
    /// <summary>
    /// How TObject.ToTerms writes numbers: in full, or rounded as the session profile asks.
    /// </summary>
    internal class NumberFormat
    {
        /// <summary>
        /// When true, the other fields keep their defaults and are never read.
        /// </summary>
        readonly bool full;
        readonly int decimalPlaces, exponentialThreshold;
        readonly bool trailingZeros, significantDigits;
        readonly MidpointRounding rounding;

        public NumberFormat()
        {
            full = true;
        }

        public NumberFormat(int decimalPlaces, int exponentialThreshold, bool trailingZeros, bool significantDigits, MidpointRounding rounding)
        {
            this.decimalPlaces = decimalPlaces;
            this.exponentialThreshold = exponentialThreshold;
            this.trailingZeros = trailingZeros;
            this.significantDigits = significantDigits;
            this.rounding = rounding;
        }

        /// <summary>
        /// The number as it will be shown, so that a part shown as 0 can be left out.
        /// </summary>
        public double Round(double value)
        {
            // Values that Add will write in m*10^e form are not rounded here, because their
            // mantissa is rounded in Add.
            if (full || value == 0 || Double.IsNaN(value) || Double.IsInfinity(value) || IsExponential(value))
                return value;
            // Example: with 2 decimal places and no significant digits, 3.14159 gives 3.14.
            return System.Math.Round(value, Digits(value), rounding);
        }

        /// <summary>
        /// For display, drops the part of a complex number that is lost beside the other (e^(i*π) shows -1).
        /// </summary>
        public void DropNegligible(ref double re, ref double im)
        {
            if (full)
                return;
            // Only one part is dropped, and only when it is below 1e-14 times the other. For
            // e^(iπ) = -1 + 1.22e-16i, the imaginary part becomes 0. When both parts are 0,
            // neither test holds.
            if (System.Math.Abs(im) < 1e-14 * System.Math.Abs(re))
                im = 0;
            else if (System.Math.Abs(re) < 1e-14 * System.Math.Abs(im))
                re = 0;
        }

        /// <summary>
        /// Appends the number's terms: digits, then "-(1)" when negative; m*10^e beyond the exponential threshold.
        /// </summary>
        public void Add(List<Term> terms, double value)
        {
            var abs = System.Math.Abs(value);
            // Only the magnitude is written here; the sign follows as a unary minus. A
            // non-exponential value is rounded by Digits and written through Text.
            if (!full && abs != 0 && IsExponential(abs))
            {
                // Example with threshold 3 and 2 places: 12345 gives exponent 4, mantissa 1.2345,
                // rounded to 1.23. The terms 1.23, 10, 4, ^, * read as 1.23*10^4. The cap of 15
                // places is Math.Round's limit.
                var exponent = (int)System.Math.Floor(System.Math.Log10(abs));
                var mantissa = System.Math.Round(abs / System.Math.Pow(10, exponent), System.Math.Min(decimalPlaces, 15), rounding);
                // Rounding can carry the mantissa up to 10. For example, 99960 gives 9.996, which
                // rounds to 10.00, so the result becomes 1*10^5.
                if (mantissa >= 10)
                {
                    mantissa /= 10;
                    exponent++;
                }
                terms.Add(new Term(Text(mantissa, System.Math.Min(decimalPlaces, 15)), TermType.Operand));
                terms.Add(new Term("10", TermType.Operand));
                terms.Add(new Term(System.Math.Abs(exponent).ToString(CultureInfo.InvariantCulture), TermType.Operand));
                // A negative exponent is written as its absolute value with a unary minus before
                // ^. For example, 0.00012 gives 1.2, 10, 4, -, ^, *.
                if (exponent < 0)
                    terms.Add(new Term("-", TermType.Operator, 1));
                terms.Add(new Term("^", TermType.Operator, 2));
                terms.Add(new Term("*", TermType.Operator, 2));
            }
            else
                terms.Add(new Term(full ? MathMethods.LongNumber(abs) : Text(System.Math.Round(abs, Digits(abs), rounding), Digits(abs)), TermType.Operand));
            // The minus is added only when the value does not round to 0. For example, -0.001 at 2
            // places shows as 0, not -0.
            if (value < 0 && Round(value) != 0)
                terms.Add(new Term("-", TermType.Operator, 1));
        }

        bool IsExponential(double abs)
        {
            // Takes the absolute value again, because Round passes a signed value.
            abs = System.Math.Abs(abs);
            // With threshold 3, magnitudes of 1000 or more, and magnitudes below 0.001, use m*10^e
            // form.
            return abs >= System.Math.Pow(10, exponentialThreshold) || abs < System.Math.Pow(10, -exponentialThreshold);
        }

        int Digits(double abs)
        {
            var digits = decimalPlaces;
            // With significantDigits on, decimalPlaces counts significant digits. Example with 3:
            // 0.012345 has floor(log10) = -2, giving 4 places and 0.0123. For 12345, the result is
            // -2 places, which is clamped to 0.
            if (significantDigits && abs != 0)
                digits = decimalPlaces - 1 - (int)System.Math.Floor(System.Math.Log10(System.Math.Abs(abs)));
            // The result is clamped to 0..15, because Math.Round(double, int) throws outside that
            // range.
            return System.Math.Max(0, System.Math.Min(digits, 15));
        }

        string Text(double abs, int digits)
        {
            // The "F" format pads with trailing zeros to exactly digits places. Otherwise the
            // value, already rounded, goes to LongNumber.
            return trailingZeros ? abs.ToString("F" + digits, CultureInfo.InvariantCulture) : MathMethods.LongNumber(abs);
        }
    }
}
