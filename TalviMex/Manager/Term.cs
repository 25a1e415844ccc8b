/*
 * Term is a value-like record of text, kind and argument count, and its equality and hashing cover
 * all three. The two comparers give collections other notions of sameness. TermsFuzzyComparer lets
 * an argument count of -1 match any count, and TermsReferencesComparer treats only the same
 * instance as equal.
 */
using System;
using System.Collections.Generic;

namespace TalviMex.Manager
{
    /// <summary>
    /// Structure for keeping operators and operands.
    /// Used in conjunction with Entry class.
    /// </summary>
    public class Term : IPrimitive, IEquatable<Term>
    {
        #region Public Properties
        public String Text { get; set; }
        /// <summary>
        /// Term.Type indicates what kind of Term we have.
        /// </summary>
        public TermType Type { get; set; }
        public int ArgsCount { get; private set; }
        #endregion

        #region Constructors
        public Term(String text, TermType type, int childCount = 0)
        {
            Text = text;
            Type = type;
            ArgsCount = childCount;
        }

        public Term(IPrimitive value)
            : this(value.Text, value.Type, value.ArgsCount)
        { }

        public Term(Term value)
            : this(value.Text, value.Type, value.ArgsCount)
        { }

        public static readonly Term Empty = new Term(String.Empty, TermType.Operand, 0);

        #endregion

        /// <summary>
        /// A shallow copy: the clone has its own Text, Type and ArgsCount slots, so setting them on
        /// one leaves the other unchanged.
        /// </summary>
        public Term Clone()
        {
            return (Term) MemberwiseClone();
        }

        internal void SetArgsCount(int argsCount)
        {
            this.ArgsCount = argsCount;
        }

        public static bool operator ==(Term c1, Term c2)
        {
            // Casting to object keeps the null checks from calling this operator recursively. Two
            // nulls are equal, and a null and a non-null are not.
            if ((object)c1 == null || (object)c2 == null)
                return (object)c1 == null && (object)c2 == null;
            return c1.Text == c2.Text && c1.Type == c2.Type && c1.ArgsCount == c2.ArgsCount;
        }

        public static bool operator !=(Term c1, Term c2)
        {
            return !(c1 == c2);
        }

        public override Boolean Equals(Object obj)
        {
            // The exact type check means a derived instance is never Equals to a plain Term, even
            // though == compares them field by field.
            if (obj == null || GetType() != obj.GetType()) return false;
            Term p = (Term)obj;

            return this == p;
        }

        #region IEquatable<Term> Members

        Boolean IEquatable<Term>.Equals(Term other)
        {
            return this == other;
        }

        #endregion

        public override int GetHashCode()
        {
            // Equal terms have equal fields under ==, so they always produce the same sum.
            return (Text == null ? 0 : Text.GetHashCode()) + Type.GetHashCode() + ArgsCount;
        }

        #region Public Methods
        public override string ToString()
        {
            String result = Text;

            // Functions and operators show their argument count, so a two-argument "+" operator
            // prints as "+(2)", while an operand prints as its text alone.
            if (Type == TermType.Function || Type == TermType.Operator)
                result += "(" + ArgsCount + ")";
            return result;
        }
        #endregion
    }

    public class TermsFuzzyComparer : IEqualityComparer<IPrimitive>
    {
        #region IEqualityComparer<IPrimitive> Members

        public bool Equals(IPrimitive x, IPrimitive y)
        {
            if (x == null || y == null)
                return x == null && y == null;

            // An ArgsCount of -1 on either side acts as a wildcard, so a "+" term with -1 matches
            // "+" with one or two arguments.
            return x.Text == y.Text && x.Type == y.Type && (x.ArgsCount == y.ArgsCount || x.ArgsCount == -1 || y.ArgsCount == -1);
        }

        public int GetHashCode(IPrimitive obj)
        {
            // ArgsCount is left out of the hash because wildcard matches must hash alike.
            return obj.Text.GetHashCode() + obj.Type.GetHashCode();
        }

        #endregion
    }

    public class TermsReferencesComparer : IEqualityComparer<Term>
    {
        #region IEqualityComparer<Term> Members

        public bool Equals(Term x, Term y)
        {
            return (object)x == (object)y;
        }

        public int GetHashCode(Term obj)
        {
            // Hashes by text and type although equality is by reference. The same instance gives
            // the same hash, which is all identity equality needs.
            return obj.Text.GetHashCode() + obj.Type.GetHashCode();
        }

        #endregion
    }
}
