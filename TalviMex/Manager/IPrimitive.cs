using System;

namespace TalviMex.Manager {

	/// <summary>
	/// Represents the methods for object that may be represent as mathematical expression.
	/// </summary>
	public interface IPrimitive {

		/// <summary>
		/// Gets the string representation of this expression.
		/// </summary>
		string Text { get; }


		/// <summary>
		/// Gets the type of this expression.
		/// </summary>
		TermType Type { get; }

		/// <summary>
		/// Gets the arguments count of this expression.
		/// </summary>
		int ArgsCount { get; }

	}
}
