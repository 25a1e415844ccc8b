/*
 * A symbolic matrix stored as flat Items: the elements row by row, then rows, then cols. Every
 * public operation first calls Value, which returns a fresh copy with the element order and shape
 * kept. In that copy, Negative has been applied to each element, and the matrix has been inverted
 * through cofactors when Inverse is set. Results are therefore new matrices without flags. The
 * determinant is expanded recursively along the first row. Rank is computed numerically only when
 * every element reduces to a number.
 */
using System;

using TalviMex.Manager;

namespace TalviMex.Math.Symbolic
{
    /// <summary>
    /// Symbolic matrix mat(a11, ..., amn, rows, cols): the elements row by row, then the numbers of rows and columns.
    /// Negative and Inverse apply to the whole matrix.
    /// </summary>
    public class MMatrix : MItem
    {
        public MMatrix(MItem value)
            : base(value.Items, Functions.Mat, TermType.Function, value.Origin, value.Negative, value.Inverse)
        {
        }

        public MMatrix(MItem[] items, bool negative, bool inverse)
            : base(items, Functions.Mat, TermType.Function, TermOrigin.Entered, negative, inverse)
        {
        }

        public MMatrix(MItem[] items, bool negative, bool inverse, bool withoutCopy)
            : base(items, Functions.Mat, TermType.Function, TermOrigin.Entered, negative, inverse, withoutCopy)
        {
        }

        /// <summary>
        /// Starts as a rows×cols zero matrix. The two counts are stored as the final two items.
        /// </summary>
        public MMatrix(bool negative, bool inverse, int rows, int cols)
            : base(new MItem[rows * cols + 2], Functions.Mat, TermType.Function, TermOrigin.Entered, negative, inverse, true)
        {
            for (int i = 0; i < rows * cols; i++)
                Items[i] = Constants.ZeroCopy;
            Items[rows * cols] = rows;
            Items[rows * cols + 1] = cols;
        }

        /// <summary>
        /// Rows and Cols are read from the final two items on every call.
        /// </summary>
        public int Rows { get { return (int)Items[Items.Length - 2].ToDouble(); } }

        public int Cols { get { return (int)Items[Items.Length - 1].ToDouble(); } }

        public int GetLength(int dimension)
        {
            return dimension == 0 ? Rows : Cols;
        }

        public MItem this[int row, int col]
        {
            // Row-major index: in a 2×3 matrix, [1,2] is Items[1*3+2] = Items[5].
            get { return Items[row * Cols + col]; }
            set { Items[row * Cols + col] = Create(value); }
        }

        #region Operators

        public static MItem operator +(MMatrix c1, MMatrix c2)
        {
            // Both flags are resolved first. The sum is written into the copy a, so c1 and c2 are
            // left unchanged.
            MMatrix a = c1.Value(), b = c2.Value();
            if (a.Rows != b.Rows || a.Cols != b.Cols)
                throw new GeneralException(Errors.MatricesDoNotMatch);
            // The loop stops before the two size items, so only elements are added.
            for (int i = 0; i < a.Items.Length - 2; i++)
                a.Items[i] = a.Items[i] + b.Items[i];
            return a;
        }

        public static MItem operator +(MMatrix c1, MItem c2)
        {
            // A matrix plus a non-matrix is not evaluated. It stays a "+" operator item.
            return new MItem(new MItem[] { c1, c2 }, "+", TermType.Operator, TermOrigin.UserInput, false, false);
        }

        public static MItem operator +(MItem c1, MMatrix c2)
        {
            return new MItem(new MItem[] { c1, c2 }, "+", TermType.Operator, TermOrigin.UserInput, false, false);
        }

        public static MItem operator *(MMatrix c1, MMatrix c2)
        {
            MMatrix a = c1.Value(), b = c2.Value();
            if (a.Cols != b.Rows)
                throw new GeneralException(Errors.NumberOfRowsOrColumnsDoNotMatch);
            MMatrix res = new MMatrix(false, false, a.Rows, b.Cols);
            for (int i = 0; i < a.Rows; i++)
                for (int j = 0; j < b.Cols; j++)
                {
                    // Each cell is Σk a[i,k]·b[k,j], started from the k = 0 product. A 2×3 times a
                    // 3×2 gives a 2×2 matrix.
                    MItem sum = a[i, 0] * b[0, j];
                    for (int k = 1; k < a.Cols; k++)
                        sum += a[i, k] * b[k, j];
                    res[i, j] = sum;
                }
            return res;
        }

