namespace ZalriLor.Interfaces
{
    /// <summary>
    /// A DataContext told once its window has loaded.
    /// </summary>
    public interface ILoaded
    {
        void OnLoaded();
    }
}
