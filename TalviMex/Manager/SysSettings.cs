using System;

namespace TalviMex.Manager {

	/// <summary>
	/// Assigns roles to worksheet settings.
	/// </summary>
	[Flags]
	public enum SysSettings {

		/// <summary>
		/// Nothing.
		/// </summary>
		None = 0x0000,

		// Опциональные (отображать ли в диалоге, можно ли менять в конфигурационном файле)

		/// <summary>
		/// Disable control displaying.
		/// </summary>
		UnRepeatable = 0x0001,
	}
}
