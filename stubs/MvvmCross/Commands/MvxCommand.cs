// Stand-in for MvvmCross (not the real library), written for this project.
using System;

namespace MvvmCross.Commands
{
    /// <summary>
    /// A command that runs an action; it can always execute.
    /// </summary>
    public class MvxCommand : IMvxCommand
    {
        private readonly Action _execute;

        public MvxCommand(Action execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute()
        {
            _execute();
        }

        public void Execute(object parameter)
        {
            Execute();
        }
    }

    /// <summary>
    /// A command that runs an action with a parameter of type T; it can always execute. A null
    /// parameter is passed as default(T).
    /// </summary>
    public class MvxCommand<T> : IMvxCommand
    {
        private readonly Action<T> _execute;

        public MvxCommand(Action<T> execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute()
        {
            Execute(null);
        }

        public void Execute(object parameter)
        {
            _execute(parameter == null ? default : (T)parameter);
        }
    }
}
