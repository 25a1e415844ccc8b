/*
 * Exercises the symbolic engine directly, without the numeric calculator. Text is parsed to terms,
 * turned into an MItem tree, then simplified or differentiated under an ActionContext built from
 * the shared Session profile, and printed back as text for comparison. Simplify takes an optional
 * action name that changes how the result is shaped, as the display case shows. Some tests build
 * items by hand and use MItem operators to check arithmetic and the errors it raises.
 */
using TalviMex.Manager;
using TalviMex.Math.Symbolic;
using Xunit;
using Expression = TalviMex.Math.Symbolic.Expression;

namespace TalviMexStudio.Tests
{
    public class SymbolicTests
    {
        /// <summary>
        /// Parses the text into terms first, then builds the item tree from them.
        /// </summary>
        static MItem ToMItem(string text)
        {
            return Converter.ToMItem(TermsConverter.ToTerms(text));
        }

        static string Simplify(string text, string action = null)
        {
            // The action defaults to null, and each call gets a fresh context over the same
            // session profile.
            var context = new ActionContext(Session.Profile) { Action = action };
            return TermsConverter.ToString(Expression.SimplifyEx(ToMItem(text), context).ToTerms());
        }

        /// <summary>
        /// Numbers fold exactly as fractions, so 1/2+1/3 gives 5/6, and braces in the output group
        /// a denominator, as in a/{b*c}.
        /// </summary>
        [Theory]
        [InlineData("x+x", "2*x")]
        [InlineData("x*x", "x^2")]
        [InlineData("2*3+x-x", "6")]
        [InlineData("1/2+1/3", "5/6")]
        [InlineData("a/b/c", "a/{b*c}")]
        public void SimplificationFoldsNumbersAndLikeTerms(string text, string expected)
        {
            Assert.Equal(expected, Simplify(text));
        }

        /// <summary>A number as one item, the way calculated values are made.</summary>
        static MItem Number(double value) =>
            new MItem(System.Math.Abs(value).ToString(System.Globalization.CultureInfo.InvariantCulture), TermType.Operand, TermOrigin.Calculated, value < 0, false);

        /// <summary>
        /// Builds a product node from the given items, with the same calculated origin that Number
        /// uses.
        /// </summary>
        static MItem Product(params MItem[] items) => new MItem(items, "*", TermType.Operator, TermOrigin.Calculated, false, false);

        [Fact]
        public void ItemArithmetic()
        {
            MItem x = ToMItem("x"), y = ToMItem("y"), z = ToMItem("z");
            // The item named zero is built from the ∞ text with the last flag set, while infinity
            // uses the one-argument constructor; the checks below show how each one behaves.
            MItem zero = new MItem("∞", TermType.Operand, TermOrigin.Builtin, false, true), infinity = new MItem("∞");

            Assert.Equal("5", TermsConverter.ToString((zero + 5.0).ToTerms()));
            // Both factors carry a negated power of x, so the signs cancel and the exponents add,
            // 2+3 giving x^5 between y and z.
            Assert.Equal("y*x^5*z", TermsConverter.ToString((Product(y, -(x ^ 2.0)) * Product(z, -(x ^ 3.0))).ToTerms()));
            Assert.Equal("x^2.5-y^2.5", TermsConverter.ToString(((x ^ Number(2.5)) - (y ^ Number(2.5))).ToTerms()));
            // Trunc of -2.5 yields -2, rounding toward zero rather than down to -3.
            Assert.Equal("-2", TermsConverter.ToString(Expression.SimplifyEx(new MItem(new[] { Number(-2.5) }, Functions.Trunc, TermType.Function, TermOrigin.Calculated, false, false), new ActionContext(Session.Profile)).ToTerms()));
            // Zero over zero raises DivisionByZero, whereas infinity over infinity raises
            // IndeterminateForm.
            Assert.Equal(Errors.DivisionByZero, Assert.Throws<GeneralException>(() => Constants.Zero / Constants.Zero).ErrorId);
            Assert.Equal(Errors.IndeterminateForm, Assert.Throws<GeneralException>(() => infinity / infinity).ErrorId);
        }

