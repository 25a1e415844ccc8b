namespace TalviMex.Control
{
    public enum RenderType
    {
        Points,
        Lines
    }
}
