using System;
using System.Collections.Generic;
using TalviMex.Manager;

namespace TalviMex.Math.Numeric
{
    public enum InfType
    {
        PlusInf,
        MinusInf,
    }

    /// <summary>
    /// +∞ or -∞.
    /// </summary>
    public class TInfinity : TObject
    {
        public InfType inf;

        public TInfinity(InfType inf)
        {
            this.inf = inf;
        }

        public override double ToDouble()
        {
            // Each direction maps to the matching double infinity.
            return inf == InfType.PlusInf ? double.PositiveInfinity : double.NegativeInfinity;
        }

        internal override void AddTerms(List<Term> terms, NumberFormat format)
        {
            // -∞ is written as ∞ followed by a unary minus, in RPN order.
            terms.Add(new Term("∞", TermType.Operand));
            if (inf == InfType.MinusInf)
                terms.Add(new Term("-", TermType.Operator, 1));
        }
    }
}
