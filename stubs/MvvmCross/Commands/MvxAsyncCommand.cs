// Stand-in for MvvmCross (not the real library), written for this project.
using System;
using System.Threading.Tasks;

namespace MvvmCross.Commands
{
    /// <summary>
    /// A command that runs an asynchronous function, when canExecute (if given) returns true.
    /// ICommand.Execute and Execute() start it without waiting; ExecuteAsync can be awaited.
    /// </summary>
    public class MvxAsyncCommand : IMvxAsyncCommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool> _canExecute;

        public MvxAsyncCommand(Func<Task> execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute()
        {
            return _canExecute == null || _canExecute();
        }

        public bool CanExecute(object parameter)
        {
            return CanExecute();
        }

        /// <summary>
        /// Runs the function when CanExecute is true. The parameter is not used.
        /// </summary>
        public async Task ExecuteAsync(object parameter = null)
        {
            if (CanExecute())
            {
                await _execute();
            }
        }

        public void Execute()
        {
            Execute(null);
        }

        public void Execute(object parameter)
        {
            StartExecution(parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        // async void, like an event handler: an exception from the function is raised on the
        // caller's SynchronizationContext (the WPF Dispatcher) instead of being lost.
        private async void StartExecution(object parameter)
        {
            await ExecuteAsync(parameter);
        }
    }
}
