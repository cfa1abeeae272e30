// Stand-in for MvvmCross (not the real library), written for this project.
using System;
using System.Threading.Tasks;

namespace MvvmCross.Base
{
    /// <summary>
    /// Runs actions on the main (UI) thread.
    /// </summary>
    public interface IMvxMainThreadAsyncDispatcher
    {
        /// <summary>
        /// Runs the action on the main thread. The returned task completes when the action has run.
        /// When maskExceptions is true, an exception thrown by the action is swallowed.
        /// </summary>
        Task ExecuteOnMainThreadAsync(Action action, bool maskExceptions = true);
    }
}
