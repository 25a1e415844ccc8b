using System;

namespace TalviMex.Manager {

	/// <summary>
	/// Contains the roles of functions.
	/// </summary>
	[Flags]
	public enum FunctionSections {

		/// <summary>
		/// Undefined.
		/// </summary>
		Unknown = 0,

		/// <summary>
		/// Matrices and vectors functions.
		/// </summary>
		MatricesAndVectors = 0x01,

		/// <summary>
		/// Complex numbers functions.
		/// </summary>
		ComplexNumbers = 0x02,

		/// <summary>
		/// Trigonometric functions.
		/// </summary>
		Trigonometric = 0x04,

		/// <summary>
		/// Hyperbolic functions.
		/// </summary>
		Hyperbolic = 0x08,

		/// <summary>
		/// Programming functions.
		/// </summary>
		Programming = 0x10,

		/// <summary>
		/// Strings functions.
		/// </summary>
		Strings = 0x20,

		/// <summary>
		/// Files functions.
		/// </summary>
		Files = 0x40,
	}
}
