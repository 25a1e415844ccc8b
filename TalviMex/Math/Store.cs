using System;
using System.Collections.Generic;
using System.Linq;
using TalviMex.Manager;
using TalviMex.Math.Symbolic;

namespace TalviMex.Math
{
    /// <summary>
    /// The definitions an evaluation sees, in the order they were made; the last of a name wins.
    /// </summary>
    public class Store : ActionContext, IEvaluationActionContext
    {
        /// <summary>
        /// Definitions are kept in the order they were made and never reordered. Lookups scan from
        /// the end, so the newest definition of a name hides older ones.
        /// </summary>
        readonly List<Definition> definitions = new List<Definition>();

        public Store(SessionProfile sessionProfile) : base(sessionProfile) { }

        public OptimizationType Optimization { get; set; }
        public bool IsUnderVectorization { get; set; }
        public bool IsDefProcessing { get; set; }
        public bool SkipClearOnError { get; set; }

        public int Count { get { return definitions.Count; } }

        public Definition this[int index] { get { return definitions[index]; } }

        /// <summary>
        /// Defines a variable; a null value leaves it undefined (a terminator) until UpdateAt.
        /// </summary>
        public int AddDefinition(string name, Entry value)
        {
            // A variable is a definition with no parameters.
            return AppendDefinition(name, new Term[0], value);
        }

        public int AppendDefinition(string name, Term[] variables, Entry value)
        {
            definitions.Add(new Definition(name, variables, value));
            // The returned index shifts down when an earlier definition is removed with RemoveAt
            // or RemoveRange.
            return definitions.Count - 1;
        }

        public void UpdateAt(int index, Entry value)
        {
            // The value is replaced in place, so the definition keeps its position and therefore
            // its precedence.
            definitions[index].Result = value;
        }

        public void RemoveAt(int index)
        {
            definitions.RemoveAt(index);
        }

        public void RemoveRange(int index, int count)
        {
            definitions.RemoveRange(index, count);
        }

        /// <summary>
        /// Makes the name stay a symbol: it has no value from here on.
        /// </summary>
        public void AddTerminator(Term term)
        {
            // A terminator has a null value. Find still returns it, which hides earlier
            // definitions of the name, while Contains reports that it has no value.
            definitions.Add(new Definition(term.Text, new Term[0], (Entry)null));
        }

        /// <summary>
        /// Undefines every definition of the name.
        /// </summary>
        public void Clear(Entry value)
        {
            // Definitions are renamed to the placeholder instead of removed, so the list and every
            // index into it stay as they were. Lookups by the old name no longer match them.
            foreach (var definition in definitions.Where(d => d.Name == value.Text))
                definition.Name = Symbols.Placeholder;
        }

        /// <summary>
        /// The latest definition of a variable (argsCount 0) or of a function with that many parameters.
        /// </summary>
        internal Definition Find(string name, int argsCount)
        {
            int index = IndexOf(name, argsCount);
            return index < 0 ? null : definitions[index];
        }

        int IndexOf(string name, int argsCount)
        {
            // Both the name and the parameter count must match, so a variable f, f(x) and f(x,y)
            // are separate definitions. Deleted definitions are skipped.
            for (int i = definitions.Count - 1; i >= 0; i--)
                if (!definitions[i].IsDeleted && definitions[i].Name == name && definitions[i].Variables.Length == argsCount)
                    return i;
            return -1;
        }

        static int ArgsCountOf(IPrimitive value)
        {
            // Anything that is not a function is looked up as a variable.
            return value.Type == TermType.Function ? value.ArgsCount : 0;
        }

        /// <summary>
        /// Whether the variable has a value, and the index of its latest definition.
        /// </summary>
        public bool Contains(Entry name, out int index)
        {
            // index is -1 when the name is not found. It is set even when the definition found is
            // a terminator.
            index = IndexOf(name.Text, 0);
            return index >= 0 && !definitions[index].IsTerminator;
        }

        /// <summary>
        /// Whether at least one of them has a value.
        /// </summary>
        public bool Contains(params IPrimitive[] value)
        {
            Definition definition;
            // This is true as soon as one of them has a value. An empty argument list gives false.
            return value.Any(v => Contains(v, out definition));
        }

        /// <summary>
        /// Whether it has a value; the definition is given even when it has none (a terminator or a parameter).
        /// </summary>
        public bool Contains(IPrimitive value, out Definition def)
        {
            // def is filled even for a terminator, so callers can tell "no definition" (null) from
            // "defined as a symbol".
            def = Find(value.Text, ArgsCountOf(value));
            return def != null && !def.IsTerminator;
        }

        /// <summary>
        /// Whether every name in the item is known: numbers, texts, units, built-ins, plugin terms and the store's definitions.
        /// </summary>
        public bool IsDefined(MItem item, bool recursive)
        {
            PluginInfo plugin;
            TermInfo info;
            // Every node of the entry must pass. A name whose latest definition is a terminator
            // fails Contains, so it counts as known only if it is also a built-in or plugin term.
            return item.ToEntry().GetRevertedEnumerator().All(e =>
                e.Type == TermType.Operator || e.Type == TermType.Bracket || MathMethods.IsTextOrNumber(e) || Contains(e) ||
                TermInfo.dataBuiltIn.Contains(SessionProfile, e, out plugin, out info) ||
                TermInfo.dataPlugIns.Contains(SessionProfile, e, out plugin, out info, this));
        }
    }
}
