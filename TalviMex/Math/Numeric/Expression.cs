/*
 * Evaluates an expression tree to a value. Calculate wraps Evaluate, which recurses by term type.
 * Operands are literals, units or names, looked up first in the store and then among the built-in
 * variables. Operators evaluate their operands and pass the values to Arithmetic. Functions
 * evaluate every argument, then try a store definition before BuiltIns. A call to a store function
 * appends its arguments to the store as definitions and removes them afterwards, even when
 * evaluation throws.
 */
using System;
using System.Globalization;
using System.Linq;
using TalviMex.Manager;

namespace TalviMex.Math.Numeric
{
    /// <summary>
    /// The numeric evaluator: computes an expression tree against a store. It never changes the tree it is given.
    /// </summary>
    public static class Expression
    {
        /// <summary>
        /// Shared by the overloads that take no options. Its IgnoreZeroPowerZeroException is false,
        /// so 0^0 raises an error.
        /// </summary>
        static readonly CalculationOptions defaultOptions = new CalculationOptions();

        public static TNumber Calculate(Entry value, Store store)
        {
            return Calculate(value, store, defaultOptions);
        }

        public static TNumber Calculate(Entry value, Store store, CalculationOptions options)
        {
            // A missing tree is reported as an undefined output rather than as a null dereference.
            if (value == null)
                throw new MathException(Errors.ProcedureOutputValueIsUndefined);
            return new TNumber(Evaluate(value, store, options));
        }

        public static TNumber Calculate(Term[] value, Store store)
        {
            return Calculate(Entry.Create(value), store, defaultOptions);
        }

        public static TNumber Calculate(Term[] value, Store store, CalculationOptions options)
        {
            return Calculate(Entry.Create(value), store, options);
        }

        static TObject Evaluate(Entry node, Store store, CalculationOptions options)
        {
            switch (node.Type)
            {
                case TermType.Operand:
                    return Operand(node, store, options);
                case TermType.Operator:
                    return Operator(node, store, options);
                case TermType.Function:
                    return Function(node, store, options);
                case TermType.Bracket:
                    // A bracket evaluates its only item.
                    return Evaluate(node.Items[0], store, options);
            }
            throw new NotDefinedException(node);
        }

        /// <summary>
        /// A number (a leading '-' allowed), "text", ∞, a unit, a variable of the store or a built-in variable.
        /// </summary>
        static TObject Operand(Entry node, Store store, CalculationOptions options)
        {
            var text = node.Text;
            if (text == Symbols.Placeholder)
                throw new EmptyPlaceholderException(TermType.Operand);
            // Number literals are checked first, so they are never looked up as names.
            if (IsNumber(text))
                return new TDouble(ParseNumber(node));
            // Quoted text becomes a text value without its quotes. A length above 1 keeps a lone
            // quote from counting as text.
            if (text.Length > 1 && text.StartsWith("\"") && text.EndsWith("\""))
                return new TDouble(text.Substring(1, text.Length - 2));
            if (text == "∞")
                return new TInfinity(InfType.PlusInf);
            if (text.StartsWith("'"))
                return Unit(node, store, options);
            // Definitions with zero arguments in the store take precedence over built-in
            // variables. The definition's result is evaluated again at each use, against the
            // current store.
            var definition = store.Find(text, 0);
            if (definition != null)
            {
                if (definition.IsTerminator)
                    throw new NotDefinedException(node);
                return Evaluate(definition.Result, store, options);
            }
            var builtIn = BuiltInVariable(store, text);
            if (builtIn != null)
            {
                // A built-in variable without a value raises RuleException.
                if (builtIn.Value == null)
                    throw new Decision.RuleException(text);
                return Evaluate(builtIn.Value, store, options);
            }
            throw new NotDefinedException(node);
        }

        internal static SessionProfile.BuiltInVarInfo BuiltInVariable(Store store, string name)
        {
            var profile = store.SessionProfile;
            // Ordinary built-ins are searched before special ones, and the first name match wins.
            return profile.BuiltInVariables.Concat(profile.BuiltInSpecialVariables).FirstOrDefault(v => v.Name == name);
        }

        /// <summary>
        /// A unit: a base unit is 1 of itself; any other is its factor times its connection to the base units.
        /// </summary>
        static TObject Unit(Entry node, Store store, CalculationOptions options)
        {
            UnitInfo info;
            if (!UnitsManager.TryGetUnit(store.SessionProfile, node.Text, out info, true))
                throw new NotDefinedException(node);
            if (info.Connection == null)
                return new TDouble(1) { units = UnitPowers.Base(info.Text) };
            // A non-base unit is its connection, evaluated recursively, times its factor when one
            // is given.
            var value = Evaluate(Entry.Create(info.Connection), store, options);
            if (info.Factor != null && info.Factor.Length > 0)
                value = Arithmetic.Multiply(Evaluate(Entry.Create(info.Factor), store, options), value, node);
            return value;
        }

