/*
 * Numerical and symbolic approximation helpers for the TalviMex engine. They cover definite
 * integrals by composite Simpson's rule, real roots found by sampling an interval and refining
 * sign changes with a chord iteration, the gamma function via Stirling's series, Jacobian matrices
 * and repeated derivatives. Expressions arrive as postfix Term arrays, with each operator or
 * function after its operands. CalculateAt is the shared evaluator that substitutes a number for
 * the variable and computes the result. The static EmptyOptions instance is reused by every
 * numeric evaluation here that passes options.
 */
using System;
using System.Collections.Generic;
using TalviMex.Manager;
using TalviMex.Math;
using TalviMex.Math.Numeric;
using TalviMex.Math.Symbolic;

namespace SpecialFunctions
{
    public class Approximations
    {
        /// <summary>
        /// Shared options that let 0^0 evaluate instead of raising an exception; one static
        /// instance is passed to every call here that takes options.
        /// </summary>
        internal static CalculationOptions EmptyOptions = new CalculationOptions() { IgnoreZeroPowerZeroException = true };

        /// <summary>
        /// Evaluates the postfix expression at a single numeric point, leaving the input array
        /// untouched by cloning every term.
        /// </summary>
        private static TNumber CalculateAt(Term[] value, Term variable, double point, Store store)
        {
            Term pointTerm = new Term(MathMethods.LongNumber(point), TermType.Operand, 0);
            Term[] arr = new Term[value.Length];
            for (int i = 0; i < value.Length; i++)
            {
                // A term matches the variable only if both text and type agree, so an operand and
                // a function with the same text are not confused.
                if (value[i].Text == variable.Text && value[i].Type == variable.Type)
                {
                    arr[i] = pointTerm.Clone();
                }
                else
                {
                    arr[i] = value[i].Clone();
                }
            }
            Entry entry = Entry.Create(arr);
            // The substituted entry is preprocessed before numeric calculation, the same sequence
            // used when evaluating an ordinary entry.
            entry = TalviMex.Math.Decision.Preprocessing(entry, store);
            return TalviMex.Math.Numeric.Expression.Calculate(entry, store, EmptyOptions);
        }


        /// <summary>
        /// Evaluates the item, which must yield a TMatrix with at least n rows, and copies column 0
        /// of the first n rows into a double array.
        /// </summary>
        internal static double[] ToDoubleArray(MItem item, int n, Store store)
        {
            TNumber value = TalviMex.Math.Numeric.Expression.Calculate(item.ToTerms(), store, EmptyOptions);
            double[] array = new double[n];
            for (int i = 0; i < n; i++)
            {
                array[i] = ((TMatrix)value.obj).unit[i, 0].obj.ToDouble();
                // Any non-finite entry aborts the whole conversion with an internal error rather
                // than returning a partial array.
                if (double.IsNaN(array[i]) || double.IsInfinity(array[i]))
                {
                    throw new GeneralException(Errors.ErrInternalError);
                }
            }
            return array;
        }

        /// <summary>
        /// Element-wise from minus to; the length comes from from, so to must be at least as long.
        /// </summary>
        internal static double[] SubtractDoubleArray(double[] from, double[] to)
        {
            double[] array = new double[from.Length];
            for (int i = 0; i < from.Length; i++)
                array[i] = from[i] - to[i];
            return array;
        }

        /// <summary>
        /// Replaces every subexpression of item that MathEqual-matches from[i] with the number
        /// to[i], keeping the item's negative and inverse flags. It mutates item's children in
        /// place and returns either item or a new number item.
        /// </summary>
        internal static MItem Subs(MItem item, MItem[] from, double[] to)
        {
            // Patterns are tried from the last index down, so when two entries of from match, the
            // higher index wins.
            for (int i = from.Length - 1; i >= 0; i--)
            {
                bool negative = item.Negative;
                bool inverse = item.Inverse;
                MItem bare = item;
                // The comparison uses the item as returned by GetItemWithOptions for its flags.
                // The flags are then reapplied to the number, so for example an inverse match with
                // to[i] = 4 becomes 1/4.
                if (negative || inverse)
                {
                    bare = item.GetItemWithOptions(negative, inverse);
                }
                if (bare.MathEqual(from[i]))
                {
                    bare = new MItem(MathMethods.LongNumberSystem(to[i]));
                    if (negative)
                    {
                        bare = -bare;
                    }
                    if (inverse)
                    {
                        bare = (MItem)1.0 / bare;
                    }
                    return bare;
                }
            }
            // No pattern matched this node, so each child is substituted recursively and written
            // back into Items.
            for (int j = item.Items.Length - 1; j >= 0; j--)
            {
                item.Items[j] = Subs(item.Items[j], from, to);
            }
            return item;
        }

