namespace TalviMex.Manager {

	/// <summary>
	/// Contains the optimization types.
	/// </summary>
	public enum OptimizationType : byte {

		/// <summary>
		/// Optimization is not performed.
		/// </summary>
		None = 0,

		/// <summary>
		/// Symbolic optimization.
		/// </summary>
		Symbolic,

		/// <summary>
		/// Numeric optimization.
		/// </summary>
		Numeric,

		/// <summary>
		/// A file's result with no known action: evaluated numerically, told apart from Symbolic.
		/// </summary>
		Default,
	}
}
