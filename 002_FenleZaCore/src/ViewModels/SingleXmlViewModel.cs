using Microsoft.Extensions.Logging;
using MvvmCross.Navigation;

namespace FenleZa.Core.ViewModels
{
    public class SingleXmlViewModel : BaseViewModel
    {
        public SingleXmlViewModel(ILoggerFactory logProvider, IMvxNavigationService navigationService) : base(logProvider, navigationService)
        {
        }
    }
}