        /// <summary>
        /// Builds the Jacobian of args[0] (equations) with respect to args[1] (variables): an
        /// equation column, a variable array and a size×size matrix of partial derivatives.
        /// singleEqu is true when the variables are not a Mat. store is extended temporarily and
        /// trimmed back before returning.
        /// </summary>
        internal static MMatrix GetJacobianMatrix(Term[][] args, out MMatrix equations, out MItem[] variables, out bool singleEqu, ref Store store)
        {
            int size = 0;
            Term[][] variableTerms;
            Term[][] equationTerms;
            // A variables argument not already ending in Mat is preprocessed first, which may turn
            // it into a matrix; the test is then repeated.
            if (args[1][args[1].Length - 1].Text != Functions.Mat)
                args[1] = TalviMex.Math.Decision.Preprocessing(args[1], ref store);
            if (args[1][args[1].Length - 1].Text == Functions.Mat)
            {
                // For a Mat, the second-to-last term must be 1 and the third-to-last gives size,
                // so the variables form a single column.
                if (Convert.ToInt32(args[1][args[1].Length - 2].Text) != 1)
                    throw new GeneralException(Errors.ErrMissingArgs);
                variableTerms = TalviMex.Manager.Expression.Split(args[1], args[1].Length - 1);
                size = Convert.ToInt32(args[1][args[1].Length - 3].Text);
                singleEqu = false;
            }
            else
            {
                variableTerms = new Term[][] { args[1] };
                size = 1;
                singleEqu = true;
            }
            List<string> list = new List<string>();
            int operandCount = 0;
            // The Length − 2 bound skips the last two arrays returned by Split. With a single
            // variable the array has one element, so this loop does not run.
            for (int i = 0; i < variableTerms.Length - 2; i++)
            {
                for (int j = 0; j < variableTerms[i].Length; j++)
                {
                    if (variableTerms[i][j].Type == TermType.Operand && variableTerms[i][j].Text.Length > 0 && (!char.IsDigit(variableTerms[i][j].Text[0]) && variableTerms[i][j].Text[0] != GlobalProfile.DecimalSymbolStandard))
                    {
                        if (!list.Contains(variableTerms[i][j].Text))
                            list.Add(variableTerms[i][j].Text);
                        operandCount++;
                    }
                }
                // After element i the running operandCount must be i + 1. Every element therefore
                // holds exactly one non-numeric operand, and an element such as "x y ·" or "2" is
                // rejected.
                if (i != operandCount - 1)
                    throw new GeneralException(Errors.ErrMissingArgs);
            }
            // The store's count is recorded so the variable names registered next can be removed
            // again by RemoveRange.
            int count = store.Count;
            for (int k = 0; k < list.Count; k++)
                store.AddTerminator(new Term(list[k], TermType.Operand, 0));
            // The equations are calculated symbolically with the variable names registered. A
            // matrix result must then have one column and size rows, matching the variables.
            args[0] = TalviMex.Math.Decision.SymbolicCalculation(args[0], ref store);
            if (args[0][args[0].Length - 1].Text == Functions.Mat)
            {
                if (Convert.ToInt32(args[0][args[0].Length - 2].Text) != 1 || Convert.ToInt32(args[0][args[0].Length - 3].Text) != size)
                    throw new GeneralException(Errors.ErrMissingArgs);
                equationTerms = TalviMex.Manager.Expression.Split(args[0], args[0].Length - 1);
            }
            else
            {
                equationTerms = new Term[][] { args[0] };
            }
            // Each equation is scanned from its end. The first ≡ met becomes binary minus, turning
            // lhs ≡ rhs into lhs − rhs so a root means zero; a comparison operator met before that
            // throws.
            for (int l = equationTerms.Length - 1; l >= 0; l--)
            {
                for (int m = equationTerms[l].Length - 1; m >= 0; m--)
                {
                    if (equationTerms[l][m].Type == TermType.Operator)
                    {
                        string a = equationTerms[l][m].Text;
                        if (a == "≡")
                        {
                            equationTerms[l][m] = new Term("-", TermType.Operator, 2);
                            break;
                        }
                        if (a == "<" || a == ">" || (a == "≤" || a == "≥") || a == "≠")
                            throw new GeneralException(Errors.ErrUnableComprare);
                    }
                }
            }
            variables = new MItem[size];
            equations = new MMatrix(false, false, size, 1);
            MMatrix result = new MMatrix(false, false, size, size);
            for (int n = size - 1; n >= 0; n--)
            {
                equations[n, 0] = Converter.ToMItem(equationTerms[n]);
                variables[n] = Converter.ToMItem(variableTerms[n]);
            }
            // Entry [row, col] is the derivative of equation row by variable col, taken on a copy
            // of the equation. For example, equations x²+y and x·y in x, y give [[2x, 1], [y, x]].
            for (int row = 0; row < size; row++)
            {
                for (int col = 0; col < size; col++)
                {
                    result[row, col] = TalviMex.Math.Symbolic.Expression.DifferentiateEx(new MItem(((MItem)equations)[row]), variables[col], store);
                }
            }
            store.RemoveRange(count, store.Count - count);
            return result;
        }

