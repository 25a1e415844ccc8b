namespace TalviMex.Manager {

	/// <summary>
	/// Mouse buttons.
	/// </summary>
	public enum MouseButtons {

		/// <summary>
		/// None.
		/// </summary>
		None = 0,

		/// <summary>
		/// Left button.
		/// </summary>
		Left,

		/// <summary>
		/// Middle button.
		/// </summary>
		Middle,

		/// <summary>
		/// Right button.
		/// </summary>
		Right,
	}
}
