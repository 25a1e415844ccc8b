namespace TalviMex.Manager {
	/// <summary>
	/// Represents the form of expression.
	/// </summary>
	public enum TermType : byte {

		/// <summary>
		/// An operand is a variable, a function, or a constant; upon evaluation, an operand yields a value.
		/// </summary>
		Operand = 0x01,

		/// <summary>
		/// Performs an operation on one or more operands, which are arguments .<br />
		///     <br />
		///     An operator is either binary, in which case it takes two arguments, or unary, in which case it takes one argument.<br />
		///     A function operates on zero, one or more arguments, which are operands. Arguments to a function are included within
		/// function-brackets.
		/// </summary>
		Operator = 0x02,

		/// <summary>
		/// Performs an operation on one or more operands, which are arguments .<br />
		///     <br />
		///     An operator is either binary, in which case it takes two arguments, or unary, in which case it takes one argument.<br />
		///     A function operates on zero, one or more arguments, which are operands. Arguments to a function are included within
		/// function-brackets.
		/// </summary>
		Function = 0x03,

		/// <summary>
		/// Parentheses are used to reorder operations, or when functions require parentheses for their arguments.
		/// </summary>
		Bracket = 0x04,

		/// <summary>
		/// A generalized function (its own kind).
		/// </summary>
		GenFunction = 0x05,
	}
}
