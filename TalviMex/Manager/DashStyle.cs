namespace TalviMex.Manager {

	/// <summary>
	/// Defines the available line styles for an area.
	/// </summary>
	public enum DashStyle {

		/// <summary>
		/// A custom dashed line, based on a predefined dash pattern that cannot be changed.
		/// </summary>
		Dash = 0,
	}
}
