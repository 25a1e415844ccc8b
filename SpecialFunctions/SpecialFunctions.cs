/*
 * Evaluates calls to int, solve, Gamma and the differentiation function by handing their arguments
 * to Approximations, and wraps the answer back into an Entry. GetTermsHandled declares the
 * accepted signatures. "solve" and Functions.Diff are each declared twice, with different argument
 * counts. TryEvaluateExpression first turns every argument of the call into its own term array. It
 * then dispatches on the function's text. For non-functions and unmatched names it returns false,
 * with a null result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalviMex.Manager;
using TalviMex.Math;

namespace SpecialFunctions
{
    /// <summary>
    /// Main class for the plugin "Special functions": the approximations (integration, solve, Gamma, differentiation).
    /// </summary>
    public class SpecialFunctions :
        IPluginLowLevelEvaluationFast
    {
        #region IPlugin Members

        /// <summary>
        /// Gets information about the terms handled by this plugin.
        /// </summary>
        public TermInfo[] GetTermsHandled(SessionProfile sessionProfile)
        {
            // Each TermInfo gives a name, the kind of term, and one ArgumentInfo per argument. The
            // duplicated names differ only in arity: solve takes 2 or 4 arguments, and Diff takes
            // 2 or 3.
            return new[]
            {
                new TermInfo("int", TermType.Function, String.Empty, FunctionSections.Unknown, true,
                             new ArgumentInfo(ArgumentSections.Expression), new ArgumentInfo(ArgumentSections.Variable),
                             new ArgumentInfo(ArgumentSections.RealNumber), new ArgumentInfo(ArgumentSections.RealNumber)),
                new TermInfo("solve", TermType.Function, String.Empty, FunctionSections.Unknown, true,
                             new ArgumentInfo(ArgumentSections.Expression), new ArgumentInfo(ArgumentSections.Variable)),
                new TermInfo("solve", TermType.Function, String.Empty, FunctionSections.Unknown, true,
                             new ArgumentInfo(ArgumentSections.Expression), new ArgumentInfo(ArgumentSections.Variable),
                             new ArgumentInfo(ArgumentSections.RealNumber), new ArgumentInfo(ArgumentSections.RealNumber)),
                new TermInfo("Gamma", TermType.Function, String.Empty, FunctionSections.Unknown, true,
                             new ArgumentInfo(ArgumentSections.RealNumber)),
                new TermInfo(Functions.Diff, TermType.Function, String.Empty, FunctionSections.Unknown, true,
                             new ArgumentInfo(ArgumentSections.Expression), new ArgumentInfo(ArgumentSections.Variable)),
                new TermInfo(Functions.Diff, TermType.Function, String.Empty, FunctionSections.Unknown, true,
                             new ArgumentInfo(ArgumentSections.Expression), new ArgumentInfo(ArgumentSections.Variable),
                             new ArgumentInfo(ArgumentSections.RealNumber))
            };
        }

        /// <summary>
        /// Initializes the plugin.
        /// </summary>
        public void Initialize()
        {
        }

        public void Dispose()
        {
        }
        #endregion

        #region IPluginLowLevelEvaluationFast Members

        public bool TryEvaluateExpression(Entry value, Store context, out Entry result)
        {
            result = null;
            if (value.Type != TermType.Function)
                return false;
            // args[i] holds the terms of the i-th argument, so args.Length equals the argument
            // count of the call.
            Term[][] args = value.Items.Select(item => item.ToTermsList().ToArray()).ToArray();
            switch (value.Text)
            {
                case "int":
                    // The arguments go in declared order: the expression, the variable, then the
                    // two real-number arguments.
                    result = Entry.Create(Approximations.NumericIntegration(context.SessionProfile, args[0], args[1], args[2], args[3], context).obj.ToTerms());
                    return true;
                case "solve":
                    // Only the 2- and 4-argument forms of solve are declared. A call such as
                    // solve(expr; x) has args.Length 2 and takes the short overload; anything else
                    // takes the 4-argument one.
                    var roots = args.Length == 2
                        ? Approximations.NumericSolve(context.SessionProfile, args[0], args[1], context)
                        : Approximations.NumericSolve(context.SessionProfile, args[0], args[1], args[2], args[3], context);
                    result = Entry.Create(roots.obj.ToTerms());
                    return true;
                case "Gamma":
                    result = Entry.Create(Approximations.GammaFunction(args[0], context).obj.ToTerms());
                    return true;
                case Functions.Diff:
                    // Differentiate receives the whole args array because Diff has both a 2- and a
                    // 3-argument form. It already returns terms, so no .obj.ToTerms() step
                    // follows.
                    result = Entry.Create(Approximations.Differentiate(args, context));
                    return true;
            }
            // Reached for any function name not in the switch, with result still null.
            return false;
        }
        #endregion
    }
}
