/*
 * Describes a function, operator or operand by its text, kind and argument count, and converts
 * function names between the world and euro namings. Every constructor funnels into the one taking
 * a section, a handled flag and arguments, which sets the count from the arguments given; the
 * Term[] and (text, count) forms then overwrite it. The naming table maps twelve world names to
 * euro spellings and is read in either direction.
 */
using System;
using System.Collections.Generic;

namespace TalviMex.Manager
{
    /// <summary>
    /// Describes a term (function, operator or operand) that is built in or handled by a plugin.
    /// </summary>
    public class TermInfo : IPrimitive
    {
        /// <summary>
        /// Each read calls the loader anew.
        /// </summary>
        public static PrimitivesCollection dataBuiltIn { get { return PrimitivesManager.LoadBuiltIn(); } }
        public static PrimitivesCollection dataPlugIns { get { return PrimitivesManager.Load<IPluginHandleEvaluation>(); } }

        public String Text { get; private set; }
        public TermType Type { get; private set; }

        /// <summary>
        /// Number of arguments; -1 for any number.
        /// </summary>
        public Int32 ArgsCount { get; private set; }

        public ArgumentInfo[] Arguments { get; private set; }
        public Boolean SupportedUnderVectorization { get; private set; }

        internal TermInfoBehavior Behavior { get; private set; }

        /// <summary>
        /// Two Behavior values back this flag: true sets SupportUndefinedVariables, false
        /// ForbidUndefinedVariables; any other Behavior reads as false.
        /// </summary>
        public Boolean IsUndefinedArgumentsSupported
        {
            get { return Behavior == TermInfoBehavior.SupportUndefinedVariables; }
            set { Behavior = value ? TermInfoBehavior.SupportUndefinedVariables : TermInfoBehavior.ForbidUndefinedVariables; }
        }

        public TermInfo(String text, TermType type, String description)
            : this(text, type, description, FunctionSections.Unknown, true, false)
        { }

        public TermInfo(String text, TermType type, String description, FunctionSections section, Boolean handled, params ArgumentInfo[] arguments)
            : this(text, type, description, section, handled, false, arguments)
        { }

        public TermInfo(String text, TermType type, String description, FunctionSections section, Boolean handled, Boolean supportedUnderVectorization, params ArgumentInfo[] arguments)
        {
            Text = text;
            Type = type;
            Arguments = arguments;
            // With no arguments passed the params array is empty, so the count starts at 0.
            ArgsCount = arguments.Length;
            SupportedUnderVectorization = supportedUnderVectorization;
        }

        public TermInfo(String text, TermType type, String description, FunctionSections section, Boolean handled, Term[] defaultArguments)
            : this(text, type, description, section, handled, false)
        {
            // -1 marks any number of arguments.
            ArgsCount = -1;
        }

        internal TermInfo(String text, Int32 argsCount)
            : this(text, TermType.Function, String.Empty)
        {
            // The chain passes no arguments, so the count is 0 until set here; ("log", 2) keeps 2.
            ArgsCount = argsCount;
        }

        // Function names that the euro naming writes otherwise than the world naming.
        static readonly Dictionary<String, String> worldToEuro = new Dictionary<String, String>
        {
            { Functions.Tg, "tg" }, { Functions.Ctg, "ctg" }, { Functions.Sh, "sh" }, { Functions.Ch, "ch" },
            { Functions.Th, "th" }, { Functions.Cth, "cth" }, { Functions.Arctg, "arctg" }, { Functions.Arcctg, "arcctg" },
            { Functions.Arsh, "arsh" }, { Functions.Arch, "arch" }, { Functions.Arth, "arth" }, { Functions.Arcth, "arcth" }
        };

        /// <summary>
        /// Rewrites a function's name from the world naming to the given one (toUser) or back.
        /// </summary>
        public static void ChangeTermByNamingType(SessionProfile sessionProfile, Term term, Guid namingType, Boolean toUser)
        {
            if (toUser)
            {
                String euro;
                // Only the euro naming renames, and only names in the table: "tan" becomes "tg",
                // "sin" stays.
                if (namingType == GlobalProfile.namingEuro && worldToEuro.TryGetValue(term.Text, out euro))
                    term.Text = euro;
                return;
            }
            // The way back checks the session's own naming, not namingType; a euro name such as
            // "arctg" returns to "arctan". The table's values are distinct and none is also a key,
            // so at most one rewrite happens.
            if (sessionProfile.NamingType != GlobalProfile.namingEuro)
                return;
            foreach (var pair in worldToEuro)
                if (pair.Value == term.Text)
                    term.Text = pair.Key;
        }
    }
}