        public static MItem operator *(MMatrix c1, MItem c2)
        {
            MMatrix a = c1.Value();
            // The factor stays on the right here and on the left in the next overload, so operand
            // order is kept.
            for (int i = 0; i < a.Items.Length - 2; i++)
                a.Items[i] = a.Items[i] * c2;
            return a;
        }

        public static MItem operator *(MItem c1, MMatrix c2)
        {
            MMatrix a = c2.Value();
            for (int i = 0; i < a.Items.Length - 2; i++)
                a.Items[i] = c1 * a.Items[i];
            return a;
        }

        public static MItem operator ^(MMatrix c1, MItem c2)
        {
            // A non-numeric or non-integer exponent, such as M^n or M^0.5, stays a symbolic "^"
            // item.
            if (!c2.IsDouble() || c2.ToDouble() != System.Math.Floor(c2.ToDouble()))
                return new MItem(new MItem[] { c1, c2 }, "^", TermType.Operator, TermOrigin.UserInput, false, false);

            MMatrix a = c1.Value();
            if (a.Rows != a.Cols)
                throw new GeneralException(Errors.MatrixMustBeSquare);
            int n = (int)c2.ToDouble();
            // A negative power inverts once and then multiplies |n| times: M^-2 = (M^-1)^2.
            if (n < 0)
            {
                a = a.Invert();
                n = -n;
            }

            // Starts from the identity, so M^0 gives the identity. The power is then built by n
            // successive multiplications.
            MMatrix res = new MMatrix(false, false, a.Rows, a.Rows);
            for (int i = 0; i < a.Rows; i++)
                res[i, i] = Constants.OneCopy;
            for (int i = 0; i < n; i++)
                res = (MMatrix)(res * a);
            return res;
        }

        #endregion

        #region Matrix functions

        public MItem Transpose()
        {
            MMatrix a = Value();
            // The result is Cols×Rows, with res[j,i] = a[i,j].
            MMatrix res = new MMatrix(false, false, a.Cols, a.Rows);
            for (int i = 0; i < a.Rows; i++)
                for (int j = 0; j < a.Cols; j++)
                    res[j, i] = a[i, j];
            return res;
        }

        public MItem Determinant()
        {
            // Shape is checked on this, because the flags do not change the shape.
            if (Rows != Cols)
                throw new GeneralException(Errors.MatrixMustBeSquare);
            return Value().Det();
        }

        public MItem Trace()
        {
            if (Rows != Cols)
                throw new GeneralException(Errors.MatrixMustBeSquare);
            MMatrix a = Value();
            // Sums the diagonal, starting from the first element.
            MItem sum = a[0, 0];
            for (int i = 1; i < a.Rows; i++)
                sum += a[i, i];
            return sum;
        }

        // numeric rank; a matrix with symbolic elements stays rank(M)
        public MItem Rank()
        {
            MMatrix a = Value();
            int rows = a.Rows, cols = a.Cols, rank = 0;
            double[,] v = new double[rows, cols];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                {
                    // Any element that does not reduce to a number gives NaN. The function is then
                    // returned unevaluated as rank(M), with this and its flags.
                    v[i, j] = Number(a[i, j]);
                    if (double.IsNaN(v[i, j]))
                        return Create(new MItem[] { this }, Functions.Rank, TermType.Function, TermOrigin.Entered, false, false);
                }

            // Gaussian elimination with partial pivoting. For each column, the row with the
            // largest magnitude among rows rank and below becomes the pivot. A pivot below 1e-12
            // marks the column as dependent. Example: [[1,2],[2,4]] pivots on 2, reduces the other
            // row to [0,0], and gives rank 1.
            for (int c = 0; c < cols && rank < rows; c++)
            {
                int p = rank;
                for (int r = rank + 1; r < rows; r++)
                    if (System.Math.Abs(v[r, c]) > System.Math.Abs(v[p, c]))
                        p = r;
                if (System.Math.Abs(v[p, c]) < 1e-12)
                    continue;
                for (int k = 0; k < cols; k++)
                {
                    double t = v[p, k]; v[p, k] = v[rank, k]; v[rank, k] = t;
                }
                for (int r = rank + 1; r < rows; r++)
                {
                    double f = v[r, c] / v[rank, c];
                    // Elimination starts at column c, because entries to the left in these rows
                    // are already zero or below the threshold.
                    for (int k = c; k < cols; k++)
                        v[r, k] -= f * v[rank, k];
                }
                rank++;
            }
            return rank;
        }

