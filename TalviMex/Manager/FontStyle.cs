namespace TalviMex.Manager {

	/// <summary>
	/// Contains style information that is applied to text.
	/// </summary>
	public enum FontStyle {

		/// <summary>
		/// Normal text.
		/// </summary>
		Regular = 0,

		/// <summary>
		/// Italic text.
		/// </summary>
		Italic = 1,

		/// <summary>
		/// Underlined text.
		/// </summary>
		Underline = 2,

		/// <summary>
		/// Bold text.
		/// </summary>
		Bold = 3,

		/// <summary>
		/// Strikeout text.
		/// </summary>
		Strikeout = 4,
	}
}
