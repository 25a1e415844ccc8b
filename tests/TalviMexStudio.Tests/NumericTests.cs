/*
 * Evaluates formulas directly through the math layer. Parse turns text into an entry tree,
 * Decision.NumericCalculation evaluates it against a Store of definitions, and Show prints the
 * value with the profile's formatting. Preprocessing adds definitions to the store and substitutes
 * known values, so definitions must be preprocessed before the formulas that use them. Tests also
 * cover error ids, undefined names, one formula reevaluated after its variable changes, and a
 * function served by a plugin added to the global plugin list.
 */
using System;
using System.Collections.Generic;
using TalviMex.Manager;
using TalviMex.Math;
using TalviMex.Math.Numeric;
using Xunit;

namespace TalviMexStudio.Tests
{
    public class NumericTests
    {
        static Entry Parse(string text)
        {
            return Entry.Create(TermsConverter.ToTerms(text));
        }

        /// <summary>
        /// Evaluates the formula as a worksheet does and shows the result in the profile's decimal places.
        /// </summary>
        static string Show(Store store, string text)
        {
            var p = Session.Profile;
            var value = Decision.NumericCalculation(Parse(text), store);
            // Formatting follows the profile's decimal places, threshold, trailing zeros,
            // significant digits and rounding, always with decimal fractions. With the default
            // profile, 1/3 shows as 0.3333.
            return TermsConverter.ToString(value.obj.ToTerms(p.DecimalPlaces, p.ExponentialThreshold, FractionsType.Decimal,
                                                             p.TrailingZeros, p.SignificantDigits, p.RoundingMode));
        }

        /// <summary>
        /// mat lists its elements row by row, then the row and column counts. So mat(1,2,3,4,2,2)
        /// is [[1,2],[3,4]], and its square is [[7,10],[15,22]]. el counts from 1: el(...,2,1) is 3
        /// and el(mat(5,6,7,3,1),3) is 7, summing to 10. Comparisons give 1 for true and 0 for
        /// false.
        /// </summary>
        [Theory]
        [InlineData("2+3*4", "14")]
        [InlineData("(2+3)*4", "20")]
        [InlineData("2^10", "1024")]
        [InlineData("-2^2", "-4")]
        [InlineData("1/3", "0.3333")]
        [InlineData("3!", "6")]
        [InlineData("sin(π/2)", "1")]
        [InlineData("sqrt(-4)", "2*i")]
        [InlineData("nthroot(-8,-3)", "-0.5")]
        [InlineData("(1+i)^2", "2*i")]
        [InlineData("e^(i*π)", "-1")]
        [InlineData("ln(e)+lg(1000)+log(8,2)", "7")]
        [InlineData("2≤3", "1")]
        [InlineData("2≠2", "0")]
        [InlineData("'km+'m", "1001*'m")]
        [InlineData("mat(1,2,3,4,2,2)*mat(1,2,3,4,2,2)", "mat(7,10,15,22,2,2)")]
        [InlineData("el(mat(1,2,3,4,2,2),2,1)+el(mat(5,6,7,3,1),3)", "10")]
        [InlineData("1±2", "sys(3,-1,2,1)")]
        public void FormulasEvaluate(string text, string shown)
        {
            // Each case gets a fresh store, so no definitions carry over.
            Assert.Equal(shown, Show(new Store(Session.Profile), text));
        }

        [Fact]
        public void DefinitionsOfVariablesAndFunctionsAreUsedTheLastWinning()
        {
            var store = new Store(Session.Profile);
            // Definitions reach the store through Preprocessing, in the order it is run.
            Decision.Preprocessing(Parse("a:3"), store);
            Decision.Preprocessing(Parse("f(x):x^2+1"), store);

            Assert.Equal("10", Show(store, "a*a+1"));
            Assert.Equal("5", Show(store, "f(2)"));

            // a:a+1 reads the current a (3) and redefines a as 4, so a*a+1 becomes 17. x was only
            // f's parameter, so on its own it is not defined.
            Decision.Preprocessing(Parse("a:a+1"), store);
            Assert.Equal("17", Show(store, "a*a+1"));
            Assert.Throws<NotDefinedException>(() => Show(store, "x"));
        }

        [Fact]
        public void PreprocessingSubstitutesValuesAndKeepsSymbols()
        {
            var store = new Store(Session.Profile);
            Decision.Preprocessing(Parse("a:3"), store);
            // The terminator makes x a symbol, so preprocessing leaves it in place.
            store.AddTerminator(new Term("x", TermType.Operand));

            // By default a becomes 3 but (3+1) is kept. With numeric optimization the constant
            // part folds to 4*x, and symbolic calculation of a*x+x gives 3*x+x = 4*x.
            Assert.Equal("(3+1)*x", Decision.Preprocessing(Parse("(a+1)*x"), store).ToString());
            store.Optimization = OptimizationType.Numeric;
            Assert.Equal("4*x", Decision.Preprocessing(Parse("(a+1)*x"), store).ToString());
            Assert.Equal("4*x", TermsConverter.ToString(Decision.SymbolicCalculation(Parse("a*x+x"), store).ToTerms()));
        }

