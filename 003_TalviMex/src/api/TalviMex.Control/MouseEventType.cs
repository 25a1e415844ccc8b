namespace TalviMex.Control
{
    public enum MouseEventType
    {
        Rotate,
        Scroll,
        Scale
    }
}
