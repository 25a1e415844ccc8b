/*
 * Computes the built-in functions from already evaluated arguments. It dispatches on the function
 * name and the argument count, and returns false for any combination it does not handle, so the
 * caller can report the term as not defined. Most one-argument functions go through Plain, which
 * demands unitless scalars and maps over matrices and systems. They also go through Real, which
 * picks the real function inside its domain and the complex one outside it. mat and sys build
 * compound values from their leading arguments. The store supplies only the rounding mode.
 */
using System;
using System.Numerics;
using TalviMex.Manager;

namespace TalviMex.Math.Numeric
{
    /// <summary>
    /// The built-in functions the engine computes (their names are TalviMex.Manager.Functions'), on evaluated arguments.
    /// </summary>
    internal static class BuiltIns
    {
        /// <summary>
        /// Returns false with a null result when the name and count are unknown. Invalid arguments
        /// throw MathException.
        /// </summary>
        public static bool TryCalculate(Entry node, TObject[] args, Store store, out TObject result)
        {
            result = null;
            if (args.Length == 1)
            {
                var x = args[0];
                switch (node.Text)
                {
                    case Functions.Sqrt:
                        // Unlike the Plain functions, sqrt keeps units, halving their powers. A
                        // negative real gives a purely imaginary root: sqrt(−4) = 2i.
                        result = Arithmetic.Map(x, item =>
                        {
                            var number = Arithmetic.Number(item, node);
                            return Arithmetic.Result(Real(number.Value, v => v >= 0, System.Math.Sqrt, v => v.Imaginary == 0 ? new Complex(0, System.Math.Sqrt(-v.Real)) : Complex.Sqrt(v)),
                                                     number.units.Pow(0.5), node);
                        });
                        return true;
                    case Functions.Exp: result = Plain(x, node, v => Real(v, r => true, System.Math.Exp, Complex.Exp)); return true;
                    case Functions.Ln: result = Ln(x, node); return true;
                    // lg is computed as ln(x) / ln(10).
                    case Functions.Lg: result = Arithmetic.Divide(Ln(x, node), Ln(new TDouble(10), node), node); return true;
                    // abs keeps units and returns the modulus, so abs(3+4i) = 5.
                    case Functions.Abs: result = Arithmetic.Scalar(x, node, v => Complex.Abs(v)); return true;
                    case Functions.Round: result = Round(x, 0, store, node); return true;
                    case Functions.Trunc: result = Arithmetic.Scalar(x, node, v => new Complex(System.Math.Truncate(v.Real), System.Math.Truncate(v.Imaginary))); return true;
                    case Functions.Sin: result = Plain(x, node, v => Real(v, r => true, System.Math.Sin, Complex.Sin)); return true;
                    case Functions.Cos: result = Plain(x, node, v => Real(v, r => true, System.Math.Cos, Complex.Cos)); return true;
                    case Functions.Tg: result = Plain(x, node, v => Real(v, r => true, System.Math.Tan, Complex.Tan)); return true;
                    // ctg is 1 / tan, so ctg(0) raises DivisionByZero inside Divide.
                    case Functions.Ctg: result = Arithmetic.Divide(new TDouble(1), Plain(x, node, v => Real(v, r => true, System.Math.Tan, Complex.Tan)), node); return true;
                    // Outside [−1, 1] the complex function is used, so arcsin(2) gives a complex
                    // value instead of an error.
                    case Functions.Arcsin: result = Plain(x, node, v => Real(v, r => System.Math.Abs(r) <= 1, System.Math.Asin, Complex.Asin)); return true;
                    case Functions.Arccos: result = Plain(x, node, v => Real(v, r => System.Math.Abs(r) <= 1, System.Math.Acos, Complex.Acos)); return true;
                    case Functions.Arctg: result = Plain(x, node, v => Real(v, r => true, System.Math.Atan, Complex.Atan)); return true;
                    // arcctg is π/2 − arctg: arcctg(0) = π/2, and arcctg(−1) = 3π/4.
                    case Functions.Arcctg: result = Plain(x, node, v => System.Math.PI / 2 - Real(v, r => true, System.Math.Atan, Complex.Atan)); return true;
                    case Functions.Sh: result = Plain(x, node, v => Real(v, r => true, System.Math.Sinh, Complex.Sinh)); return true;
                    case Functions.Ch: result = Plain(x, node, v => Real(v, r => true, System.Math.Cosh, Complex.Cosh)); return true;
                    case Functions.Th: result = Plain(x, node, v => Real(v, r => true, System.Math.Tanh, Complex.Tanh)); return true;
                }
            }
            else if (args.Length == 2)
            {
                TObject x = args[0], y = args[1];
                switch (node.Text)
                {
                    case Functions.Log:
                        // Only the bases 0 and 1 are refused here. log(x, b) is then ln(x) /
                        // ln(b), and Ln refuses units and a zero x.
                        var b = Arithmetic.Number(y, node).Value;
                        if (b == Complex.Zero)
                            throw Arithmetic.Error(Errors.InvalidLogBase, node);
                        if (b == Complex.One)
                            throw Arithmetic.Error(Errors.InvalidLogBaseEqualsOne, node);
                        result = Arithmetic.Divide(Ln(x, node), Ln(y, node), node);
                        return true;
                    case Functions.Nthroot:
                        // For a negative real a and an odd n, the root is −((−a)^(1/n)), so
                        // nthroot(−8, 3) = −2 and not the complex principal root. The Abs makes a
                        // negative odd n count too: nthroot(−8, −3) = −0.5. Passing null options
                        // makes 0^0 raise an error.
                        var n = RealValue(y, node);
                        var a = Arithmetic.Number(x, node);
                        result = a.Value.Imaginary == 0 && a.Value.Real < 0 && System.Math.Abs(n % 2) == 1
                            ? Arithmetic.Negate(Arithmetic.Power(Arithmetic.Negate(a, node), new TDouble(1 / n), node, null), node)
                            : Arithmetic.Power(a, new TDouble(1 / n), node, null);
                        return true;
                    case Functions.Mod:
                        // The units must match, and the result keeps them. C#'s % keeps the
                        // dividend's sign, so mod(−7, 3) = −1.
                        TDouble p = Arithmetic.Number(x, node), q = Arithmetic.Number(y, node);
                        if (!p.units.SameAs(q.units))
                            throw Arithmetic.Error(Errors.UnitsDontMatch, node);
                        if (RealValue(q, node) == 0)
                            throw Arithmetic.Error(Errors.DivisionByZero, node);
                        result = new TDouble(RealValue(p, node) % RealValue(q, node)) { units = p.units };
                        return true;
                    case Functions.Round:
                        // The digit count is truncated to an int.
                        result = Round(x, (int)RealValue(y, node), store, node);
                        return true;
                    case Functions.El:
                        // el counts from 1, and Element counts from 0.
                        result = Element(x, (int)RealValue(y, node) - 1, null, node);
                        return true;
                }
            }
            else if (args.Length == 3 && node.Text == Functions.El)
            {
                result = Element(args[0], (int)RealValue(args[1], node) - 1, (int)RealValue(args[2], node) - 1, node);
                return true;
            }
            // In mat(items…, rows, cols), the items fill the matrix row by row: mat(1,2,3,4,2,2)
            // gives [[1,2],[3,4]]. The item count must equal rows × cols.
            if (args.Length > 2 && node.Text == Functions.Mat)
            {
                int rows = (int)RealValue(args[args.Length - 2], node), cols = (int)RealValue(args[args.Length - 1], node);
                if (rows < 1 || cols < 1 || rows * cols != args.Length - 2)
                    throw Arithmetic.Error(Errors.WrongArguments, node);
                var unit = new TNumber[rows, cols];
                for (int i = 0; i < rows * cols; i++)
                    unit[i / cols, i % cols] = args[i];
                result = new TMatrix(unit);
                return true;
            }
            // In sys(items…, n, x), n must equal the number of items. The last argument is not
            // read here.
            if (args.Length > 2 && node.Text == Functions.Sys)
            {
                if ((int)RealValue(args[args.Length - 2], node) != args.Length - 2)
                    throw Arithmetic.Error(Errors.WrongArguments, node);
                var items = new TNumber[args.Length - 2];
                for (int i = 0; i < items.Length; i++)
                    items[i] = args[i];
                result = new TSystem(items);
                return true;
            }
            return false;
        }

