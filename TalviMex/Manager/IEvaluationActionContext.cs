namespace TalviMex.Manager {

	/// <summary>
	/// Gets the interface that contains information about input context of evaluation action.
	/// </summary>
	public interface IEvaluationActionContext {

		/// <summary>
		/// Gets a value indicating whether actual evaluation may be unvectorized.
		/// </summary>
		bool IsUnderVectorization { get; }

		/// <summary>
		/// Gets a value indicating whether definition is being processed.
		/// </summary>
		bool IsDefProcessing { get; }


		/// <summary>
		/// Gets a value indicating whether at least one of specified objects is present.
		/// </summary>
		/// <param name="value">Values to check.</param>
		/// <returns></returns>
		bool Contains(params IPrimitive[] value);

		/// <summary>
		/// Gets a value indicating whether specified object is present and gets its definition.
		/// </summary>
		/// <param name="value">Value to check.</param>
		/// <param name="def">If existed, specified object definition.</param>
		/// <returns></returns>
		bool Contains(IPrimitive value, out Definition def);
	}
}
