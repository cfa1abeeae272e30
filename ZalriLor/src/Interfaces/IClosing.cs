namespace ZalriLor.Interfaces
{
    /// <summary>
    /// A DataContext that may keep its window open: OnClosing returns false to cancel the close.
    /// </summary>
    public interface IClosing
    {
        bool OnClosing();
    }
}
