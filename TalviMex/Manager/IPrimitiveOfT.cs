namespace TalviMex.Manager
{
    /// <summary>
    /// A primitive whose items are of type T.
    /// </summary>
    public interface IPrimitive<T> : IPrimitive
    {
    }
}
