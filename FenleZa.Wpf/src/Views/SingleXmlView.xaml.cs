/*
 * Window for editing a single XML configuration through SingleXmlViewModel. When the presenter
 * asks for its presentation attribute, it prompts for an XML file, loads it before the window
 * appears, and names the window from the model's Count so several can be open at once. Buttons
 * reload, save, and write the data to the controller's EEPROM after a confirmation. Both load
 * paths reach the main ProgToolViewModel through Application.Current.MainWindow.Content, so the
 * main window must be hosting a ProgToolView.
 */
using System.Windows;
using System.Windows.Controls;
using MvvmCross;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Presenters;
using MvvmCross.Presenters.Attributes;
using MvvmCross.ViewModels;
using MvvmCross.Platforms.Wpf.Views;
using Microsoft.Win32;
using FenleZa.Core.ViewModels;

namespace FenleZa.Wpf.Views
{
    public partial class SingleXmlView : MvxWindow<SingleXmlViewModel>, IMvxOverridePresentationAttribute
    {
        /// <summary>
        /// The model comes from the instance request, so the file is read before the window is
        /// shown; if the user cancels, the window still opens without loaded data. With Count 2 the
        /// identifier becomes "SingleXmlView.2".
        /// </summary>
        public MvxBasePresentationAttribute PresentationAttribute(MvxViewModelRequest request)
        {
            MvxViewModelInstanceRequest InstanceRequest = request as MvxViewModelInstanceRequest;
            SingleXmlViewModel model = InstanceRequest?.ViewModelInstance as SingleXmlViewModel;

            //Load XML Upon Opening
            OpenFileDialog open_dialog = new OpenFileDialog();
            open_dialog.RestoreDirectory = true;
            open_dialog.Filter = "xml Files: | *.xml";
            open_dialog.Title = "Open...";

            bool? result = open_dialog.ShowDialog();

            if (result == true)
            {
                // ReadXML also receives the main programming view model; the cast throws if the
                // main window's content is not a ProgToolView.
                ProgToolViewModel vm = (ProgToolViewModel)((ProgToolView)Application.Current.MainWindow.Content).DataContext;
                model.ReadXML(open_dialog.FileName, vm);
            }

            //Custom window identifier based on how many types this view was opened already
            return new MvxWindowPresentationAttribute()
            {
                Identifier = $"{nameof(SingleXmlView)}.{model?.Count}"
            };
        }

        public SingleXmlView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Same follow-the-bottom logic as the main console, with a separate flag for each window.
        /// </summary>
        bool autoScroll = true;
        private void sp_console_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer _scrollViewer = (ScrollViewer)sender;
            if (e.ExtentHeightChange == 0)
            {   // Content unchanged : user scroll event
                if (_scrollViewer.VerticalOffset == _scrollViewer.ScrollableHeight)
                {   // Scroll bar is in bottom
                    // Set auto scroll mode
                    autoScroll = true;
                }
                else
                {   // Scroll bar isn't in bottom
                    // Unset auto scroll mode 
                    autoScroll = false;
                }
            }

            if (autoScroll && e.ExtentHeightChange != 0)
            {   // Content scroll event : auto scroll eventuly
                                            // Autoscroll

                _scrollViewer.ScrollToVerticalOffset(_scrollViewer.ExtentHeight);
            }
        }

        private void openXml_bn_Click(object sender, RoutedEventArgs e)
        {
            //Load XML
            OpenFileDialog open_dialog = new OpenFileDialog();
            open_dialog.RestoreDirectory = true;
            open_dialog.Filter = "xml Files: | *.xml";
            open_dialog.Title = "Open...";

            // Here the model is taken from DataContext rather than from a presentation request.
            SingleXmlViewModel model = (SingleXmlViewModel)DataContext;

            bool? result = open_dialog.ShowDialog();

            if (result == true)
            {
                ProgToolViewModel vm = (ProgToolViewModel)((ProgToolView)Application.Current.MainWindow.Content).DataContext;
                model.ReadXML(open_dialog.FileName, vm);
            }
        }

        private void save_bn_Click(object sender, RoutedEventArgs e)
        {
            //Save XML
            SaveFileDialog save_dialog = new SaveFileDialog();
            save_dialog.RestoreDirectory = true;
            save_dialog.Filter = "xml Files: | *.xml";
            save_dialog.Title = "Save File As...";

            SingleXmlViewModel model = (SingleXmlViewModel)DataContext;

            // Cancelling the dialog writes nothing.
            bool? result = save_dialog.ShowDialog();

            if (result == true)
            {
                model.SaveXML(save_dialog.FileName);
            }
        }

        private void write_bn_Click(object sender, RoutedEventArgs e)
        {
            SingleXmlViewModel vm = (SingleXmlViewModel)DataContext;
            // Only Yes starts the EEPROM write; No calls WriteCancelled on the view model instead.
            if (MessageBox.Show("This will attempt to overwrite the controller's EEPROM data.\nProceed?", "WARNING", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                vm.EEPROMWrite();
            }
            else
            {
                vm.WriteCancelled();
            }
        }
    }
}