        /// <summary>
        /// Integrates expression over the variable between the limits with composite Simpson's rule
        /// on IntegralAccuracy subintervals. Reversed limits negate the result. An upper limit of
        /// +∞ with a lower limit of 0 is handled by folding the infinite range onto [0, 1].
        /// </summary>
        internal static TNumber NumericIntegration(SessionProfile sessionProfile, Term[] expression, Term[] variable, Term[] bottomLimit, Term[] topLimit, Store store)
        {
            // The variable must be exactly one non-numeric term.
            if (variable.Length > 1 || MathMethods.IsNumber(variable[0].Text))
            {
                throw new GeneralException(Errors.ErrBadArgs);
            }
            double lowerLimit = 0.0;
            double upperLimit = 0.0;
            try
            {
                bool transformed = false;
                try
                {
                    // The cast throws when the upper limit is not a TInfinity. The empty catch
                    // below then sends the code to the ordinary finite-limit path.
                    if (((TInfinity)TalviMex.Math.Numeric.Expression.Calculate(topLimit, store)).inf == InfType.PlusInf)
                    {
                        lowerLimit = TalviMex.Math.Numeric.Expression.Calculate(bottomLimit, store).obj.ToDouble();
                        if (lowerLimit == 0.0)
                        {
                            // Rewrites f(x) as f(x) + f(1/x)/x², built in postfix as a copy of f,
                            // a copy of f with each x replaced by "1 x /", then "x 2 ^ / +". The
                            // integral over [0, 1] of that equals the integral of f over [0, ∞).
                            int count = 0;
                            int i = 0;
                            int length = expression.Length;
                            while (i < length)
                            {
                                if (expression[i].Text == variable[0].Text)
                                {
                                    count++;
                                }
                                i++;
                            }
                            // Length is the first copy, plus the second copy with two extra terms
                            // per occurrence, plus five closing terms. For "x 2 ^" (3 terms, one
                            // x) this gives 2·(3+1)+5 = 13.
                            count = 2 * (expression.Length + count) + 5;
                            Term[] array = new Term[count];
                            int j = 0;
                            int copyEnd = expression.Length;
                            while (j < copyEnd)
                            {
                                array[j] = expression[j].Clone();
                                j++;
                            }
                            j = expression.Length;
                            int source = 0;
                            int insertEnd = array.Length - 5;
                            while (j < insertEnd)
                            {
                                if (expression[source].Text == variable[0].Text && expression[source].Type == variable[0].Type && expression[source].ArgsCount == variable[0].ArgsCount)
                                {
                                    array[j++] = new Term("1", TermType.Operand, 0);
                                    array[j++] = expression[source].Clone();
                                    array[j++] = new Term("/", TermType.Operator, 2);
                                }
                                else
                                {
                                    array[j++] = expression[source].Clone();
                                }
                                source++;
                            }
                            array[array.Length - 5] = variable[0].Clone();
                            array[array.Length - 4] = new Term("2", TermType.Operand, 0);
                            array[array.Length - 3] = new Term("^", TermType.Operator, 2);
                            array[array.Length - 2] = new Term("/", TermType.Operator, 2);
                            array[array.Length - 1] = new Term("+", TermType.Operator, 2);
                            expression = array;
                            // Starting at 1e-14 instead of 0 keeps 1/x finite at the first node.
                            lowerLimit = 1E-14;
                            upperLimit = 1.0;
                            transformed = true;
                        }
                    }
                }
                catch
                {
                }
                if (!transformed)
                {
                    lowerLimit = TalviMex.Math.Numeric.Expression.Calculate(bottomLimit, store).obj.ToDouble();
                    upperLimit = TalviMex.Math.Numeric.Expression.Calculate(topLimit, store).obj.ToDouble();
                }
                // A NaN limit raises a plain Exception so that the general catch reports
                // ErrBadLimits. A GeneralException from evaluating the limits is rethrown
                // unchanged.
                if (double.IsNaN(lowerLimit) || double.IsNaN(upperLimit))
                {
                    throw new Exception();
                }
            }
            catch (GeneralException)
            {
                throw;
            }
            catch
            {
                throw new GeneralException(Errors.ErrBadLimits);
            }
            bool swapped = false;
            if (upperLimit < lowerLimit)
            {
                double temp = upperLimit;
                upperLimit = lowerLimit;
                lowerLimit = temp;
                swapped = true;
            }
            double integralAccuracy = sessionProfile.IntegralAccuracy;
            // step is the subinterval width h. midpointStart is half a step before the lower
            // limit, so midpointStart + k·h for k = 1..N are the N subinterval midpoints.
            double step = (upperLimit - lowerLimit) / integralAccuracy;
            double midpointStart = lowerLimit - step / 2.0;
            TNumber nodeSum = 0.0;
            TNumber midpointSum = 0.0;
            // Interior nodes only; the two endpoints are added separately with half weight in the
            // final sum.
            for (int k = 1; k < integralAccuracy; k++)
            {
                nodeSum += CalculateAt(expression, variable[0], lowerLimit + k * step, store);
            }
            for (int k = 1; k <= integralAccuracy; k++)
            {
                midpointSum += CalculateAt(expression, variable[0], midpointStart + k * step, store);
            }
            // Composite Simpson: h/3·((f(a)+f(b))/2 + Σ interior nodes + 2·Σ midpoints), the sign
            // restored if the limits were swapped. For f = x² on [0, 1] with N = 2: h = 0.5, the
            // nodes give 0.25, the midpoints 0.0625 + 0.5625, so the result is 0.5/3·(0.5 + 0.25 +
            // 1.25) = 1/3.
            return (TNumber)(double)(swapped ? -1 : 1) * ((TNumber)(step / 3.0) * ((CalculateAt(expression, variable[0], lowerLimit, store) + CalculateAt(expression, variable[0], upperLimit, store)) / (TNumber)2.0 + nodeSum + (TNumber)2.0 * midpointSum));
        }

