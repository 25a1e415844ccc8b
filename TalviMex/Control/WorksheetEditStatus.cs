namespace TalviMex.Control
{
    /// <summary>
    /// Whether a worksheet may be edited.
    /// </summary>
    public enum WorksheetEditStatus
    {
        /// <summary>
        /// Editable is the zero value, so a default status allows editing.
        /// </summary>
        Editable,
        Readonly
    }
}