        // cross product of two 3-element vectors
        public MItem VMultiplication(MMatrix other)
        {
            // Five items means three elements plus the two counts, so the vector is 3×1 or 1×3.
            // The result takes a's shape.
            if (Items.Length != 5 || other.Items.Length != 5)
                throw new GeneralException(Errors.CrossProductCanNotBeCalculated);
            MMatrix a = Value(), b = other.Value();
            MMatrix res = new MMatrix(false, false, a.Rows, a.Cols);
            // Component i is a[i+1]·b[i+2] − a[i+2]·b[i+1], with indices mod 3. For i = 0 this is
            // a1·b2 − a2·b1.
            for (int i = 0; i < 3; i++)
                res.Items[i] = a.Items[(i + 1) % 3] * b.Items[(i + 2) % 3] - a.Items[(i + 2) % 3] * b.Items[(i + 1) % 3];
            return res;
        }

        // the minor of the element (row, col), 1-based
        public MItem VMinor(int row, int col)
        {
            // Arguments are 1-based and converted to 0-based. VMinor returns the minor's
            // determinant, Minor returns the submatrix, and Alg returns the signed cofactor.
            return Value().Sub(row - 1, col - 1).Det();
        }

        // the matrix of that minor
        public MItem Minor(int row, int col)
        {
            return Value().Sub(row - 1, col - 1);
        }

        // the algebraic complement (cofactor) of the element (row, col)
        public MItem Alg(int row, int col)
        {
            return Value().Cofactor(row - 1, col - 1);
        }

        #endregion

        #region Helpers

        // a copy with Negative and Inverse worked out
        private MMatrix Value()
        {
            MMatrix res = new MMatrix(false, false, Rows, Cols);
            for (int i = 0; i < res.Items.Length - 2; i++)
                res.Items[i] = Negative ? -Items[i] : Create(Items[i]);
            // Inversion comes after negation, giving (-M)^-1.
            return Inverse ? res.Invert() : res;
        }

        private MMatrix Invert()
        {
            if (Rows != Cols)
                throw new GeneralException(Errors.DivisorMatrixMustBeSquare);
            MItem det = Det();
            // Only a determinant equal to Constants.Zero is rejected. A symbolic determinant is
            // used as the divisor.
            if (det == Constants.Zero)
                throw new GeneralException(Errors.MatrixNoninvertible);
            MMatrix res = new MMatrix(false, false, Rows, Cols);
            for (int i = 0; i < Rows; i++)
                for (int j = 0; j < Cols; j++)
                    res[j, i] = Cofactor(i, j) / det;
            return res;
        }

        // determinant by expansion along the first row
        private MItem Det()
        {
            // The 0×0 minor counts as 1, so a 1×1 determinant is a00·1. Det reads elements without
            // resolving flags, so it is called only on flag-free copies and submatrices.
            if (Rows == 0)
                return Constants.OneCopy;
            MItem sum = null;
            for (int j = 0; j < Cols; j++)
            {
                // Expands along row 0 through Cofactor, which recurses on ever smaller
                // submatrices. An n×n matrix therefore takes n! products.
                MItem t = this[0, j] * Cofactor(0, j);
                sum = sum is null ? t : sum + t;
            }
            return sum;
        }

        private MItem Cofactor(int row, int col)
        {
            MItem m = Sub(row, col).Det();
            // The sign is (-1)^(row+col).
            return (row + col) % 2 == 1 ? -m : m;
        }

        // the matrix without a row and a column
        private MMatrix Sub(int row, int col)
        {
            MMatrix res = new MMatrix(false, false, Rows - 1, Cols - 1);
            // i1 and j1 are the target indices. j1 restarts on each kept row. Removing (1,0) from
            // a 3×3 keeps rows 0 and 2 and columns 1 and 2.
            for (int i = 0, i1 = 0; i < Rows; i++)
            {
                if (i == row)
                    continue;
                for (int j = 0, j1 = 0; j < Cols; j++)
                    if (j != col)
                        res[i1, j1++] = this[i, j];
                i1++;
            }
            return res;
        }

        private static double Number(MItem item)
        {
            double v;
            // A user-entered operand is read as a double. A "*" item multiplies its factors'
            // numbers, starting from -1 when Negative is set, so any NaN factor makes the product
            // NaN. Anything else, such as a sum, is NaN.
            if (item.Type == TermType.Operand && item.Origin == TermOrigin.UserInput)
                v = item.GetItemWithOptions(false, true).ToDouble();
            else if (item.Type == TermType.Operator && item.Text == "*")
            {
                v = item.Negative ? -1.0 : 1.0;
                foreach (MItem o in item.Items)
                    v *= Number(o);
            }
            else
                return double.NaN;
            // Inverse takes the reciprocal of the value found.
            return item.Inverse ? 1.0 / v : v;
        }

        #endregion
    }
}
