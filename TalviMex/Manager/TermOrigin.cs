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

		/// <summary>
		/// Entered or calculated value (not a name).
		/// </summary>
		UserInput = 4,

		/// <summary>
		/// System name.
		/// </summary>
		System = 5,

		// Names used for the origins above by other parts.
		Builtin = BuiltIn,
		/// <summary>
		/// The aliases share numeric values with the members above and compare equal to them.
		/// Enum.ToString on such a value may return either name.
		/// </summary>
		Calculated = UserInput, memory = UserInput, HardText = UserInput, Entered = UserInput, Default = UserInput,
	}
}
