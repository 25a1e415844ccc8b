namespace TalviMex.Manager {

	/// <summary>
	/// Describes the alignment of text inside.
	/// </summary>
	public enum TextAlignment {

		/// <summary>
		/// Text is aligned from left.
		/// </summary>
		Left = 1,

		/// <summary>
		/// Text is aligned from center.
		/// </summary>
		Center,

		/// <summary>
		/// Text is aligned from right.
		/// </summary>
		Right,
	}
}
