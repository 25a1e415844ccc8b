/*
 * A list of values, written as each element's terms, then the count, then 1, then sys. This is the
 * same layout as an n×1 matrix. Example: three values give the three elements, then 3, 1, and sys
 * with 5 arguments.
 */
using System;
using System.Collections.Generic;
using TalviMex.Manager;

namespace TalviMex.Math.Numeric
{
    /// <summary>
    /// A system (list) of values, as sys(…, n, 1) or ± give.
    /// </summary>
    public class TSystem : TObject
    {
        public TNumber[] matrix;

        public TSystem(TNumber[] matrix)
        {
            this.matrix = matrix;
        }

        public override double ToDouble()
        {
            return double.NaN;
        }

        internal override void AddTerms(List<Term> terms, NumberFormat format)
        {
            foreach (var item in matrix)
                item.obj.AddTerms(terms, format);
            terms.Add(new Term(matrix.Length.ToString(), TermType.Operand));
            terms.Add(new Term("1", TermType.Operand));
            terms.Add(new Term(Functions.Sys, TermType.Function, matrix.Length + 2));
        }
    }
}
