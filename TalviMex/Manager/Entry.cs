/*
 * Represents an expression as a tree of nodes, each with text, a term type, child nodes and an
 * optional source term. The tree is built from a sequence of terms in postfix order and can be
 * turned back into one. Create and CreateMeta fold the sequence on a stack and drop bracket terms.
 * TryFixStructure keeps the brackets and then inserts new bracket nodes wherever the rules in
 * TryCorrectParenthesis require a child operator or function to be grouped. GetRevertedEnumerator
 * is the walk shared by counting, searching and the bracket pass; equality compares whole trees by
 * structure and ignores Tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalviMex.Manager
{
    public class Entry : IPrimitive<Entry>, IPrimitive
    {
        public string Text { get; set; }
        public TermType Type { get; set; }
        public int ArgsCount { get { return Items.Length; } }
        public Term Tag { get; set; }
        /// <summary>
        /// Children in operand order: Items[0] is the first operand, which is the one pushed
        /// earliest when the tree is built from postfix terms.
        /// </summary>
        public Entry[] Items { get; private set; }

        /// <summary>
        /// Counts this node and all its descendants, skipping null children; a + b gives 3.
        /// </summary>
        public int RecurseItemsCount
        {
            get
            {
                int cnt = 0;
                foreach (Entry entry in GetRevertedEnumerator())
                {
                    cnt++;
                }
                return cnt;
            }
        }

        /// <summary>
        /// A leaf operand with no children.
        /// </summary>
        public Entry(string text)
        {
            Text = text;
            Type = TermType.Operand;
            Items = new Entry[0];
        }
        /// <summary>
        /// items is stored as passed, not copied.
        /// </summary>
        public Entry(string text, TermType type, params Entry[] items)
        {
            Text = text;
            Type = type;
            Items = items;
        }
        /// <summary>
        /// Takes text and type from value but creates only an array of ArgsCount null children, and
        /// Tag stays null. GetRevertedEnumerator skips the null children until a caller fills them.
        /// </summary>
        public Entry(IPrimitive value)
        {
            Text = value.Text;
            Type = value.Type;
            Items = new Entry[value.ArgsCount];
        }
        /// <summary>
        /// Deep copy: every child node is copied recursively, while Tag refers to the same term as
        /// the source.
        /// </summary>
        public Entry(Entry value)
        {
            Text = value.Text;
            Type = value.Type;
            Tag = value.Tag;
            Items = new Entry[value.Items.Length];
            for (int cnt = 0; cnt < value.Items.Length; cnt++)
            {
                Items[cnt] = new Entry(value.Items[cnt]);
            }
        }

        /// <summary>
        /// Builds a tree from terms in postfix order. Each term pops its ArgsCount operands off the
        /// stack, filling Items from the back so that Items[0] is the earliest operand, then pushes
        /// the new node. For example, a, b, + (2 args) pops b into Items[1] and a into Items[0]. A
        /// bracket term is replaced by its single operand, so grouping is dropped. A term needing
        /// more operands than the stack holds makes Pop throw InvalidOperationException.
        /// </summary>
        public static Entry Create(IEnumerable<Term> value)
        {
            Stack<Entry> stack = new Stack<Entry>();
            foreach (Term term in value)
            {
                int argsCount = term.ArgsCount;
                Entry[] items = new Entry[argsCount];
                for (int i = items.Length - 1; i >= 0; i--)
                {
                    items[i] = stack.Pop();
                }

                switch (term.Type)
                {
                    //remove brackets
                    case TermType.Bracket:
                        stack.Push(items[0]);
                        break;
                    //preserve everything else
                    default:
                        stack.Push(new Entry(term.Text, term.Type, items));
                        break;
                }
            }

            //empty operand
            if (stack.Count == 0)
            {
                return null;
            }
            // If more than one tree is left on the stack, only the last one pushed is returned.
            return stack.Pop();
        }

        /// <summary>
        /// Same folding as Create, but each new node keeps its source term in Tag so that
        /// ToTagsList can return the original terms. Bracket terms are dropped and leave no Tag.
        /// </summary>
        public static Entry CreateMeta(IEnumerable<Term> value)
        {
            Stack<Entry> stack = new Stack<Entry>();
            foreach (Term term in value)
            {
                int argsCount = term.ArgsCount;
                Entry[] items = new Entry[argsCount];
                for (int i = items.Length - 1; i >= 0; i--)
                {
                    items[i] = stack.Pop();
                }

                switch (term.Type)
                {
                    //remove brackets
                    case TermType.Bracket:
                        stack.Push(items[0]);
                        break;
                    //preserve everything else
                    default:
                        stack.Push(new Entry(term.Text, term.Type, items) { Tag = term });
                        break;
                }
            }

            //empty operand
            if (stack.Count == 0)
            {
                return null;
            }
            return stack.Pop();
        }

        /// <summary>
        /// Folds the terms like Create but keeps bracket nodes, then lets TryCorrectParenthesis
        /// insert any missing ones. Returns true when brackets were added, or when the walk from
        /// the root visits fewer nodes than there were terms; that happens when the sequence left
        /// several trees on the stack and only the top one is in entry. entry is set whenever terms
        /// is non-empty, even when false is returned, and an empty sequence gives null and false.
        /// </summary>
        public static bool TryFixStructure(IEnumerable<Term> terms, out Entry entry)
        {
            Stack<Entry> stack = new Stack<Entry>();
            int cntA = 0;
            foreach (Term term in terms)
            {
                cntA++;
                int argsCount = term.ArgsCount;
                Entry[] items = new Entry[argsCount];
                for (int i = items.Length - 1; i >= 0; i--)
                {
                    items[i] = stack.Pop();
                }
                stack.Push(new Entry(term.Text, term.Type, items));
            }

            //empty operand
            if (stack.Count == 0)
            {
                entry = null;
                return false;
            }
            entry = stack.Pop();
            int cntB;
            bool wasChanged = entry.TryCorrectParenthesis(out cntB);
            if ((wasChanged) || (cntB != cntA)) //in case counters do not match, something went wrong
                return true;

            return false;
        }

        /// <summary>
        /// Walks the tree from the root and, for each node, may replace a child with a new "("
        /// bracket node wrapping it; cnt ends as the number of nodes visited. A node is yielded
        /// before its children are pushed, so an inserted bracket is itself walked and counted, and
        /// the child it wraps is still checked.
        /// </summary>
        private bool TryCorrectParenthesis(out int cnt)
        {
            cnt = 0;
            bool wasChanged = false;
            foreach (Entry entry in GetRevertedEnumerator())
            {
                cnt++;
                switch (entry.Type)
                {
                    case TermType.Operator:
                        switch (entry.ArgsCount)
                        {
                            // A unary operator wraps an operator operand unless that operand is /,
                            // ^, * or †, so a unary operator over a+b becomes applied to (a+b),
                            // while a*b stays bare.
                            case 1: // unary
                                if (entry.Items[0].Type == TermType.Operator)
                                {
                                    if (entry.Items[0].Text != "/")
                                    {
                                        if (entry.Items[0].Text != "^")
                                        {
                                            if (entry.Items[0].Text != "*")
                                            {
                                                if (entry.Items[0].Text != "†")
                                                {
                                                    entry.Items[0] = new Entry("(", TermType.Bracket, new Entry[] { entry.Items[0] });
                                                    wasChanged = true;
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                            case 2: // binary
                                #region correct containers
                                // Binary operators other than @ and = wrap a ":" operand on either
                                // side.
                                if ((entry.Type == TermType.Operator) && (!(entry.Text == "@" || entry.Text == "=")))
                                {
                                    if ((entry.Items[0].Type == TermType.Operator) && ((entry.Items[0].Text == ":")))
                                    {
                                        entry.Items[0] = new Entry("(", TermType.Bracket, new Entry[] { entry.Items[0] });
                                        wasChanged = true;
                                    }
                                    if ((entry.Items[1].Type == TermType.Operator) && ((entry.Items[1].Text == ":")))
                                    {
                                        entry.Items[1] = new Entry("(", TermType.Bracket, new Entry[] { entry.Items[1] });
                                        wasChanged = true;
                                    }
                                }
                                #endregion
                                #region correct power
                                // A power wraps any operator base, unary or binary: a+b raised to
                                // c becomes (a+b)^c. The power, multiplication and subtraction
                                // checks exclude each other because they are chained with else.
                                if (entry.Text == "^")
                                {
                                    if (entry.Items[0].Type == TermType.Operator)
                                    {
                                        entry.Items[0] = new Entry("(", TermType.Bracket, new Entry[] { entry.Items[0] });
                                        wasChanged = true;
                                    }
                                }
                                #endregion
                                #region correct multiplication
                                else if ((entry.Text == "*") || (entry.Text == "†") || (entry.Text == "&") || (entry.Text == "|") || (entry.Text == "¤"))
                                {
                                    // For *, †, &, | and ¤, a +, -, ± or ∓ operand on either side
                                    // is wrapped: (a+b)*c.
                                    if (entry.Items[0].Type == TermType.Operator)
                                    {
                                        if ((entry.Items[0].Text == "+") || (entry.Items[0].Text == "-") || (entry.Items[0].Text == "±") || (entry.Items[0].Text == "∓"))
                                        {
                                            entry.Items[0] = new Entry("(", TermType.Bracket, new Entry[] { entry.Items[0] });
                                            wasChanged = true;
                                        }
                                    }
                                    if ((entry.Items[1].Type == TermType.Operator) && ((entry.Items[1].Text == "+") || (entry.Items[1].Text == "-") || (entry.Items[1].Text == "±") || (entry.Items[1].Text == "∓")))
                                    {
                                        entry.Items[1] = new Entry("(", TermType.Bracket, new Entry[] { entry.Items[1] });
                                        wasChanged = true;
                                    }
                                }
                                #endregion
                                #region correct subtraction
                                else if ((entry.Text == "-") && (entry.Items[1].Type == TermType.Operator) && (entry.Items[1].Text != "/") && (entry.Items[1].Text != "^") && (entry.Items[1].Text != "*") && (entry.Items[1].Text != "†"))
                                {
                                    // Reached for a binary - whose right operand is an operator
                                    // other than /, ^, * or †: a-(b+c) and a-(b-c) get brackets,
                                    // a-b*c does not.
                                    entry.Items[1] = new Entry("(", TermType.Bracket, new Entry[] { entry.Items[1] });
                                    wasChanged = true;
                                }
                                #endregion
                                #region correct sums and derivatives
                                // Except under /, : and =, a one-argument Functions.Sum or
                                // Functions.Diff operand is wrapped on the left, and also on the
                                // right unless the operator is ^.
                                if ((entry.Text != "/") && (entry.Text != ":") && (entry.Text != "="))
                                {
                                    if (entry.Items[0].Type == TermType.Function)
                                    {
                                        if (entry.Items[0].ArgsCount == 1)
                                        {
                                            if ((entry.Items[0].Text == Functions.Sum) || (entry.Items[0].Text == Functions.Diff))
                                            {
                                                entry.Items[0] = new Entry("(", TermType.Bracket, new Entry[] { entry.Items[0] });
                                                wasChanged = true;
                                            }
                                        }
                                    }
                                    if (entry.Text != "^")
                                    {
                                        if (entry.Items[1].Type == TermType.Function)
                                        {
                                            if (entry.Items[1].ArgsCount == 1)
                                            {
                                                if ((entry.Items[1].Text == Functions.Sum) || (entry.Items[1].Text == Functions.Diff))
                                                {
                                                    entry.Items[1] = new Entry("(", TermType.Bracket, new Entry[] { entry.Items[1] });
                                                    wasChanged = true;
                                                }
                                            }
                                        }
                                    }
                                    #region correct logical
                                    // The operators ≡, ≠, <, ≤, >, ≥, &, | and ¤ wrap an operand
                                    // that belongs to the same set, so a<b under & becomes (a<b).
                                    if ((entry.Text == "≡") || (entry.Text == "≠") || (entry.Text == "<") || (entry.Text == "≤") || (entry.Text == ">") || (entry.Text == "≥") || (entry.Text == "&") || (entry.Text == "|") || (entry.Text == "¤"))
                                    {
                                        if (entry.Items[0].Type == TermType.Operator)
                                        {
                                            if ((entry.Items[0].Text == "≡") || (entry.Items[0].Text == "≠") || (entry.Items[0].Text == "<") || (entry.Items[0].Text == "≤") || (entry.Items[0].Text == ">") || (entry.Items[0].Text == "≥") || (entry.Items[0].Text == "&") || (entry.Items[0].Text == "|") || (entry.Items[0].Text == "¤"))
                                            {
                                                entry.Items[0] = new Entry("(", TermType.Bracket, new Entry[] { entry.Items[0] });
                                                wasChanged = true;
                                            }
                                        }
                                        if (entry.Items[1].Type == TermType.Operator && (entry.Items[1].Text == "≡" || entry.Items[1].Text == "≠" || entry.Items[1].Text == "<" || entry.Items[1].Text == "≤" || entry.Items[1].Text == ">" || entry.Items[1].Text == "≥" || entry.Items[1].Text == "&" || entry.Items[1].Text == "|" || entry.Items[1].Text == "¤"))
                                        {
                                            entry.Items[1] = new Entry("(", TermType.Bracket, new Entry[] { entry.Items[1] });
                                            wasChanged = true;
                                        }
                                    }
                                    #endregion
                                }
                                #endregion
                                break;
                        }
                        break;
                    case TermType.Function:
                        #region correct containers
                        // A one-argument Diff or Sum wraps a compound argument unless it is
                        // already a "(" bracket, a function or a unary -; a leaf argument stays
                        // bare.
                        if (entry.ArgsCount == 1)
                        {
                            if (entry.Items[0].ArgsCount > 0)
                            {
                                if (entry.Text == Functions.Diff || entry.Text == Functions.Sum)
                                {
                                    if (!(entry.Items[0].Type == TermType.Bracket && entry.Items[0].Text == "("))
                                    {
                                        if (entry.Items[0].Type != TermType.Function)
                                        {
                                            if (!(entry.Items[0].ArgsCount == 1 && entry.Items[0].Type == TermType.Operator && entry.Items[0].Text == "-"))
                                            {
                                                entry.Items[0] = new Entry("(", TermType.Bracket, new Entry[] { entry.Items[0] });
                                                wasChanged = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        #endregion
                        #region correct arguments
                        // Range and El with two or three arguments wrap a compound first argument,
                        // and Range also its second, unless that argument is a "(" bracket, a
                        // function, a / or ^ operator, or any unary operator.
                        if ((entry.ArgsCount == 2) || (entry.ArgsCount == 3))
                        {
                            if (entry.Text == Functions.Range || entry.Text == Functions.El)
                            {
                                if (entry.Items[0].ArgsCount > 0)
                                {
                                    if (!(entry.Items[0].Type == TermType.Bracket && entry.Items[0].Text == "("))
                                    {
                                        if (!(entry.Items[0].Type == TermType.Operator && (entry.Items[0].Text == "/" || entry.Items[0].Text == "^" || entry.Items[0].ArgsCount == 1)))
                                        {
                                            if (entry.Items[0].Type != TermType.Function)
                                            {
                                                entry.Items[0] = new Entry("(", TermType.Bracket, new Entry[] { entry.Items[0] });
                                                wasChanged = true;
                                            }
                                        }
                                    }
                                }
                                if (entry.Text != Functions.El)
                                {
                                    if (entry.Items[1].ArgsCount > 0)
                                    {
                                        if (!(entry.Items[1].Type == TermType.Bracket && entry.Items[1].Text == "("))
                                        {
                                            if (!(entry.Items[1].Type == TermType.Operator && (entry.Items[1].Text == "/" || entry.Items[1].Text == "^" || entry.Items[1].ArgsCount == 1)))
                                            {
                                                if (entry.Items[1].Type != TermType.Function)
                                                {
                                                    entry.Items[1] = new Entry("(", TermType.Bracket, new Entry[] { entry.Items[1] });
                                                    wasChanged = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        #endregion
                        break;
                }
            }
            return wasChanged;
        }

        /// <summary>
        /// Follows Items[0] down to the leftmost leaf; a leaf returns itself.
        /// </summary>
        public Entry GetVeryFirstLeast()
        {
            if (Items.Length == 0)
                return this;
            else
                return Items[0].GetVeryFirstLeast();
        }

        /// <summary>
        /// Overwrites the leftmost leaf in place with value's Text, Type and Items array. The array
        /// is shared with value rather than copied, and the leaf's Tag is left as it was.
        /// </summary>
        public void SetVeryFirstLeast(Entry value)
        {
            if (Items.Length == 0)
            {
                Text = value.Text; Type = value.Type; Items = value.Items;
                return;
            }
            Items[0].SetVeryFirstLeast(value);
        }

        /// <summary>
        /// True if any node in the tree, this one included, has the same text, type and child count
        /// as value.
        /// </summary>
        public bool Contains(IPrimitive value)
        {
            foreach (Entry entry in GetRevertedEnumerator())
            {
                if (entry.Text == value.Text)
                {
                    if (entry.Type == value.Type)
                    {
                        if (entry.Items.Length == value.ArgsCount)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Lists the tree in postfix order, children before their parent, which is the input form
        /// Create reads: a+b gives a, b, +.
        /// </summary>
        public List<Term> ToTermsList()
        {
            List<Term> list = new List<Term>();
            ToTerms(list);
            return list;
        }
        private void ToTerms(List<Term> terms)
        {
            foreach (var item in Items)
            {
                item.ToTerms(terms);
            }
            terms.Add(new Term(this));
        }

        /// <summary>
        /// Same postfix order, but adds each node's Tag; nodes without one, such as those built by
        /// Create, add null.
        /// </summary>
        public List<Term> ToTagsList()
        {
            List<Term> list = new List<Term>();
            ToTags(list);
            return list;
        }
        private void ToTags(List<Term> terms)
        {
            foreach (var item in Items)
            {
                item.ToTags(terms);
            }
            terms.Add(Tag);
        }
        /// <summary>
        /// Converts only this node; its children appear only as a count.
        /// </summary>
        public Term ToTerm()
        {
            return new Term(Text, Type, Items.Length);
        }

        /// <summary>
        /// Reverse postfix order: a+b gives +, b, a.
        /// </summary>
        public List<Entry> ToRevertedList()
        {
            List<Entry> list = new List<Entry>();
            foreach (Entry entry in GetRevertedEnumerator())
            {
                list.Add(entry);
            }
            return list;
        }

        /// <summary>
        /// Depth-first walk with an explicit stack: it yields a node, then pushes its children
        /// first to last, so the last child comes out next and the result is the exact reverse of
        /// ToTermsList. A node's children are read only after the caller has handled that node, so
        /// replacing Items entries during the walk changes what is visited. Null children are
        /// skipped.
        /// </summary>
        public IEnumerable<Entry> GetRevertedEnumerator()
        {
            Stack<Entry> stack = new Stack<Entry>();
            stack.Push(this);
            while (stack.Count > 0)
            {
                Entry current = stack.Pop();
                if (current == null)
                {
                    continue;
                }

                yield return current;
                for (int i = 0; i < current.Items.Length; i++)
                {
                    stack.Push(current.Items[i]);
                }
            }
        }

        public override string ToString()
        {
            return TermsConverter.ToString(ToTermsList());
        }

        /// <summary>
        /// Structural equality: same text, type and child count, and recursively equal children,
        /// with Tag ignored. Two nulls are equal; null and non-null are not. The casts to object
        /// keep the null checks from calling this operator again.
        /// </summary>
        public static bool operator ==(Entry c1, Entry c2)
        {
            if (((object)c1 == null) || ((object)c2 == null))
                return (((object)c1 == null) && ((object)c2 == null));

            if ((c1.Text == c2.Text) && (c1.Type == c2.Type) && (c1.Items.Length == c2.Items.Length))
            {
                for (int i = 0; i < c1.Items.Length; i++)
                {
                    if (c1.Items[i] != c2.Items[i])
                        return false;
                }
                return true;
            }
            else
                return false;
        }

        public static bool operator !=(Entry c1, Entry c2)
        {
            return !(c1 == c2);
        }

        public override bool Equals(object obj)
        {
            // Requires exactly the same runtime type, then uses the structural == above.
            if (obj == null || GetType() != obj.GetType())
                return false;
            Entry other = (Entry)obj;
            return (this == other);
        }

        public override int GetHashCode()
        {
            // Built only from values that == compares, so equal entries always get equal hashes.
            return (Text == null ? 0 : Text.GetHashCode()) + Type.GetHashCode() + Items.Length;
        }
    }
}
