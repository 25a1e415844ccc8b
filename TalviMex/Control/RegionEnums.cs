namespace TalviMex.Control
{
    /// <summary>
    /// The mouse cursor a region asks for at a point.
    /// </summary>
    public enum CursorType
    {
        /// <summary>
        /// Being first, Default is the value an unset field of this type holds.
        /// </summary>
        Default,
        Hand,
        IBeam,
        SizeNS,
        SizeWE,
        SizeNWSE
    }

    /// <summary>
    /// Whether a region holds a selection.
    /// </summary>
    public enum RegionSelectionStatus
    {
        /// <summary>
        /// Being first, None is the value an unset field of this type holds.
        /// </summary>
        None,
        Selected
    }

    /// <summary>
    /// Where a formula's description is shown.
    /// </summary>
    public enum ElementPosition
    {
        Left,
        Right,
        Top,
        Bottom
    }

    /// <summary>
    /// What a plugin's menu button does.
    /// </summary>
    public enum MenuButtonBehavior
    {
        ClickOnly,
        SemiButton,
        InsertRegion
    }
}