        /// <summary>
        /// ln 0 is refused. Positive reals use Math.Log, and any other value takes the complex log,
        /// so ln(−1) = iπ.
        /// </summary>
        public static TObject Ln(TObject x, IPrimitive at)
        {
            return Plain(x, at, v =>
            {
                if (v == Complex.Zero)
                    throw Arithmetic.Error(Errors.InvalidExpressionArgument, at);
                return Real(v, r => r > 0, System.Math.Log, Complex.Log);
            });
        }

        /// <summary>
        /// n! of a whole number n ≥ 0.
        /// </summary>
        public static TObject Factorial(TObject x, IPrimitive at)
        {
            // 0! and 1! are 1, because the loop does not run. The loop stops once the product
            // overflows, as it does at 171!, and Result then turns that unitless infinity into
            // TInfinity.
            return Plain(x, at, v =>
            {
                if (v.Imaginary != 0 || v.Real < 0 || v.Real != System.Math.Floor(v.Real))
                    throw Arithmetic.Error(Errors.InvalidFactorialArgument, at);
                double product = 1;
                for (int i = 2; i <= v.Real && !double.IsInfinity(product); i++)
                    product *= i;
                return product;
            });
        }

        /// <summary>
        /// A function of dimensionless numbers.
        /// </summary>
        static TObject Plain(TObject x, IPrimitive at, Func<Complex, Complex> f)
        {
            return Arithmetic.Map(x, item =>
            {
                var number = Arithmetic.Number(item, at);
                // Results are always unitless.
                if (!number.units.IsNone)
                    throw Arithmetic.Error(Errors.OperationCanNotBePerformedWithUnits, at);
                return Arithmetic.Result(f(number.Value), UnitPowers.None, at);
            });
        }

