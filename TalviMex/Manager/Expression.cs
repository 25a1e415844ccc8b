/*
 * Static helpers that work on postfix term arrays. Split recovers the argument subarrays of an
 * operator or function by counting arities backwards. IndexOf finds the first term that matches
 * any of a set. CheckDefinition checks the left side of a definition and collects its variables.
 * GeneratesDefinitionExpression builds the postfix terms for name(variables)=answer, and
 * EncodeName escapes separator characters in names.
 */
using System.Collections.Generic;
namespace TalviMex.Manager {
    public class Expression {
        public static Term[][] Split(Term[] values, int index) {
            int termsCount;
            return Split(values, index, out termsCount);
        }
        public static Term[][] Split(Term[] values, int index, out int termsCount) {
            return Split(values, index, out termsCount, 0);
        }
        public static Term[][] Split(Term[] values, int index, out int termsCount, int argsToReturn) {
            termsCount = 0;
            // A positive argsToReturn overrides the term's own argument count.
            int argsCount = argsToReturn <= 0 ? values[index].ArgsCount : argsToReturn;
            int fixArgsCount = argsCount - 1;
            int argIndex = fixArgsCount;
            Term[][] args = new Term[argsCount][];
            // argsCount is the number of subtrees still open, and each term adds ArgsCount-1. For
            // [a,b,+,c,f] with f taking 2 and index 4: c brings it to 1, giving args[1]=[c]. Then
            // +, b and a bring it to 0, giving args[0]=[a,b,+], with termsCount 4.
            for (int i = index - 1, last = index - 1; i >= 0 && argsCount > 0; i--) {
                argsCount += values[i].ArgsCount - 1;
                if (argsCount == fixArgsCount) {//argument
                    args[argIndex] = new Term[last - i + 1];
                    for (int j = i; j <= last; j++) {
                        args[argIndex][j-i] = values[j];
                        termsCount++;
                    }
                    fixArgsCount--;
                    argIndex--;
                    last = i - 1;
                }
            }
            return args;
        }
        public static int IndexOf(Term[] source, Term[] values) {
            int indrev;
            return IndexOf(source, values, 0, out indrev);
        }
        public static int IndexOf(Term[] source, Term[] values, int startIndex) {
            int indrev;
            return IndexOf(source, values, startIndex, out indrev);
        }
        public static int IndexOf(Term[] source, Term[] values, int startIndex, out int searchIndex) {
            // Returns the first source position equal to any value; searchIndex tells which value
            // matched, and both are -1 when nothing matches.
            for(int i = startIndex; i < source.Length; i++) 
                for(int j = 0 ; j < values.Length; j++) 
                    if (source[i] == values[j]) {
                        searchIndex = j;
                        return i;
                    }
            searchIndex = -1;
            return -1;
        }
        /// <summary>
        /// Returns -1 for the Functions.El or Functions.Mat forms, which have no variables.
        /// Otherwise it returns the variable count on success, or the index of the first argument
        /// that cannot be a variable.
        /// </summary>
        public static int CheckDefinition(SessionProfile sessionProfile, Entry leftPart, out Entry[] arguments, out Term[] variables) {
            arguments = leftPart.Items;
            if (leftPart.Text == Functions.El && (leftPart.ArgsCount == 2 || leftPart.ArgsCount == 3) && arguments[0].ArgsCount == 0) {
                variables = new Term[0];
                return -1;
            } else if (leftPart.Text == Functions.Mat && leftPart.ArgsCount > 2) {
                variables = new Term[0];
                return -1;
            }
            variables = new Term[leftPart.ArgsCount];
            for (int i = 0; i < arguments.Length; i++) {
                var arg = arguments[i];
                if (arg.Type == TermType.Function) {
                    // A function argument such as g(2) becomes a term g with argument count 2.
                    if (arg.ArgsCount == 1 && char.IsDigit(arg.GetVeryFirstLeast().Text[0])) // it is subscript
                        variables[i] = new Term(arg.Text, arg.Type, System.Convert.ToInt32(arg.GetVeryFirstLeast().Text));
                    else variables[i] = arg.ToTerm();
                } else if (arg.Type == TermType.Operand) {
                    // Only a name can be a variable; a text or number argument stops the check at
                    // its index.
                    if(!MathMethods.IsTextOrNumber(arg.GetVeryFirstLeast()))
                        variables[i] = arg.GetVeryFirstLeast().ToTerm();
                    else return i;
                } else return i;
            }
            return variables.Length;
        }
        /// <summary>
        /// For f(x,g(2)) with an answer, the list is x, 2, g with 1 child, f with 2, the answer's
        /// terms, then "=" with 2. With no variables the name becomes a plain operand.
        /// </summary>
        public static List<Term> GeneratesDefinitionExpression(string name, Term[] variables, Entry answer) {
            List<Term> result = new List<Term>();
            if (variables != null && variables.Length != 0 && variables[0] != null) {
                for (int i = 0; i < variables.Length; i++) {
                    if (variables[i].Type == TermType.Operand) {// 1
                        result.Add(new Term(variables[i].Text, TermType.Operand, 0));
                    } else {
                        result.Add(new Term(variables[i].ArgsCount.ToString(), TermType.Operand, 0));// 2
                        result.Add(new Term(variables[i].Text, TermType.Function, 1));// f
                    }
                }
                result.Add(new Term(name, TermType.Function, variables.Length));// ff
            } else result.Add(new Term(name, TermType.Operand, 0));
            if (answer != null) {
                result.AddRange(answer.ToTermsList());
                result.Add(new Term("=", TermType.Operator, 2));
            }
            return result;
        }
        /// <summary>
        /// Swaps each space, comma and semicolon for its character code between backslashes, so "a
        /// b" becomes "a\32\b".
        /// </summary>
        public static string EncodeName(string input) {
            foreach (var c in new char[] { ' ', ',', ';' })
                input = input.Replace(c.ToString(), string.Format("\\{0}\\", ((int)c).ToString()));
            return input;
        }
    }
}
