/*
 * Rewrites MItem expression trees with a fixed table of pattern rules, each given as a pair of
 * formula strings. The table is parsed once, on first use, into simplified MItem patterns. Compose
 * applies every rule that is not decompose-only from input to output pattern, and Decompose
 * applies the rest in reverse. For each rule, AcceptRule walks the whole tree: AcceptRuleIn binds
 * pattern variables to subtrees, and AcceptRuleOut copies the output pattern with those bindings
 * substituted.
 */
using System;
using System.Collections.Generic;
using TalviMex.Manager;
using System.Collections;

namespace TalviMex.Math.Symbolic
{
    /// <summary>
    /// Контроллер правил модификации выражений.
    /// </summary>
    public class BasicRules
    {
        /// <summary>
        /// Parsed rule table, null until the Rules getter first builds it and shared afterwards.
        /// </summary>
        private static List<RuleParams> rules = null;

        /// <summary>
        /// Matches a subtree against a pattern and adds variable bindings to args. A pattern
        /// operand is a variable unless it is HardText without a leading apostrophe, and its
        /// Inverse flag must equal the subtree's. A name seen again must bind an equal subtree,
        /// compared after GetItemWithOptions(true, false), so sin(a)/cos(b) fails sin(x)/cos(x)
        /// once x holds a. Any other node needs the same type, text, child count, Inverse and
        /// Negative, and every child must match.
        /// </summary>
        private static bool AcceptRuleIn(MItem item, MItem rule, ref Dictionary<string, MItem> args)
        {
            if (rule.Type == TermType.Operand && 
                (rule.Origin != TermOrigin.HardText || rule.Text.StartsWith("'")) && 
                item.Inverse == rule.Inverse)
            {
                // For an inverse subtree, the value bound is GetItemWithOptions(false, true) of
                // it, not the subtree itself.
                MItem matched = (item.Inverse ? item.GetItemWithOptions(false, true) : item);
                MItem bound;
                if (!args.TryGetValue(rule.Text, out bound))
                    args.Add(rule.Text, matched);
                else if (matched.GetItemWithOptions(true, false) != bound.GetItemWithOptions(true, false))
                    return false; 
            }
            else if (item.Type != rule.Type ||
                item.Text != rule.Text ||
                item.Items.Length != rule.Items.Length ||
                item.Inverse != rule.Inverse ||
                item.Negative != rule.Negative)
                return false;
            else
                for (int i = item.Items.Length - 1; i >= 0; i--)
                    if (!AcceptRuleIn(item.Items[i], rule.Items[i], ref args))
                        return false;
            return true;
        }

        /// <summary>
        /// Substitutes bindings in place. An operand named by a binding becomes a new MItem built
        /// from the bound subtree, with Negative and Inverse flipped where the placeholder had them
        /// set, so -x with x bound to -a gives a. Unbound operands stay unchanged, and other nodes
        /// recurse into their children.
        /// </summary>
        private static void AcceptRuleOut(Dictionary<string, MItem> args, ref MItem result)
        {
            if (result.Type == TermType.Operand)
            {
                foreach (KeyValuePair<string, MItem> kp in args)
                    if (result.Text == kp.Key)
                    {
                        bool neg = result.Negative;
                        bool inv = result.Inverse;
                        result = new MItem(kp.Value);
                        if (neg) result.Negative = !result.Negative;
                        if (inv) result.Inverse = !result.Inverse;

                        return;
                    }
            }
            else
                for (int i = result.Items.Length - 1; i >= 0; i--)
                    AcceptRuleOut(args, ref result.Items[i]);
        }

