/*
 * WPF window that MvvmCross shows for AboutViewModel; the constructor only loads its XAML.
 */
using FenleZa.Core.ViewModels;
using MvvmCross.Platforms.Wpf.Views;

namespace FenleZa.Wpf.Views
{
    public partial class AboutView : MvxWindow<AboutViewModel>
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
