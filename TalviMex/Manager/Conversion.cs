/*
 * Converts an infix string into a postfix stack of T with an operator stack, in the shunting-yard
 * style. Subclasses supply the Create* factories and both PushFromStack hooks; the base versions
 * throw NotImplementedException. ToPostfix reads the string one character at a time, using a
 * look-ahead character, and joins runs of parameter characters and quoted text into single tokens.
 * MathMethods.Priority then sorts each token: 0 means bracket or separator, below 12 means
 * operator, and otherwise a function if followed by a bracket, else an operand. Operands go
 * straight to result, while argsCounts tracks argument counts of open function calls for
 * subclasses.
 */
using System;
using System.Collections.Generic;
namespace TalviMex.Manager {
    public class Conversion<T> {
        private Stack<T> stack = null;
        protected Stack<int> argsCounts = null;
        protected Stack<T> result = null;
        /// <summary>
        /// Priority that controls popping: the value returned by the two-argument hook for the
        /// current top, or 0 once the stack is empty.
        /// </summary>
        private int prior = 0;
        protected virtual T CreateOperand(ref string value) {
            throw new NotImplementedException();
        }
        protected virtual T CreateOperator(ref string value, int child) {
            throw new NotImplementedException();
        }
        protected virtual T CreateFunction(ref string value) {
            throw new NotImplementedException();
        }
        protected virtual T CreateBracket(ref string value) {
            throw new NotImplementedException();
        }
        protected virtual void PushFromStack(T last) {
            throw new NotImplementedException();
        }
        protected virtual int PushFromStack(T last, T prev) {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Pops the top entry, lets the two-argument hook compare it with the new top to set prior,
        /// then hands it to the one-argument hook.
        /// </summary>
        private void PushFromStack() {
            T last = stack.Pop();
            if (stack.Count > 0) prior = PushFromStack(last, stack.Peek());
            else prior = 0;
            PushFromStack(last);
        }
        public Stack<T> ToPostfix(ref string value) {
            // Empty input becomes "#" so value[0] exists; because value is passed by ref, the
            // caller sees the change.
            if (string.IsNullOrEmpty(value)) value = "#";
            prior = 0;
            this.stack = new Stack<T>();
            this.argsCounts = new Stack<int>();
            this.result = new Stack<T>();
            string previousV = " ";
            string v = " ";
            char c = value[0];
            bool wasOperator = false;
            bool wasParam = false;
            bool isParam = false;
            bool nextIsParam = MathMethods.IsParam(ref c);
            bool isQuote = false;
            int prev = 0;
            int cur;
            for (int i = 0, paramStart = 0, len = value.Length; i < len; i++) {
                // A quote toggles quoting, and quoted characters count as parameter characters, so
                // a quoted string becomes one token that includes its quotes.
                if (c == '\"') isQuote = !isQuote;
                isParam = isQuote | nextIsParam;
                if (!isParam) v = c.ToString();
                c = i == len - 1 ? ' ' : value[i + 1];
                nextIsParam = isQuote || MathMethods.IsParam(ref c);
                if (isParam) {
                    if (isParam != wasParam) paramStart = i;
                    if (nextIsParam) {
                        wasParam = isParam;
                        continue;
                    }
                    // For "ab+1" at i=1, paramStart is 0, so v is "ab".
                    v = value.Substring(paramStart, i - paramStart + 1);
                }
                cur = MathMethods.Priority(v);
                if (cur == 0) {//brackets ( and , and )
                    if (v == "(" || v == "{") {
                        stack.Push(CreateBracket(ref v));
                        prior = MathMethods.Priority(v);
                    }
                    else if (v == ")" || v == "}") {
                        while (prior > 1) PushFromStack();
                        PushFromStack();
                    }
                    else if(v == GlobalProfile.ArgumentsSeparatorStandard.ToString()) {
                        // Each separator adds one to the argument count of the innermost open
                        // call.
                        argsCounts.Push(argsCounts.Pop() + 1);
                        while (prior > 0) PushFromStack();
                    }
                } else if (cur < 12) {//operators + - * /, etc
                    // The operator is prefix (one child) at the start, after an opening bracket or
                    // separator, or after another operator other than "!". "!" always gets one
                    // child. A binary operator first pops entries of equal or higher priority.
                    bool polishType = i == 0 || !(prev != 0 || previousV == "}" || previousV == ")") || (prev > 0 && prev < 12 && previousV != "!");
                    wasOperator = polishType;
                    if (!polishType) {
                        while (prior >= cur) PushFromStack();
                    }
                    stack.Push(CreateOperator(ref v, (!polishType) && v != "!" ? 2 : 1));
                    prior = MathMethods.Priority(v);
                } else if (c == '(' || c == '{') {//func
                    // Rewrites the look-ahead so the bracket after a function name is read next as
                    // "{".
                    c = '{';
                    // A call starts with one argument; separators add the rest.
                    this.argsCounts.Push(1);
                    while (prior >= cur) PushFromStack();
                    stack.Push(CreateFunction(ref v));
                    prior = MathMethods.Priority(v);
                } else {//operand
                    result.Push(CreateOperand(ref v));
                }
                prev = cur;
                previousV = v;
                wasParam = isParam;
            }
            // An unclosed quote fails the conversion.
            if (isQuote) throw new Exception();
            while (stack.Count > 0) PushFromStack();
            return this.result;
        }
    }
}
