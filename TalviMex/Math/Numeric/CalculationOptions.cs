namespace TalviMex.Math.Numeric
{
    /// <summary>
    /// Options of one numeric calculation.
    /// </summary>
    public class CalculationOptions
    {
        /// <summary>
        /// 0^0 gives 1 instead of the indeterminate form error.
        /// </summary>
        public bool IgnoreZeroPowerZeroException { get; set; }
    }
}