        /// <summary>
        /// Solves over the interval held by the session profile's SolveFromPoint and SolveToPoint.
        /// </summary>
        internal static TNumber NumericSolve(SessionProfile sessionProfile, Term[] expression, Term[] variable, Store store)
        {
            return Approximations.NumericSolve(sessionProfile, expression, variable, sessionProfile.SolveFromPoint, sessionProfile.SolveToPoint, store);
        }

        /// <summary>
        /// Evaluates both limit expressions to doubles and delegates to the sampling solver.
        /// </summary>
        internal static TNumber NumericSolve(SessionProfile sessionProfile, Term[] expression, Term[] variable, Term[] leftLimit, Term[] rightLimit, Store store)
        {
            double left = TalviMex.Math.Numeric.Expression.Calculate(leftLimit, store).obj.ToDouble();
            double right = TalviMex.Math.Numeric.Expression.Calculate(rightLimit, store).obj.ToDouble();
            return Approximations.NumericSolve(sessionProfile, expression, variable, left, right, store);
        }

        /// <summary>
        /// Samples about 200 equally spaced points from a, detects sign changes and refines each
        /// with a chord iteration that keeps the right sample fixed. It returns one root as a
        /// number, several as a column matrix in discovery order, and throws if none are found.
        /// </summary>
        private static TNumber NumericSolve(SessionProfile sessionProfile, Term[] expression, Term[] variable, double a, double b, Store store)
        {
            int i, j, k;
            if (variable.Length > 1 || MathMethods.IsNumber(variable[0].Text))
                throw new GeneralException(Errors.ErrBadSolveVar);

            // searchAccuracy is samples per unit length, so stepCount is 200 whatever the
            // interval. For [0, 10] the spacing is 0.05.
            double searchAccuracy = 200 / (b - a);
            double stepCount = (b - a) * searchAccuracy;
            bool positive = false;
            bool wasPositive = false;
            Term term = variable[0];
            List<double> roots = new List<double>();
            bool zeroFound = false;
            // Only the last term is inspected. A comparison there is rejected, and a trailing ≡ is
            // copied with its text changed to "-", so f ≡ g is solved as f − g = 0.
            string text = expression[expression.Length - 1].Text;
            if (text == "<" || text == ">" || (text == "≤" || text == "≥") || text == "≠")
                throw new GeneralException(Errors.ErrUnableComprare);
            Term[] terms = expression;
            if (text == "≡")
            {
                terms = new Term[expression.Length];
                for (i = 0; i < terms.Length; i++)
                {
                    terms[i] = expression[i].Clone();
                }
                terms[terms.Length - 1].Text = "-";
            }
            // Convergence tolerance follows the displayed precision; DecimalPlaces = 4 gives 1e-4.
            double tolerance = Math.Pow(10.0, -sessionProfile.DecimalPlaces);
            for (i = 0; i < stepCount; i++)
            {
                try
                {
                    // Rounding to 14 digits removes accumulated drift, so a sample meant to be
                    // exactly a root can hit fx == 0.
                    double x = Math.Round(a + i / searchAccuracy, 14);
                    double fx = CalculateAt(terms, term, x, store).obj.ToDouble();
                    positive = fx >= 0.0;
                    // After an exact zero, the next sample skips sign-change detection.
                    // wasPositive still holds the sign from before the zero, so the crossing at
                    // that zero is not reported a second time.
                    if (!zeroFound)
                    {
                        if (fx == 0.0)
                        {
                            roots.Add(x);
                            zeroFound = true;
                            continue;
                        }
                        // A sign change means a root lies between the previous sample and x, since
                        // zero counts as positive.
                        if (i > 0 && ((positive && !wasPositive) || (!positive && wasPositive)))
                        {
                            double right = x;
                            // The iteration starts at the previous sample with x as the fixed
                            // second point. Each step moves root to where the chord through (root,
                            // f(root)) and (right, f(right)) meets zero, for at most 100 steps.
                            double root = right - 1.0 / searchAccuracy;
                            double previous = 0.0;
                            for (int l = 0; l < 100; l++)
                            {
                                previous = root;
                                double fRoot = CalculateAt(terms, term, root, store).obj.ToDouble();
                                root -= (right - root) * fRoot / (CalculateAt(terms, term, right, store).obj.ToDouble() - fRoot);
                                if (double.IsNaN(root) || Math.Abs(root - previous) < tolerance)
                                {
                                    break;
                                }
                            }
                            // A NaN result, or one that never moved from its start, is dropped;
                            // only the sign state is updated.
                            if (double.IsNaN(root) || root == right - 1.0 / searchAccuracy)
                            {
                                wasPositive = positive;
                                continue;
                            }
                            // Roots are deduplicated by exact equality and must lie within [a, b]
                            // to be kept.
                            bool isNew = true;
                            j = 0;
                            k = roots.Count;
                            while (j < k)
                            {
                                if (roots[j] == root)
                                {
                                    isNew = false;
                                    break;
                                }
                                j++;
                            }
                            if (isNew && root >= a && root <= b)
                                roots.Add(root);
                        }
                    }
                    zeroFound = false;
                    wasPositive = positive;
                }
                catch (InterruptCalculationException)
                {
                    throw;
                }
                catch (NotDefinedException)
                {
                    throw;
                }
                catch (Exception)
                {
                    wasPositive = positive;
                }
            }
            if (roots.Count == 0)
            {
                throw new GeneralException(Errors.ErrInternalError);
            }
            if (roots.Count == 1)
            {
                return roots[0];
            }
            TNumber[,] column = new TNumber[roots.Count, 1];
            j = 0;
            k = roots.Count;
            while (j < k)
            {
                column[j, 0] = roots[j];
                j++;
            }
            return new TMatrix(column);
        }