        /// <summary>
        /// The real function inside its real domain, the complex one elsewhere.
        /// </summary>
        static Complex Real(Complex v, Func<double, bool> domain, Func<double, double> real, Func<Complex, Complex> complex)
        {
            // The real branch is chosen only when the imaginary part is exactly zero and the
            // domain test holds.
            return v.Imaginary == 0 && domain(v.Real) ? new Complex(real(v.Real), 0) : complex(v);
        }

        /// <summary>
        /// Complex values are refused. An infinity passes as ±∞.
        /// </summary>
        static double RealValue(TObject x, IPrimitive at)
        {
            var value = Arithmetic.Number(x, at).Value;
            if (value.Imaginary != 0)
                throw Arithmetic.Error(Errors.ArgumentMustBeRealNumber, at);
            return value.Real;
        }

        static TObject Round(TObject x, int digits, Store store, IPrimitive at)
        {
            // The mode comes from the session profile. Non-negative digit counts are capped at 15,
            // the most that Math.Round accepts. Negative counts round to tens: round(1234, −2) =
            // Math.Round(12.34) × 100 = 1200.
            var mode = store.SessionProfile.RoundingMode;
            Func<double, double> round = v => digits >= 0
                ? System.Math.Round(v, System.Math.Min(digits, 15), mode)
                : System.Math.Round(v / System.Math.Pow(10, -digits), mode) * System.Math.Pow(10, -digits);
            return Arithmetic.Scalar(x, at, v => new Complex(round(v.Real), round(v.Imaginary)));
        }

        /// <summary>
        /// el(v, i) (row by row) or el(M, i, j); indices counted from 0 here.
        /// </summary>
        static TObject Element(TObject x, int i, int? j, IPrimitive at)
        {
            // With one index, counting runs row by row: in a 2×3 matrix, index 4 is row 4/3 = 1,
            // column 4%3 = 1. Any index out of range raises InvalidRowColumnMatrixIndex.
            var matrix = x as TMatrix;
            if (matrix == null)
                throw Arithmetic.Error(Errors.ArgumentMustBeMatrixOrVector, at);
            int rows = matrix.unit.GetLength(0), cols = matrix.unit.GetLength(1);
            if (j == null && i >= 0 && i < rows * cols)
                return matrix.unit[i / cols, i % cols].obj;
            if (j != null && i >= 0 && i < rows && j >= 0 && j < cols)
                return matrix.unit[i, j.Value].obj;
            throw Arithmetic.Error(Errors.InvalidRowColumnMatrixIndex, at);
        }
    }
}
