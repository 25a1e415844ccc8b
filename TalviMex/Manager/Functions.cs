/*
 * Names the built-in functions, operators and placeholders as constants, and keeps the list of
 * functions the engine computes itself. That list, Standard, is built once on first use and pairs
 * each name, in the world naming, with its argument count. PrepareBuiltInFunctions turns it into a
 * session's own list by passing every name through TermInfo.ChangeTermByNamingType, so a session
 * in the euro naming sees the names that naming writes.
 */
using System;
using System.Linq;

namespace TalviMex.Manager
{
    /// <summary>
    /// Names of the built-in functions in the standard (world) naming.
    /// </summary>
    public static class Functions
    {
        /// <summary>
        /// These values are the world naming's texts; of them only tan, cot, sinh, cosh, tanh, coth
        /// and their six inverse forms appear in TermInfo's euro table, so only those are written
        /// otherwise under the euro naming.
        /// </summary>
        public const String Abs = "abs";
        public const String Alg = "alg";
        public const String Arccos = "arccos";
        public const String Arccosec = "arccsc";
        public const String Arcctg = "arccot";
        public const String Arch = "arcosh";
        public const String Arcsec = "arcsec";
        public const String Arcsin = "arcsin";
        public const String Arctg = "arctan";
        public const String Arcth = "arcoth";
        public const String Arsh = "arsinh";
        public const String Arth = "artanh";
        public const String Augment = "augment";
        public const String Ch = "cosh";
        public const String Col = "col";
        public const String Cols = "cols";
        public const String Cos = "cos";
        public const String Cosec = "csc";
        public const String CosecH = "csch";
        public const String Ctg = "cot";
        public const String Cth = "coth";
        public const String Det = "det";
        public const String Diag = "diag";
        public const String Diff = "diff";
        public const String El = "el";
        public const String Eval = "eval";
        public const String Exp = "exp";
        public const String For = "for";
        public const String Identity = "identity";
        public const String If = "if";
        public const String Invert = "invert";
        public const String Length = "length";
        public const String Lg = "lg";
        public const String Line = "line";
        public const String Ln = "ln";
        public const String Log = "log";
        public const String Mat = "mat";
        public const String Matrix = "matrix";
        public const String Minor = "minor";
        public const String Mod = "mod";
        public const String Nthroot = "nthroot";
        public const String Numden = "numden";
        public const String Product = "product";
        public const String Range = "range";
        public const String Rank = "rank";
        public const String Round = "round";
        public const String Row = "row";
        public const String Rows = "rows";
        public const String Sec = "sec";
        public const String Sech = "sech";
        public const String Sh = "sinh";
        public const String Sin = "sin";
        public const String Sqrt = "sqrt";
        public const String Stack = "stack";
        public const String Submatrix = "submatrix";
        public const String Sum = "sum";
        public const String Sys = "sys";
        public const String Tg = "tan";
        public const String Th = "tanh";
        public const String Tr = "tr";
        public const String Transpose = "transpose";
        public const String Trunc = "trunc";
        public const String Vminor = "vminor";
        public const String While = "while";

        /// <summary>
        /// The functions the engine computes itself, with their numbers of arguments (-1: any).
        /// </summary>
        internal static readonly Lazy<TermInfo[]> Standard = new Lazy<TermInfo[]>(() => new[]
        {
            new TermInfo(Sqrt, 1), new TermInfo(Nthroot, 2), new TermInfo(Exp, 1), new TermInfo(Ln, 1),
            new TermInfo(Lg, 1), new TermInfo(Log, 2), new TermInfo(Abs, 1), new TermInfo(Mod, 2),
            new TermInfo(Round, -1), new TermInfo(Trunc, 1),
            new TermInfo(Sin, 1), new TermInfo(Cos, 1), new TermInfo(Tg, 1), new TermInfo(Ctg, 1),
            new TermInfo(Arcsin, 1), new TermInfo(Arccos, 1), new TermInfo(Arctg, 1), new TermInfo(Arcctg, 1),
            new TermInfo(Sh, 1), new TermInfo(Ch, 1), new TermInfo(Th, 1),
            new TermInfo(Mat, -1), new TermInfo(El, -1), new TermInfo(Sys, -1)
        });

        /// <summary>
        /// Fills the session's built-in functions, named as the session names them.
        /// </summary>
        public static void PrepareBuiltInFunctions(SessionProfile sessionProfile)
        {
            // Builds a new array and replaces the session's whole list; Standard itself is left as
            // it is because each entry is copied into a fresh TermInfo rather than edited.
            sessionProfile.BuiltInFunctions = Standard.Value.Select(info =>
            {
                // The name is rewritten on a Term because ChangeTermByNamingType works on a Term's
                // Text; toUser is true, so the direction is from the world naming to the
                // session's.
                var term = new Term(info);
                TermInfo.ChangeTermByNamingType(sessionProfile, term, sessionProfile.NamingType, true);
                // Only the text changes: under the euro naming "tan" with 1 argument comes out as
                // "tg" with 1, "round" keeps -1 (any count), and under the world naming every name
                // stays as it is.
                return new TermInfo(term.Text, info.ArgsCount);
            }).ToArray();
        }
    }

    /// <summary>
    /// Operator texts.
    /// </summary>
    public static class Operators
    {
        /// <summary>
        /// These texts match the characters MathMethods.Priority ranks: "+" at 6, "*" and "†" at 7,
        /// "^" at 9, "!" at 10, and the comparison signs at 5.
        /// </summary>
        public const String Plus = "+";
        public const String Multiplication = "*";
        public const String Power = "^";
        public const String Factorial = "!";
        public const String Dot = "†";
        public const String Equivalence = "≡";
        public const String Notequal = "≠";
        public const String Lessequal = "≤";
        public const String Less = "<";
        public const String Greaterequal = "≥";
        public const String Greater = ">";
    }

    /// <summary>
    /// Placeholder texts.
    /// </summary>
    public static class Symbols
    {
        /// <summary>
        /// "#" also counts as part of a name in MathMethods.IsParam, while "$" does not.
        /// </summary>
        public const String Placeholder = "#";
        public const String PlaceholderDollar = "$";
    }
}
