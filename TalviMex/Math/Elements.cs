using System;
using TalviMex.Manager;

namespace TalviMex.Math
{
    /// <summary>
    /// Element access on matrices written as mat(…).
    /// </summary>
    public static class Elements
    {
        /// <summary>
        /// For el(M, i) or el(M, i, j) whose M preprocesses to mat(…) and whose indices are numbers, gives that
        /// element (counted from 1, row by row for one index); otherwise false, and item is el itself.
        /// </summary>
        public static bool TryGetElementByIndex(Entry el, Store store, out Entry item)
        {
            item = el;
            if (el.ArgsCount != 2 && el.ArgsCount != 3)
                return false;
            var matrix = Decision.Preprocessing(el.Items[0], store);
            if (matrix == null || matrix.Type != TermType.Function || matrix.Text != Functions.Mat || matrix.ArgsCount < 3)
                return false;
            int rows, cols, i, j = 1;
            // In mat(…) the last two items are the row and column counts, and the elements come
            // before them, row by row.
            if (!Int(matrix.Items[matrix.ArgsCount - 2], store, out rows) || !Int(matrix.Items[matrix.ArgsCount - 1], store, out cols) ||
                !Int(el.Items[1], store, out i) || (el.ArgsCount == 3 && !Int(el.Items[2], store, out j)))
                return false;
            // In a 2×3 matrix, el(M, 2, 1) gives index 1 × 3 + 0 = 3. With one index, el(M, 5)
            // gives index 4.
            int index = el.ArgsCount == 3 ? (i - 1) * cols + j - 1 : i - 1;
            // With one index only the total count bounds it, so an index may run across rows.
            if (i < 1 || j < 1 || (el.ArgsCount == 3 && (i > rows || j > cols)) || index >= rows * cols)
                return false;
            item = matrix.Items[index];
            return true;
        }

        static bool Int(Entry value, Store store, out int result)
        {
            result = 0;
            try
            {
                // The cast truncates toward zero, so 2.7 becomes 2. Only MathException counts as
                // "not a number".
                result = (int)Decision.NumericCalculation(value, store).obj.ToDouble();
                return true;
            }
            catch (MathException)
            {
                return false;
            }
        }
    }
}
