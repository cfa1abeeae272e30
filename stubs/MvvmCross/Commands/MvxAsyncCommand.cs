// Stand-in for MvvmCross (not the real library), written for this project.
using System;
using System.Threading.Tasks;

namespace MvvmCross.Commands
{
    /// <summary>
    /// A command that runs an asynchronous function; it can always execute. ICommand.Execute and
    /// Execute() start it without waiting; ExecuteAsync can be awaited.
    /// </summary>
    public class MvxAsyncCommand : IMvxAsyncCommand
    {
        private readonly Func<Task> _execute;

        public MvxAsyncCommand(Func<Task> execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Runs the function. The parameter is not used.
        /// </summary>
        public Task ExecuteAsync(object parameter = null)
        {
            return _execute();
        }

        public void Execute()
        {
            Execute(null);
        }

        // async void, like an event handler: an exception from the function is raised on the
        // caller's SynchronizationContext (the WPF Dispatcher) instead of being lost.
        public async void Execute(object parameter)
        {
            await ExecuteAsync(parameter);
        }
    }
}
