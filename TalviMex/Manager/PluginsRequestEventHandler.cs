namespace TalviMex.Manager {

	/// <summary>
	/// Represents the method that will be invoked when plugin management required.
	/// </summary>
	/// <param name="context">Action context.</param>
	public delegate void PluginsRequestEventHandler(ActionContext context);
}
