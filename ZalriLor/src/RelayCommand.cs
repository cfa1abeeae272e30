/*
 * Adapts two delegates to WPF's ICommand: Execute calls the first, and CanExecute calls the
 * second, or gives true when that is null. CanExecuteChanged hands its handlers to
 * CommandManager.RequerySuggested, so the command never raises the event itself; WPF's global
 * requery does.
 */
using System;
using System.Windows.Input;

namespace ZalriLor
{
    /// <summary>
    /// An ICommand over two delegates. CanExecute is asked again whenever WPF requeries commands.
    /// </summary>
    public class RelayCommand : ICommand
    {
        readonly Action<object> _execute;
        readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
