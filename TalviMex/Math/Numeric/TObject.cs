using System;
using System.Collections.Generic;
using TalviMex.Manager;
using TalviMex.Math.Symbolic;

namespace TalviMex.Math.Numeric
{
    /// <summary>
    /// A value the numeric engine computes: a scalar or text (TDouble), a matrix, a system or an infinity.
    /// </summary>
    public abstract class TObject
    {
        /// <summary>
        /// The value's units as powers of base units (empty when dimensionless).
        /// </summary>
        internal UnitPowers units = UnitPowers.None;

        /// <summary>
        /// The value's units as a symbolic item ('m*'s^-1 …); 1 when dimensionless.
        /// </summary>
        public MItem Units
        {
            // The getter builds a new item on every call. The dimensionless case gives
            // Constants.OneCopy.
            get { return units.IsNone ? Constants.OneCopy : Converter.ToMItem(units.ToTerms().ToArray()); }
            // The setter reads the item back through UnitPowers.FromEntry, so only products,
            // quotients and powers of quoted unit names are kept. Any other leaf adds nothing.
            set { units = UnitPowers.FromEntry(value.ToEntry()); }
        }

        /// <summary>
        /// The real value of a scalar; NaN for anything else.
        /// </summary>
        public abstract double ToDouble();

        /// <summary>
        /// The value as terms in full precision, with the standard decimal symbol and no exponent.
        /// </summary>
        public Term[] ToTerms()
        {
            var terms = new List<Term>();
            // A default NumberFormat, which gives full precision and no exponent, as the summary
            // says.
            AddTerms(terms, new NumberFormat());
            return terms.ToArray();
        }

        /// <summary>
        /// The value as terms rounded for display.
        /// </summary>
        public Term[] ToTerms(int decimalPlaces, int exponentialThreshold, FractionsType fractions, bool trailingZeros,
                              bool significantDigits, MidpointRounding rounding)
        {
            var terms = new List<Term>();
            AddTerms(terms, new NumberFormat(decimalPlaces, exponentialThreshold, trailingZeros, significantDigits, rounding));
            return terms.ToArray();
        }

        /// <summary>
        /// Subclasses append their terms in RPN, with operands before the operator or function that
        /// takes them.
        /// </summary>
        internal abstract void AddTerms(List<Term> terms, NumberFormat format);
    }
}