        /// <summary>
        /// Rewrites item, then every node under it. The root is matched only by type, text and
        /// child count; its sign flags are carried onto the rewritten node by flipping instead. A
        /// rewrite needs all children to match and at least one binding, so a pattern without
        /// variables never fires. Recursion then also visits children just produced from ruleOut.
        /// </summary>
        private static MItem AcceptRule(MItem item, MItem ruleIn, MItem ruleOut)
        {
            MItem result = item;

            if (item.Type == ruleIn.Type &&
                item.Text == ruleIn.Text &&
                item.Items.Length == ruleIn.Items.Length)
            {
                Dictionary<string, MItem> args = new Dictionary<string, MItem>();
                for (int i = ruleIn.Items.Length - 1; i >= 0; i--)
                    if (!AcceptRuleIn(item.Items[i], ruleIn.Items[i], ref args))
                    {
                        // Clearing partial bindings makes the Count test below treat this as no
                        // match.
                        args.Clear();
                        break;
                    }

                if (args.Count > 0)
                {
                    result = new MItem(ruleOut);

                    if (item.Negative) result.Negative = !result.Negative;
                    if (item.Inverse) result.Inverse = !result.Inverse;

                    AcceptRuleOut(args, ref result);
                }
            }

            for (int i = result.Items.Length - 1; i >= 0; i--)
                result[i] = AcceptRule(result[i], ruleIn, ruleOut);

            return result;
        }

        private class RuleParams
        {
            public MItem ruleIn;
            public MItem ruleOut;
            public RuleType type;

            public RuleParams(MItem ruleIn, MItem ruleOut, RuleType type)
            {
                this.ruleIn = ruleIn;
                this.ruleOut = ruleOut;
                this.type = type;
            }
        }

        /// <summary>
        /// Direction of a rule: compose-only, decompose-only, or used both ways.
        /// </summary>
        private enum RuleType
        {
            Compose,
            Decompose,
            Both,
        }

        /// <summary>
        /// Parses both strings through TermsConverter and Converter and simplifies each before
        /// storing the pair.
        /// </summary>
        private static void AddRuleToList(List<RuleParams> rules, string ruleInText, string ruleOutText, RuleType type)
        {
            MItem rin = Converter.ToMItem(TermsConverter.ToTerms(ruleInText));
            rin = Expression.Simplify(rin);

            MItem rout = Converter.ToMItem(TermsConverter.ToTerms(ruleOutText));
            rout = Expression.Simplify(rout);

            rules.Add(new RuleParams(rin, rout, type));
        }

        /// <summary>
        /// The field is assigned only after the list is complete. Order matters, because each rule
        /// runs over the whole tree in turn and later rules see the output of earlier ones.
        /// </summary>
        private static IEnumerable<RuleParams> Rules
        {
            get
            {
                if (rules == null)
                {
                    List<RuleParams> res = new List<RuleParams>();

                    // радикалы
                    AddRuleToList(res, "x^{1/2}", "sqrt(x)", RuleType.Both);
                    AddRuleToList(res, "x^{1/b}", "nthroot(x,b)", RuleType.Both);
                    AddRuleToList(res, "x^{a/b}", "nthroot(x,b)^a", RuleType.Both);

                    // sin(alpha - beta), sin(2*alpha), etc
                    AddRuleToList(res, "sys(x+y,x-y,2,1)", "x±y", RuleType.Decompose);
                    AddRuleToList(res, "sys(x-y,x+y,2,1)", "x∓y", RuleType.Decompose);

                    // tansferring to standart derivatives
                    AddRuleToList(res, "sin(x)/cos(x)", "tan(x)", RuleType.Compose);
                    AddRuleToList(res, "cos(x)/sin(x)", "cot(x)", RuleType.Compose);
                    AddRuleToList(res, "sin(x)*cot(x)", "cos(x)", RuleType.Compose);
                    AddRuleToList(res, "cos(x)*tan(x)", "sin(x)", RuleType.Compose);
                    AddRuleToList(res, "tan(x)*cot(x)", "1", RuleType.Compose);
                    AddRuleToList(res, "cot(x)*tan(x)", "1", RuleType.Compose);

                    rules = res;
                }
                return rules;
            }
        }

        public static MItem Decompose(MItem item)
        {
            MItem current = item;
            foreach (RuleParams rp in Rules)
                if (rp.type != RuleType.Compose)
                    current = AcceptRule(current, rp.ruleOut, rp.ruleIn);
            return current;
        }

        public static MItem Compose(MItem item)
        {
            MItem current = item;
            foreach (RuleParams rp in Rules)
                if (rp.type != RuleType.Decompose)
                    current = AcceptRule(current, rp.ruleIn, rp.ruleOut);
            return current;
        }
    }
}
