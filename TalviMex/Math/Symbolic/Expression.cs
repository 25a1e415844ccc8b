/*
 * Differentiates and simplifies symbolic expression trees built from MItem nodes, each carrying a
 * type, a text, child Items and Negative and Inverse flags. DifferentiateEx and SimplifyEx run the
 * same pipeline: reset MMath.FactorizationInProgress, decompose with BasicRules, run the recursive
 * Simplify, then either differentiate or run MMath.RecurseSimplify, and compose again. Simplify
 * dispatches on the term type to operator and function handlers, which simplify children first and
 * then fold known values such as trigonometric angles, logarithms, comparisons and matrix
 * operations. When an argument cannot be evaluated, a handler rebuilds an unevaluated function
 * node with MItem.Create. Differentiate works by recursion over the same tree, and the lazily
 * cached constants such as Pi and Half are shared across calls.
 */
using System;
using System.Collections.Generic;

using TalviMex.Manager;


namespace TalviMex.Math.Symbolic
{
    /// <summary>
    /// Static helpers only; Simplify is internal and the other entry points are public. Most
    /// private helpers either fold a value or rebuild the node, and many write simplified children
    /// back into item.Items in place.
    /// </summary>
    public class Expression
    {
        /// <summary>
        /// Chain rule for the natural log: d ln(u) = u'/u, with u in Items[0]. The recursive
        /// Differentiate call supplies u', and this is the pattern every Diff helper below follows.
        /// </summary>
        private static MItem DiffLn(MItem item, MItem variable)
        {
            return Differentiate(item.Items[0], variable) / item.Items[0];
        }
        /// <summary>
        /// Base-ten log: u'/(u·ln 10). Ln receives the operand "10", which is neither zero, 1, e, a
        /// power nor a product, so it comes back as an unevaluated ln node.
        /// </summary>
        private static MItem DiffLg(MItem item, MItem variable)
        {
            return Differentiate(item.Items[0], variable) / (item.Items[0] * Expression.Ln(new MItem("10")));
        }
        /// <summary>
        /// Items[1] is the base b and is treated as a constant: the result is u'/(u·ln b), and the
        /// derivative of b is never taken. The base is passed to Ln as a new MItem built from
        /// Items[1].
        /// </summary>
        private static MItem DiffLog(MItem item, MItem variable)
        {
            return Differentiate(item.Items[0], variable) / (item.Items[0] * Expression.Ln(new MItem(item.Items[1])));
        }
        /// <summary>
        /// |u|' = u'·|u|/u, which is u' times the sign of u. The division by u leaves the result
        /// undefined where u is zero.
        /// </summary>
        private static MItem DiffAbs(MItem item, MItem variable)
        {
            return Differentiate(item.Items[0], variable) * Expression.Abs(item.Items[0]) / item.Items[0];
        }
        /// <summary>
        /// sin(u)' = u'·cos(u); Cos drops any minus sign on u because cosine is even.
        /// </summary>
        private static MItem DiffSin(MItem item, MItem variable)
        {
            return Differentiate(item.Items[0], variable) * Expression.Cos(item.Items[0]);
        }
        /// <summary>
        /// cos(u)' = −u'·sin(u), where the unary minus applies to the inner derivative before the
        /// multiplication.
        /// </summary>
        private static MItem DiffCos(MItem item, MItem variable)
        {
            return -Differentiate(item.Items[0], variable) * Expression.Sin(item.Items[0]);
        }
        /// <summary>
        /// √u' = u'/(2√u); the double 2.0 is converted to an MItem by the multiplication operator.
        /// </summary>
        private static MItem DiffSqrt(MItem item, MItem variable)
        {
            return Differentiate(item.Items[0], variable) / (2.0 * Expression.Sqrt(item.Items[0]));
        }
        /// <summary>
        /// Items[1] is the root degree n: the result is u'/(n·(ⁿ√u)^(n−1)). For a cube root, n = 3
        /// gives u'/(3·(∛u)²); n itself is not differentiated.
        /// </summary>
        private static MItem DiffNthroot(MItem item, MItem variable)
        {
            return Differentiate(item.Items[0], variable) / (item.Items[1] * (Expression.Nthroot(item.Items[0], item.Items[1]) ^ (item.Items[1] - 1.0)));
        }
        /// <summary>
        /// tan(u)' = u'/cos²(u).
        /// </summary>
        private static MItem DiffTan(MItem item, MItem variable)
        {
            return Differentiate(item.Items[0], variable) / (Expression.Cos(item.Items[0]) ^ 2.0);
        }
        /// <summary>
        /// cot(u)' = −u'/sin²(u).
        /// </summary>
        private static MItem DiffCotan(MItem item, MItem variable)
        {
            return -Differentiate(item.Items[0], variable) / (Expression.Sin(item.Items[0]) ^ 2.0);
        }
        /// <summary>
        /// sec(u)' = u'·tan(u)·sec(u); Tan pulls a sign out of u, and Sec drops it.
        /// </summary>
        private static MItem DiffSec(MItem item, MItem variable)
        {
            return Differentiate(item.Items[0], variable) * Expression.Tan(item.Items[0]) * Expression.Sec(item.Items[0]);
        }
        /// <summary>
        /// csc(u)' = −u'·cot(u)·csc(u).
        /// </summary>
        private static MItem DiffCosec(MItem item, MItem variable)
        {
            return -Differentiate(item.Items[0], variable) * Expression.Cot(item.Items[0]) * Expression.Cosec(item.Items[0]);
        }
        /// <summary>
        /// sinh(u)' = u'·cosh(u).
        /// </summary>
        private static MItem DiffSinh(MItem item, MItem variable)
        {
            return Differentiate(item.Items[0], variable) * Expression.Cosh(item.Items[0]);
        }
        /// <summary>
        /// sech(u)' = −u'·sech(u)·tanh(u).
        /// </summary>
        private static MItem DiffSech(MItem item, MItem variable)
        {
            return -Differentiate(item.Items[0], variable) * Expression.Sech(item.Items[0]) * Expression.Tanh(item.Items[0]);
        }
        /// <summary>
        /// csch(u)' = −u'·csch(u)·coth(u).
        /// </summary>
        private static MItem DiffCosech(MItem item, MItem variable)
        {
            return -Differentiate(item.Items[0], variable) * Expression.Cosech(item.Items[0]) * Expression.Coth(item.Items[0]);
        }
        /// <summary>
        /// cosh(u)' = u'·sinh(u).
        /// </summary>
        private static MItem DiffCosh(MItem item, MItem variable)
        {
            return Differentiate(item.Items[0], variable) * Expression.Sinh(item.Items[0]);
        }
        /// <summary>
        /// tanh(u)' = u'·sech²(u).
        /// </summary>
        private static MItem DiffTanh(MItem item, MItem variable)
        {
            return Differentiate(item.Items[0], variable) * (Expression.Sech(item.Items[0]) ^ 2.0);
        }
        /// <summary>
        /// coth(u)' = −u'·csch²(u).
        /// </summary>
        private static MItem DiffCotanh(MItem item, MItem variable)
        {
            return -Differentiate(item.Items[0], variable) * (Expression.Cosech(item.Items[0]) ^ 2.0);
        }
        /// <summary>
        /// arcsin(u)' = u'/√(1 − u²).
        /// </summary>
        private static MItem DiffAsin(MItem item, MItem variable)
        {
            return Differentiate(item.Items[0], variable) / Expression.Sqrt(1.0 - (item.Items[0] ^ 2.0));
        }
        /// <summary>
        /// arccos(u)' = −u'/√(1 − u²), which is the arcsin rule with the sign flipped.
        /// </summary>
        private static MItem DiffAcos(MItem item, MItem variable)
        {
            return -Differentiate(item.Items[0], variable) / Expression.Sqrt(1.0 - (item.Items[0] ^ 2.0));
        }
        /// <summary>
        /// arctan(u)' = u'/(1 + u²).
        /// </summary>
        private static MItem DiffAtan(MItem item, MItem variable)
        {
            return Differentiate(item.Items[0], variable) / (1.0 + (item.Items[0] ^ 2.0));
        }
        /// <summary>
        /// arccot(u)' = −u'/(1 + u²).
        /// </summary>
        private static MItem DiffAcot(MItem item, MItem variable)
        {
            return -Differentiate(item.Items[0], variable) / (1.0 + (item.Items[0] ^ 2.0));
        }
        /// <summary>
        /// arcsec(u)' = u'/(|u|·√(u² − 1)); the Abs call keeps the result positive for negative u.
        /// </summary>
        private static MItem DiffAsec(MItem item, MItem variable)
        {
            return Differentiate(item.Items[0], variable) / (Expression.Abs(item.Items[0]) * Expression.Sqrt((item.Items[0] ^ 2.0) - 1.0));
        }
        /// <summary>
        /// arccsc(u)' = −u'/(|u|·√(u² − 1)).
        /// </summary>
        private static MItem DiffAcsc(MItem item, MItem variable)
        {
            return -Differentiate(item.Items[0], variable) / (Expression.Abs(item.Items[0]) * Expression.Sqrt((item.Items[0] ^ 2.0) - 1.0));
        }
        /// <summary>
        /// arsinh(u)' = u'/√(u² + 1).
        /// </summary>
        private static MItem DiffArsh(MItem item, MItem variable)
        {
            return Differentiate(item.Items[0], variable) / Expression.Sqrt((item.Items[0] ^ 2.0) + 1.0);
        }
        /// <summary>
        /// arcosh(u)' = u'/√(u² − 1).
        /// </summary>
        private static MItem DiffArch(MItem item, MItem variable)
        {
            return Differentiate(item.Items[0], variable) / Expression.Sqrt((item.Items[0] ^ 2.0) - 1.0);
        }
        /// <summary>
        /// artanh(u)' = u'/(1 − u²).
        /// </summary>
        private static MItem DiffArth(MItem item, MItem variable)
        {
            return Differentiate(item.Items[0], variable) / (1.0 - (item.Items[0] ^ 2.0));
        }
        /// <summary>
        /// The expression is the same as in DiffArth: u'/(1 − u²).
        /// </summary>
        private static MItem DiffArcth(MItem item, MItem variable)
        {
            return Differentiate(item.Items[0], variable) / (1.0 - (item.Items[0] ^ 2.0));
        }
        /// <summary>
        /// exp(u)' = u'·exp(u).
        /// </summary>
        private static MItem DiffExp(MItem item, MItem variable)
        {
            return Differentiate(item.Items[0], variable) * Expression.Exp(item.Items[0]);
        }
        /// <summary>
        /// Applies differentiation rules to operator nodes: n-ary sum, n-ary product, quotient (f'g
        /// − fg')/g² for a two-item "/", and a general power rule for a two-item "^". For f^g the
        /// result is f^g·(g'·ln f + f'·g/f); when g is constant, g' is 0 and this reduces to
        /// g·f^(g−1). Ln is applied to the base even then, so a base equal to Constants.Zero raises
        /// InvalidExpressionArgument. Any other operator, or "/" and "^" with a child count other
        /// than two, throws InvalidVariableTerm.
        /// </summary>
        private static MItem DifferentiateOperator(MItem item, MItem variable)
        {
            MItem derivative;
            // For a sum the derivative is the sum of the child derivatives. Seeding with Items[0]
            // assumes the node has at least one child.
            if (item.Text == "+")
            {
                derivative = Differentiate(item.Items[0], variable);
                // The loop starts at 1 because the first child was used as the seed above.
                for (int i = 1, iLoopTo = item.Items.Length; i < iLoopTo; i += 1)
                    derivative += Differentiate(item.Items[i], variable);
            }
            else if (item.Text == "*")
            {
                // General product rule: for each index i, multiply every factor with factor i
                // replaced by its derivative, then add the terms. For a·b·c this gives a'bc + ab'c
                // + abc'. The sum starts from 0.0 and each term from 1.0.
                derivative = 0.0;
                MItem term;
                int i = 0;
                int iLoopTo = item.Items.Length;
                while (i < iLoopTo)
                {
                    int j = 0;
                    term = 1.0;
                    // Differentiate runs only when j == i, so each factor is differentiated once
                    // per term, and the other factors are reused as they are.
                    for (; j < iLoopTo; j += 1)
                        term *= j == i ? Differentiate(item.Items[j], variable) : item.Items[j];
                    i += 1;
                    derivative += term;
                }
            }
            else if (item.Text == "/" && item.Items.Length == 2)
                derivative = (Differentiate(item.Items[0], variable) * item.Items[1] - item.Items[0] * Differentiate(item.Items[1], variable)) / (item.Items[1] ^ 2.0);
            else if (item.Text == "^" && item.Items.Length == 2)
                derivative = (item.Items[0] ^ item.Items[1]) * (Differentiate(item.Items[1], variable) * Expression.Ln(item.Items[0]) + Differentiate(item.Items[0], variable) * item.Items[1] / item.Items[0]);
            else
                throw new GeneralException(Errors.InvalidVariableTerm);
            // Only the branches above assign derivative; the final else throws, so a value always
            // exists here.
            return derivative;
        }
        /// <summary>
        /// Maps a function node to its derivative by comparing its text with the Functions names
        /// and calling the matching Diff helper; each helper applies the chain rule to Items[0]. An
        /// el node with a numeric index, differentiated by an el node of the same shape, yields 1
        /// when the variable equals the item as returned by GetItemWithOptions(true, false), and 0
        /// otherwise. Any other function becomes an unevaluated diff(item, variable) node that
        /// keeps the item's Negative flag.
        /// </summary>
        private static MItem DifferentiateFunction(MItem item, MItem variable)
        {
            MItem derivative;
            // The comparisons run in order, and the first name that matches wins; Tg, Ctg, Sh, Ch,
            // Th and Cth route to the tan, cot and hyperbolic helpers.
            if (item.Text == Functions.Ln)
                derivative = Expression.DiffLn(item, variable);
            else if (item.Text == Functions.Lg)
                derivative = Expression.DiffLg(item, variable);
            else if (item.Text == Functions.Log)
                derivative = Expression.DiffLog(item, variable);
            else if (item.Text == Functions.Abs)
                derivative = Expression.DiffAbs(item, variable);
            else if (item.Text == Functions.Sin)
                derivative = Expression.DiffSin(item, variable);
            else if (item.Text == Functions.Cos)
                derivative = Expression.DiffCos(item, variable);
            else if (item.Text == Functions.Sqrt)
                derivative = Expression.DiffSqrt(item, variable);
            else if (item.Text == Functions.Nthroot)
                derivative = Expression.DiffNthroot(item, variable);
            else if (item.Text == Functions.Tg)
                derivative = Expression.DiffTan(item, variable);
            else if (item.Text == Functions.Ctg)
                derivative = Expression.DiffCotan(item, variable);
            else if (item.Text == Functions.Sec)
                derivative = Expression.DiffSec(item, variable);
            else if (item.Text == Functions.Cosec)
                derivative = Expression.DiffCosec(item, variable);
            else if (item.Text == Functions.Sh)
                derivative = Expression.DiffSinh(item, variable);
            else if (item.Text == Functions.Ch)
                derivative = Expression.DiffCosh(item, variable);
            else if (item.Text == Functions.Th)
                derivative = Expression.DiffTanh(item, variable);
            else if (item.Text == Functions.Cth)
                derivative = Expression.DiffCotanh(item, variable);
            else if (item.Text == Functions.Sech)
                derivative = Expression.DiffSech(item, variable);
            else if (item.Text == Functions.CosecH)
                derivative = Expression.DiffCosech(item, variable);
            else if (item.Text == Functions.Arcsin)
                derivative = Expression.DiffAsin(item, variable);
            else if (item.Text == Functions.Arccos)
                derivative = Expression.DiffAcos(item, variable);
            else if (item.Text == Functions.Arctg)
                derivative = Expression.DiffAtan(item, variable);
            else if (item.Text == Functions.Arcctg)
                derivative = Expression.DiffAcot(item, variable);
            else if (item.Text == Functions.Arcsec)
                derivative = Expression.DiffAsec(item, variable);
            else if (item.Text == Functions.Arccosec)
                derivative = Expression.DiffAcsc(item, variable);
            else if (item.Text == Functions.Arsh)
                derivative = Expression.DiffArsh(item, variable);
            else if (item.Text == Functions.Arch)
                derivative = Expression.DiffArch(item, variable);
            else if (item.Text == Functions.Arth)
                derivative = Expression.DiffArth(item, variable);
            else if (item.Text == Functions.Arcth)
                derivative = Expression.DiffArcth(item, variable);
            else if (item.Text == Functions.Exp)
                derivative = Expression.DiffExp(item, variable);
            else if (item.Text == Functions.El && item.Items.Length == 2 && item.Items[1].IsDouble() && variable.Text == item.Text && variable.Items.Length == item.Items.Length && variable.Items[1].IsDouble())
                derivative = (variable == item.GetItemWithOptions(true, false) ? 1 : 0);
            else
                derivative = new MItem(new[]
                {
                    item,
                    variable
                }, Functions.Diff, TermType.Function, TermOrigin.Entered, item.Negative, false);
            // Unknown functions reach this point as diff nodes rather than throwing, so
            // differentiation stays possible for functions that have no rule here.
            return derivative;
        }
        /// <summary>
        /// Recursive core of differentiation, selected by the item's flags and Type. An inverse
        /// item stands for 1/d, so the reciprocal rule −d'/d² is applied to the form returned by
        /// GetItemWithOptions(false, true). Otherwise the item is dispatched by type, and its
        /// Negative flag is applied to the result afterwards.
        /// </summary>
        private static MItem Differentiate(MItem item, MItem variable)
        {
            MItem derivative;
            // The Negative flip further down runs only in the non-inverse branch.
            if (item.Inverse)
            {
                var denominator = item.GetItemWithOptions(false, true);
                derivative = -Differentiate(denominator, variable) / (denominator ^ 2.0);
            }
            else
            {
                // An operand differentiates to 1 only if the variable is also an operand with the
                // same text; numbers and other symbols give 0, which is converted implicitly to an
                // MItem.
                if (item.Type == TermType.Operator)
                    derivative = Expression.DifferentiateOperator(item, variable);
                else if (item.Type == TermType.Function)
                    derivative = Expression.DifferentiateFunction(item, variable);
                else if (item.Type == TermType.Operand)
                    derivative = (variable.Type == TermType.Operand && variable.Text == item.Text ? 1 : 0);
                else
                    throw new GeneralException(Errors.InvalidVariableTerm);
                // The sign is stored as a flag on the node rather than as a separate minus node,
                // so it is applied to the finished derivative.
                if (item.Negative)
                    derivative = -derivative;
            }
            return derivative;
        }
        /// <summary>
        /// Public entry point for differentiation; it runs the same decomposition and
        /// simplification as SimplifyEx, so the handlers receive simplified shapes. The result is
        /// composed straight after differentiation, without a second Simplify pass.
        /// </summary>
        public static MItem DifferentiateEx(MItem value, MItem variable, ActionContext store)
        {
            // Resets the shared factorization counter on MMath before any rules run.
            MMath.FactorizationInProgress = 0;
            // The internal form must exist before Simplify runs; the Differentiate handlers match
            // on the node texts and types that this form and Simplify produce.
            value = BasicRules.Decompose(value);
            value = Simplify(value);
            value = Differentiate(value, variable);
            // Converts the derivative back from the internal decomposed form.
            value = BasicRules.Compose(value);
            return value;
        }

