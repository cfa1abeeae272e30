// Stand-in for MvvmCross (not the real library), written for this project.
using Microsoft.Extensions.Logging;
using MvvmCross.Navigation;

namespace MvvmCross.ViewModels
{
    /// <summary>
    /// View model that keeps the logger factory and navigation service it was created with.
    /// </summary>
    public class MvxNavigationViewModel : MvxViewModel
    {
        public MvxNavigationViewModel(ILoggerFactory logFactory, IMvxNavigationService navigationService)
        {
            LoggerFactory = logFactory;
            NavigationService = navigationService;
        }

        public ILoggerFactory LoggerFactory { get; }

        public IMvxNavigationService NavigationService { get; }
    }
}
