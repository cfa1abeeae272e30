using System.Windows;
using MvvmCross.Navigation;
using MvvmCross.Platforms.Wpf.Presenters;

namespace FenleZa.Wpf
{
    /// <summary>
    /// Sets up navigation with the WPF presenter, then shows FenleZa.Core's start view model
    /// (ProgToolViewModel) in the main window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            var presenter = new MvxWpfViewPresenter(mainWindow, new[] { typeof(App).Assembly });
            var navigationService = new MvxNavigationService(null, presenter);
            presenter.NavigationService = navigationService;
            mainWindow.Show();

            var app = new Core.App();
            app.Initialize();
            _ = navigationService.Navigate(app.StartViewModelType);
        }
    }
}
