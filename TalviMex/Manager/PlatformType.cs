namespace TalviMex.Manager {

	/// <summary>
	/// Current platform type.
	/// </summary>
	public enum PlatformType {

		/// <summary>
		/// Not defined.
		/// </summary>
		NotDefined = 0,

		/// <summary>
		/// PC
		/// </summary>
		PC = 1,

		/// <summary>
		/// PPC
		/// </summary>
		PPC = 2,

		/// <summary>
		/// Smartphone
		/// </summary>
		Smartphone = 3,
	}
}
