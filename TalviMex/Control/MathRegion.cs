/*
 * Keeps a formula twice: as editable text with a caret, and as postfix Terms whose last term is
 * the top operator. Typing flows through OnCommandSend into ParseText, which rebuilds the terms
 * from the text. Assigning Terms, for example from a file, rebuilds the text instead. OnEvaluation
 * either stores a definition for a top ':' or computes the left part of a top '='. For a top '='
 * it writes back input, result, '=' and an optional '@' contract, keeping text and caret as they
 * are. PrePainter sizes the region to the shown text plus any error line, and OnPaint draws them
 * with the caret.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using TalviMex.Manager;
using TalviMex.Math;
using TalviMex.Math.Numeric;

namespace TalviMex.Control
{
    /// <summary>
    /// A formula: shown as linear text, with "= result" or its error text after evaluation; typed text edits it.
    /// A top ':' defines a name in the store, a top '=' shows the value of its left part.
    /// </summary>
    public class MathRegion : RegionEvaluable
    {
        private string text = string.Empty;
        /// <summary>
        /// Index into text, from 0 to text.Length inclusive; every edit keeps it within that range.
        /// </summary>
        private int caret;
        /// <summary>
        /// Display string of the last computed value; empty until a successful evaluation.
        /// </summary>
        private string result = string.Empty;

        /// <summary>
        /// When false, PrePainter leaves Size untouched.
        /// </summary>
        internal bool AutoSize = true;

        /// <summary>
        /// A new formula evaluates numerically, as a typed '=' reads from a file (Standard is Symbolic's value).
        /// </summary>
        public MathRegion(SessionProfile sessionProfile) : base(sessionProfile)
        {
            this.Optimization = OptimizationType.Numeric;
        }

        public MathRegion(MathRegion value) : base(value)
        {
            this.text = value.text;
            this.caret = value.caret;
            this.result = value.result;
            this.AutoSize = value.AutoSize;
        }

        public override Term[] Terms
        {
            get { return base.Terms; }
            set
            {
                base.Terms = value;
                var input = InputTerms(base.Terms);
                // Only the input part becomes text, followed by '=' when a result slot exists. The
                // old result value is dropped, so the display shows " =" until the next
                // evaluation.
                text = (input.Length == 0 ? string.Empty : TermsConverter.ToString(input)) + (HasResult ? "=" : string.Empty);
                caret = text.Length;
                result = string.Empty;
            }
        }

        /// <summary>
        /// The formula without its result slot: the left part of a top '=' (under a top '@').
        /// </summary>
        private static Term[] InputTerms(Term[] terms)
        {
            // A top '@' is peeled off first and then a top '='. Split(terms, i)[0] is the left
            // operand of the operator at index i, so "input result = contract @" reduces to
            // "input".
            if (terms.Length > 0 && terms[terms.Length - 1].Text == "@" && terms[terms.Length - 1].Type == TermType.Operator)
                terms = Manager.Expression.Split(terms, terms.Length - 1)[0];
            if (terms.Length > 0 && terms[terms.Length - 1].Text == "=" && terms[terms.Length - 1].Type == TermType.Operator)
                return Manager.Expression.Split(terms, terms.Length - 1)[0];
            return terms;
        }

        private bool HasResult
        {
            // Checks only the top operator; a top '@' counts as a result slot.
            get { return Terms.Length > 0 && (Terms[Terms.Length - 1].Text == "=" || Terms[Terms.Length - 1].Text == "@") && Terms[Terms.Length - 1].Type == TermType.Operator; }
        }

        public override void OnEvaluation(Store store)
        {
            // Cleared first so that a failed evaluation does not leave a stale value on screen.
            result = string.Empty;
            var terms = Terms;
            if (terms.Length > 0)
            {
                OptimizationType saved = store.Optimization;
                // The store is forced to numeric mode for this region and restored in finally,
                // even when evaluation throws.
                store.Optimization = OptimizationType.Numeric;
                try
                {
                    Term top = terms[terms.Length - 1];
                    if (top.Text == ":" && top.Type == TermType.Operator)
                    {
                        Entry definition = Entry.Create(terms);
                        Entry[] arguments;
                        Term[] variables;
                        Manager.Expression.CheckDefinition(SessionProfile, definition.Items[0], out arguments, out variables);
                        Entry value = definition.Items[1];
                        // A definition without variables is calculated once now and stored as a
                        // number; a function definition keeps its expression.
                        if (variables.Length == 0)
                            value = Entry.Create(Decision.NumericCalculation(value, store).obj.ToTerms());
                        store.AppendDefinition(definition.Items[0].Text, variables, value);
                    }
                    else if (HasResult)
                    {
                        Term[] input = InputTerms(terms);
                        // The right operand of a top '@' is the unit contract; without '@' there
                        // is none.
                        Term[] contract = top.Text == "@" ? Manager.Expression.Split(terms, terms.Length - 1)[1] : null;
                        Term[] shown;
                        if (Optimization == OptimizationType.Symbolic)
                        {
                            store.Optimization = OptimizationType.Symbolic;
                            shown = Decision.SymbolicCalculation(Entry.Create(input), store).ToTerms();
                        }
                        else
                            shown = Format(Decision.NumericCalculation(Entry.Create(input), store), contract, store);
                        result = TermsConverter.ToString(shown);
                        var withResult = new List<Term>(input);
                        withResult.AddRange(shown);
                        withResult.Add(new Term("=", TermType.Operator, 2));
                        if (contract != null)
                        {
                            withResult.AddRange(contract);
                            withResult.Add(new Term("@", TermType.Operator, 2));
                        }
                        // Assigning base.Terms skips this class's setter, so text and caret
                        // survive. The rebuilt postfix order is input, shown, '=', then contract
                        // and '@' when present.
                        base.Terms = withResult.ToArray();
                    }
                }
                catch (MathException e)
                {
                    // MathException supplies the offending element for ShowError; any other
                    // failure reports against Term.Empty.
                    ShowError(e, e.Element);
                }
                catch (Exception e)
                {
                    ShowError(e, Term.Empty);
                }
                finally
                {
                    store.Optimization = saved;
                }
            }
            // Sizing runs after the result or error is known, because either one changes the width
            // and the number of lines.
            PrePainter();
            base.OnEvaluation(store);
        }

        /// <summary>
        /// The value as the engine displays it with the profile's settings; with a contract other than '#', in the
        /// contract's units (the value divided by the contract's value, times the contract), which must leave no units.
        /// </summary>
        private Term[] Format(TNumber number, Term[] contract, Store store)
        {
            // A contract that is just '#' (the placeholder ParseText appends) counts as no
            // contract. For example, 2 m with contract cm gives 2 m / 0.01 m = 200, shown as
            // 200·cm. A unit left in the quotient raises UnitsDontMatch.
            bool converted = contract != null && !(contract.Length == 1 && contract[0].Text == "#");
            TObject value = number.obj;
            if (converted)
                value = Arithmetic.Map((number / Decision.NumericCalculation(Entry.Create(contract), store)).obj,
                    v => v.units.IsNone ? v : throw Arithmetic.Error(Errors.UnitsDontMatch, null));
            var p = SessionProfile;
            // The profile supplies decimal places, the exponential threshold, trailing zeros,
            // significant digits and rounding; the fraction style comes from the store.
            var terms = new List<Term>(value.ToTerms(p.DecimalPlaces, p.ExponentialThreshold, store.FractionsTypeNumeric, p.TrailingZeros, p.SignificantDigits, p.RoundingMode));
            if (converted)
            {
                terms.AddRange(contract);
                terms.Add(new Term("*", TermType.Operator, 2));
            }
            return terms.ToArray();
        }

        private string DisplayText
        {
            // Text ending in '=' but not ":=" is shown as "left = result", or as "left =" before
            // evaluation. For instance, text "x+1=" with result "3" displays "x+1 = 3".
            get { return text.EndsWith("=") && !text.EndsWith(":=") ? text.TrimEnd('=') + (result.Length > 0 ? " = " + result : " =") : text; }
        }

        public override void OnCommandSend(string value)
        {
            // "\b" acts as BACK. Backspace at caret 0 and DELETE at the end change nothing, while
            // CR and LF are ignored rather than inserted.
            if (value == "BACK" || value == "\b")
            {
                if (caret > 0)
                {
                    text = text.Remove(caret - 1, 1);
                    caret--;
                }
            }
            else if (value == "DELETE")
            {
                if (caret < text.Length)
                    text = text.Remove(caret, 1);
            }
            else if (value == "LEFT")
                caret = System.Math.Max(caret - 1, 0);
            else if (value == "RIGHT")
                caret = System.Math.Min(caret + 1, text.Length);
            else if (value == "HOME")
                caret = 0;
            else if (value == "END")
                caret = text.Length;
            else if (value != "\r" && value != "\n")
            {
                text = text.Insert(caret, value);
                caret += value.Length;
            }
            // Every command reparses, even caret moves that leave the text unchanged.
            this.ParseText();
            this.PrePainter();
            this.Invalidate();
        }

        /// <summary>
        /// Terms from the edited text (":=" defines, a trailing '=' asks for the value); text that does not parse keeps the old terms.
        /// </summary>
        private void ParseText()
        {
            result = string.Empty;
            ClearError();
            try
            {
                // ":=" becomes ':', so a definition parses with a ':' top operator.
                string input = text.Trim().Replace(":=", ":");
                bool evaluate = input.EndsWith("=");
                // TrimEnd removes every trailing '='; an empty input gives no terms at all.
                var terms = new List<Term>(input.Length == 0 ? new Term[0] : TermsConverter.ToTerms(evaluate ? input.TrimEnd('=') : input));
                if (evaluate)
                {
                    // '#' is a placeholder right operand for '='. InputTerms strips it again at
                    // evaluation, so "2+3=" yields the terms of 2+3 followed by '#' and '='.
                    terms.Add(new Term("#", TermType.Operand, 0));
                    terms.Add(new Term("=", TermType.Operator, 2));
                }
                base.Terms = terms.ToArray();
            }
            catch (Exception)
            {
            }
        }

        public override void OnMouseDown(MouseEventArgs e)
        {
            var bitmap = BitmapUtility.CreateBitmap(1, 1);
            var g = Graphics.FromImage(bitmap);
            caret = 0;
            // The caret moves right while each prefix is still narrower than the click point. The
            // 2-pixel offset matches the text inset used in OnPaint, so a click left of the first
            // character's width leaves the caret at 0.
            while (caret < text.Length && g.MeasureString(text.Substring(0, caret + 1), Font).Width < e.X - 2)
                caret++;
            bitmap.Dispose();
            this.Invalidate();
        }

        public override void PrePainter()
        {
            if (!AutoSize)
                return;
            var bitmap = BitmapUtility.CreateBitmap(1, 1);
            var g = Graphics.FromImage(bitmap);
            // Width is the wider of the display text and the error text, plus 8 pixels of padding.
            int width = (int)System.Math.Max(g.MeasureString(DisplayText, Font).Width, ErrorText.Length > 0 ? g.MeasureString(ErrorText, Font).Width : 0) + 8;
            bitmap.Dispose();
            // One line of Font.Height + 4, or two lines when there is an error, plus a 4-pixel
            // margin.
            int height = (Font.Height + 4) * (ErrorText.Length > 0 ? 2 : 1) + 4;
            // Size is set only on a change, since its setter triggers Resize and Invalidate; the
            // width never drops below 20.
            if (Size.Width != width || Size.Height != height)
                Size = new Size(System.Math.Max(width, 20), height);
        }

        public override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var x = e.ClipRectangle.X + 2;
            var y = e.ClipRectangle.Y + 2;
            e.Graphics.DrawString(DisplayText, Font, brush[0], x, y);
            if (ErrorText.Length > 0)
                e.Graphics.DrawString(ErrorText, Font, new SolidBrush(TalviMexColors.ErrorEntry), x, y + Font.Height + 4);
            if (Focused)
            {
                // The caret position is measured on the raw text, not on DisplayText.
                int cx = x + (caret > 0 ? (int)e.Graphics.MeasureString(text.Substring(0, caret), Font).Width : 0);
                e.Graphics.DrawLine(pen[0], cx, y, cx, y + Font.Height + 3);
            }
        }

        public override RegionBase Clone()
        {
            return new MathRegion(this);
        }

        public override string ToString()
        {
            return DisplayText;
        }
    }
}
