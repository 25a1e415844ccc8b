namespace TalviMex.Manager {

	/// <summary>
	/// Represents the method that will be invoked when error occurs during calculation.
	/// </summary>
	/// <param name="context">Action context.</param>
	/// <param name="message">Error message.</param>
	public delegate void ErrorOccurredEventHandler(ActionContext context, string message);
}
