// Stand-in for MvvmCross (not the real library), written for this project.
using System;
using System.Threading.Tasks;
using MvvmCross.ViewModels;

namespace MvvmCross.Navigation
{
    /// <summary>
    /// Creates, prepares, initializes and shows view models, and closes them.
    /// </summary>
    public interface IMvxNavigationService
    {
        /// <summary>
        /// Navigates to a view model given by its type, for example the application's start view
        /// model. The type must implement IMvxViewModel.
        /// </summary>
        Task<bool> Navigate(Type viewModelType);

        Task<bool> Navigate<TViewModel>() where TViewModel : IMvxViewModel;

        /// <summary>
        /// Navigates and waits until the view model is closed with a result, which is returned.
        /// </summary>
        Task<TResult> Navigate<TViewModel, TParameter, TResult>(TParameter param) where TViewModel : IMvxViewModel<TParameter, TResult>;

        Task<bool> Close(IMvxViewModel viewModel);

        Task<bool> Close<TResult>(IMvxViewModelResult<TResult> viewModel, TResult result);
    }
}