        [Fact]
        public void TheSameEntryIsEvaluatedAgainForEachValueOfItsVariable()
        {
            var store = new Store(Session.Profile);
            store.AddTerminator(new Term("x", TermType.Operand));
            // The formula is preprocessed once, while x is still only a symbol, so it keeps x
            // rather than a value.
            var formula = Decision.Preprocessing(Parse("x^2"), store);
            // AppendDefinition returns the index that UpdateAt later uses to replace x's value in
            // place.
            var index = store.AppendDefinition("x", new Term[0], new Entry("2"));

            Assert.Equal(4.0, Decision.NumericCalculation(formula, store).obj.ToDouble());
            store.UpdateAt(index, new Entry("-3"));
            Assert.Equal(9.0, Decision.NumericCalculation(formula, store).obj.ToDouble());
            // Evaluating doesn't rewrite the entry: it still reads x^2.
            Assert.Equal("x^2", formula.ToString());
        }

        [Theory]
        [InlineData("'m+'s", Errors.UnitsDontMatch)]
        [InlineData("1/0", Errors.DivisionByZero)]
        [InlineData("(-1)!", Errors.FactorialNotDefined)]
        [InlineData("sin('m)", Errors.OperationCanNotBePerformedWithUnits)]
        [InlineData("el(mat(1,2,1,2),3)", Errors.NoElementByIndex)]
        public void MathErrorsAreRaised(string text, Errors error)
        {
            // ThrowsAny accepts any MathException subtype; the error id tells the cases apart.
            var e = Assert.ThrowsAny<MathException>(() => Show(new Store(Session.Profile), text));

            Assert.Equal(error, e.ErrorId);
        }

        [Fact]
        public void UndefinedNamesAndPlaceholdersAreReported()
        {
            var store = new Store(Session.Profile);

            // The exception for an undefined variable names the element b. An unknown function
            // reports UnknownFunction, and # is an empty placeholder.
            Assert.Equal("b", Assert.Throws<NotDefinedException>(() => Show(store, "b+1")).Element.Text);
            Assert.Equal(Errors.UnknownFunction, Assert.Throws<NotDefinedException>(() => Show(store, "g(1)")).ErrorId);
            Assert.Throws<EmptyPlaceholderException>(() => Show(store, "#+1"));
        }

        /// <summary>
        /// Claims the function twice and returns 2*(argument) as a new entry to evaluate, recording
        /// each argument as it arrives.
        /// </summary>
        class TwicePlugin : IPluginLowLevelEvaluationFast
        {
            public readonly List<string> Seen = new List<string>();

            public TermInfo[] GetTermsHandled(SessionProfile sessionProfile)
            {
                return new[] { new TermInfo("twice", TermType.Function, string.Empty, FunctionSections.Unknown, true, new ArgumentInfo(ArgumentSections.None)) };
            }

            public bool TryEvaluateExpression(Entry value, Store context, out Entry result)
            {
                // The argument's text is recorded before anything evaluates it, so the test can
                // see that it arrived unevaluated.
                Seen.Add(value.Items[0].ToString());
                result = Parse("2*(" + value.Items[0] + ")");
                return true;
            }

            public void Initialize() { }
            public void Dispose() { }
        }

        [Fact]
        public void APluginTermGoesToItsPluginWithItsArgumentUnevaluated()
        {
            var plugin = new TwicePlugin();
            var info = new PluginInfo(plugin, GlobalProfile.Info, "twice.dll");
            GlobalProfile.Plugins.Add(info);
            // Reset after adding the plugin so that twice is among the known primitives.
            PrimitivesManager.Reset();
            try
            {
                var store = new Store(Session.Profile);
                Decision.Preprocessing(Parse("a:5"), store);

                // twice(a+2) with a as 5 gives 2*(5+2) = 14, and the plugin saw a+2, not 7.
                Assert.Equal("14", Show(store, "twice(a+2)"));
                Assert.Equal(new[] { "a+2" }, plugin.Seen);
            }
            finally
            {
                // Removing the plugin and resetting again in finally keeps twice out of later
                // tests, even after a failed assert.
                GlobalProfile.Plugins.Remove(info);
                PrimitivesManager.Reset();
            }
        }
    }
}
