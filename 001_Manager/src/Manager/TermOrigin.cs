namespace TalviMex.Manager {

	/// <summary>
	/// Defines the source of expression.
	/// </summary>
	public enum TermOrigin : byte {

		/// <summary>
		/// Undefined.
		/// </summary>
		Undefined = 0,

		/// <summary>
		/// Built-In definition.
		/// </summary>
		BuiltIn,

		/// <summary>
		/// Expression is defined in plugin.
		/// </summary>
		Plugin,

		/// <summary>
		/// User-defined.
		/// </summary>
		UserDefined,
	}
}