        static TObject Operator(Entry node, Store store, CalculationOptions options)
        {
            // A two-argument ":" is first rewritten by Decision.Preprocessing, and the rewritten
            // tree is evaluated. A null rewrite raises an undefined-output error.
            if (node.Text == ":" && node.ArgsCount == 2)
            {
                var value = Decision.Preprocessing(node, store);
                if (value == null)
                    throw new MathException(Errors.ProcedureOutputValueIsUndefined, node);
                return Evaluate(value, store, options);
            }
            if (node.Text == Symbols.Placeholder)
                throw new EmptyPlaceholderException(TermType.Operator);
            // The left operand is evaluated before the arity is checked, so its errors surface
            // first.
            var a = Evaluate(node.Items[0], store, options);
            if (node.ArgsCount == 1)
                switch (node.Text)
                {
                    case "+": return a;
                    case "-": return Arithmetic.Negate(a, node);
                    case "!": return BuiltIns.Factorial(a, node);
                    // A unary ± gives the pair (a, −a); ∓ gives the same pair reversed.
                    case "±": return new TSystem(new TNumber[] { a, Arithmetic.Negate(a, node) });
                    case "∓": return new TSystem(new TNumber[] { Arithmetic.Negate(a, node), a });
                }
            else if (node.ArgsCount == 2)
            {
                // "=" shows its left side; "@" attaches a unit contract to it.
                if (node.Text == "=" || node.Text == "@")
                    return a;
                // The right side is evaluated only here, so the right side of "=" and "@" is never
                // computed.
                var b = Evaluate(node.Items[1], store, options);
                switch (node.Text)
                {
                    case "+": return Arithmetic.Add(a, b, node);
                    case "-": return Arithmetic.Subtract(a, b, node);
                    case "*": return Arithmetic.Multiply(a, b, node);
                    case "/": return Arithmetic.Divide(a, b, node);
                    case "^": return Arithmetic.Power(a, b, node, options);
                    // a ± b gives the pair (a+b, a−b): 5 ± 2 gives (7, 3).
                    case "±": return new TSystem(new TNumber[] { Arithmetic.Add(a, b, node), Arithmetic.Subtract(a, b, node) });
                    case "∓": return new TSystem(new TNumber[] { Arithmetic.Subtract(a, b, node), Arithmetic.Add(a, b, node) });
                    // Comparisons give 1 or 0. Equality never throws, while ordering needs real
                    // scalars with equal units.
                    case Operators.Equivalence: return Truth(Arithmetic.AreEqual(a, b));
                    case Operators.Notequal: return Truth(!Arithmetic.AreEqual(a, b));
                    case Operators.Less: return Truth(Arithmetic.Compare(a, b, node) < 0);
                    case Operators.Lessequal: return Truth(Arithmetic.Compare(a, b, node) <= 0);
                    case Operators.Greater: return Truth(Arithmetic.Compare(a, b, node) > 0);
                    case Operators.Greaterequal: return Truth(Arithmetic.Compare(a, b, node) >= 0);
                }
            }
            // An operator that is unknown, or that has an unsupported arity, is not defined.
            throw new NotDefinedException(node);
        }

        static TObject Truth(bool value)
        {
            return new TDouble(value ? 1 : 0);
        }

        /// <summary>
        /// A function of the store (user functions come first), then a built-in one.
        /// </summary>
        static TObject Function(Entry node, Store store, CalculationOptions options)
        {
            // All arguments are evaluated before any lookup, and the definition is found by name
            // and argument count.
            var args = Array.ConvertAll(node.Items, item => Evaluate(item, store, options));
            var definition = store.Find(node.Text, node.ArgsCount);
            if (definition != null && !definition.IsTerminator)
            {
                // The store's length is recorded so that the finally block removes exactly the
                // argument definitions added here, whether or not evaluation throws. Each argument
                // value is turned back into terms for its definition.
                int count = store.Count;
                try
                {
                    for (int i = 0; i < args.Length; i++)
                        store.AddDefinition(definition.Variables[i].Text, Entry.Create(args[i].ToTerms()));
                    return Evaluate(definition.Result, store, options);
                }
                finally
                {
                    store.RemoveRange(count, store.Count - count);
                }
            }
            TObject result;
            // Built-ins are tried when no store definition exists, or when the definition is a
            // terminator.
            if (BuiltIns.TryCalculate(node, args, store, out result))
                return result;
            throw new NotDefinedException(node);
        }

        /// <summary>
        /// Whether the text is a number literal, a leading '-' allowed.
        /// </summary>
        internal static bool IsNumber(string text)
        {
            // The leading '-' is stripped, so "-5" counts as a number.
            return MathMethods.IsNumber(text.StartsWith("-") ? text.Substring(1) : text);
        }

        /// <summary>
        /// The value of a number literal or of a negated one.
        /// </summary>
        internal static double ParseNumber(Entry node)
        {
            // Nested unary minus recurses: -(-(3)) gives 3. Parsing uses the invariant culture, so
            // "1.5" reads with a dot whatever the locale.
            if (node.Type == TermType.Operator && node.Text == "-" && node.ArgsCount == 1)
                return -ParseNumber(node.Items[0]);
            return double.Parse(node.Text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
