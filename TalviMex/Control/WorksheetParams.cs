namespace TalviMex.Control
{
    /// <summary>
    /// The worksheet's options.
    /// </summary>
    public class WorksheetParams
    {
        /// <summary>
        /// Re-evaluate after every edit of a formula.
        /// </summary>
        public bool AutoEvaluation { get; set; }
    }
}