        /// <summary>
        /// Computes Γ(z) for Re(z) &gt; 0 from Stirling's series ½·ln(2π) + (s − ½)·ln s − s +
        /// 1/(12s) at a shifted argument s with Re(s) ≥ 12. It then divides back down with Γ(z) =
        /// Γ(z+n)/(z·(z+1)…(z+n−1)) in log form.
        /// </summary>
        internal static TNumber GammaFunction(Term[] value, Store store)
        {
            TNumber z = TalviMex.Math.Numeric.Expression.Calculate(value, store, EmptyOptions);
            // Written as a negated greater-than so that a NaN real part is also rejected.
            if (!(z.Re() > (TNumber)0.0))
                throw new GeneralException(Errors.ErrGammaFuncNotDef);
            TNumber shifted = z;
            // Shifts by a whole number to reach Re ≥ 12, where the series is accurate. For z = 3.5
            // the shift is 12 − 3 = 9, giving s = 12.5.
            if (shifted.Re() < (TNumber)12.0)
                shifted += (TNumber)12.0 - shifted.Re().Trunc();
            TNumber logGamma = (TNumber)Math.Log(Math.Pow(Math.Tau, 0.5)) + (shifted - (TNumber)0.5) * shifted.Ln() - shifted + (TNumber)1.0 / ((TNumber)12.0 * shifted);
            // Subtracts ln z, ln(z+1), … until Re reaches 12, the same count as the shift. For z =
            // 3.5 that is ln 3.5 through ln 11.5, nine terms.
            for (; z.Re() < (TNumber)12.0; z += (TNumber)1.0)
                logGamma -= z.Ln();
            return (TNumber)new TDouble(Math.E).Pow(logGamma.obj);
        }

