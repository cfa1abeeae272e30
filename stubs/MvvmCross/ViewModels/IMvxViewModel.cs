// Stand-in for MvvmCross (not the real library), written for this project.
using System.Threading.Tasks;

namespace MvvmCross.ViewModels
{
    /// <summary>
    /// A view model created by the navigation service: Prepare is called first, then Initialize.
    /// </summary>
    public interface IMvxViewModel
    {
        void Prepare();

        Task Initialize();
    }

    /// <summary>
    /// A view model navigated to with a parameter, which is passed to Prepare.
    /// </summary>
    public interface IMvxViewModel<TParameter> : IMvxViewModel
    {
        void Prepare(TParameter parameter);
    }

    /// <summary>
    /// A view model that returns a result when it is closed. The navigation service sets the
    /// completion source and completes it with the result.
    /// </summary>
    public interface IMvxViewModelResult<TResult> : IMvxViewModel
    {
        TaskCompletionSource<object> CloseCompletionSource { get; set; }
    }

    /// <summary>
    /// A view model navigated to with a parameter that returns a result when closed.
    /// </summary>
    public interface IMvxViewModel<TParameter, TResult> : IMvxViewModel<TParameter>, IMvxViewModelResult<TResult>
    {
    }
}
