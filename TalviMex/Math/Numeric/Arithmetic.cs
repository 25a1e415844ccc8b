/*
 * Computes with evaluated values for the numeric evaluator. Each binary operation first goes
 * through Pair, which splits systems into items. It then handles matrices, and finally scalars,
 * which Number checks. Every computed scalar passes through Result, which turns NaN into an
 * Uncertainty error and a unitless real infinity into TInfinity. Map recurses through matrix cells
 * and system items, so unary operations reach every scalar. Units travel on each TDouble: addition
 * and comparison need equal units, multiplication and division combine them, and powers scale
 * them.
 */
using System;
using System.Numerics;
using TalviMex.Manager;

namespace TalviMex.Math.Numeric
{
    /// <summary>
    /// Arithmetic and comparisons of values: scalars with units, matrices, systems (element by element) and infinities.
    /// </summary>
    internal static class Arithmetic
    {
        /// <summary>
        /// The error to throw, pointing at the term it comes from when known.
        /// </summary>
        public static MathException Error(Errors id, IPrimitive at)
        {
            // With no term, the exception is raised without a position.
            return at == null ? new MathException(id) : new MathException(id, at);
        }

        /// <summary>
        /// The value as a number; infinities become ±∞. Text, matrices and systems are refused.
        /// </summary>
        public static TDouble Number(TObject value, IPrimitive at)
        {
            if (value is TInfinity)
                return new TDouble(value.ToDouble());
            var number = value as TDouble;
            if (number == null)
                throw Error(Errors.ArgumentMustBeScalar, at);
            // Text is stored as a TDouble flagged isText, so the type check above does not catch
            // it.
            if (number.isText)
                throw Error(Errors.ActionCouldNotBePerformedWithText, at);
            return number;
        }

        /// <summary>
        /// A computed number; a real infinity becomes TInfinity.
        /// </summary>
        public static TObject Result(Complex value, UnitPowers units, IPrimitive at)
        {
            // A NaN in either part ends the computation. For example, ∞ + (−∞) reaches here with a
            // NaN real part and is reported as Uncertainty.
            if (double.IsNaN(value.Real) || double.IsNaN(value.Imaginary))
                throw Error(Errors.Uncertainty, at);
            // Only a unitless real infinity becomes TInfinity. A complex infinity, or one carrying
            // units, stays a TDouble that holds the infinite value.
            if (value.Imaginary == 0 && double.IsInfinity(value.Real) && units.IsNone)
                return new TInfinity(value.Real > 0 ? InfType.PlusInf : InfType.MinusInf);
            return new TDouble(value) { units = units };
        }

        /// <summary>
        /// Applies f to every scalar of a matrix or system, or to the value itself.
        /// </summary>
        public static TObject Map(TObject value, Func<TObject, TObject> f)
        {
            var matrix = value as TMatrix;
            if (matrix != null)
            {
                // The result keeps the matrix's shape. Each cell goes through Map again, so a cell
                // holding a system or a matrix is mapped too.
                var unit = new TNumber[matrix.unit.GetLength(0), matrix.unit.GetLength(1)];
                for (int r = 0; r < unit.GetLength(0); r++)
                    for (int c = 0; c < unit.GetLength(1); c++)
                        unit[r, c] = Map(matrix.unit[r, c].obj, f);
                return new TMatrix(unit);
            }
            var system = value as TSystem;
            if (system != null)
                return new TSystem(Array.ConvertAll(system.matrix, item => new TNumber(Map(item.obj, f))));
            return f(value);
        }

        /// <summary>
        /// Applies op to every number, keeping its units.
        /// </summary>
        public static TObject Scalar(TObject value, IPrimitive at, Func<Complex, Complex> op)
        {
            return Map(value, item =>
            {
                var number = Number(item, at);
                return Result(op(number.Value), number.units, at);
            });
        }

        /// <summary>
        /// A binary operation, taken element by element through systems.
        /// </summary>
        static TObject Pair(TObject a, TObject b, IPrimitive at, Func<TObject, TObject, TObject> f)
        {
            // When only one side is a system, the other side is paired with each of its items. For
            // example, sys(1,2) + 10 gives sys(11,12). Two systems must have the same length, and
            // nested systems recurse.
            TSystem sa = a as TSystem, sb = b as TSystem;
            if (sa == null && sb == null)
                return f(a, b);
            if (sa != null && sb != null && sa.matrix.Length != sb.matrix.Length)
                throw Error(Errors.DimensionsDifferent, at);
            // The length comes from whichever side is a system.
            var items = new TNumber[(sa ?? sb).matrix.Length];
            for (int i = 0; i < items.Length; i++)
                items[i] = Pair(sa != null ? sa.matrix[i].obj : a, sb != null ? sb.matrix[i].obj : b, at, f);
            return new TSystem(items);
        }

