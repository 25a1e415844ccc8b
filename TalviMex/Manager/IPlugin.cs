namespace TalviMex.Manager {

	/// <summary>
	/// Represents the required members for plugin.
	/// </summary>
	public interface IPlugin : System.IDisposable {

		/// <summary>
		/// Called by application when plugin is loaded.
		/// </summary>
		void Initialize();
	}
}
