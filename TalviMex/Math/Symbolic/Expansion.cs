/*
 * Rewrites a converted tree bottom-up, replacing each child in place with its prepared form. A
 * unary minus toggles its operand's Negative flag and is dropped. A binary minus toggles the
 * second operand's Negative flag and becomes "+". A division toggles the divisor's Inverse flag
 * and becomes "*". Flatten then merges children that carry the same operator and no flags.
 * Example: (a-b)-c gives +(a, -b, -c).
 */
using System;
using System.Collections.Generic;

using TalviMex.Manager;

namespace TalviMex.Math.Symbolic
{
    /// <summary>
    /// Brings a converted tree into the form MItem works in: "-" and "/" become the Negative and Inverse flags,
    /// nested "+" and "*" are merged.
    /// </summary>
    public static class Expansion
    {
        public static MItem Prepare(MItem item)
        {
            // Children are prepared first, so that Flatten sees operators already rewritten to "+"
            // or "*".
            for (int i = 0; i < item.Items.Length; i++)
                if (item.Items[i] != null)
                    item.Items[i] = Prepare(item.Items[i]);

            if (item.Type != TermType.Operator)
                return item;

            switch (item.Text)
            {
                case "-":
                    if (item.Items.Length == 1)
                    {
                        item.Items[0].Negative = !item.Items[0].Negative;
                        // The dropped minus passes its own flags to the operand through Sign.
                        // Because Sign toggles, -(-x) returns x with Negative off.
                        return Sign(item.Items[0], item);
                    }
                    if (item.Items.Length == 2)
                    {
                        item.Items[1].Negative = !item.Items[1].Negative;
                        return Flatten(item, "+");
                    }
                    // A minus with another number of operands is returned unchanged.
                    break;
                case "+":
                    if (item.Items.Length == 1)
                        return Sign(item.Items[0], item);
                    return Flatten(item, "+");
                case "/":
                    if (item.Items.Length == 2)
                    {
                        item.Items[1].Inverse = !item.Items[1].Inverse;
                        return Flatten(item, "*");
                    }
                    break;
                case "*":
                    return Flatten(item, "*");
            }
            return item;
        }

        // the flags of an operator that is dropped go to its operand
        private static MItem Sign(MItem item, MItem op)
        {
            if (op.Negative)
                item.Negative = !item.Negative;
            if (op.Inverse)
                item.Inverse = !item.Inverse;
            return item;
        }

        private static MItem Flatten(MItem item, string text)
        {
            List<MItem> items = new List<MItem>();
            foreach (MItem o in item.Items)
            {
                // A child carrying Negative or Inverse stays a single item, because merging its
                // operands would lose the flag. a-(b+c) keeps (b+c) nested and marked negative.
                if (o.Type == TermType.Operator && o.Text == text && !o.Negative && !o.Inverse)
                    items.AddRange(o.Items);
                else
                    items.Add(o);
            }
            // The new operator keeps the original's origin and flags.
            return MItem.Create(items.ToArray(), text, TermType.Operator, item.Origin, item.Negative, item.Inverse, true);
        }
    }
}
