namespace TalviMex.Manager {

	/// <summary>
	/// OS type.
	/// </summary>
	public enum OSType {

		/// <summary>
		/// Undefined.
		/// </summary>
		NotDefined = 0,


		/// <summary>
		/// Windows.
		/// </summary>
		Windows,

		/// <summary>
		/// Linux.
		/// </summary>
		Linux,
	}
}
