namespace TalviMex.Manager {

	/// <summary>
	/// Represents the options to displaying interactive pages.
	/// </summary>
	public enum PageModelViewMode {

		/// <summary>
		/// Show printing bounds.
		/// </summary>
		PrintingBounds = 0,


		/// <summary>
		/// No emphasis.
		/// </summary>
		None,

		/// <summary>
		/// Show pages bounds.
		/// </summary>
		Pages,
	}
}
