/*
 * Runs expressions through the numeric and symbolic calculators of the shared session after adding
 * two special-function plugins to it. Every test reaches the session through the Profile property,
 * which loads it from Session and inserts the plugins once. Show preprocesses any definitions into
 * a fresh Store, evaluates the text numerically and formats the result with the profile's display
 * settings. The error tests check both the error id and its message in the profile's current
 * language.
 */
using System;
using TalviMex.Manager;
using TalviMex.Math;
using Xunit;

namespace TalviMexStudio.Tests
{
    public class SpecialFunctionsTests
    {
        static readonly object gate = new object();
        /// <summary>
        /// Static across the test run, so the plugins are inserted only once however many tests
        /// read Profile; without it, each read would add two more entries to GlobalProfile.Plugins.
        /// </summary>
        static bool loaded;

        /// <summary>
        /// The session with both function plugins in GlobalProfile.Plugins, put there as MainActivity.LoadPlugIns does.
        /// </summary>
        static SessionProfile Profile
        {
            get
            {
                // Read before taking the local lock, because Session.Profile guards its own
                // creation and calls MakeGlobal on each read.
                var profile = Session.Profile;
                lock (gate)
                {
                    if (!loaded)
                    {
                        var fast = new SpecialFunctions.SpecialFunctionsFast();
                        fast.Initialize();
                        GlobalProfile.Plugins.Insert(0, new PluginInfo(fast, new AssemblyInfo("Special Functions", new Version(9999, 9999), new Guid("2814e667-4e12-48b1-8d51-194e480eabc5")), ""));
                        var approximations = new SpecialFunctions.SpecialFunctions();
                        approximations.Initialize();
                        // Each plugin goes in at index 0, so this one, inserted second, ends up
                        // ahead of the fast plugin in the list.
                        GlobalProfile.Plugins.Insert(0, new PluginInfo(approximations, new AssemblyInfo("Special Functions", new Version(9999, 9999), new Guid("2814e667-4e12-48b1-8d51-194e480eabc5")), ""));
                        // Runs after both plugins are in the list, and only on the first load.
                        PrimitivesManager.Reset();
                        loaded = true;
                    }
                }
                return profile;
            }
        }

        static string Show(string text, params string[] definitions)
        {
            var p = Profile;
            // Definitions are preprocessed into this new store, in order, before the text is
            // evaluated against it.
            var store = new Store(p) { Optimization = OptimizationType.Numeric };
            foreach (var definition in definitions)
                Decision.Preprocessing(Entry.Create(TermsConverter.ToTerms(definition)), store);
            var value = Decision.NumericCalculation(Entry.Create(TermsConverter.ToTerms(text)), store);
            // FractionsType.Decimal makes non-integers come out as decimals, such as the 1.5 in
            // the range case, while the other settings come from the profile.
            return TermsConverter.ToString(value.obj.ToTerms(p.DecimalPlaces, p.ExponentialThreshold, FractionsType.Decimal,
                                                             p.TrailingZeros, p.SignificantDigits, p.RoundingMode));
        }

        /// <summary>
        /// Results are written as mat(elements, rows, cols), so range(1,5) is a 5-by-1 column.
        /// Worked: the sum of k^2 for k=1..3 is 14 and the product of 1..4 is 24, giving 38; rows 2
        /// plus cols 3 plus length 3 gives 8; the logic case is 0+1+0=1.
        /// </summary>
        [Theory]
        [InlineData("if(2>1,10,20)", "10")]
        [InlineData("if(2<1,10,20)", "20")]
        [InlineData("line(s:0,for(k,range(1,10),s:s+k),s,3,1)", "55")]
        [InlineData("line(s:0,for(k:1,k≤10,k:k+1,s:s+k),s,3,1)", "55")]
        [InlineData("line(s:0,k:0,while(k<10,line(k:k+1,s:s+k,2,1)),s,4,1)", "55")]
        [InlineData("sum(k^2,k,1,3)+product(k,k,1,4)", "38")]
        [InlineData("range(1,5)", "mat(1,2,3,4,5,5,1)")]
        [InlineData("range(1,2,1.5)", "mat(1,1.5,2,3,1)")]
        [InlineData("rows(mat(1,2,3,4,5,6,2,3))+cols(mat(1,2,3,4,5,6,2,3))+length(mat(1,2,3,3,1))", "8")]
        [InlineData("transpose(mat(1,2,3,4,5,6,2,3))", "mat(1,4,2,5,3,6,3,2)")]
        [InlineData("try(1/0,7)", "7")]
        [InlineData("(1&0)+(1|0)+(0|0)", "1")]
        [InlineData("vectorize(mat(1,2,3,3,1)^2)", "mat(1,4,9,3,1)")]
        public void ProgrammingFunctions(string text, string shown)
        {
            Assert.Equal(shown, Show(text));
        }

        /// <summary>
        /// Without bounds, solve returns both roots of x^2-4 as a 2-by-1 matrix, and the bounds 0
        /// to 10 leave only 2. The integral of x^2 over 0..3 is 27/3=9, and Gamma(5) is 4!=24.
        /// </summary>
        [Theory]
        [InlineData("solve(x^2-4,x)", "mat(-2,2,2,1)")]
        [InlineData("solve(x^2-4,x,0,10)", "2")]
        [InlineData("int(x^2,x,0,3)", "9")]
        [InlineData("Gamma(5)", "24")]
        public void Approximations(string text, string shown)
        {
            Assert.Equal(shown, Show(text));
        }

        [Theory]
        [InlineData("diff(x^3,x)", "3*x^2")]
        [InlineData("diff(x^3,x,2)", "6*x")]
        public void DifferentiationIsSymbolic(string text, string shown)
        {
            // There is no numeric optimization here, and SymbolicCalculation keeps x free, so the
            // derivative stays an expression such as 3*x^2.
            var store = new Store(Profile);
            var value = Decision.SymbolicCalculation(Entry.Create(TermsConverter.ToTerms(text)), store);

            Assert.Equal(shown, TermsConverter.ToString(value.ToTerms()));
        }

        [Theory]
        [InlineData("solve(x^2-4,2)", Errors.ErrBadSolveVar)]
        [InlineData("int(x^2,2,0,3)", Errors.ErrBadArgs)]
        [InlineData("diff(x^3,x,-1)", Errors.ErrBadDiffOrder)]
        [InlineData("solve(x^2<4,x)", Errors.ErrUnableComprare)]
        [InlineData("vectorize(f(x):x^2)", Errors.ProcedureOutputValueIsUndefined)]
        public void BadCallsRaiseTheirErrorWithTheLanguageText(string text, Errors error)
        {
            // ThrowsAny accepts GeneralException or any type derived from it.
            var e = Assert.ThrowsAny<GeneralException>(() => Show(text));

            Assert.Equal(error, e.ErrorId);
            // The message must equal the current language's error string, looked up by the enum's
            // integer value.
            Assert.Equal(Profile.CurrentLanguage.StringsErrors[(int)error], e.GetErrorText(Profile));
        }
    }
}
