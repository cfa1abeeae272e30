// Stand-in for MvvmCross (not the real library), written for this project.
using System.Threading.Tasks;
using System.Windows.Input;

namespace MvvmCross.Commands
{
    /// <summary>
    /// A command that can also be run without a parameter.
    /// </summary>
    public interface IMvxCommand : ICommand
    {
        void Execute();
    }

    /// <summary>
    /// A command whose work is asynchronous and can be awaited.
    /// </summary>
    public interface IMvxAsyncCommand : IMvxCommand
    {
        Task ExecuteAsync(object parameter = null);
    }
}
