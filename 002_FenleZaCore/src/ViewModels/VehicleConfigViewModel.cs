using Microsoft.Extensions.Logging;
using MvvmCross.Navigation;

namespace FenleZa.Core.ViewModels
{
    public class VehicleConfigViewModel : BaseViewModel
    {
        public VehicleConfigViewModel(ILoggerFactory logProvider, IMvxNavigationService navigationService) : base(logProvider, navigationService)
        {
        }
    }
}
