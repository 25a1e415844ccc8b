namespace TalviMex.Manager {

	/// <summary>
	/// Defines the orientation of pages.
	/// </summary>
	public enum PageOrientation {

		/// <summary>
		/// Vertical orientation.
		/// </summary>
		Portrait = 0,

		/// <summary>
		/// Horizontal orientation.
		/// </summary>
		Landscape,
	}
}
