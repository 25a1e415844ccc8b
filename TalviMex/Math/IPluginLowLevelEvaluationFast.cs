using TalviMex.Manager;

namespace TalviMex.Math
{
    /// <summary>
    /// A plugin that evaluates the terms it handles itself, given them with their arguments unevaluated.
    /// </summary>
    public interface IPluginLowLevelEvaluationFast : IPluginHandleEvaluation
    {
        /// <summary>
        /// Evaluates the term; false leaves it to the engine. A true result may be null: no value.
        /// </summary>
        bool TryEvaluateExpression(Entry value, Store context, out Entry result);
    }
}
