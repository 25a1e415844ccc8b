/*
 * Describes a named definition: a plain value, or a function when it has variables, with an
 * optional result Entry. Assigning Name and Result also sets the derived flags: "#" marks deleted,
 * a null result marks a terminator, and a result whose top is the function "line" marks a program.
 * Assigning a result also clears IsCalculated.
 */
using System.Text;
namespace TalviMex.Manager {
    public class Definition {
        private Entry result;
        private string name;
        public string Name {
            get { return name; }
            set {
                name = value;
                IsDeleted = name == "#";
            }
        }
        public Entry Result {
            get { return result; }
            set {
                IsCalculated = false;
                result = value;
                // With no result, ToString prints only the name and variables.
                IsTerminator = result == null;
                IsProgram = result != null && result.Type == TermType.Function && result.Text == "line";
            }
        }
        public Term[] Variables { get; set; }
        public string Description { get; set; }
        public bool IsFunction {
            // Requires Variables to be set, because a null array throws here.
            get { return Variables.Length != 0; }
        }
        public bool IsTerminator { get; private set; }
        public bool IsDeleted { get; private set; }
        public bool IsProgram { get; private set; }
        public bool IsInUse { get; set; }
        public bool IsLocal { get; set; }
        public bool IsSpecial { get; set; }
        public bool IsCalculated { get; set; }
        public bool IsArgument { get; set; }
        public int Depth { get; set; }
        /// <summary>
        /// IsCalculated is copied after the chained constructor because its Result assignment
        /// cleared it.
        /// </summary>
        public Definition(Definition value) : this(value.Name, value.Variables, value.Result, value.Description, value.IsSpecial) { IsCalculated = value.IsCalculated; }
        /// <summary>
        /// A null or empty answer array gives a null Result, so the definition becomes a
        /// terminator.
        /// </summary>
        public Definition(string name, Term[] answer, Term[] variables) : this(name, variables, answer != null && answer.Length != 0 ? Entry.Create(answer) : null, string.Empty, false) { }
        public Definition(string name, Term[] variables, Entry answer) : this(name, variables, answer, string.Empty, false) { }
        public Definition(string name, Term[] variables, Entry result, string description, bool isSpecial) {
            Name = name;
            Result = result;
            Variables = variables;
            IsInUse = false;
            IsSpecial = isSpecial;
            Description = description;
            Depth = 0;
        }
        /// <summary>
        /// Writes the name, then the variables in brackets joined by the standard argument
        /// separator, then "=" and the result unless this is a terminator, and " (*)" when in use.
        /// </summary>
        public override string ToString() {
            StringBuilder answer = new StringBuilder(Name);
            if (IsFunction) {
                answer.Append("(");
                for (int i = 0; i < Variables.Length; i++) {
                    if (i > 0) answer.Append(GlobalProfile.ArgumentsSeparatorStandard);
                    answer.Append(Variables[i].ToString());
                }
                answer.Append(")");
            }
            if (!IsTerminator) answer.Append("=" + Result.ToString());
            if (IsInUse) answer.Append(" (*)");
            return answer.ToString();
        }
        /// <summary>
        /// The argument count is the number of variables, so a plain value gives an operand with 0.
        /// </summary>
        public Term ToTerm() { return new Term(Name, IsFunction ? TermType.Function : TermType.Operand, Variables.Length); }
    }
}
