using System;
using TalviMex.Manager;
using TalviMex.Math.Numeric;
using TalviMex.Math.Symbolic;

namespace TalviMex.Math
{
    /// <summary>
    /// Evaluation as a worksheet asks for it: preprocessing (plugins, definitions, substitution), then numeric or symbolic calculation.
    /// </summary>
    public static class Decision
    {
        /// <summary>
        /// Raised by the operands break and continue; the message is the rule's name.
        /// </summary>
        public class RuleException : Exception
        {
            public RuleException(string rule) : base(rule) { }
        }

        /// <summary>
        /// Returns a new tree in which plugin terms are evaluated by their plugins, ':' definitions are made
        /// (giving the value defined, or null for a function), variables are replaced by their values, and
        /// names without a value stay symbols. Under numeric optimization what can be computed is computed
        /// (not under vectorization, where f(mat(…)) must stay for vectorize to take apart).
        /// </summary>
        public static Entry Preprocessing(Entry value, Store store)
        {
            if (value == null)
                return null;
            Entry result;
            // Plugins see the term before brackets or operands are touched, so they receive their
            // arguments unevaluated.
            if (TryPlugin(value, store, out result))
                return result;
            switch (value.Type)
            {
                case TermType.Bracket:
                    return Preprocessing(value.Items[0], store);
                case TermType.Operand:
                    var definition = store.Find(value.Text, 0);
                    if (definition != null)
                        return new Entry(definition.IsTerminator ? value : definition.Result);
                    var builtIn = TalviMex.Math.Numeric.Expression.BuiltInVariable(store, value.Text);
                    // A built-in name that has no value, such as break or continue, aborts
                    // evaluation with the name as the message.
                    if (builtIn != null && builtIn.Value == null)
                        throw new RuleException(value.Text);
                    return new Entry(value);
                case TermType.Operator:
                    if (value.Text == ":" && value.ArgsCount == 2)
                        return Define(value, store);
                    break;
            }
            var processed = new Entry(value.Text, value.Type, Array.ConvertAll(value.Items, item => Preprocessing(item, store))) { Tag = value.Tag };
            if (store.Optimization == OptimizationType.Numeric && !store.IsUnderVectorization)
            {
                try
                {
                    // NotDefinedException keeps the tree symbolic. Any other exception propagates.
                    return Entry.Create(TalviMex.Math.Numeric.Expression.Calculate(processed, store).obj.ToTerms());
                }
                catch (NotDefinedException)
                {
                }
            }
            return processed;
        }

        public static Term[] Preprocessing(Term[] value, ref Store store)
        {
            var result = Preprocessing(Entry.Create(value), store);
            // A function definition gives null, which becomes an empty term array.
            return result == null ? new Term[0] : result.ToTermsList().ToArray();
        }

        public static TNumber NumericCalculation(Entry value, Store store)
        {
            return TalviMex.Math.Numeric.Expression.Calculate(Preprocessing(value, store), store);
        }

        public static MItem SymbolicCalculation(Entry value, Store store)
        {
            return TalviMex.Math.Symbolic.Expression.SimplifyEx(Preprocessing(value, store), store);
        }

        public static Term[] SymbolicCalculation(Term[] value, ref Store store)
        {
            return SymbolicCalculation(Entry.Create(value), store).ToTerms();
        }

        /// <summary>
        /// Hands a term a plugin handles to that plugin, its arguments unevaluated.
        /// </summary>
        static bool TryPlugin(Entry value, Store store, out Entry result)
        {
            result = null;
            PluginInfo plugin;
            if (!TermInfo.dataPlugIns.IsHandled(store.SessionProfile, value, out plugin, store, true) || plugin == null)
                return false;
            var fast = plugin.Plugin as IPluginLowLevelEvaluationFast;
            if (fast == null || !fast.TryEvaluateExpression(value, store, out result))
                return false;
            // The dependency is recorded only when the plugin actually produced the result.
            store.AddDependency(plugin.Info);
            return true;
        }

        /// <summary>
        /// name:value stores the preprocessed value and gives it; f(x,…):body stores the body, in which the
        /// parameters stay symbols, and gives null.
        /// </summary>
        static Entry Define(Entry value, Store store)
        {
            Entry left = value.Items[0], right = value.Items[1];
            if (left.Type == TermType.Operand)
            {
                var defined = Preprocessing(right, store);
                store.AddDefinition(left.Text, defined);
                return defined == null ? null : new Entry(defined);
            }
            Entry[] arguments;
            Term[] variables;
            if (left.Type != TermType.Function ||
                TalviMex.Manager.Expression.CheckDefinition(store.SessionProfile, left, out arguments, out variables) != variables.Length)
                throw new MathException(Errors.kInvalidArgumentName, left);
            int count = store.Count;
            bool wasDefProcessing = store.IsDefProcessing;
            Entry body;
            try
            {
                store.IsDefProcessing = true;
                foreach (var variable in variables)
                {
                    // The parameters are pushed as terminators so that Preprocessing leaves them
                    // as symbols in the body.
                    store.AddTerminator(variable);
                    store[store.Count - 1].IsArgument = true;
                }
                body = Preprocessing(right, store);
            }
            finally
            {
                // This runs even if the body throws, so the parameters never outlive the
                // definition and the flag is restored.
                store.RemoveRange(count, store.Count - count);
                store.IsDefProcessing = wasDefProcessing;
            }
            store.AppendDefinition(left.Text, variables, body);
            return null;
        }
    }
}
