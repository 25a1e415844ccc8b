/*
 * Maps base-unit names to exponents in an ordinal-sorted dictionary, so the terms always come out
 * in the same order. Every operation builds a new dictionary and leaves its operands unchanged, so
 * the shared None instance stays empty. Exponents that cancel are removed, so m/m gives an empty
 * map and IsNone is true. FromEntry reads back the product tree that ToTerms writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalviMex.Manager;

namespace TalviMex.Math.Numeric
{
    /// <summary>
    /// Units as powers of base units ('m^1*'s^-2 …). Immutable; values of the same units compare equal.
    /// </summary>
    internal class UnitPowers
    {
        public static readonly UnitPowers None = new UnitPowers(new SortedDictionary<string, double>(StringComparer.Ordinal));

        readonly SortedDictionary<string, double> powers;

        UnitPowers(SortedDictionary<string, double> powers)
        {
            this.powers = powers;
        }

        public static UnitPowers Base(string unit)
        {
            return new UnitPowers(new SortedDictionary<string, double>(StringComparer.Ordinal) { { unit, 1 } });
        }

        public bool IsNone { get { return powers.Count == 0; } }

        public UnitPowers Multiply(UnitPowers other, double sign = 1)
        {
            // Works on a copy, so that this instance keeps its powers.
            var result = new SortedDictionary<string, double>(powers, StringComparer.Ordinal);
            foreach (var pair in other.powers)
            {
                double power;
                // TryGetValue leaves power at 0 when the unit is missing.
                result.TryGetValue(pair.Key, out power);
                power += sign * pair.Value;
                // Removing zero powers makes 'm*'m^-1 equal None. This is what lets SameAs compare
                // by key count.
                if (power == 0)
                    result.Remove(pair.Key);
                else
                    result[pair.Key] = power;
            }
            return new UnitPowers(result);
        }

        public UnitPowers Divide(UnitPowers other)
        {
            // Division is multiplication with each of the other's exponents negated.
            return Multiply(other, -1);
        }

        public UnitPowers Pow(double exponent)
        {
            // A zero exponent gives None. Otherwise each power is scaled: ('m^2*'s^-1)^0.5 gives
            // 'm^1 and 's^-0.5.
            if (exponent == 0)
                return None;
            return new UnitPowers(new SortedDictionary<string, double>(powers.ToDictionary(p => p.Key, p => p.Value * exponent), StringComparer.Ordinal));
        }

        public bool SameAs(UnitPowers other)
        {
            // Equal counts, plus every key of this found with an exactly equal power, means the
            // same set of units.
            return powers.Count == other.powers.Count && powers.All(p => other.powers.ContainsKey(p.Key) && other.powers[p.Key] == p.Value);
        }

        /// <summary>
        /// 'a^p*'b^q … in RPN; empty when dimensionless.
        /// </summary>
        public List<Term> ToTerms()
        {
            var terms = new List<Term>();
            foreach (var pair in powers)
            {
                terms.Add(new Term(pair.Key, TermType.Operand));
                // A power of 1 is written bare. Any other power is written as its absolute value,
                // with a unary minus when negative, then ^. For example, 's^-2 gives 's, 2, -, ^.
                if (pair.Value != 1)
                {
                    terms.Add(new Term(MathMethods.LongNumber(System.Math.Abs(pair.Value)), TermType.Operand));
                    if (pair.Value < 0)
                        terms.Add(new Term("-", TermType.Operator, 1));
                    terms.Add(new Term("^", TermType.Operator, 2));
                }
                // A "*" follows every pair except the first, chaining left to right. 'kg*'m*'s^-2
                // gives 'kg, 'm, *, 's, 2, -, ^, *.
                if (pair.Key != powers.Keys.First())
                    terms.Add(new Term("*", TermType.Operator, 2));
            }
            return terms;
        }

        /// <summary>
        /// Reads back a product of powers of base units, as ToTerms writes it.
        /// </summary>
        public static UnitPowers FromEntry(Entry value)
        {
            switch (value.Text)
            {
                case "*": return FromEntry(value.Items[0]).Multiply(FromEntry(value.Items[1]));
                case "/": return FromEntry(value.Items[0]).Divide(FromEntry(value.Items[1]));
                // The exponent is read from the right operand by Expression.ParseNumber.
                case "^": return FromEntry(value.Items[0]).Pow(Expression.ParseNumber(value.Items[1]));
            }
            // A leaf whose text starts with an apostrophe is a base unit. Any other leaf, such as
            // a plain number, adds no units.
            return value.Text.StartsWith("'") ? Base(value.Text) : None;
        }
    }
}
