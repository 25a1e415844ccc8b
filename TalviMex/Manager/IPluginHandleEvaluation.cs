namespace TalviMex.Manager {

	/// <summary>
	/// Represents the methods for plugin that wishes to filter out expressions to compute.
	/// </summary>
	public interface IPluginHandleEvaluation : IPlugin {

		/// <summary>
		/// Called by application to get terms that plugin handles for symbolic compute.
		/// </summary>
		/// <param name="sessionProfile">Information about session profile.</param>
		/// <returns></returns>
		TermInfo[] GetTermsHandled(SessionProfile sessionProfile);

	}
}
