using Microsoft.Extensions.Logging;
using MvvmCross.Navigation;

namespace FenleZa.Core.ViewModels
{
    public class CreateMultiXmlViewModel : BaseViewModel
    {
        public CreateMultiXmlViewModel(ILoggerFactory logProvider, IMvxNavigationService navigationService) : base(logProvider, navigationService)
        {
        }
    }
}
