// Stand-in for MvvmCross's WPF platform (not the real library), written for this project.
using System.Windows;
using System.Windows.Controls;
using MvvmCross.ViewModels;

namespace MvvmCross.Platforms.Wpf.Views
{
    /// <summary>
    /// A view shown inside another window (by default as the main window's Content).
    /// </summary>
    public class MvxWpfView : UserControl
    {
    }

    /// <summary>
    /// A view that is its own window.
    /// </summary>
    public class MvxWindow : Window
    {
    }

    /// <summary>
    /// A window for one view model type; usable as a XAML root with x:TypeArguments.
    /// </summary>
    public class MvxWindow<TViewModel> : MvxWindow where TViewModel : class, IMvxViewModel
    {
    }
}