        public static TObject Add(TObject a, TObject b, IPrimitive at)
        {
            // Add and Subtract share Sum, and the sign chooses between them.
            return Pair(a, b, at, (x, y) => Sum(x, y, 1, at));
        }

        public static TObject Subtract(TObject a, TObject b, IPrimitive at)
        {
            return Pair(a, b, at, (x, y) => Sum(x, y, -1, at));
        }

        static TObject Sum(TObject a, TObject b, int sign, IPrimitive at)
        {
            // A matrix cannot be added to a scalar. Two matrices must have the same shape, and
            // their cells are summed pairwise by recursion.
            TMatrix ma = a as TMatrix, mb = b as TMatrix;
            if (ma != null || mb != null)
            {
                if (ma == null || mb == null)
                    throw Error(Errors.ArgumentMustBeScalar, at);
                if (ma.unit.GetLength(0) != mb.unit.GetLength(0) || ma.unit.GetLength(1) != mb.unit.GetLength(1))
                    throw Error(Errors.MatricesDoNotMatch, at);
                var unit = new TNumber[ma.unit.GetLength(0), ma.unit.GetLength(1)];
                for (int r = 0; r < unit.GetLength(0); r++)
                    for (int c = 0; c < unit.GetLength(1); c++)
                        unit[r, c] = Sum(ma.unit[r, c].obj, mb.unit[r, c].obj, sign, at);
                return new TMatrix(unit);
            }
            // Scalars must carry equal units, and the sum keeps the left side's units.
            TDouble x = Number(a, at), y = Number(b, at);
            if (!x.units.SameAs(y.units))
                throw Error(Errors.UnitsDontMatch, at);
            return Result(x.Value + sign * y.Value, x.units, at);
        }

        public static TObject Multiply(TObject a, TObject b, IPrimitive at)
        {
            return Pair(a, b, at, (x, y) =>
            {
                // Matrix times matrix is the matrix product. A matrix with a scalar scales each
                // cell, because Map re-enters Multiply for every cell.
                TMatrix ma = x as TMatrix, mb = y as TMatrix;
                if (ma != null && mb != null)
                    return Product(ma, mb, at);
                if (ma != null)
                    return Map(ma, item => Multiply(item, y, at));
                if (mb != null)
                    return Map(mb, item => Multiply(x, item, at));
                TDouble p = Number(x, at), q = Number(y, at);
                return Result(p.Value * q.Value, p.units.Multiply(q.units), at);
            });
        }

        static TObject Product(TMatrix a, TMatrix b, IPrimitive at)
        {
            // The inner dimensions must agree, so a 2×3 matrix times a 3×4 matrix gives a 2×4
            // matrix. Each cell starts from the k = 0 product and adds the rest through Add, so
            // mismatched units between terms raise UnitsDontMatch.
            int rows = a.unit.GetLength(0), inner = a.unit.GetLength(1), cols = b.unit.GetLength(1);
            if (inner != b.unit.GetLength(0))
                throw Error(Errors.NumberOfRowsOrColumnsDoNotMatch, at);
            var unit = new TNumber[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    TObject sum = Multiply(a.unit[r, 0].obj, b.unit[0, c].obj, at);
                    for (int k = 1; k < inner; k++)
                        sum = Add(sum, Multiply(a.unit[r, k].obj, b.unit[k, c].obj, at), at);
                    unit[r, c] = sum;
                }
            return new TMatrix(unit);
        }

        public static TObject Divide(TObject a, TObject b, IPrimitive at)
        {
            return Pair(a, b, at, (x, y) =>
            {
                // Only a matrix dividend is mapped. A matrix divisor reaches Number and is refused
                // as not scalar.
                if (x is TMatrix)
                    return Map(x, item => Divide(item, y, at));
                TDouble p = Number(x, at), q = Number(y, at);
                // The check is for an exact complex zero. The quotient's units come from dividing
                // the units.
                if (q.Value == Complex.Zero)
                    throw Error(Errors.DivisionByZero, at);
                return Result(p.Value / q.Value, p.units.Divide(q.units), at);
            });
        }

