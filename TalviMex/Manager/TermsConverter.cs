/*
 * Converts expression terms between the standard form and a session's display settings, and
 * between term lists and text. ToUser and ToStandard copy every term and adjust function names,
 * unit names and the decimal symbol in each copy. The term at currentTermIdx is copied but left
 * unchanged. ToTerms parses text into a postfix term array through the Conversion<Term> base, and
 * ToString renders a postfix term list back into infix text, adding parentheses and braces where
 * operator precedence needs them.
 */
using System;
using System.Collections.Generic;
using System.Text;
namespace TalviMex.Manager
{
    public static class TermsConverter
    {
        /// <summary>
        /// Returns a new array, so the input terms are never modified. A function is renamed only
        /// when the session naming differs from GlobalProfile.namingWorld. Otherwise a quoted unit
        /// operand is renamed when the units language is not "ENG". The decimal symbol is switched
        /// last.
        /// </summary>
        public static Term[] ToUser(SessionProfile sessionProfile, IList<Term> input, int currentTermIdx)
        {
            Term[] output = new Term[input.Count];
            for (int i = 0; i < input.Count; ++i)
            {
                Term term = output[i] = new Term(input[i]);
                if (i != currentTermIdx)
                {
                    if (GlobalProfile.namingWorld != sessionProfile.NamingType && term.Type == TermType.Function)
                        TermInfo.ChangeTermByNamingType(sessionProfile, term, sessionProfile.NamingType, true);
                    else if ("ENG" != sessionProfile.CurrentUnitsLanguage && term.Type == TermType.Operand && term.Text.StartsWith("'"))
                        term.Text = UnitsManager.GetCurrentUnitName(sessionProfile, term.Text, true);
                    // Terms starting with a double quote are kept as written, so a decimal symbol
                    // inside them is not replaced.
                    if (GlobalProfile.DecimalSymbolStandard != sessionProfile.DecimalSymbol && !term.Text.StartsWith("\""))
                        term.Text = term.Text.Replace(GlobalProfile.DecimalSymbolStandard, sessionProfile.DecimalSymbol);
                }
            }
            return output;
        }
        public static Term[] ToStandard(SessionProfile sessionProfile, IList<Term> input)
        {
            // -1 matches no index, so every term is converted.
            return ToStandard(sessionProfile, input, -1);
        }
        public static Term[] ToStandard(SessionProfile sessionProfile, IList<Term> input, int currentTermIdx)
        {
            Term[] output = new Term[input.Count];
            for (int i = 0; i < input.Count; ++i)
            {
                Term term = output[i] = new Term(input[i]);
                if (i != currentTermIdx)
                {
                    // The decimal symbol is restored before renaming, the reverse of ToUser's
                    // order, so renaming and unit lookup see standard text.
                    if (GlobalProfile.DecimalSymbolStandard != sessionProfile.DecimalSymbol && !term.Text.StartsWith("\""))
                        term.Text = term.Text.Replace(sessionProfile.DecimalSymbol, GlobalProfile.DecimalSymbolStandard);
                    if (GlobalProfile.namingWorld != sessionProfile.NamingType && term.Type == TermType.Function)
                        TermInfo.ChangeTermByNamingType(sessionProfile, term, GlobalProfile.namingWorld, false);
                    else if ("ENG" != sessionProfile.CurrentUnitsLanguage && term.Type == TermType.Operand && term.Text.StartsWith("'"))
                        term.Text = UnitsManager.GetCurrentUnitName(sessionProfile, term.Text, false);
                    // A function or non-numeric operand whose only standard decimal symbol is its
                    // last character loses that symbol. For example, "x." becomes "x", while "x.y"
                    // and "x.." are kept.
                    if (term.Type == TermType.Function || term.Type == TermType.Operand)
                        if (!MathMethods.IsNumber(term.Text[0].ToString()))
                        {
                            int pointIndex = term.Text.IndexOf(GlobalProfile.DecimalSymbolStandard);
                            if (pointIndex == term.Text.LastIndexOf(GlobalProfile.DecimalSymbolStandard) && term.Text.Length == pointIndex + 1)
                                term.Text = term.Text.TrimEnd(GlobalProfile.DecimalSymbolStandard);
                        }
                }
            }
            return output;
        }
        public static string ToString(IList<Term> value)
        {
            // A new converter is built for each call because it keeps its working stack in
            // instance fields.
            return new ArrayOfTerm2String().Convert(value);
        }
        public static Term[] ToTerms(string value)
        {
            return String2ArrayOfTerm.Convert(value);
        }
        /// <summary>
        /// Renders a postfix term list as infix text. finish acts as a stack of rendered
        /// subexpressions, and finishNum is its current height. Slots above finishNum are reused
        /// instead of removed.
        /// </summary>
        private class ArrayOfTerm2String
        {
            private List<FinImage> finish;
            private int finishNum;
            /// <summary>
            /// A rendered subexpression. equ is its text. visibleBrackets marks text that needs
            /// parentheses when it is the operand of a tighter operator. prev is the operator or
            /// function that produced it, and is null for operands and bracket results.
            /// </summary>
            private class FinImage
            {
                public int invisibleBrackets;
                public bool visibleBrackets;
                public string equ;
                public string prev;
                public FinImage(string equ)
                {
                    this.equ = equ;
                    this.visibleBrackets = false;
                    this.invisibleBrackets = 0;
                }
                public FinImage(StringBuilder equ, bool visibleBrackets, string prev)
                {
                    this.equ = equ.ToString();
                    this.visibleBrackets = visibleBrackets;
                    this.prev = prev;
                    // This constructor is only used for combined results, so the counter goes from
                    // 0 to 1. This makes InvisBrackets wrap them in braces unless the caller
                    // resets the counter to 0.
                    this.invisibleBrackets++;
                }
            }
            /// <summary>
            /// Wraps combined subexpressions in braces, which are used around both sides of "/" and
            /// the exponent of "^".
            /// </summary>
            private void InvisBrackets(StringBuilder tstr, FinImage value)
            {
                if (value.invisibleBrackets > 0)
                {
                    tstr.Append("{");
                    tstr.Append(value.equ);
                    tstr.Append("}");
                }
                else
                    tstr.Append(value.equ);
            }
            private void VisBrackets(StringBuilder tstr, FinImage value)
            {
                if (value.visibleBrackets)
                {
                    tstr.Append("(");
                    tstr.Append(value.equ);
                    tstr.Append(")");
                }
                else
                    tstr.Append(value.equ);
            }
            /// <summary>
            /// Combines the top ArgsCount entries of finish into one entry at finish[finishNum -
            /// ArgsCount]. Convert then lowers finishNum to match.
            /// </summary>
            private void Splitter(Term value)
            {
                StringBuilder tstr = new StringBuilder();
                switch (value.Type)
                {
                    case TermType.Operator:
                        if (value.ArgsCount == 2)
                        {
                            switch (value.Text)
                            {
                                // Both factors get parentheses if they are marked visible, and the
                                // product is marked not to need them. For example, "a b + c *"
                                // renders as "(a+b)*c".
                                case "*": case "†": case "&": case "|": case "¤":
                                    VisBrackets(tstr, finish[finishNum - 2]);
                                    tstr.Append(value.Text);
                                    VisBrackets(tstr, finish[finishNum - 1]);
                                    finish[finishNum - 2] = new FinImage(tstr, false, value.Text);
                                    break;
                                case "/":
                                    InvisBrackets(tstr, finish[finishNum - 2]);
                                    tstr.Append(value.Text);
                                    InvisBrackets(tstr, finish[finishNum - 1]);
                                    finish[finishNum - 2] = new FinImage(tstr, false, value.Text);
                                    break;
                                case "^":
                                    // Any base built by an operator or function (prev not null) is
                                    // forced into parentheses. For example, "a b * 2 ^" gives
                                    // "(a*b)^2", while a plain operand base stays bare.
                                    if (!finish[finishNum - 2].visibleBrackets && finish[finishNum - 2].prev != null)
                                        finish[finishNum - 2].visibleBrackets = true;
                                    VisBrackets(tstr, finish[finishNum - 2]);
                                    tstr.Append(value.Text);
                                    InvisBrackets(tstr, finish[finishNum - 1]);
                                    finish[finishNum - 2] = new FinImage(tstr, false, value.Text);
                                    break;
                                // Only the right side is parenthesized, so "a b c + -" renders as
                                // "a-(b+c)". The result is marked to need parentheses under
                                // tighter operators.
                                case "-": case "±": case "∓":
                                    tstr.Append(finish[finishNum - 2].equ);
                                    tstr.Append(value.Text);
                                    VisBrackets(tstr, finish[finishNum - 1]);
                                    finish[finishNum - 2] = new FinImage(tstr, true, value.Text);
                                    break;
                                // Other binary operators, such as "+", join both sides bare and
                                // mark the result to need parentheses.
                                default:
                                    tstr.Append(finish[finishNum - 2].equ);
                                    tstr.Append(value.Text);
                                    tstr.Append(finish[finishNum - 1].equ);
                                    finish[finishNum - 2] = new FinImage(tstr, true, value.Text);
                                    break;
                            }
                        }
                        else if (value.ArgsCount == 1)
                            switch (value.Text)
                            {
                                // "!" is written after its operand; other unary operators are
                                // written before it.
                                case "!":
                                    VisBrackets(tstr, finish[finishNum - 1]);
                                    tstr.Append(value.Text);
                                    finish[finishNum - 1] = new FinImage(tstr, true, value.Text);
                                    break;
                                default:
                                    tstr.Append(value.Text);
                                    VisBrackets(tstr, finish[finishNum - 1]);
                                    finish[finishNum - 1] = new FinImage(tstr, true, value.Text);
                                    break;
                            }
                        break;
                    // A bracket term turns the top entry into literal parentheses. Its null prev
                    // keeps "^" from adding a second pair.
                    case TermType.Bracket:
                        tstr.Append("(");
                        tstr.Append(finish[finishNum - 1].equ);
                        tstr.Append(")");
                        finish[finishNum - 1] = new FinImage(tstr, false, null);
                        finish[finishNum - value.ArgsCount].invisibleBrackets = 0;
                        break;
                    // Arguments are taken from the stack bottom-up, in their original
                    // left-to-right order, and joined with the standard argument separator.
                    case TermType.Function:
                        tstr.Append(value.Text);
                        tstr.Append("(");
                        tstr.Append(finish[finishNum - value.ArgsCount].equ);
                        for (int i = 1; i < value.ArgsCount; i++)
                        {
                            tstr.Append(GlobalProfile.ArgumentsSeparatorStandard.ToString());
                            tstr.Append(finish[finishNum - value.ArgsCount + i].equ);
                        }
                        tstr.Append(")");
                        finish[finishNum - value.ArgsCount] = new FinImage(tstr, false, value.Text);
                        finish[finishNum - value.ArgsCount].invisibleBrackets = 0;
                        break;
                    default: 
                        break;
                }
            }
            public string Convert(IList<Term> value)
            {
                // State is reset so that each call starts from an empty stack.
                finishNum = 0;
                finish = new List<FinImage>();
                foreach (Term i in value)
                {
                    if (i.Type == TermType.Operand)
                    {
                        // A slot is added only when the stack is at full list length; otherwise
                        // the leftover slot is overwritten.
                        if (finishNum == finish.Count)
                            finish.Add(null);
                        finish[finishNum++] = new FinImage(i.Text);
                        continue;
                    }
                    Splitter(i);
                    // An operator or function with n arguments replaces n entries with one. For
                    // example, a binary operator lowers finishNum by 1, and a one-argument
                    // function or bracket leaves it unchanged.
                    finishNum -= i.ArgsCount - 1;
                }
                // With valid postfix input the whole expression ends in slot 0; the list must
                // contain at least one term.
                return finish[0].equ;
            }
        }
        /// <summary>
        /// Supplies the Term factories and push hooks that the Conversion&lt;Term&gt; base uses
        /// while building postfix output.
        /// </summary>
        private class String2ArrayOfTerm : Conversion<Term>
        {
            protected override Term CreateOperand(ref string value)
            {
                return new Term(value, TermType.Operand, 0);
            }
            protected override Term CreateOperator(ref string value, int child)
            {
                return new Term(value, TermType.Operator, child);
            }
            protected override Term CreateFunction(ref string value)
            {
                return new Term(value, TermType.Function, 1);
            }
            protected override Term CreateBracket(ref string value)
            {
                return new Term(value, TermType.Bracket, 1);
            }
            /// <summary>
            /// Brace terms are dropped and never reach the result.
            /// </summary>
            protected override void PushFromStack(Term last)
            {
                if (last.Text != "{")
                    result.Push(last);
            }
            protected override int PushFromStack(Term last, Term prev)
            {
                // When a bracket closes onto a function, the function's argument count is taken
                // from the inherited argsCounts stack, replacing the 1 set by CreateFunction.
                if (last.Type == TermType.Bracket && prev.Type == TermType.Function)
                    prev.SetArgsCount(argsCounts.Pop());
                return MathMethods.Priority(prev.Text);
            }
            public static Term[] Convert(string value)
            {
                Stack<Term> rStack = new String2ArrayOfTerm().ToPostfix(ref value);
                Term[] rArray = new Term[rStack.Count];
                // Filling from the end puts the last pushed term at the end of the array, so the
                // array keeps the order in which terms were pushed.
                for (int i = rArray.Length - 1; i >= 0; --i)
                    rArray[i] = rStack.Pop();
                return rArray;
            }
        }
    }
}
