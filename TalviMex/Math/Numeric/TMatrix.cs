/*
 * A matrix of TNumber cells. AddTerms writes each cell's terms row by row, then the row and column
 * counts, then mat, with one argument per cell plus the two counts.
 */
using System;
using System.Collections.Generic;
using TalviMex.Manager;

namespace TalviMex.Math.Numeric
{
    /// <summary>
    /// A matrix of values, indexed [row, column].
    /// </summary>
    public class TMatrix : TObject
    {
        public TNumber[,] unit;

        public TMatrix(TNumber[,] unit)
        {
            this.unit = unit;
        }

        public override double ToDouble()
        {
            return double.NaN;
        }

        /// <summary>
        /// mat(elements row by row, rows, cols).
        /// </summary>
        internal override void AddTerms(List<Term> terms, NumberFormat format)
        {
            int rows = unit.GetLength(0), cols = unit.GetLength(1);
            // A foreach over a rectangular array goes row by row, which matches the element order
            // mat expects.
            foreach (var item in unit)
                item.obj.AddTerms(terms, format);
            terms.Add(new Term(rows.ToString(), TermType.Operand));
            terms.Add(new Term(cols.ToString(), TermType.Operand));
            // Example: a 2×3 matrix gives 6 elements, then 2, 3, and mat with 8 arguments.
            terms.Add(new Term(Functions.Mat, TermType.Function, rows * cols + 2));
        }
    }
}
