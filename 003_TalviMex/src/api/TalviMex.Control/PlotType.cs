namespace TalviMex.Control
{
    public enum PlotType
    {
        Plot2D,
        Plot3D
    }
}
