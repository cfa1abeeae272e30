/*
 * Registers the view model that the application opens on when it starts.
 */
using FenleZa.Core.ViewModels;
using MvvmCross;
using MvvmCross.ViewModels;

namespace FenleZa.Core
{
    public class App : MvxApplication
    {
        public override void Initialize()
        {
            RegisterAppStart<ProgToolViewModel>();
        }
    }
}
