namespace TalviMex.Manager {

	/// <summary>
	/// Represents options to display fractions in matrices results.
	/// </summary>
	public enum FractionsType {

		/// <summary>
		/// show results in decimal.
		/// </summary>
		Decimal,

		/// <summary>
		/// show results as fraction.
		/// </summary>
		Fraction,

		/// <summary>
		/// use the best type (decimal or fraction) to display matrix results.
		/// </summary>
		Auto,

		/// <summary>
		/// Undefined value.
		/// </summary>
		Undefined,
	}
}
