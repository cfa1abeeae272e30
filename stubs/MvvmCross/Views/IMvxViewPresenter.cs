// Stand-in for MvvmCross (not the real library), written for this project.
using System.Threading.Tasks;
using MvvmCross.ViewModels;

namespace MvvmCross.Views
{
    /// <summary>
    /// Shows and closes the views of view models. Implemented by the UI layer.
    /// </summary>
    public interface IMvxViewPresenter
    {
        Task<bool> Show(MvxViewModelRequest request);

        Task<bool> Close(IMvxViewModel viewModel);
    }
}
