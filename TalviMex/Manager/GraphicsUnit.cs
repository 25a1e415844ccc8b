namespace TalviMex.Manager {

	/// <summary>
	/// Contains the graphics units.
	/// </summary>
	public enum GraphicsUnit {

		/// <summary>
		/// A typographic unit (point). There are 72 points to an inch.
		/// </summary>
		Point = 3,
	}
}
