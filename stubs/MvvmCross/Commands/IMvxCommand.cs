// Stand-in for MvvmCross (not the real library), written for this project.
using System.Threading.Tasks;
using System.Windows.Input;

namespace MvvmCross.Commands
{
    /// <summary>
    /// A command that can also be run and queried without a parameter.
    /// </summary>
    public interface IMvxCommand : ICommand
    {
        void Execute();

        bool CanExecute();

        void RaiseCanExecuteChanged();
    }

    /// <summary>
    /// A command whose work is asynchronous and can be awaited.
    /// </summary>
    public interface IMvxAsyncCommand : IMvxCommand
    {
        Task ExecuteAsync(object parameter = null);
    }
}
