// Stand-in for MvvmCross (not the real library), written for this project.
using System;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross.Base;

namespace MvvmCross
{
    /// <summary>
    /// Default dispatcher. It captures the SynchronizationContext current when it is created (on a
    /// WPF UI thread that is the Dispatcher's context) and posts actions to it. Actions run inline
    /// when no context was captured (for example in tests) or when the caller is already on it.
    /// </summary>
    public class MvxMainThreadAsyncDispatcher : IMvxMainThreadAsyncDispatcher
    {
        private readonly SynchronizationContext _context;
        private readonly int _ownerThreadId;

        public MvxMainThreadAsyncDispatcher()
        {
            _context = SynchronizationContext.Current;
            _ownerThreadId = Environment.CurrentManagedThreadId;
        }

        public Task ExecuteOnMainThreadAsync(Action action, bool maskExceptions = true)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            if (IsOnMainThread())
            {
                return RunInline(action, maskExceptions);
            }

            var completion = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            _context.Post(_ =>
            {
                try
                {
                    action();
                    completion.TrySetResult(null);
                }
                catch (Exception ex)
                {
                    if (maskExceptions)
                    {
                        completion.TrySetResult(null);
                    }
                    else
                    {
                        completion.TrySetException(ex);
                    }
                }
            }, null);
            return completion.Task;
        }

        private bool IsOnMainThread()
        {
            if (_context == null)
            {
                return true;
            }

            SynchronizationContext current = SynchronizationContext.Current;
            if (current == null)
            {
                return false;
            }

            // WPF may hand out a new context instance per dispatcher operation, so a context of the
            // same type on the thread that created this dispatcher also counts as the main thread.
            return ReferenceEquals(current, _context)
                || (current.GetType() == _context.GetType() && Environment.CurrentManagedThreadId == _ownerThreadId);
        }

        private static Task RunInline(Action action, bool maskExceptions)
        {
            try
            {
                action();
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return maskExceptions ? Task.CompletedTask : Task.FromException(ex);
            }
        }
    }
}
