namespace TalviMex.Manager {

	/// <summary>
	/// Contains values that represents the options of background image size in any region.
	/// </summary>
	public enum BackgroundImageSize {

		/// <summary>
		/// Specifies background image fit in the region.
		/// </summary>
		Fit = 0,

		/// <summary>
		/// Specifies background image stretch in the region.
		/// </summary>
		Stretch,

		// Name used for the size above by other parts.
		StretchPage = Stretch,
	}
}