        /// <summary>
        /// Folds |x| where possible and otherwise wraps the argument in an abs node. Numbers are
        /// folded directly; a calculated inverse operand loses its minus sign; a product made only
        /// of calculated operands is multiplied out numerically.
        /// </summary>
        private static MItem Abs(MItem item)
        {
            // The numeric absolute value is turned into text with the default double formatting.
            if (item.IsDouble())
                return new MItem(System.Math.Abs(item.ToDouble()).ToString());
            // For a calculated reciprocal the absolute value only drops the sign, which
            // GetItemWithOptions(true, false) does.
            if (item.Inverse && item.Origin == TermOrigin.Calculated)
                return item.GetItemWithOptions(true, false);
            // The product's own Negative flag is never read, since the absolute value removes it
            // anyway.
            if (item.Type == TermType.Operator && item.Text == "*")
            {
                double product = 1.0;
                // The loop walks from the last factor back to the first and stops at the first
                // factor that is not a calculated operand. Inverse factors contribute 1/value; for
                // factors 2 and inverse 4 the product is 2·0.25 = 0.5.
                int i = item.Items.Length - 1;
                for (; i >= 0; i += -1)
                {
                    if (item.Items[i].Type != TermType.Operand || item.Items[i].Origin != TermOrigin.Calculated)
                        break;
                    if (item.Items[i].Inverse)
                        product *= 1.0 / item.Items[i].ToDouble();
                    else
                        product *= item.Items[i].ToDouble();
                }
                // i reaches −1 only when the loop never broke, meaning every factor was numeric,
                // so the product can be replaced by its absolute value.
                if (i == -1)
                    return new MItem(MathMethods.LongNumberSystem(System.Math.Abs(product)));
            }
            // This is the fallback for symbolic arguments: an abs node with neither sign nor
            // inverse flag.
            return MItem.Create(new[]
            {
                item
            }, Functions.Abs, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Evaluates mod when both arguments are numbers, using the C# double remainder. The result
        /// takes the sign of the dividend (−7 mod 3 gives −1), and a divisor of 0 gives NaN.
        /// </summary>
        private static MItem Mod(MItem c1, MItem c2)
        {
            if (c1.IsDouble() && c2.IsDouble())
                return new MItem(MathMethods.LongNumberSystem(c1.ToDouble() % c2.ToDouble()));
            // Any symbolic argument leaves an unevaluated mod node with both arguments in order.
            return MItem.Create(new[]
            {
                c1,
                c2
            }, Functions.Mod, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Rounds to a given count of decimal digits once both arguments are numbers; otherwise an
        /// unevaluated round node is built.
        /// </summary>
        private static MItem Round(MItem c1, MItem c2)
        {
            if (c1.IsDouble() && c2.IsDouble())
            {
                double digits = c2.ToDouble();
                // A fractional digit count such as 1.5 is rejected as InvalidValue rather than
                // truncated.
                if ((int) digits != digits)
                    throw new GeneralException(Errors.InvalidValue);
                // Math.Round with an int digit count uses banker's rounding, so 2.5 rounds to 2
                // and 3.5 to 4, and it throws for digit counts outside 0 to 15.
                return new MItem(MathMethods.LongNumberSystem(System.Math.Round(c1.ToDouble(), (int) c2.ToDouble())));
            }
            return MItem.Create(new[]
            {
                c1,
                c2
            }, Functions.Round, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Truncates toward zero. Numbers fold directly, so −2.7 becomes −2. A calculated
        /// reciprocal becomes the floor of 1 over its text, keeping the item's sign, so the inverse
        /// of 4 gives floor(0.25) = 0. A product of calculated operands is folded the same way Abs
        /// folds one.
        /// </summary>
        private static MItem Trunc(MItem item)
        {
            if (item.IsDouble())
                return new MItem(System.Math.Truncate(item.ToDouble()).ToString());
            if (item.Inverse && item.Origin == TermOrigin.Calculated)
                return new MItem(MathMethods.LongNumberSystem(System.Math.Floor(1.0 / System.Convert.ToDouble(item.Text))), TermType.Operand, TermOrigin.Calculated, item.Negative, false);
            if (item.Type == TermType.Operator && item.Text == "*")
            {
                double product = 1.0;
                int i = item.Items.Length - 1;
                for (; i >= 0; i += -1)
                {
                    if (item.Items[i].Type != TermType.Operand || item.Items[i].Origin != TermOrigin.Calculated)
                        break;
                    if (item.Items[i].Inverse)
                        product *= 1.0 / item.Items[i].ToDouble();
                    else
                        product *= item.Items[i].ToDouble();
                }
                // As in Abs, −1 means every factor was numeric. For 7 and inverse 2 the product is
                // 3.5, which truncates to 3; a negative product node then yields −3.
                if (i == -1)
                {
                    var mItem = new MItem(MathMethods.LongNumberSystem(System.Math.Truncate(product)));
                    // The product's sign is not part of the numeric product, so it is restored on
                    // the result.
                    if (item.Negative)
                        mItem.Negative = !mItem.Negative;
                    return mItem;
                }
            }
            return MItem.Create(new[]
            {
                item
            }, Functions.Trunc, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Expands natural logs using log rules before falling back to an ln node. A zero argument
        /// throws. ln(a^b) becomes b·ln a, and a product becomes a sum and difference of logs. ln 1
        /// is 0, and ln e is 1.
        /// </summary>
        private static MItem Ln(MItem item)
        {
            if (item == Constants.Zero)
                throw new GeneralException(Errors.InvalidExpressionArgument);
            // The power node's own sign and inverse flags are moved onto the base first, so
            // ln(1/(a^b)) becomes b·ln(1/a), and the recursive call handles that inverse through
            // its own product or fallback path.
            if (item.Text == "^")
            {
                MItem a = item.Items[0];
                if (item.Negative)
                    a = -a;
                if (item.Inverse)
                    a = 1.0 / a;
                return item.Items[1] * Expression.Ln(a);
            }
            // Each factor's inverse flag is XOR-combined with the product's inverse flag. Inverse
            // factors are subtracted using their non-inverse form, so ln(x·(1/y)) becomes ln x −
            // ln y. The product's Negative flag does not enter the sum.
            if (item.Text == "*")
            {
                var mItem = Constants.Zero;
                for (int i = 0; i < item.Items.Length; i += 1)
                {
                    // inv starts from the whole product's inverse flag, so 1/(x·y) turns every
                    // term into a subtraction.
                    bool inv = item.Inverse;
                    if (item.Items[i].Inverse)
                        inv = !inv;
                    if (inv)
                        mItem -= Expression.Ln(item.Items[i].GetItemWithOptions(false, true));
                    else
                        mItem += Expression.Ln(item.Items[i]);
                }
                return mItem;
            }
            // The comparison with 1.0 relies on MItem equality against a double.
            if (item == 1.0)
                return Constants.Zero;
            // item.Inverse is passed in the sign position, as in Trunc, so ln e gives 1 and
            // ln(1/e) gives −1.
            if (item.Type == TermType.Operand && item.Text == "e")
                return new MItem("1", TermType.Operand, TermOrigin.Calculated, item.Inverse, false);
            return MItem.Create(new[]
            {
                item
            }, Functions.Ln, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Base-ten counterpart of Ln: it uses the same zero check, power rule, product expansion
        /// and ln 1 = 0 case. It adds exact folding for positive whole powers of ten and pulls an
        /// inverse argument out as a sign, so lg(1/x) becomes −lg x.
        /// </summary>
        private static MItem Lg(MItem item)
        {
            if (item == Constants.Zero)
                throw new GeneralException(Errors.InvalidExpressionArgument);
            bool inv;
            // This is the same base adjustment as in Ln, followed by a recursive Lg call.
            if (item.Text == "^")
            {
                MItem a = item.Items[0];
                if (item.Negative)
                    a = -a;
                if (item.Inverse)
                    a = 1.0 / a;
                return item.Items[1] * Expression.Lg(a);
            }
            if (item.Text == "*")
            {
                var mItem = Constants.Zero;
                for (int i = 0; i < item.Items.Length; i += 1)
                {
                    bool inv1 = item.Inverse;
                    if (item.Items[i].Inverse)
                        inv1 = !inv1;
                    if (inv1)
                        mItem -= Expression.Lg(item.Items[i].GetItemWithOptions(false, true));
                    else
                        mItem += Expression.Lg(item.Items[i]);
                }
                return mItem;
            }
            if (item == 1.0)
                return Constants.Zero;
            // inv records whether the argument was a reciprocal, so its log can be negated in the
            // folded result or in the lg node.
            inv = false;
            if (item.Inverse)
            {
                item = item.GetItemWithOptions(false, true);
                inv = true;
            }
            // The value is divided by 10 while it is above 1, counting each step, and folds only
            // if it lands exactly on 1.0. For 1000 the steps give 100, 10, 1, so the count is 3.
            // For 500 the loop ends at 0.5, and values at or below 1 never loop, so both are left
            // as lg nodes.
            if (item.IsDouble())
            {
                int count = 0;
                double value = item.ToDouble();
                while (value > 1)
                {
                    value /= 10.0;
                    count += 1;
                }
                // count converts implicitly to an MItem, and its Negative flag is set from inv, so
                // lg(1/100) folds to −2.
                if (value == 1.0)
                {
                    MItem exponent = count;
                    exponent.Negative = inv;
                    return exponent;
                }
            }
            // inv is passed as the node's Negative flag, which keeps the sign taken from a
            // reciprocal argument.
            return MItem.Create(new[]
            {
                item
            }, Functions.Lg, TermType.Function, TermOrigin.Entered, inv, false);
        }

        /// <summary>
        /// Reduces log base b to ln(item)/ln(b) after validating the arguments. Ln's expansions
        /// then apply to both parts, so a base of e yields ln(item)/1.
        /// </summary>
        private static MItem Log(MItem item, MItem Base)
        {
            // The checks run in order: the argument is checked for zero, then the base for zero,
            // then the base for one, because ln 1 = 0 would make the denominator zero.
            if (item == Constants.Zero)
                throw new GeneralException(Errors.InvalidExpressionArgument);
            if (Base == Constants.Zero)
                throw new GeneralException(Errors.InvalidLogBase);
            if (Base == 1.0)
                throw new GeneralException(Errors.InvalidLogBaseEqualsOne);
            return Expression.Ln(item) / Expression.Ln(Base);
        }

        /// <summary>
        /// exp is never folded; it always produces an exp node around the argument.
        /// </summary>
        private static MItem Exp(MItem item)
        {
            return MItem.Create(new[]
            {
                item
            }, Functions.Exp, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Sine is odd, so a negative argument becomes −sin of its unsigned form: sin(−x) gives
        /// −sin(x).
        /// </summary>
        private static MItem Sin(MItem item)
        {
            if (item.Negative)
                return -MItem.Create(new[]
                {
                    item.GetItemWithOptions(true, false)
                }, Functions.Sin, TermType.Function, TermOrigin.Entered, false, false);
            return MItem.Create(new[]
            {
                item
            }, Functions.Sin, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Cosine is even, so the sign is simply dropped from the argument: cos(−x) gives cos(x).
        /// </summary>
        private static MItem Cos(MItem item)
        {
            return MItem.Create(new[]
            {
                item.GetItemWithOptions(true, false)
            }, Functions.Cos, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Square root is never folded here; SimplifySin and its siblings write roots as powers
        /// with ConvertToPower instead.
        /// </summary>
        private static MItem Sqrt(MItem item)
        {
            return MItem.Create(new[]
            {
                item
            }, Functions.Sqrt, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// The argument order is radicand, then degree, which is the order DiffNthroot reads from
        /// Items.
        /// </summary>
        private static MItem Nthroot(MItem item1, MItem item2)
        {
            return MItem.Create(new[]
            {
                item1,
                item2
            }, Functions.Nthroot, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Tangent is odd; the sign is carried by the Negative argument of Create rather than by a
        /// unary minus.
        /// </summary>
        private static MItem Tan(MItem item)
        {
            // For a negative argument the unsigned inner form is wrapped, and the tg node itself
            // is marked negative.
            if (item.Negative)
                return MItem.Create(new[]
                {
                    item.GetItemWithOptions(true, false)
                }, Functions.Tg, TermType.Function, TermOrigin.Entered, true, false);
            return MItem.Create(new[]
            {
                item
            }, Functions.Tg, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Cotangent is odd; the sign is moved outside with a unary minus on the new node.
        /// </summary>
        private static MItem Cot(MItem item)
        {
            if (item.Negative)
                return -MItem.Create(new[]
                {
                    item.GetItemWithOptions(true, false)
                }, Functions.Ctg, TermType.Function, TermOrigin.Entered, false, false);
            return MItem.Create(new[]
            {
                item
            }, Functions.Ctg, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// No sign handling is done for tanh; the argument is wrapped as it is.
        /// </summary>
        private static MItem Tanh(MItem item)
        {
            return MItem.Create(new[]
            {
                item
            }, Functions.Th, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// No sign handling is done for coth; the argument is wrapped as it is.
        /// </summary>
        private static MItem Coth(MItem item)
        {
            return MItem.Create(new[]
            {
                item
            }, Functions.Cth, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Secant is even, so the argument's sign is dropped.
        /// </summary>
        private static MItem Sec(MItem item)
        {
            return MItem.Create(new[]
            {
                item.GetItemWithOptions(true, false)
            }, Functions.Sec, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Cosecant is odd, so the sign is moved outside the node.
        /// </summary>
        private static MItem Cosec(MItem item)
        {
            if (item.Negative)
                return -MItem.Create(new[]
                {
                    item.GetItemWithOptions(true, false)
                }, Functions.Cosec, TermType.Function, TermOrigin.Entered, false, false);
            return MItem.Create(new[]
            {
                item
            }, Functions.Cosec, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Hyperbolic sine is odd, so the sign is moved outside the node.
        /// </summary>
        private static MItem Sinh(MItem item)
        {
            if (item.Negative)
                return -MItem.Create(new[]
                {
                    item.GetItemWithOptions(true, false)
                }, Functions.Sh, TermType.Function, TermOrigin.Entered, false, false);
            return MItem.Create(new[]
            {
                item
            }, Functions.Sh, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Hyperbolic cosine is even, so the argument's sign is dropped.
        /// </summary>
        private static MItem Cosh(MItem item)
        {
            return MItem.Create(new[]
            {
                item.GetItemWithOptions(true, false)
            }, Functions.Ch, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Hyperbolic secant is even, so the argument's sign is dropped.
        /// </summary>
        private static MItem Sech(MItem item)
        {
            return MItem.Create(new[]
            {
                item.GetItemWithOptions(true, false)
            }, Functions.Sech, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Hyperbolic cosecant is odd, so the sign is moved outside the node.
        /// </summary>
        private static MItem Cosech(MItem item)
        {
            if (item.Negative)
                return -MItem.Create(new[]
                {
                    item.GetItemWithOptions(true, false)
                }, Functions.CosecH, TermType.Function, TermOrigin.Entered, false, false);
            return MItem.Create(new[]
            {
                item
            }, Functions.CosecH, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// arcsin is odd: arcsin(−x) becomes an arcsin node of x marked negative.
        /// </summary>
        private static MItem ArcSin(MItem item)
        {
            if (item.Negative)
                return MItem.Create(new[]
                {
                    item.GetItemWithOptions(true, false)
                }, Functions.Arcsin, TermType.Function, TermOrigin.Entered, true, false);
            return MItem.Create(new[]
            {
                item
            }, Functions.Arcsin, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// A negative argument uses arccos(−x) = π/2 + arcsin(x). For x = 1/2 that is π/2 + π/6 =
        /// 2π/3, the same as arccos(−1/2).
        /// </summary>
        private static MItem ArcCos(MItem item)
        {
            if (item.Negative)
                return Pi / 2.0 + MItem.Create(new[]
                {
                    item.GetItemWithOptions(true, false)
                }, Functions.Arcsin, TermType.Function, TermOrigin.Entered, false, false);
            return MItem.Create(new[]
            {
                item
            }, Functions.Arccos, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// No sign handling is done for arcsec; SimplifyArcSec applies π − value for negative
        /// arguments when it folds one.
        /// </summary>
        private static MItem ArcSec(MItem item)
        {
            return MItem.Create(new[]
            {
                item
            }, Functions.Arcsec, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// No sign handling is done for arccosec; SimplifyArcCosec copies the sign when it folds a
        /// value.
        /// </summary>
        private static MItem ArcCosec(MItem item)
        {
            return MItem.Create(new[]
            {
                item
            }, Functions.Arccosec, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// arctan is odd: the sign goes onto the new node through its Negative argument.
        /// </summary>
        private static MItem ArcTg(MItem item)
        {
            if (item.Negative)
                return MItem.Create(new[]
                {
                    item.GetItemWithOptions(true, false)
                }, Functions.Arctg, TermType.Function, TermOrigin.Entered, true, false);
            return MItem.Create(new[]
            {
                item
            }, Functions.Arctg, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// A negative argument uses arccot(−x) = π − arccot(x).
        /// </summary>
        private static MItem ArcCtg(MItem item)
        {
            if (item.Negative)
                return Pi - MItem.Create(new[]
                {
                    item.GetItemWithOptions(true, false)
                }, Functions.Arcctg, TermType.Function, TermOrigin.Entered, false, false);
            return MItem.Create(new[]
            {
                item
            }, Functions.Arcctg, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Picks one element from a column vector using a 1-based index. The first argument must be
        /// an MMatrix with exactly one column, and the index must be a whole number from 1 to Rows.
        /// For a 3×1 vector, index 2 reads m[1, 0]. Anything symbolic leaves an el node.
        /// </summary>
        private static MItem El(MItem item0, MItem item1)
        {
            MMatrix m;
            if (item0 is MMatrix && item1.IsDouble())
            {
                double indVal = item1.ToDouble();
                // A fractional index such as 2.5 is rejected here rather than truncated.
                if (indVal != (int)indVal)
                    throw new GeneralException(Errors.InvalidRowColumnMatrixIndex);
                int index = (int) indVal;
                m = (MMatrix) item0;
                // The column check belongs here: a matrix with more than one column needs the
                // three-argument overload.
                if (index < 1 || index > m.Rows || m.Cols != 1)
                    throw new GeneralException(Errors.InvalidRowColumnMatrixIndex);
                var mItem = m[index - 1, 0];
                // A negative matrix carries its sign to the element. The flag is set on the object
                // the indexer returns.
                mItem.Negative = item0.Negative ? !mItem.Negative : mItem.Negative;
                return mItem;
            }
            return MItem.Create(new[]
            {
                item0,
                item1
            }, Functions.El, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Two-index form: the 1-based row and column must both be whole numbers inside the matrix,
        /// and the sign of a negative matrix is moved onto the element as in the vector overload.
        /// </summary>
        private static MItem El(MItem item0, MItem item1, MItem item2)
        {
            MMatrix m;
            if (item0 is MMatrix && item1.IsDouble() && item2.IsDouble())
            {
                double indRow = item1.ToDouble();
                double indCol = item2.ToDouble();
                if (indRow != (int)indRow || indCol != (int)indCol)
                    throw new GeneralException(Errors.InvalidRowColumnMatrixIndex);
                int index1 = (int) indRow;
                int index2 = (int) indCol;
                m = (MMatrix) item0;
                // Both lower and upper bounds are checked for each index before the zero-based
                // access below.
                if (index1 < 1 || index2 < 1 || index1 > m.Rows || index2 > m.Cols)
                    throw new GeneralException(Errors.InvalidRowColumnMatrixIndex);
                var mItem = m[index1 - 1, index2 - 1];
                mItem.Negative = item0.Negative ? !mItem.Negative : mItem.Negative;
                return mItem;
            }
            return MItem.Create(new[]
            {
                item0,
                item1,
                item2
            }, Functions.El, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// For an MMatrix the row count converts implicitly to an MItem; any other argument becomes
        /// a rows node.
        /// </summary>
        private static MItem Rows(MItem item)
        {
            if (item is MMatrix)
                return ((MMatrix) item).Rows;
            return MItem.Create(new[]
            {
                item
            }, Functions.Rows, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// This works like Rows, but uses a type pattern and returns the column count.
        /// </summary>
        private static MItem Cols(MItem item)
        {
            if (item is MMatrix matrix)
                return matrix.Cols;
            return MItem.Create(new[]
            {
                item
            }, Functions.Cols, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Copies one 1-based row into a new 1×Cols matrix. A fractional index throws a plain
        /// Exception that the bare catch swallows, so the call falls through to an unevaluated row
        /// node. An out-of-range index raises GeneralException, which is rethrown.
        /// </summary>
        private static MItem Row(MItem item, MItem value)
        {
            MMatrix m;
            MMatrix res;
            if (item is MMatrix && value.IsDouble())
            {
                try
                {
                    double indVal = value.ToDouble();
                    if (indVal != (int)indVal)
                        throw new Exception();
                    int index = (int)indVal;
                    m = (MMatrix)item;
                    // Range errors use InvalidValue here, unlike El, which reports
                    // InvalidRowColumnMatrixIndex.
                    if (m.Rows < index || index < 1)
                        throw new GeneralException(Errors.InvalidValue);
                    res = new MMatrix(false, false, 1, m.Cols);
                    int iLoopTo = m.Cols;
                    for (int i = 0; i < iLoopTo; i += 1)
                    {
                        res[0, i] = m[index - 1, i];
                    }
                    return res;
                }
                catch (GeneralException)
                {
                    // GeneralException must be rethrown before the bare catch below, or range
                    // errors would silently turn into unevaluated nodes.
                    throw;
                }
                catch
                {
                }
            }
            // Also reached for symbolic arguments and fractional indices; both arguments are kept
            // unchanged.
            return MItem.Create(new[]
            {
                item,
                value
            }, Functions.Row, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Column version of Row: it copies column index−1 into a new Rows×1 matrix, with the same
        /// handling of fractional and out-of-range indices.
        /// </summary>
        private static MItem Col(MItem item, MItem value)
        {
            MMatrix m;
            MMatrix res;
            if (item is MMatrix && value.IsDouble())
            {
                try
                {
                    double indVal = value.ToDouble();
                    if (indVal != (int) indVal)
                        throw new Exception();
                    int index = (int) indVal;
                    m = (MMatrix) item;
                    if (m.Cols < index || index < 1)
                        throw new GeneralException(Errors.InvalidValue);
                    res = new MMatrix(false, false, m.Rows, 1);
                    int iLoopTo = m.Rows;
                    for (int i = 0; i < iLoopTo; i += 1)
                        res[i, 0] = m[i, index - 1];
                    return res;
                }
                catch (GeneralException)
                {
                    throw;
                }
                catch
                {
                }
            }
            return MItem.Create(new[]
            {
                item,
                value
            }, Functions.Col, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// The element count is Items.Length minus the two trailing entries that hold the row and
        /// column counts, the layout built by Matrix and Identity. For a 2×3 matrix that is 8 − 2 =
        /// 6.
        /// </summary>
        private static MItem Length(MItem item)
        {
            if (item is MMatrix matrix)
                return (matrix.Items.Length - 2);
            return MItem.Create(new[]
            {
                item
            }, Functions.Length, TermType.Function, TermOrigin.Entered, false, false);
        }

        private static MItem Matrix(MItem item1, MItem item2)
        {
            double indVal1;
            double indVal2;
            int rows = 0;
            int cols = 0;
            MItem[] items;
            try
            {
                indVal1 = item1.ToDouble();
                indVal2 = item2.ToDouble();
                if (indVal1 < 1.0 || indVal2 < 1.0 || indVal1 != (int)indVal1 || indVal2 != (int)indVal2)
                    throw new Exception();
                rows = (int)indVal1;
                cols = (int)indVal2;
            }
            catch (InterruptCalculationException)
            {
                // InterruptCalculationException is rethrown explicitly so the bare catch below
                // cannot swallow a request to stop the calculation.
                throw;
            }
            catch
            {
                return MItem.Create(new[]
                {
                    item1,
                    item2
                }, Functions.Matrix, TermType.Function, TermOrigin.Entered, false, false);
            }
            // Elements are stored row-major at j + i·cols, followed by the row count and the
            // column count. A 2×3 matrix fills indices 0 to 5 with zeros and stores 2 at index 6
            // and 3 at index 7.
            items = new MItem[rows * cols + 2];
            for (int i = 0; i < rows; i += 1)
            {
                for (int j = 0; j < cols; j += 1)
                    items[j + i * cols] = Constants.ZeroCopy;
            }
            // These trailing counts are what the Mat case in SimplifyFunction and Length rely on.
            items[rows * cols] = rows;
            items[rows * cols + 1] = cols;
            return MItem.Create(items, Functions.Mat, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Builds an n×n identity matrix as a mat node, using the same row-major layout and
        /// trailing counts as Matrix; the argument is validated the same way.
        /// </summary>
        private static MItem Identity(MItem item)
        {
            double indVal;
            int n = 0;
            MItem[] items;
            try
            {
                indVal = item.ToDouble();
                if (indVal < 1.0 || indVal != (int)indVal)
                    throw new Exception();
                n = (int)indVal;
            }
            catch (InterruptCalculationException)
            {
                throw;
            }
            catch
            {
                return MItem.Create(new[]
                {
                    item
                }, Functions.Identity, TermType.Function, TermOrigin.Entered, false, false);
            }
            items = new MItem[n * n + 2];
            for (int i = 0; i < n; i += 1)
            {
                for (int j = 0; j < n; j += 1)
                {
                    // Diagonal cells get Constants.OneCopy and all others Constants.ZeroCopy.
                    if (i == j)
                        items[j + i * n] = Constants.OneCopy;
                    else
                        items[j + i * n] = Constants.ZeroCopy;
                }
            }
            items[n * n] = n;
            items[n * n + 1] = n;
            return MItem.Create(items, Functions.Mat, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Builds a square matrix with a column vector on its diagonal, so [a; b] becomes [[a, 0],
        /// [0, b]]. Anything other than an MMatrix with one column throws InvalidVector rather than
        /// producing an unevaluated node.
        /// </summary>
        private static MItem Diag(MItem item)
        {
            if (!(item is MMatrix) || ((MMatrix)item).Cols != 1)
                throw new GeneralException(Errors.InvalidVector);
            int n = ((MMatrix)item).Rows;
            MItem[] items = new MItem[n * n + 2];
            for (int i = 0; i < n; i += 1)
            {
                for (int j = 0; j < n; j += 1)
                {
                    if (i == j)
                    {
                        // The vector's own element objects are placed on the diagonal. A negative
                        // vector flips each element's sign flag in place.
                        items[j + i * n] = item.Items[i];
                        if (item.Negative)
                            items[j + i * n].Negative = !items[j + i * n].Negative;
                    }
                    else
                    {
                        items[j + i * n] = Constants.ZeroCopy;
                    }
                }
            }
            items[n * n] = n;
            items[n * n + 1] = n;
            return MItem.Create(items, Functions.Mat, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Turns a scalar into a matrix so it can be joined with other matrices by Stack or
        /// Augment. nCount is the size along the shared dimension. n == 0 builds an nCount×1
        /// column, and any other n builds a 1×nCount row, with every cell made by
        /// MItem.Create(item). Arguments with symbolic entries are refused.
        /// </summary>
        private static bool NormalizeItem(MItem item, int n, int nCount, out MMatrix matrix)
        {
            if (item.ContainsSymbolicEntries())
            {
                matrix = null;
                return false;
            }

            // With a shared size of 1, the orientation does not matter, so a 1×1 matrix is built.
            if (nCount == 1)
            {
                matrix = new MMatrix(false, false, 1, 1)
                {
                    [0] = item
                };
            }
            else
            {
                // Augment passes n = 0 because it joins side by side and needs a column; Stack
                // passes n = 1 and gets a row.
                if (n == 0)
                {
                    matrix = new MMatrix(false, false, nCount, 1);
                    for (int i = 0; i < nCount; i++)
                        matrix[i, 0] = MItem.Create(item);
                }
                else
                {
                    matrix = new MMatrix(false, false, 1, nCount);
                    for (int i = 0; i < nCount; i++)
                        matrix[0, i] = MItem.Create(item);
                }
            }
            return true;
        }

        /// <summary>
        /// Validates the pieces for Stack or Augment and converts them to matrices. m is the
        /// dimension that is added up and n is the dimension that must match, both as GetLength
        /// indices. On success res holds one matrix per argument and count is the total size along
        /// m. Stack of a 2×3 and a 1×3 gives count 3, while a 2×3 with a 2×2 fails on the shared
        /// dimension.
        /// </summary>
        private static bool Compose(MItem[] value, int m, int n, out MMatrix[] res, out int count)
        {
            // When the first argument is not a matrix, its shared size is taken from the first
            // matrix found later in the list; if no matrix is found it stays 1.
            MItem item = value[0];
            int cElem = 1;
            int size = 1;
            MMatrix res1 = item as MMatrix;
            if (res1 == null)
            {
                for (int i = 1; i < value.Length; i++)
                {
                    MMatrix tItem = value[i] as MMatrix;
                    if (tItem != null)
                    {
                        cElem = tItem.GetLength(n);
                        break;
                    }
                }

                // A scalar with symbolic entries stops the whole operation; the caller then
                // returns an unevaluated node.
                if (!NormalizeItem(item, n, cElem, out res1))
                {
                    res = null;
                    count = -1;
                    return false;
                }
            }
            else
            {
                // size starts at 1 for a scalar first argument because NormalizeItem builds it one
                // row or column thick along m.
                size = res1.GetLength(m);
                cElem = res1.GetLength(n);
            }
            res = new MMatrix[value.Length];
            res[0] = res1;
            for (int i = 1; i < res.Length; i++)
            {
                // Later scalars are normalized to the shared size cElem, so stacking 5 under a 2×2
                // adds the row [5 5].
                res[i] = value[i] as MMatrix;
                if (res[i] == null)
                {
                    if (!NormalizeItem(value[i], n, cElem, out MMatrix tMat))
                    {
                        count = -1;
                        return false;
                    }

                    res[i] = tMat;
                }

                // Every piece must have the same length along the shared dimension, or the join
                // fails with count −1.
                if (cElem != res[i].GetLength(n))
                {
                    count = -1;
                    return false;
                }

                size += res[i].GetLength(m);
            }

            count = size;
            return true;
        }

        private static MItem Stack(MItem[] items)
        {
            // Appends the pieces' rows one after another into a new n×Cols matrix. When Compose
            // refuses the inputs, a stack node with the original arguments is kept.
            if (!Compose(items, 0, 1, out MMatrix[] value, out int n))
                return MItem.Create(items, Functions.Stack, TermType.Function, TermOrigin.Entered, false, false);

            MMatrix res = new MMatrix(false, false, n, value[0].GetLength(1));

            // n1 is the output row counter, advancing once per copied source row across all
            // pieces.
            for (int i = 0, n1 = 0; i < value.Length; i++)
            {
                for (int ii = 0; ii < value[i].Rows; ii++)
                {
                    for (int j = 0; j < value[i].Cols; j++)
                    {
                        res[n1, j] = value[i][ii, j];
                        // A negative piece passes its sign to each copied cell, since the block's
                        // own flag is lost in the new matrix.
                        if (value[i].Negative)
                            res[n1, j].Negative = !res[n1, j].Negative;
                    }
                    n1++;
                }
            }
            return res;
        }

        private static MItem Augment(MItem[] items)
        {
            // Joins the pieces side by side: rows must match, and the column counts add up to n.
            if (!Compose(items, 1, 0, out MMatrix[] value, out int n))
                return MItem.Create(items, Functions.Augment, TermType.Function, TermOrigin.Entered, false, false);

            MMatrix res = new MMatrix(false, false, value[0].GetLength(0), n);

            // n1 counts output columns; each source column is copied row by row, with the same
            // sign transfer as Stack.
            for (int i = 0, n1 = 0; i < value.Length; i++)
            {
                for (int j = 0; j < value[i].Cols; j++)
                {
                    for (int ii = 0; ii < value[i].Rows; ii++)
                    {
                        res[ii, n1] = value[i][ii, j];
                        if (value[i].Negative)
                            res[ii, n1].Negative = !res[ii, n1].Negative;
                    }
                    n1++;
                }
            }
            return res;
        }

        /// <summary>
        /// Extracts the inclusive 1-based block from rows startR to endR and columns startC to
        /// endC. The bounds are cast to int, so 2.9 is read as 2. Rows 2 to 3 and columns 1 to 2 of
        /// a 4×4 matrix give a 2×2 result. Bounds outside the matrix, or a start after its end,
        /// throw InvalidValue.
        /// </summary>
        private static MItem Submatrix(MItem item, MItem startR, MItem endR, MItem startC, MItem endC)
        {
            if (item is MMatrix && startR.IsDouble() && endR.IsDouble() && startC.IsDouble() && endC.IsDouble())
            {
                int indStartR = (int)startR.ToDouble() - 1;
                int indEndR = (int)endR.ToDouble() - 1;
                int indStartC = (int)startC.ToDouble() - 1;
                int indEndC = (int)endC.ToDouble() - 1;
                MMatrix m = (MMatrix)item;
                if (m.Rows <= indStartR || indStartR < 0 || m.Cols <= indStartC || indStartC < 0 ||
                    m.Rows <= indEndR || indEndR < 0 || m.Cols <= indEndC || indEndC < 0 ||
                    indStartR > indEndR || indStartC > indEndC)
                    throw new GeneralException(Errors.InvalidValue);

                MMatrix res = new MMatrix(false, false, indEndR - indStartR + 1, indEndC - indStartC + 1);
                // i and j walk the source matrix while i1 and j1 walk the result; the loops are
                // bounded by the result's size.
                for (int i = indStartR, i1 = 0; i1 < res.Rows; i++, i1++)
                {
                    for (int j = indStartC, j1 = 0; j1 < res.Cols; j++, j1++)
                    {
                        res[i1, j1] = m[i, j];
                        if (m.Negative)
                            res[i1, j1].Negative = !res[i1, j1].Negative;
                    }
                }
                return res;
            }
            return MItem.Create(new[]
            {
                item,
                startR,
                endR,
                startC,
                endC
            }, Functions.Submatrix, TermType.Function, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Splits an expression into numerator and denominator and returns them as a 2×1 mat node
        /// [num; den]. An empty list becomes 1, one factor is used as it is, and several factors
        /// become a product node. The expression's sign goes onto the numerator, so −(a·b)/c gives
        /// [−(a·b); c].
        /// </summary>
        private static MItem Numden(MItem item)
        {
            List<MItem> num = item.GetNumeratorList();
            List<MItem> denum = item.GetDenominatorList();

            MItem mNum;
            if (num.Count == 0)
                mNum = 1d;
            else if (num.Count == 1)
                mNum = num[0];
            else
                mNum = new MItem(num.ToArray(), Operators.Multiplication, TermType.Operator, TermOrigin.Entered, false, false, true);

            MItem mDenum;
            if (denum.Count == 0)
                mDenum = 1d;
            else if (denum.Count == 1)
                mDenum = denum[0];
            else
                mDenum = new MItem(denum.ToArray(), Operators.Multiplication, TermType.Operator, TermOrigin.Entered, false, false, true);

            if (item.Negative)
                mNum.Negative = !mNum.Negative;
            // The trailing 2 and 1 are the row and column counts in the mat layout, so the pair
            // forms a column.
            return MItem.Create(new MItem[] { mNum, mDenum, 2d, 1d }, Functions.Mat, TermType.Function,
                TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Ordering test for the sort in sums; true means item1 should come after item2. Between
        /// two operands, only a system-origin operand moves behind a non-system one. Otherwise
        /// items are ordered by the numeric value of their TermType.
        /// </summary>
        private static bool IsMoreOperand(MItem item1, MItem item2)
        {
            if (item1.Type == item2.Type && item1.Type == TermType.Operand)
            {
                if (item1.Origin == TermOrigin.System && item2.Origin != TermOrigin.System)
                    return true;

                // All other pairs of operands keep their order, so the bubble sort leaves them as
                // they were.
                return false;
            }
            else
                return item1.Type > item2.Type;
        }

        // more operads in multiplication
        private static bool IsMoreOperandMultiplication(MItem item1, MItem item2)
        {
            // Two factors that both contain variables are never swapped, so their written order is
            // kept. Mat function nodes are also never moved past anything.
            if (item1.ContainsVariable() && item2.ContainsVariable())
                return false;
            if (item1.Type == item2.Type && item1.Type == TermType.Operand)
            {
                if (item1.Origin == TermOrigin.System && item2.Origin != TermOrigin.System)
                    return true;

                return false;
            }
            else if (item1.Type == TermType.Function && item1.Text == Functions.Mat || item2.Type == TermType.Function && item2.Text == Functions.Mat)
                return false;
            else
                return item1.Type > item2.Type;
        }

        /// <summary>
        /// In-place bubble sort that swaps only on a strict IsMoreOperand result, so equal items
        /// keep their relative order.
        /// </summary>
        private static void SortOperand(MItem[] items)
        {
            for (int i = items.Length - 1; i > 0; i--)
            {
                for (int j = 0; j < i; j++)
                {
                    // Each pass moves the largest remaining item to position i.
                    if (IsMoreOperand(items[j], items[j + 1]))
                    {
                        MItem t = items[j + 1];
                        items[j + 1] = items[j];
                        items[j] = t;
                    }
                }
            }
        }

        /// <summary>
        /// Array version of the multiplication sort, used on the final product's Items.
        /// </summary>
        private static void SortOperandMultiplication(MItem[] items)
        {
            for (int i = items.Length - 1; i > 0; i--)
            {
                for (int j = 0; j < i; j++)
                {
                    if (IsMoreOperandMultiplication(items[j], items[j + 1]))
                    {
                        MItem t = items[j + 1];
                        items[j + 1] = items[j];
                        items[j] = t;
                    }
                }
            }
        }

        /// <summary>
        /// List version of the multiplication sort, used on the flattened factor list before
        /// merging.
        /// </summary>
        private static void SortOperandMultiplication(List<MItem> items)
        {
            for (int i = items.Count - 1; i > 0; i--)
            {
                for (int j = 0; j < i; j++)
                {
                    if (IsMoreOperandMultiplication(items[j], items[j + 1]))
                    {
                        MItem t = items[j + 1];
                        items[j + 1] = items[j];
                        items[j] = t;
                    }
                }
            }
        }

        /// <summary>
        /// Adds two simplified terms, recognizing a few identities when both have the same sign:
        /// sin²u + cos²u = 1, arcsin u + arccos u = π/2 and arctan u + arccot u = π/2. When both
        /// terms are negative, the results are −1 and −π/2. Otherwise it returns item1 + item2, and
        /// the caller checks whether the result is still a plus node.
        /// </summary>
        private static MItem SumOfTwoItems(MItem item1, MItem item2)
        {
            if (item1.Negative == item2.Negative)
            {
                // Both terms must be squares, with exponent text "2", of a one-argument function.
                if (item1.Text == Operators.Power &&
                    item2.Text == Operators.Power &&
                    item1.Items.Length == 2 &&
                    item2.Items.Length == 2 &&
                    item1.Items[1].Text == "2" &&
                    item2.Items[1].Text == "2" &&
                    item1.Items[0].Items.Length == 1 &&
                    item2.Items[0].Items.Length == 1)
                {
                    if (item1.Items[0].Text == Functions.Sin && item2.Items[0].Text == Functions.Cos ||
                        item1.Items[0].Text == Functions.Cos && item2.Items[0].Text == Functions.Sin)
                    {
                        // The inner arguments must be equal according to MathEqual for the
                        // identity to apply.
                        if (item1.Items[0].Items[0].MathEqual(item2.Items[0].Items[0]))
                            return item1.Negative ? -1 : 1;
                    }
                }

                if (item1.Items.Length == 1 &&
                    item2.Items.Length == 1)
                {
                    if (item1.Text == Functions.Arcsin && item2.Text == Functions.Arccos ||
                        item1.Text == Functions.Arccos && item2.Text == Functions.Arcsin ||
                        item1.Text == Functions.Arctg && item2.Text == Functions.Arcctg ||
                        item1.Text == Functions.Arcctg && item2.Text == Functions.Arctg)
                    {
                        // The identities need equal arguments: arcsin x + arccos y stays a sum
                        // when x and y differ.
                        if (item1.Items[0].MathEqual(item2.Items[0]))
                        {
                            if (!item1.Negative)
                                return Pi / 2.0;
                            else
                                return -Pi / 2.0;
                        }
                    }
                }
            }

            // Fallback: the MItem addition operator decides whether the two terms combine.
            return item1 + item2;
        }

        /// <summary>
        /// Simplifies an n-ary sum by sorting the terms, simplifying each one, and then merging
        /// terms greedily in pairs. For each term left, every later term is tried with
        /// SumOfTwoItems. A result that is not a plus node counts as a merge, so the later term is
        /// removed and the merged value is carried on. For [x, 2, 3], 2 + 3 merges into 5 and the
        /// sum becomes x + 5.
        /// </summary>
        private static MItem SimplifyForOperatorPlus(MItem item)
        {
            // The sort happens before simplification, so it orders the terms by their types as
            // entered.
            SortOperand(item.Items);
            MItem sum = null;
            for (int i = 0; i < item.Items.Length; i++)
                item.Items[i] = Simplify(item.Items[i]);

            // The loop bound is read again on every pass, so removals made by the inner loop
            // shorten the outer loop too.
            for (int i = 0; i < item.Items.Length; i++)
            {
                MItem itm = item.Items[i];
                int j = i + 1;
                while (j < item.Items.Length)
                {
                    MItem temp = SumOfTwoItems(itm, item.Items[j]);
                    if (temp.Text != Operators.Plus)
                    {
                        itm = temp;
                        // ItemsRemoveAt returns a new array, which replaces item.Items; j is not
                        // advanced because the next term has moved into slot j.
                        item.Items = MItem.ItemsRemoveAt(item.Items, j);
                    }
                    else
                        j += 1;
                }
                // Terms that did not merge are joined with += in order. A node with no children
                // would leave sum as null.
                if (sum is null)
                    sum = itm;
                else
                    sum += itm;
            }

            return sum;
        }

        // simplify multiplication '*'
        private static MItem SimplifyForOperatorMultiplication(MItem item)
        {
            // Simplifies a product by flattening nested products, sorting the factors, and then
            // merging factors in pairs with the MItem multiplication operator in the same greedy
            // way as the sum.
            List<MItem> list = new List<MItem>();

            for (int i = 0; i < item.Items.Length; i++)
            {
                MItem tItem = Simplify(item.Items[i]);

                // When a nested product is flattened, its sign moves onto its first factor and its
                // inverse flag toggles every factor. So −(a·b) marked inverse becomes (−a)⁻¹·b⁻¹,
                // which is still −1/(ab).
                if (tItem.Text == Operators.Multiplication)
                {
                    tItem.Items[0].Negative = tItem.Negative ? !tItem.Items[0].Negative : tItem.Items[0].Negative;
                    for (int j = 0; j < tItem.Items.Length; j++)
                    {
                        tItem.Items[j].Inverse = tItem.Inverse ? !tItem.Items[j].Inverse : tItem.Items[j].Inverse;
                        list.Add(tItem.Items[j]);
                    }
                }
                else
                    list.Add(tItem);
            }

            // Sorting before merging puts factors that can combine next to each other in most
            // cases; factors with variables keep their order.
            SortOperandMultiplication(list);

            MItem mult = null;
            for (int i = 0; i < list.Count; i++)
            {
                MItem itm = list[i];
                int j = i + 1;
                while (j < list.Count)
                {
                    MItem temp = itm * list[j];
                    // A result that is not a product node means the two factors combined, so
                    // factor j is dropped from the list and the loop re-tests the same index.
                    if (temp.Text != Operators.Multiplication)
                    {
                        itm = temp;
                        list.RemoveAt(j);
                    }
                    else
                        j += 1;
                }
                if (mult is null)
                    mult = itm;
                else
                    mult *= itm;
            }

            // The final product is sorted again, because merging and chaining with *= can change
            // the factor order.
            if (mult.Text == Operators.Multiplication)
                SortOperandMultiplication(mult.Items);

            return mult;
        }

        /// <summary>
        /// Evaluates n! for a numeric argument as a double product from 2 to n. The cast to long
        /// truncates, so 3.7 is read as 3 and gives 6. 0! and 1! give 1, and above 170 the product
        /// overflows to infinity. A negative number throws. A non-numeric argument throws unless it
        /// contains a variable, in which case a factorial node is kept.
        /// </summary>
        private static MItem SimplifyFactorial(MItem item)
        {
            MItem s = Simplify(item.Items[0]);
            if (s.IsDouble())
            {
                double factorial = 1.0;
                // Truncation to long happens before the negative check, so −0.5 becomes 0 and
                // returns 1.
                double n = (long)s.ToDouble();
                if (n < 0.0)
                    throw new GeneralException(Errors.InvalidFactorialArgument);
                for (int i = 2; i <= n; i++)
                    factorial *= i;
                return new MItem(MathMethods.LongNumberSystem(factorial));
            }
            else
            {
                // A symbolic argument without any variable cannot become a number later, so it is
                // reported as invalid.
                if (!s.ContainsVariable())
                    throw new GeneralException(Errors.InvalidFactorialArgument);
                return new MItem(new[]
                {
                    s
                }, Operators.Factorial, TermType.Operator, TermOrigin.Calculated, false, false);
            }
        }

        /// <summary>
        /// Simplifies an operator node by dispatching on its text. Sums, products, powers and
        /// factorials are rebuilt from simplified children. Dot needs two matrices. Comparisons
        /// fold to Constants.OneCopy or Constants.ZeroCopy when both sides are numbers, or for ≡
        /// and ≠ when both are quoted strings. Any other operator just has its children simplified.
        /// </summary>
        private static MItem SimplifyOperator(MItem item)
        {
            MItem temp;
            switch (item.Text)
            {
                // operator +
                case Operators.Plus:
                    {
                        temp = SimplifyForOperatorPlus(item);
                        break;
                    }

                // operator *
                case Operators.Multiplication:
                    {
                        temp = SimplifyForOperatorMultiplication(item);
                        break;
                    }

                // operator ^
                case Operators.Power:
                    {
                        // The ^ operator combines the simplified base and exponent. If that
                        // produces something other than a power node, such as a number or a
                        // product, the result is simplified again so the rules for its new shape
                        // apply.
                        temp = Simplify(item.Items[0]) ^ Simplify(item.Items[1]);
                        if (temp.Type != TermType.Operator || temp.Text != Operators.Power)
                            temp = Simplify(temp);

                        break;
                    }

                // operator !
                case Operators.Factorial:
                    {
                        temp = SimplifyFactorial(item);
                        break;
                    }

                // operator †
                case Operators.Dot:
                    {
                        MItem value1 = Simplify(item.Items[0]);
                        MItem value2 = Simplify(item.Items[1]);
                        // Dot products are defined only between two matrices, and any other pair
                        // throws InvalidScalarVectorOrMatrix.
                        if (value1 is MMatrix && value2 is MMatrix)
                        {
                            temp = ((MMatrix)value1).VMultiplication((MMatrix)value2);
                        }
                        else
                        {
                            throw new GeneralException(Errors.InvalidScalarVectorOrMatrix);
                        }

                        break;
                    }
                // operator ≡
                case Operators.Equivalence:
                    {
                        // The comparison cases write their simplified children back into
                        // item.Items, so the returned node keeps them when no folding is possible.
                        item.Items[0] = Simplify(item.Items[0]);
                        item.Items[1] = Simplify(item.Items[1]);
                        // Numbers are compared with MItem equality, and quoted string operands
                        // with ordinal string equality on their full text, quotes included.
                        if (item.Items[0].IsDouble() && item.Items[1].IsDouble()) // boolean with numbers
                        {
                            if (item.Items[0] == item.Items[1])
                                temp = Constants.OneCopy;
                            else
                                temp = Constants.ZeroCopy;
                        }
                        else if (item.Items[0].Type == TermType.Operand && item.Items[1].Type == TermType.Operand &&
                            item.Items[0].Text.StartsWith("\"") && item.Items[0].Text.EndsWith("\"") &&
                            item.Items[1].Text.StartsWith("\"") && item.Items[1].Text.EndsWith("\"")) // strings
                        {
                            // String comparison uses the quoted text, so two strings that differ
                            // only in case compare as different.
                            if (item.Items[0].Text == item.Items[1].Text)
                                temp = Constants.OneCopy;
                            else
                                temp = Constants.ZeroCopy;
                        }
                        else
                            return item;

                        break;
                    }

                // operator ≠
                case Operators.Notequal:
                    {
                        // Not-equal has the same structure as ≡ with the results swapped.
                        item.Items[0] = Simplify(item.Items[0]);
                        item.Items[1] = Simplify(item.Items[1]);
                        if (item.Items[0].IsDouble() && item.Items[1].IsDouble()) // boolean with numbers
                        {
                            if (item.Items[0] == item.Items[1])
                                temp = Constants.ZeroCopy;
                            else
                                temp = Constants.OneCopy;
                        }
                        else if (item.Items[0].Type == TermType.Operand && item.Items[1].Type == TermType.Operand &&
                            item.Items[0].Text.StartsWith("\"") && item.Items[0].Text.EndsWith("\"") &&
                            item.Items[1].Text.StartsWith("\"") && item.Items[1].Text.EndsWith("\"")) // strings
                        {
                            if (item.Items[0].Text == item.Items[1].Text)
                                temp = Constants.ZeroCopy;
                            else
                                temp = Constants.OneCopy;
                        }
                        else
                            return item;
                        break;
                    }

                // operator ≤
                case Operators.Lessequal:
                    {
                        item.Items[0] = Simplify(item.Items[0]);
                        item.Items[1] = Simplify(item.Items[1]);
                        if (item.Items[0].IsDouble() && item.Items[1].IsDouble())
                        {
                            // Less-or-equal folds to 1 when the left value does not exceed the
                            // right, and to 0 otherwise.
                            if (item.Items[0].ToDouble() <= item.Items[1].ToDouble())
                                temp = Constants.OneCopy;
                            else
                                temp = Constants.ZeroCopy;
                        }
                        else
                            return item;
                        break;
                    }

                // operator <
                case Operators.Less:
                    {
                        item.Items[0] = Simplify(item.Items[0]);
                        item.Items[1] = Simplify(item.Items[1]);
                        if (item.Items[0].IsDouble() && item.Items[1].IsDouble())
                        {
                            if (item.Items[0].ToDouble() < item.Items[1].ToDouble())
                                temp = Constants.OneCopy;
                            else
                                temp = Constants.ZeroCopy;
                        }
                        else
                            return item;
                        break;
                    }

                // operator ≥
                case Operators.Greaterequal:
                    {
                        item.Items[0] = Simplify(item.Items[0]);
                        item.Items[1] = Simplify(item.Items[1]);
                        if (item.Items[0].IsDouble() && item.Items[1].IsDouble())
                        {
                            if (item.Items[0].ToDouble() >= item.Items[1].ToDouble())
                                temp = Constants.OneCopy;
                            else
                                temp = Constants.ZeroCopy;
                        }
                        else
                            return item;
                        break;
                    }

                // operator >
                case Operators.Greater:
                    {
                        item.Items[0] = Simplify(item.Items[0]);
                        item.Items[1] = Simplify(item.Items[1]);
                        if (item.Items[0].IsDouble() && item.Items[1].IsDouble())
                        {
                            if (item.Items[0].ToDouble() > item.Items[1].ToDouble())
                                temp = Constants.OneCopy;
                            else
                                temp = Constants.ZeroCopy;
                        }
                        else
                            return item;
                        break;
                    }

                // Any other operator keeps its node, with each child simplified in place.
                default:
                    {
                        for (int i = 0; i < item.Items.Length; i += 1)
                            item.Items[i] = Simplify(item.Items[i]);
                        temp = item;
                        break;
                    }
            }

            // Handlers that build a result from the children alone lose the node's own flags, so
            // the inverse is applied first and then the sign, giving −(1/result).
            if (item.Inverse)
                temp = 1.0 / temp;
            if (item.Negative)
                temp = -temp;
            return temp;
        }

        // simplify function
        private static MItem SimplifyFunction(MItem item)
        {
            // Simplifies a function node: each branch matches a name and argument count,
            // simplifies the arguments, and either folds the call or rebuilds the node. The node's
            // inverse flag and sign are applied at the end.
            MItem temp;
            // Sec and Cosec are rewritten as 1/cos and 1/sin, so only the sine and cosine builders
            // are used for them.
            if (item.Text == Functions.Ln && item.Items.Length == 1) // Ln
                temp = Expression.Ln(Simplify(item.Items[0]));
            else if (item.Text == Functions.Lg && item.Items.Length == 1) // Lg
                temp = Expression.Lg(Simplify(item.Items[0]));
            else if (item.Text == Functions.Log && item.Items.Length == 2) // Log
                temp = Expression.Log(Simplify(item.Items[0]), Simplify(item.Items[1]));
            else if (item.Text == Functions.Abs && item.Items.Length == 1) // Abs
                temp = Expression.Abs(Simplify(item.Items[0]));
            else if (item.Text == Functions.Mod && item.Items.Length == 2) // Mod
                temp = Expression.Mod(Simplify(item.Items[0]), Simplify(item.Items[1]));
            else if (item.Text == Functions.Trunc && item.Items.Length == 1) // Trunc
                temp = Expression.Trunc(Simplify(item.Items[0]));
            else if (item.Text == Functions.Round && item.Items.Length == 2) // Round
                temp = Expression.Round(Simplify(item.Items[0]), Simplify(item.Items[1]));
            else if (item.Text == Functions.Sin && item.Items.Length == 1) // Sin
                temp = SimplifySin(Simplify(item.Items[0]));
            else if (item.Text == Functions.Cos && item.Items.Length == 1) // Cos
                temp = SimplifyCos(Simplify(item.Items[0]));
            else if (item.Text == Functions.Sec && item.Items.Length == 1) // Sec
                temp = 1.0 / Expression.Cos(Simplify(item.Items[0]));
            else if (item.Text == Functions.Cosec && item.Items.Length == 1) // Cosec
                temp = 1.0 / Expression.Sin(Simplify(item.Items[0]));
            else if (item.Text == Functions.Tg && item.Items.Length == 1) // Tg
                temp = SimplifyTg(Simplify(item.Items[0]));
            else if (item.Text == Functions.Ctg && item.Items.Length == 1) // Ctg
                temp = SimplifyCtg(Simplify(item.Items[0]));
            else if (item.Text == Functions.Arcsin && item.Items.Length == 1) // ArcSin
                temp = SimplifyArcSin(Simplify(item.Items[0]));
            else if (item.Text == Functions.Arccos && item.Items.Length == 1) // ArcCos
                temp = SimplifyArcCos(Simplify(item.Items[0]));
            else if (item.Text == Functions.Arcsec && item.Items.Length == 1) // ArcSec
                temp = SimplifyArcSec(Simplify(item.Items[0]));
            else if (item.Text == Functions.Arccosec && item.Items.Length == 1) // ArcCosec
                temp = SimplifyArcCosec(Simplify(item.Items[0]));
            else if (item.Text == Functions.Arctg && item.Items.Length == 1) // ArcTg
                temp = SimplifyArcTg(Simplify(item.Items[0]));
            else if (item.Text == Functions.Arcctg && item.Items.Length == 1) // ArcCtg
                temp = SimplifyArcCtg(Simplify(item.Items[0]));
            else if (item.Text == Functions.Numden && item.Items.Length == 1) // numden
                temp = Numden(Simplify(item.Items[0]));
            else if (item.Text == Functions.El && item.Items.Length == 2)
            {
                // When the first argument is already a matrix and the index is numeric, the
                // element is extracted first and then simplified, so only that one element is
                // simplified. Otherwise the first argument is simplified before El is called.
                MItem m2 = Simplify(item.Items[1]);
                if (item.Items[0] is MMatrix && m2.IsDouble())
                {
                    temp = Simplify(El(item.Items[0], m2));
                }
                else
                {
                    temp = El(Simplify(item.Items[0]), m2);
                }
            }
            else if (item.Text == Functions.El && item.Items.Length == 3)
            {
                MItem m2 = Simplify(item.Items[1]);
                MItem m3 = Simplify(item.Items[2]);
                if (item.Items[0] is MMatrix && m2.IsDouble() && m3.IsDouble())
                {
                    temp = Simplify(El(item.Items[0], m2, m3));
                }
                else
                {
                    temp = El(Simplify(item.Items[0]), m2, m3);
                }
            }
            else if (item.Text == Functions.Matrix && item.Items.Length == 2)
            {
                temp = Matrix(Simplify(item.Items[0]), Simplify(item.Items[1]));
            }
            else if (item.Text == Functions.Identity && item.Items.Length == 1)
            {
                temp = Identity(Simplify(item.Items[0]));
            }
            else if (item.Text == Functions.Diag && item.Items.Length == 1)
            {
                temp = Diag(Simplify(item.Items[0]));
            }
            else if (item.Text == Functions.Rows && item.Items.Length == 1)
            {
                // A matrix argument answers Rows directly without simplifying its elements; Cols
                // and Length use the same shortcut.
                if (item.Items[0] is MMatrix)
                {
                    temp = ((MMatrix)item.Items[0]).Rows;
                }
                else
                {
                    temp = Rows(Simplify(item.Items[0]));
                }
            }
            else if (item.Text == Functions.Cols && item.Items.Length == 1)
            {
                if (item.Items[0] is MMatrix matrix)
                {
                    temp = matrix.Cols;
                }
                else
                {
                    temp = Cols(Simplify(item.Items[0]));
                }
            }
            else if (item.Text == Functions.Row && item.Items.Length == 2)
            {
                temp = Row(Simplify(item.Items[0]), Simplify(item.Items[1]));
            }
            else if (item.Text == Functions.Col && item.Items.Length == 2)
            {
                temp = Col(Simplify(item.Items[0]), Simplify(item.Items[1]));
            }
            else if (item.Text == Functions.Length && item.Items.Length == 1)
            {
                if (item.Items[0] is MMatrix matrix)
                {
                    temp = (matrix.Items.Length - 2);
                }
                else
                {
                    temp = Length(Simplify(item.Items[0]));
                }
            }
            else if (item.Text == Functions.Invert && item.Items.Length == 1)
            {
                // Invert divides Constants.One by the simplified argument, so whether a matrix is
                // inverted depends on the MItem division operator.
                temp = Constants.One / Simplify(item.Items[0]);
            }
            else if (item.Text == Functions.Submatrix && item.Items.Length == 5)
            {
                temp = Submatrix(Simplify(item.Items[0]), Simplify(item.Items[1]), Simplify(item.Items[2]), Simplify(item.Items[3]), Simplify(item.Items[4]));
            }
            else if (item.Text == Functions.Stack)
            {
                // Each argument is simplified and written back into item.Items before Stack sees
                // the whole list; Augment does the same.
                for (int i = 0, iLoopTo = item.Items.Length; i < iLoopTo; i += 1)
                    item.Items[i] = Simplify(item.Items[i]);
                temp = Stack(item.Items);
            }
            else if (item.Text == Functions.Augment)
            {
                for (int i = 0, iLoopTo = item.Items.Length; i < iLoopTo; i += 1)
                    item.Items[i] = Simplify(item.Items[i]);
                temp = Augment(item.Items);
            }
            else if (item.Text == Functions.Det && item.Items.Length == 1)
            {
                // When the argument is not a matrix, a new det node is built around the simplified
                // argument. Its sign and inverse come back in the final step, as for rank, tr and
                // transpose.
                item.Items[0] = Simplify(item.Items[0]);
                if (item.Items[0] is MMatrix)
                    temp = ((MMatrix)item.Items[0]).Determinant();
                else
                {
                    temp = MItem.Create(new[]
                    {
                        item.Items[0]
                    }, item.Text, TermType.Function, TermOrigin.Entered, false, false);
                }
            }
            else if (item.Text == Functions.Rank && item.Items.Length == 1)
            {
                item.Items[0] = Simplify(item.Items[0]);
                if (item.Items[0] is MMatrix)
                    temp = ((MMatrix)item.Items[0]).Rank();
                else
                {
                    temp = MItem.Create(new[]
                    {
                        item.Items[0]
                    }, item.Text, TermType.Function, TermOrigin.Entered, false, false);
                }
            }
            else if (item.Text == Functions.Tr && item.Items.Length == 1)
            {
                item.Items[0] = Simplify(item.Items[0]);

                if (item.Items[0] is MMatrix)
                    temp = ((MMatrix)item.Items[0]).Trace();
                else
                    temp = MItem.Create(new[]
                    {
                        item.Items[0]
                    }, item.Text, TermType.Function, TermOrigin.Entered, false, false);
            }
            else if (item.Text == Functions.Transpose && item.Items.Length == 1)
            {
                item.Items[0] = Simplify(item.Items[0]);

                if (item.Items[0] is MMatrix)
                    temp = ((MMatrix)item.Items[0]).Transpose();
                else
                    temp = MItem.Create(new[]
                    {
                        item.Items[0]
                    }, item.Text, TermType.Function, TermOrigin.Entered, false, false);
            }
            else if (item.Text == Functions.Vminor && item.Items.Length == 3)
            {
                item.Items[0] = Simplify(item.Items[0]);

                // The row and column indices are simplified, converted to double and cast to int,
                // so fractional values are truncated.
                if (item.Items[0] is MMatrix)
                    temp = ((MMatrix)item.Items[0]).VMinor((int)Simplify(item.Items[1]).ToDouble(), (int)Simplify(item.Items[2]).ToDouble());
                else
                {
                    temp = MItem.Create(new[]
                    {
                        item.Items[0]
                    }, item.Text, TermType.Function, TermOrigin.Entered, false, false);
                    // For a symbolic matrix, the node is rebuilt with the simplified indices
                    // appended one at a time with ItemsAddRange.
                    temp.Items = MItem.ItemsAddRange(temp.Items, new[] { Simplify(item.Items[1]) });
                    temp.Items = MItem.ItemsAddRange(temp.Items, new[] { Simplify(item.Items[2]) });
                }
            }
            else if (item.Text == Functions.Minor && item.Items.Length == 3)
            {
                item.Items[0] = Simplify(item.Items[0]);

                if (item.Items[0] is MMatrix)
                    temp = ((MMatrix)item.Items[0]).Minor((int)Simplify(item.Items[1]).ToDouble(), (int)Simplify(item.Items[2]).ToDouble());
                else
                {
                    temp = MItem.Create(new[]
                    {
                        item.Items[0]
                    }, item.Text, TermType.Function, TermOrigin.Entered, false, false);
                    temp.Items = MItem.ItemsAddRange(temp.Items, new[] { Simplify(item.Items[1]) });
                    temp.Items = MItem.ItemsAddRange(temp.Items, new[] { Simplify(item.Items[2]) });
                }
            }
            else if (item.Text == Functions.Alg && item.Items.Length == 3)
            {
                item.Items[0] = Simplify(item.Items[0]);

                if (item.Items[0] is MMatrix)
                    temp = ((MMatrix)item.Items[0]).Alg((int)Simplify(item.Items[1]).ToDouble(), (int)Simplify(item.Items[2]).ToDouble());
                else
                {
                    temp = MItem.Create(new[]
                    {
                        item.Items[0]
                    }, item.Text, TermType.Function, TermOrigin.Entered, false, false);
                    temp.Items = MItem.ItemsAddRange(temp.Items, new[] { Simplify(item.Items[1]) });
                    temp.Items = MItem.ItemsAddRange(temp.Items, new[] { Simplify(item.Items[2]) });
                }
            }

            // detect matrix consisting of arbitrary objects (including matrices)
            else if (item.Text == Functions.Mat && item.Items.Length >= 3)
            {
                // A mat node needs at least one element plus its two trailing counts. All entries,
                // counts included, are simplified before the MMatrix is built, so elements may
                // themselves be matrices.
                MItem[] mItems = new MItem[item.Items.Length];
                for (int i = 0, iLoopTo = mItems.Length; i < iLoopTo; i += 1)
                    mItems[i] = Simplify(item.Items[i]);
                temp = new MMatrix(mItems, false, false);
            }
            else if (item.Text == Functions.If && item.Items.Length == 3)
            {
                // Only the branch that is chosen gets simplified. A condition that is neither One
                // nor Zero keeps all three simplified arguments in an if node.
                MItem cond = Simplify(item.Items[0]);
                // The condition must match exactly Constants.One or Constants.Zero; a numeric 2
                // keeps the node unevaluated.
                if (cond == Constants.One)
                {
                    temp = Simplify(item.Items[1]);
                }
                else if (cond == Constants.Zero)
                {
                    temp = Simplify(item.Items[2]);
                }
                else
                {
                    temp = MItem.Create(new[]
                    {
                        cond,
                        Simplify(item.Items[1]),
                        Simplify(item.Items[2])
                    }, item.Text, TermType.Function, TermOrigin.Entered, false, false);
                }
            }
            else
            {
                // Unknown functions keep their name with simplified arguments, in a new node whose
                // flags are set below.
                temp = MItem.Create(new MItem[] { }, item.Text, TermType.Function, TermOrigin.Entered, false, false);
                MItem[] q = new MItem[item.Items.Length];
                for (int i = 0, iLoopTo = item.Items.Length; i < iLoopTo; i += 1)
                    q[i] = Simplify(item.Items[i]);
                temp.Items = q;
            }

            // This is an XOR of the flags: if the original node was inverse, the result's inverse
            // flag is toggled. So an inverse result from an inverse node becomes plain again.
            temp.Inverse = !(item.Inverse == temp.Inverse);
            // The sign is applied last; the handlers above never look at item.Negative.
            if (item.Negative)
                temp = -temp;
            return temp;
        }

        /// <summary>
        /// Recursive dispatcher used throughout the class. Operands come back as the same object,
        /// operators and functions go to their handlers, and placeholders or unsupported term types
        /// throw.
        /// </summary>
        internal static MItem Simplify(MItem item)
        {
            MItem temp = null;

            switch (item.Type)
            {
                case TermType.Operand:
                    {
                        // An unfilled placeholder stops simplification with
                        // EmptyPlaceholderException, which carries the term type.
                        if (item.Text == Symbols.Placeholder)
                        {
                            throw new EmptyPlaceholderException(item.Type);
                        }

                        temp = item;
                        break;
                    }
                case TermType.Operator:
                    {
                        // The dollar placeholder marks an operator slot that is still empty.
                        if (item.Text == Symbols.PlaceholderDollar)
                        {
                            throw new EmptyPlaceholderException(item.Type);
                        }

                        temp = SimplifyOperator(item);
                        break;
                    }
                case TermType.Function:
                    {
                        temp = SimplifyFunction(item);
                        break;
                    }
                // Generic functions have no simplification rules, and reaching one throws
                // NotSupportedException.
                case TermType.GenFunction:
                    {
                        throw new NotSupportedException();
                    }
                // Any other term type is reported as InvalidVariableTerm, the same error
                // Differentiate uses.
                default:
                    {
                        throw new GeneralException(Errors.InvalidVariableTerm);
                    }
            }

            return temp;
        }

        /// <summary>
        /// Converts raw terms to an MItem tree with Converter.ToMItem, then runs the MItem
        /// overload.
        /// </summary>
        public static MItem SimplifyEx(Term[] value, ActionContext store)
        {
            return SimplifyEx(Converter.ToMItem(value), store);
        }

        /// <summary>
        /// Converts an Entry with Converter.ToMItem, then runs the MItem overload.
        /// </summary>
        public static MItem SimplifyEx(Entry value, ActionContext store)
        {
            return SimplifyEx(Converter.ToMItem(value), store);
        }

        /// <summary>
        /// Main simplification pipeline: reset the counter, decompose, simplify recursively, then
        /// run MMath.RecurseSimplify for further passes. The result is composed back only when
        /// store.Action is "display"; every other action receives the decomposed internal form.
        /// </summary>
        public static MItem SimplifyEx(MItem value, ActionContext store)
        {
            MMath.FactorizationInProgress = 0;

            value = BasicRules.Decompose(value);
            value = Simplify(value);
            // The local Simplify pass runs first so that RecurseSimplify starts from folded
            // constants and flattened sums and products.
            value = MMath.RecurseSimplify(value);
            if (store.Action == "display")
            {
                value = BasicRules.Compose(value);
            }
            return value;
        }

        // builds item ^ (1/root)
        private static MItem ConvertToPower(MItem item, MItem root)
        {
            // root's Inverse flag is flipped in place so that it stands for 1/root. Every caller
            // in this class passes the literal 2.0, so the result is a square root written as
            // item^(1/2).
            root.Inverse = !root.Inverse;
            return MItem.Create(new[]
            {
                item,
                root
            }, Operators.Power, TermType.Operator, TermOrigin.Entered, false, false);
        }

        /// <summary>
        /// Folds sine of an inverse trig call or of a known angle. sin(arcsin u) = u, sin(arccos u)
        /// = √(1 − u²), sin(arctan u) = u/√(1 + u²) and sin(arccot u) = 1/√(1 + u²). For other
        /// arguments, the unsigned argument is compared with the multiples of π/6 and π/4 from 0 to
        /// π. A miss falls back to Sin.
        /// </summary>
        private static MItem SimplifySin(MItem item)
        {
            MItem value = null;
            // Only non-inverse one-argument functions are rewritten; other functions, including
            // inverse ones, fall through to Sin unchanged.
            if (item.Type == TermType.Function && item.Items.Length == 1)
            {
                if (!item.Inverse)
                {
                    if (item.Text == Functions.Arcsin)
                        value = item.Items[0];
                    else if (item.Text == Functions.Arccos)
                        value = ConvertToPower(1.0 - (item.Items[0] ^ 2.0), 2.0);
                    else if (item.Text == Functions.Arctg)
                        value = item.Items[0] / ConvertToPower(1.0 + (new MItem(item.Items[0]) ^ 2.0), 2.0);
                    else if (item.Text == Functions.Arcctg)
                        value = 1.0 / ConvertToPower(1.0 + (item.Items[0] ^ 2.0), 2.0);
                }
            }
            else
            {
                // Angle matching subtracts each candidate from the unsigned argument and tests for
                // zero, so it depends on the subtraction folding to zero. Angles outside [0, π]
                // are never matched.
                var temp = item.GetItemWithOptions(true, false);
                if (temp == Constants.Zero)
                    value = new MItem("0");
                else if (temp - (Pi / 6.0) == Constants.Zero)
                    value = new MItem("1") / 2.0;
                else if (temp - (Pi / 4.0) == Constants.Zero)
                    value = 1.0 / ConvertToPower(new MItem("2"), 2.0);
                else if (temp - (Pi / 3.0) == Constants.Zero)
                    value = ConvertToPower(new MItem("3"), 2.0) / 2.0;
                else if (temp - (Pi / 2.0) == Constants.Zero)
                    value = 1.0;
                else if (temp - (2.0 * Pi / 3.0) == Constants.Zero)
                    value = ConvertToPower(new MItem("3"), 2.0) / 2.0;
                else if (temp - (3.0 * Pi / 4.0) == Constants.Zero)
                    value = 1.0 / ConvertToPower(new MItem("2"), 2.0);
                else if (temp - (5.0 * Pi / 6.0) == Constants.Zero)
                    value = new MItem("1") / 2.0;
                else if (temp - Pi == Constants.Zero)
                    value = new MItem("0");
            }

            // Sine is odd, so a folded value takes the argument's sign: sin(−π/6) matches π/6,
            // gives 1/2 and ends as −1/2. The fallback Sin handles the sign itself.
            if (value is null)
                value = Sin(item);
            else if (item.Negative)
                value.Negative = !value.Negative;

            return value;
        }

        /// <summary>
        /// Cosine counterpart of SimplifySin: cos(arccos u) = u, cos(arcsin u) = √(1 − u²),
        /// cos(arctan u) = 1/√(1 + u²) and cos(arccot u) = u/√(1 + u²). The same angle table from 0
        /// to π is used.
        /// </summary>
        private static MItem SimplifyCos(MItem item)
        {
            MItem value = null;
            // No sign adjustment is made anywhere, because cosine is even: cos(−π/3) matches π/3
            // and gives 1/2.
            if (item.Type == TermType.Function && item.Items.Length == 1)
            {
                if (!item.Inverse)
                {
                    if (item.Text == Functions.Arccos)
                        value = item.Items[0];
                    else if (item.Text == Functions.Arcsin)
                        value = ConvertToPower(1.0 - (item.Items[0] ^ 2.0), 2.0);
                    else if (item.Text == Functions.Arctg)
                        value = 1.0 / ConvertToPower(1.0 + (item.Items[0] ^ 2.0), 2.0);
                    else if (item.Text == Functions.Arcctg)
                        value = item.Items[0] / ConvertToPower(1.0 + (new MItem(item.Items[0]) ^ 2.0), 2.0);
                }
            }
            else
            {
                var temp = item.GetItemWithOptions(true, false);
                if (temp == Constants.Zero)
                    value = new MItem("1");
                else if (temp - (Pi / 6.0) == Constants.Zero)
                    value = ConvertToPower(new MItem("3"), 2.0) / 2.0;
                else if (temp - (Pi / 4.0) == Constants.Zero)
                    value = 1.0 / ConvertToPower(2.0, 2.0);
                else if (temp - (Pi / 3.0) == Constants.Zero)
                    value = new MItem("1") / 2.0;
                else if (temp - (Pi / 2.0) == Constants.Zero)
                    value = 0.0;
                else if (temp - (2.0 * Pi / 3.0) == Constants.Zero)
                    value = -new MItem("1") / 2.0;
                else if (temp - (3.0 * Pi / 4.0) == Constants.Zero)
                    value = -1.0 / ConvertToPower(new MItem("2"), 2.0);
                else if (temp - (5.0 * Pi / 6.0) == Constants.Zero)
                    value = -ConvertToPower(new MItem("3"), 2.0) / 2.0;
                else if (temp - Pi == Constants.Zero)
                    value = -new MItem("1");
            }

            // The fallback Cos also drops the argument's sign.
            if (value is null)
                value = Cos(item);

            return value;
        }

        /// <summary>
        /// Tangent folding: tan(arctan u) = u, tan(arccot u) = 1/u, tan(arcsin u) = u/√(1 − u²) and
        /// tan(arccos u) = √(1 − u²)/u. The angle table covers 0 to π, and π/2 throws
        /// InvalidTangentTerm because tangent is undefined there.
        /// </summary>
        private static MItem SimplifyTg(MItem item)
        {
            MItem value = null;
            if (item.Type == TermType.Function && item.Items.Length == 1)
            {
                if (!item.Inverse)
                {
                    if (item.Text == Functions.Arctg)
                        value = item.Items[0];
                    else if (item.Text == Functions.Arcctg)
                        value = 1.0 / item.Items[0];
                    else if (item.Text == Functions.Arcsin)
                        value = item.Items[0] / ConvertToPower(1.0 - (new MItem(item.Items[0]) ^ 2.0), 2.0);
                    else if (item.Text == Functions.Arccos)
                        value = ConvertToPower(1.0 - (new MItem(item.Items[0]) ^ 2.0), 2.0) / item.Items[0];
                }
            }
            else
            {
                var temp = item.GetItemWithOptions(true, false);
                // Values from 2π/3 onward are negative, for example tan(3π/4) = −1. The argument's
                // own sign is then applied on top.
                if (temp == Constants.Zero)
                    value = new MItem("0");
                else if (temp - (Pi / 6.0) == Constants.Zero)
                    value = new MItem("1") / ConvertToPower(new MItem("3"), 2.0);
                else if (temp - (Pi / 4.0) == Constants.Zero)
                    value = new MItem("1");
                else if (temp - (Pi / 3.0) == Constants.Zero)
                    value = ConvertToPower(new MItem("3"), 2.0);
                else if (temp - (Pi / 2.0) == Constants.Zero)
                    throw new GeneralException(Errors.InvalidTangentTerm);
                else if (temp - (2.0 * Pi / 3.0) == Constants.Zero)
                    value = -ConvertToPower(new MItem("3"), 2.0);
                else if (temp - (3.0 * Pi / 4.0) == Constants.Zero)
                    value = -new MItem("1");
                else if (temp - (5.0 * Pi / 6.0) == Constants.Zero)
                    value = -new MItem("1") / ConvertToPower(new MItem("3"), 2.0);
                else if (temp - Pi == Constants.Zero)
                    value = new MItem("0");
            }

            if (value is null)
                value = Tan(item);
            else if (item.Negative)
                value.Negative = !value.Negative;

            return value;
        }

        /// <summary>
        /// Cotangent folding mirrors SimplifyTg with the reciprocal values; arguments of 0 and π
        /// throw InvalidTangentTerm, and π/2 gives 0.
        /// </summary>
        private static MItem SimplifyCtg(MItem item)
        {
            MItem value = null;
            if (item.Type == TermType.Function && item.Items.Length == 1)
            {
                if (!item.Inverse)
                {
                    if (item.Text == Functions.Arcctg)
                        value = item.Items[0];
                    else if (item.Text == Functions.Arctg)
                        value = 1.0 / item.Items[0];
                    else if (item.Text == Functions.Arcsin)
                        value = ConvertToPower(1.0 - (new MItem(item.Items[0]) ^ 2.0), 2.0) / item.Items[0];
                    else if (item.Text == Functions.Arccos)
                        value = item.Items[0] / ConvertToPower(1.0 - (new MItem(item.Items[0]) ^ 2.0), 2.0);
                }
            }
            else
            {
                var temp = item.GetItemWithOptions(true, false);
                // A zero argument is checked first and throws, because cot 0 is undefined.
                if (temp == Constants.Zero)
                    throw new GeneralException(Errors.InvalidTangentTerm);
                else if (temp - (Pi / 6.0) == Constants.Zero)
                    value = ConvertToPower(new MItem("3"), 2.0);
                else if (temp - (Pi / 4.0) == Constants.Zero)
                    value = new MItem("1");
                else if (temp - (Pi / 3.0) == Constants.Zero)
                    value = new MItem("1") / ConvertToPower(new MItem("3"), 2.0);
                else if (temp - (Pi / 2.0) == Constants.Zero)
                    value = new MItem("0");
                else if (temp - (2.0 * Pi / 3.0) == Constants.Zero)
                    value = -new MItem("1") / ConvertToPower(new MItem("3"), 2.0);
                else if (temp - (3.0 * Pi / 4.0) == Constants.Zero)
                    value = -new MItem("1");
                else if (temp - (5.0 * Pi / 6.0) == Constants.Zero)
                    value = -ConvertToPower(new MItem("3"), 2.0);
                else if (temp - Pi == Constants.Zero)
                    throw new GeneralException(Errors.InvalidTangentTerm);
            }

            if (value is null)
                value = Cot(item);
            else if (item.Negative)
                value.Negative = !value.Negative;

            return value;
        }

        // Get 180° (π) as MItem
        private static MItem pi;
        /// <summary>
        /// π as a shared MItem, created on first access and reused by every later call.
        /// </summary>
        private static MItem Pi
        {
            get
            {
                // Every expression like Pi / 6.0 starts from this same instance.
                if (pi is null)
                    pi = new MItem("π");
                return pi;
            }
        }

        // Get 1
        private static MItem one;
        /// <summary>
        /// Shared 1, used as the arcsin, arctan and arcsec comparison target.
        /// </summary>
        private static MItem One
        {
            get
            {
                if (one is null)
                    one = new MItem("1");
                return one;
            }
        }

        // Get 1/2
        private static MItem half;
        /// <summary>
        /// Shared 1/2: the operand "2" with its inverse flag set, the fifth constructor argument.
        /// </summary>
        private static MItem Half
        {
            get
            {
                if (half is null)
                    half = new MItem("2", TermType.Operand, TermOrigin.Calculated, false, true);
                return half;
            }
        }

        // Get sqrt(2) / 2
        private static MItem sqrtTwoByTwo;
        /// <summary>
        /// Shared √2/2, written as 2^(1/2)·(1/2); it is the comparison target for π/4 in the
        /// inverse-trig simplifiers.
        /// </summary>
        private static MItem SqrtTwoByTwo
        {
            get
            {
                if (sqrtTwoByTwo is null)
                    sqrtTwoByTwo = ConvertToPower(new MItem("2"), 2.0) * Half;
                return sqrtTwoByTwo;
            }
        }

        // Get sqrt(3) / 2
        private static MItem sqrtThreeByTwo;
        /// <summary>
        /// Shared √3/2, the comparison target for π/3 in arcsin and π/6 in arccos.
        /// </summary>
        private static MItem SqrtThreeByTwo
        {
            get
            {
                if (sqrtThreeByTwo is null)
                    sqrtThreeByTwo = ConvertToPower(new MItem("3"), 2.0) * Half;
                return sqrtThreeByTwo;
            }
        }

        // Get sqrt(3)
        private static MItem sqrtThree;
        /// <summary>
        /// Shared √3, the comparison target in arctan and arccot.
        /// </summary>
        private static MItem SqrtThree
        {
            get
            {
                if (sqrtThree is null)
                    sqrtThree = ConvertToPower(new MItem("3"), 2.0);
                return sqrtThree;
            }
        }

        // Get 1 / sqrt(3)
        private static MItem oneBySqrtThree;
        /// <summary>
        /// Shared 1/√3, the comparison target for π/6 in arctan and π/3 in arccot.
        /// </summary>
        private static MItem OneBySqrtThree
        {
            get
            {
                if (oneBySqrtThree is null)
                    oneBySqrtThree = 1.0 / ConvertToPower(new MItem("3"), 2.0);
                return oneBySqrtThree;
            }
        }

        /// <summary>
        /// Folds arcsin for sin(u) and for known values. The starting result is ArcSin(item), which
        /// has already pulled out the sign. A non-inverse sin argument returns its inner u. An
        /// operand, product or sqrt argument is compared without its sign against 0, 1/2, √2/2,
        /// √3/2 and 1, which give 0, π/6, π/4, π/3 and π/2.
        /// </summary>
        private static MItem SimplifyArcSin(MItem item)
        {
            MItem value = ArcSin(item);
            // sqrt nodes are excluded here so that √-based constants reach the value table in the
            // next branch instead.
            if (item.Type == TermType.Function && item.Items.Length == 1 && 
                item.Text != Functions.Sqrt)
            {
                if (item.Text == Functions.Sin && !item.Inverse)
                {
                    // arcsin(−sin u) becomes −u, since the sign flag of the inner argument is
                    // flipped.
                    value = item.Items[0];
                    if (item.Negative)
                        value.Negative = !value.Negative;
                }
            }
            else if (item.Type == TermType.Operand || item.Type == TermType.Operator && item.Text == Operators.Multiplication ||
                item.Text == Functions.Sqrt && item.Items.Length == 1)
            {
                var temp = item.GetItemWithOptions(true, false);
                if (temp == Constants.Zero)
                {
                    value = 0.0;
                }
                else if (temp - Half == Constants.Zero)
                    value = Pi / 6.0;
                else if (temp - SqrtTwoByTwo == Constants.Zero)
                    value = Pi / 4.0;
                else if (temp - SqrtThreeByTwo == Constants.Zero)
                    value = Pi / 3.0;
                else if (temp - One == Constants.Zero)
                    value = Pi / 2.0;

                // A matched value no longer has the arcsin text, so it takes the argument's sign:
                // arcsin(−√3/2) gives −π/3.
                if (value.Text != Functions.Arcsin)
                    value.Negative = item.Negative;
            }

            return value;
        }

        /// <summary>
        /// Folds arccos. arccos(cos u) gives u, and arccos(−cos u) gives π − u. Known values 0,
        /// 1/2, √2/2, √3/2 and 1 map to π/2, π/3, π/4, π/6 and 0. The starting result ArcCos(item)
        /// already rewrites negative arguments as π/2 + arcsin.
        /// </summary>
        private static MItem SimplifyArcCos(MItem item)
        {
            MItem value = ArcCos(item);
            if (item.Type == TermType.Function && item.Items.Length == 1 &&
                item.Text != Functions.Sqrt)
            {
                if (item.Text == Functions.Cos && !item.Inverse)
                {
                    // This uses arccos(−x) = π − arccos(x) with x = cos u.
                    if (item.Negative)
                        value = Pi - item.Items[0];
                    else
                        value = item.Items[0];
                }
            }
            else if (item.Type == TermType.Operand || item.Type == TermType.Operator && item.Text == Operators.Multiplication ||
                item.Text == Functions.Sqrt && item.Items.Length == 1)
            {
                var temp = item.GetItemWithOptions(true, false);
                if (temp == Constants.Zero)
                {
                    value = Pi / 2.0;
                }
                else if (temp - Half == Constants.Zero)
                    value = Pi / 3.0;
                else if (temp - SqrtTwoByTwo == Constants.Zero)
                    value = Pi / 4.0;
                else if (temp - SqrtThreeByTwo == Constants.Zero)
                    value = Pi / 6.0;
                else if (temp - One == Constants.Zero)
                    value = 0.0;

                // For a negative argument a matched value becomes π − value, but only when
                // value.ContainsSymbolicEntries() is false.
                if (!value.ContainsSymbolicEntries() && item.Negative)
                    value = Pi - value;
            }
            return value;
        }

        /// <summary>
        /// Folds arcsec by matching 1/x against the arccos table, since arcsec x = arccos(1/x): 2
        /// gives 1/2 and so π/3, and an argument of "∞" gives π/2. A matched value for a negative
        /// argument becomes π − value.
        /// </summary>
        private static MItem SimplifyArcSec(MItem item)
        {
            MItem value = ArcSec(item);
            if (item.Type == TermType.Operand || item.Type == TermType.Operator && item.Text == Operators.Multiplication ||
                item.Text == Functions.Sqrt && item.Items.Length == 1)
            {
                var temp = item.GetItemWithOptions(true, false);
                // Infinity is detected by the argument's text form, because 1/∞ would not fold to
                // zero here.
                if (temp.ToString() == "∞")
                {
                    value = Pi / 2.0;
                }
                else if (Simplify(1.0 / temp) - Half == Constants.Zero)
                    value = Pi / 3.0;
                else if (Simplify(1.0 / temp) - SqrtTwoByTwo == Constants.Zero)
                    value = Pi / 4.0;
                else if (Simplify(1.0 / temp) - SqrtThreeByTwo == Constants.Zero)
                    value = Pi / 6.0;
                else if (Simplify(1.0 / temp) - One == Constants.Zero)
                    value = 0.0;

                // The text check tells whether a table value replaced the arcsec node; only then
                // is π − value applied.
                if (value.Text != Functions.Arcsec && item.Negative)
                    value = Pi - value;
            }
            return value;
        }

        /// <summary>
        /// Folds arccosec by matching 1/x against the arcsin table, since arccsc x = arcsin(1/x): 2
        /// gives π/6, 1 gives π/2, and "∞" gives 0.
        /// </summary>
        private static MItem SimplifyArcCosec(MItem item)
        {
            MItem value = ArcCosec(item);
            if (item.Type == TermType.Operand || item.Type == TermType.Operator && item.Text == Operators.Multiplication ||
                item.Text == Functions.Sqrt && item.Items.Length == 1)
            {
                var temp = item.GetItemWithOptions(true, false);
                if (temp.ToString() == "∞")
                {
                    value = 0.0;
                }
                else if (Simplify(1.0 / temp) - Half == Constants.Zero)
                    value = Pi / 6.0;
                else if (Simplify(1.0 / temp) - SqrtTwoByTwo == Constants.Zero)
                    value = Pi / 4.0;
                else if (Simplify(1.0 / temp) - SqrtThreeByTwo == Constants.Zero)
                    value = Pi / 3.0;
                else if (Simplify(1.0 / temp) - One == Constants.Zero)
                    value = Pi / 2.0;

                // A matched value takes the argument's sign, because arccosec is odd.
                if (value.Text != Functions.Arccosec)
                    value.Negative = item.Negative;
            }
            return value;
        }
        /// <summary>
        /// Folds arctan. arctan(tan u) gives u with the argument's sign. Known values 0, 1/√3, 1,
        /// √3 and ∞ map to 0, π/6, π/4, π/3 and π/2.
        /// </summary>
        private static MItem SimplifyArcTg(MItem item)
        {
            MItem value = ArcTg(item);
            if (item.Type == TermType.Function && item.Items.Length == 1 &&
                item.Text != Functions.Sqrt)
            {
                if (item.Text == Functions.Tg && !item.Inverse)
                {
                    value = item.Items[0];
                    if (item.Negative)
                        value.Negative = !value.Negative;
                }
            }
            else if (item.Type == TermType.Operand || item.Type == TermType.Operator && item.Text == Operators.Multiplication ||
                item.Text == Functions.Sqrt && item.Items.Length == 1)
            {
                var temp = item.GetItemWithOptions(true, false);
                if (temp == Constants.Zero)
                {
                    value = 0.0;
                }
                else if (temp - OneBySqrtThree == Constants.Zero)
                    value = Pi / 6.0;
                else if (temp - One == Constants.Zero)
                    value = Pi / 4.0;
                else if (temp - SqrtThree == Constants.Zero)
                    value = Pi / 3.0;
                else if (temp.Text == "∞")
                    value = Pi / 2.0;

                // The check tests item rather than value. For an unmatched argument, ArcTg has
                // already set the same sign, so the assignment leaves that result as it was.
                if (item.Text != Functions.Arctg)
                    value.Negative = item.Negative;
            }
            return value;
        }
        /// <summary>
        /// Folds arccot. arccot(cot u) gives u, and arccot(−cot u) gives π − u. Known values ∞, √3,
        /// 1, 1/√3 and 0 map to 0, π/6, π/4, π/3 and π/2. The starting result ArcCtg(item) already
        /// applies π − arccot for negative arguments.
        /// </summary>
        private static MItem SimplifyArcCtg(MItem item)
        {
            MItem value = ArcCtg(item);
            if (item.Type == TermType.Function && item.Items.Length == 1 && 
                item.Text != Functions.Sqrt)
            {
                if (item.Text == Functions.Ctg && !item.Inverse)
                {
                    if (item.Negative)
                        value = Pi - item.Items[0];
                    else
                        value = item.Items[0];
                }
            }
            else if (item.Type == TermType.Operand || item.Type == TermType.Operator && item.Text == Operators.Multiplication ||
                item.Text == Functions.Sqrt && item.Items.Length == 1)
            {
                var temp = item.GetItemWithOptions(true, false);
                // This table runs from large to small values, unlike SimplifyArcTg, so that each
                // entry pairs with its complementary angle.
                if (temp.Text == "∞")
                {
                    value = 0.0;
                }
                else if (temp - SqrtThree == Constants.Zero)
                    value = Pi / 6.0;
                else if (temp - One == Constants.Zero)
                    value = Pi / 4.0;
                else if (temp - OneBySqrtThree == Constants.Zero)
                    value = Pi / 3.0;
                else if (temp == Constants.Zero)
                    value = Pi / 2.0;

                // For a negative argument a matched value becomes π − value, using arccot(−x) = π
                // − arccot(x), with the same ContainsSymbolicEntries condition as SimplifyArcCos.
                if (!value.ContainsSymbolicEntries() && item.Negative)
                    value = Pi - value;
            }
            return value;
        }
    }
}