        public static TObject Power(TObject a, TObject b, IPrimitive at, CalculationOptions options)
        {
            return Pair(a, b, at, (x, y) =>
            {
                // A matrix base is refused here, and a matrix exponent is refused by Number.
                if (x is TMatrix)
                    throw Error(Errors.ArgumentMustBeScalar, at);
                TDouble p = Number(x, at), q = Number(y, at);
                // The exponent must be unitless. A base with units allows only a real exponent,
                // because the units are raised by the real part alone.
                if (!q.units.IsNone || (!p.units.IsNone && q.Value.Imaginary != 0))
                    throw Error(Errors.OperationCanNotBePerformedWithUnits, at);
                // 0 raised to a nonzero exponent with real part ≤ 0 is DivisionByZero. 0^0 is
                // Uncertainty unless the option is set; with the option it falls through to
                // Math.Pow(0, 0) = 1.
                if (p.Value == Complex.Zero && q.Value.Real <= 0)
                {
                    if (q.Value != Complex.Zero)
                        throw Error(Errors.DivisionByZero, at);
                    if (options == null || !options.IgnoreZeroPowerZeroException)
                        throw Error(Errors.Uncertainty, at);
                }
                double re = p.Value.Real, power = q.Value.Real;
                // A whole exponent is real, integral and at most 1024 in size, so the int cast
                // below always fits.
                bool whole = q.Value.Imaginary == 0 && power == System.Math.Floor(power) && System.Math.Abs(power) <= 1024;
                Complex value;
                // A real base with a real exponent uses Math.Pow when the base is ≥ 0 or the
                // exponent is whole, so (−8)^3 is exactly −512. A complex base with a whole
                // exponent uses WholePower. Everything else, such as (−8)^(1/3), gets the complex
                // principal value.
                if (p.Value.Imaginary == 0 && q.Value.Imaginary == 0 && (re >= 0 || whole))
                    value = new Complex(System.Math.Pow(re, power), 0);
                else if (whole)
                    value = WholePower(p.Value, (int)power);
                else
                    value = Complex.Pow(p.Value, q.Value);
                // The units are raised by the real part of the exponent.
                return Result(value, p.units.Pow(power), at);
            });
        }

        /// <summary>
        /// z^n by repeated squaring, exact where the products are ((1+i)^2 is 2i).
        /// </summary>
        static Complex WholePower(Complex z, int n)
        {
            // A negative n inverts z first; a zero z cannot get here with n < 0, because Power
            // rejects that case. Trace for n = 5: the odd step gives result = z; then n = 2 with
            // factor z²; then n = 1 with factor z⁴, giving result z⁵.
            Complex result = Complex.One, factor = n < 0 ? Complex.One / z : z;
            for (n = System.Math.Abs(n); n > 0; n /= 2, factor *= factor)
                if (n % 2 == 1)
                    result *= factor;
            return result;
        }

        public static TObject Negate(TObject a, IPrimitive at)
        {
            return Map(a, item =>
            {
                // An infinity flips its sign directly. Every other scalar is negated and keeps its
                // units.
                var infinity = item as TInfinity;
                if (infinity != null)
                    return new TInfinity(infinity.inf == InfType.PlusInf ? InfType.MinusInf : InfType.PlusInf);
                var number = Number(item, at);
                return Result(-number.Value, number.units, at);
            });
        }

        /// <summary>
        /// Orders two real scalars of the same units.
        /// </summary>
        public static int Compare(TObject a, TObject b, IPrimitive at)
        {
            // Infinities pass Number as ±∞, so they order against finite numbers. Complex values
            // are refused, and the units must match. The sign of CompareTo is the result.
            TDouble p = Number(a, at), q = Number(b, at);
            if (p.Value.Imaginary != 0 || q.Value.Imaginary != 0)
                throw Error(Errors.ArgumentMustBeRealNumber, at);
            if (!p.units.SameAs(q.units))
                throw Error(Errors.UnitsDontMatch, at);
            return p.Value.Real.CompareTo(q.Value.Real);
        }

        /// <summary>
        /// Equal values: same text, number and units, infinity, or the same items.
        /// </summary>
        public static bool AreEqual(TObject a, TObject b)
        {
            // Never throws: values of different kinds, such as text and a number, or a matrix and
            // a number, are simply unequal.
            TDouble p = a as TDouble, q = b as TDouble;
            if (p != null && q != null)
                return p.isText == q.isText && (p.isText ? p.Text == q.Text : p.Value == q.Value && p.units.SameAs(q.units));
            if (a is TInfinity && b is TInfinity)
                return ((TInfinity)a).inf == ((TInfinity)b).inf;
            TMatrix ma = a as TMatrix, mb = b as TMatrix;
            if (ma != null && mb != null)
            {
                if (ma.unit.GetLength(0) != mb.unit.GetLength(0) || ma.unit.GetLength(1) != mb.unit.GetLength(1))
                    return false;
                for (int r = 0; r < ma.unit.GetLength(0); r++)
                    for (int c = 0; c < ma.unit.GetLength(1); c++)
                        if (!AreEqual(ma.unit[r, c].obj, mb.unit[r, c].obj))
                            return false;
                return true;
            }
            TSystem sa = a as TSystem, sb = b as TSystem;
            // Systems of different lengths fall through to false instead of raising an error.
            if (sa != null && sb != null && sa.matrix.Length == sb.matrix.Length)
            {
                for (int i = 0; i < sa.matrix.Length; i++)
                    if (!AreEqual(sa.matrix[i].obj, sb.matrix[i].obj))
                        return false;
                return true;
            }
            return false;
        }
    }
}
