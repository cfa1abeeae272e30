// Stand-in for MvvmCross (not the real library), written for this project.
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MvvmCross.Base;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Navigation
{
    /// <summary>
    /// Navigation service. A view model is created through its public constructor, which takes the
    /// logger factory and this service. Then Prepare (or Prepare(param)) and Initialize run, and
    /// the presenter is asked to show it. Without a presenter the view model is still created,
    /// prepared and initialized.
    /// </summary>
    public class MvxNavigationService : IMvxNavigationService
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly IMvxMainThreadAsyncDispatcher _dispatcher;

        public MvxNavigationService(ILoggerFactory loggerFactory, IMvxViewPresenter presenter = null)
        {
            _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
            Presenter = presenter;

            // Captures the context of the thread that creates the service (the UI thread in the
            // host), so view models created later raise PropertyChanged there.
            _dispatcher = new MvxMainThreadAsyncDispatcher();
        }

        /// <summary>
        /// Shows and closes views. May be set after creation; null means nothing is shown.
        /// </summary>
        public IMvxViewPresenter Presenter { get; set; }

        public async Task<bool> Navigate(Type viewModelType)
        {
            IMvxViewModel viewModel = CreateViewModel(viewModelType);
            viewModel.Prepare();
            await viewModel.Initialize();
            return await Show(viewModel);
        }

        public Task<bool> Navigate<TViewModel>() where TViewModel : IMvxViewModel
        {
            return Navigate(typeof(TViewModel));
        }

        public async Task<TResult> Navigate<TViewModel, TParameter, TResult>(TParameter param) where TViewModel : IMvxViewModel<TParameter, TResult>
        {
            var viewModel = (TViewModel)CreateViewModel(typeof(TViewModel));
            var closeCompletion = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            viewModel.CloseCompletionSource = closeCompletion;

            viewModel.Prepare(param);
            await viewModel.Initialize();
            if (!await Show(viewModel))
            {
                // Nothing was shown, so no result will ever come.
                viewModel.CloseCompletionSource = null;
                return default;
            }

            object result = await closeCompletion.Task;
            return result == null ? default : (TResult)result;
        }

        public async Task<bool> Close(IMvxViewModel viewModel)
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }

            bool closed = await CloseView(viewModel);

            // A view model awaited for a result but closed without one gives the caller
            // default(TResult) instead of leaving it waiting forever.
            CompleteWithoutResult(viewModel);
            return closed;
        }

        public async Task<bool> Close<TResult>(IMvxViewModelResult<TResult> viewModel, TResult result)
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }

            TaskCompletionSource<object> closeCompletion = viewModel.CloseCompletionSource;
            bool closed = await CloseView(viewModel);
            closeCompletion?.TrySetResult(result);
            return closed;
        }

        private Task<bool> Show(IMvxViewModel viewModel)
        {
            IMvxViewPresenter presenter = Presenter;
            if (presenter == null)
            {
                return Task.FromResult(true);
            }

            return presenter.Show(new MvxViewModelInstanceRequest(viewModel));
        }

        private Task<bool> CloseView(IMvxViewModel viewModel)
        {
            IMvxViewPresenter presenter = Presenter;
            if (presenter == null)
            {
                return Task.FromResult(true);
            }

            return presenter.Close(viewModel);
        }

        private IMvxViewModel CreateViewModel(Type viewModelType)
        {
            IMvxViewModel viewModel;
            try
            {
                viewModel = (IMvxViewModel)Activator.CreateInstance(viewModelType, _loggerFactory, this);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }

            if (viewModel is MvxViewModel mvxViewModel)
            {
                mvxViewModel.AsyncDispatcher = _dispatcher;
            }

            return viewModel;
        }

        private static void CompleteWithoutResult(IMvxViewModel viewModel)
        {
            foreach (Type type in viewModel.GetType().GetInterfaces())
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IMvxViewModelResult<>))
                {
                    PropertyInfo property = type.GetProperty(nameof(IMvxViewModelResult<object>.CloseCompletionSource));
                    var closeCompletion = (TaskCompletionSource<object>)property.GetValue(viewModel);
                    closeCompletion?.TrySetResult(null);
                    return;
                }
            }
        }
    }
}
