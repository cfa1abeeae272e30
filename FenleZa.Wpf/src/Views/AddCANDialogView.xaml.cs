/*
 * WPF window that MvvmCross shows for AddCANDialogViewModel, the CAN message dialog; the
 * constructor only loads its XAML.
 */
using FenleZa.Core.ViewModels;
using MvvmCross.Platforms.Wpf.Views;

namespace FenleZa.Wpf.Views
{
    public partial class AddCANDialogView : MvxWindow<AddCANDialogViewModel>
    {
        public AddCANDialogView()
        {
            InitializeComponent();
        }
    }
}