        /// <summary>
        /// Differentiates args[0] with respect to args[1] an optional args[2] number of times,
        /// default 1, and returns the result as terms.
        /// </summary>
        internal static Term[] Differentiate(Term[][] args, Store store)
        {
            MItem item = Converter.ToMItem(args[1]);
            // The variable must be a non-numeric operand, or an El function with two items whose
            // first is a non-numeric operand.
            if (item.Type != TermType.Operand || MathMethods.IsNumber(item.Text))
            {
                if (item.Type != TermType.Function || !(item.Text == Functions.El) || (item.Items.Length != 2 || item[0].Type != TermType.Operand) || MathMethods.IsNumber(item[0].Text))
                    throw new GeneralException(Errors.ErrBadSolveVar);
            }
            int order = 1;
            if (args.Length == 3)
            {
                double value = TalviMex.Math.Numeric.Expression.Calculate(args[2], store).obj.ToDouble();
                // The order must be a non-negative whole number. An order of 0 returns args[0]
                // converted but not differentiated.
                if (value < 0 || (int)value != value)
                {
                    throw new GeneralException(Errors.ErrBadDiffOrder);
                }
                order = (int)value;
            }
            MItem mitem = Converter.ToMItem(args[0]);
            // Each pass differentiates the previous result, so order 3 yields the third
            // derivative.
            while (order-- > 0)
            {
                mitem = TalviMex.Math.Symbolic.Expression.DifferentiateEx(mitem, item, store);
                WorkingThread.Verify(true);
            }
            return mitem.ToTerms();
        }
    }
}