        [Theory]
        [InlineData("x^2", "2*x")]
        [InlineData("sin(x)", "cos(x)")]
        [InlineData("3*x+5", "3")]
        public void DifferentiationByX(string text, string expected)
        {
            var context = new ActionContext(Session.Profile);
            var result = Expression.DifferentiateEx(ToMItem(text), ToMItem("x"), context);

            Assert.Equal(expected, TermsConverter.ToString(result.ToTerms()));
        }

        /// <summary>
        /// Matrices are written row by row, with the row and column counts last. Worked: the first
        /// product row is 1*5+2*7=19 and 1*6+2*8=22. The inverse divides the adjugate
        /// mat(4,-2,-3,1) by the determinant 4-6=-2. alg(…,1,2) is (-1)^(1+2) times the minor 3,
        /// giving -3. vminor of the symbol A stays unevaluated.
        /// </summary>
        [Theory]
        [InlineData("mat(1,2,3,4,2,2)*mat(5,6,7,8,2,2)", "mat(19,22,43,50,2,2)")]
        [InlineData("mat(1,2,3,4,2,2)+mat(5,6,7,8,2,2)", "mat(6,8,10,12,2,2)")]
        [InlineData("mat(a,b,c,d,2,2)*mat(1,0,0,1,2,2)-mat(a,b,c,d,2,2)", "mat(0,0,0,0,2,2)")]
        [InlineData("1/mat(1,2,3,4,2,2)", "mat(-2,1,3/2,-1/2,2,2)")]
        [InlineData("mat(1,2,3,4,2,2)^2", "mat(7,10,15,22,2,2)")]
        [InlineData("det(mat(a,b,c,d,2,2))", "a*d-b*c")]
        [InlineData("transpose(mat(1,2,3,4,5,6,2,3))", "mat(1,4,2,5,3,6,3,2)")]
        [InlineData("vminor(mat(1,2,3,4,2,2),1,1)", "4")]
        [InlineData("minor(mat(1,2,3,4,5,6,7,8,9,3,3),1,2)", "mat(4,6,7,9,2,2)")]
        [InlineData("alg(mat(1,2,3,4,2,2),1,2)", "-3")]
        [InlineData("vminor(A,1,2)", "vminor(A,1,2)")]
        public void MatrixArithmetic(string text, string expected)
        {
            Assert.Equal(expected, Simplify(text));
        }

        /// <summary>
        /// arccos(-1/2) is 2π/3; for symbolic arguments the negation is moved out, either through
        /// arcsin or as π minus arccot.
        /// </summary>
        [Theory]
        [InlineData("arccos(-sin(x))", "{π+2*arcsin(sin(x))}/2")]
        [InlineData("arccos(-x)", "{π+2*arcsin(x)}/2")]
        [InlineData("arccot(-x)", "π-arccot(x)")]
        [InlineData("arccos(-1/2)", "{2*π}/3")]
        public void ArcFunctionsOfANegatedArgument(string text, string expected)
        {
            Assert.Equal(expected, Simplify(text));
        }

        [Fact]
        public void DisplayComposesRadicals()
        {
            Assert.Equal("x^{1/2}", Simplify("x^{1/2}"));
            // The display action turns the half power into sqrt.
            Assert.Equal("sqrt(x)", Simplify("x^{1/2}", "display"));
        }

        /// <summary>
        /// mat(1,2,2,4) has determinant 1*4-2*2=0. A 2-by-2 plus a 2-by-1 fails on shape. Two
        /// 2-by-3 factors fail because 3 columns do not meet 2 rows.
        /// </summary>
        [Theory]
        [InlineData("1/0", Errors.DivisionByZero)]
        [InlineData("mat(1,2,2,4,2,2)^-1", Errors.MatrixNoninvertible)]
        [InlineData("mat(1,2,3,4,2,2)+mat(1,2,2,1)", Errors.MatricesDoNotMatch)]
        [InlineData("mat(1,2,3,4,5,6,2,3)*mat(1,2,3,4,5,6,2,3)", Errors.NumberOfRowsOrColumnsDoNotMatch)]
        public void ErrorsAreRaised(string text, Errors error)
        {
            // Throws requires exactly GeneralException, not a derived type.
            var e = Assert.Throws<GeneralException>(() => Simplify(text));

            Assert.Equal(error, e.ErrorId);
        }
    }
}
