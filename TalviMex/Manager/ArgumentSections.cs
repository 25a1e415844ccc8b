using System;

namespace TalviMex.Manager {

	/// <summary>
	/// Assigns roles to function argument expection modifiers.
	/// </summary>
	[Flags]
	public enum ArgumentSections {

		/// <summary>
		/// Undefined role.
		/// </summary>
		None				= 0x0000,

		/// <summary>
		/// Complex number constant.
		/// </summary>
		ComplexNumber		= 0x0001,

		/// <summary>
		/// Real number constant.
		/// </summary>
		RealNumber			= 0x0002,

		/// <summary>
		/// Imaginary number constant.
		/// </summary>
		ImaginaryNumber		= 0x0004,

		/// <summary>
		/// String constant.
		/// </summary>
		String				= 0x0008,

		/// <summary>
		/// Variable.
		/// </summary>
		Variable			= 0x0010,

		/// <summary>
		/// Unit.
		/// </summary>
		Unit				= 0x0020,

		/// <summary>
		/// Function.
		/// </summary>
		Function			= 0x0040,

		/// <summary>
		/// Expression.
		/// </summary>
		Expression			= 0x0080,

		/// <summary>
		/// Symbolic expression.
		/// </summary>
		SymbolicExpression	= 0x0100,

		/// <summary>
		/// Numeric expression.
		/// </summary>
		NumericExpression	= 0x0200,

		/// <summary>
		/// Matrix expression.
		/// </summary>
		Matrix				= 0x0400,

		/// <summary>
		/// Row vector variable or constant.
		/// </summary>
		RowVector			= 0x0800,

		/// <summary>
		/// Column vector variable or constant.
		/// </summary>
		ColumnVector		= 0x1000,

		/// <summary>
		/// File name.
		/// </summary>
		FileName			= 0x2000,

		/// <summary>
		/// Condition expression.
		/// </summary>
		Condition			= 0x4000,

		/// <summary>
		/// Predefined increment expression.
		/// </summary>
		Increment			= 0x8000,

		/// <summary>
		/// Expression bound with action.
		/// </summary>
		Action				= 0x10000,

		/// <summary>
		/// List delimiter.
		/// </summary>
		Delimiter			= 0x20000,

		/// <summary>
		/// Percentage sign.
		/// </summary>
		Default				= 0x40000,

		/// <summary>
		/// Name of function or variable.
		/// </summary>
		Name				= 0x80000,

		/// <summary>
		/// Date in numeric form.
		/// </summary>
		Date				= 0x100000,

		/// <summary>
		/// Currency plus number.
		/// </summary>
		Currency			= 0x200000,

		/// <summary>
		/// Matrix or vector.
		/// </summary>
		MatrixOrVector		= Matrix | RowVector | ColumnVector,
	}
}
