/*
 * Code-behind for the window that edits a VehicleConfigViewModel: the list of ECU modules, the
 * console log and the file load and save buttons. Each button handler shows a standard file dialog
 * and passes the chosen path to the matching view model method only when the user confirms. Row
 * handlers read the DataGrid's selected index or the clicked row's item and let the view model do
 * the moving, removing and path editing. The autoScroll field carries state from one ScrollChanged
 * event to the next, so the console follows new lines until the user scrolls away from the bottom.
 */
using FenleZa.Core.ViewModels;
using FenleZa.Core.Models.TruckConfig;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.Presenters;
using MvvmCross.Presenters.Attributes;
using MvvmCross.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FenleZa.Wpf.Views
{
    /// <summary>
    /// Interaction logic for VehicleConfigView.xaml
    /// </summary>
    public partial class VehicleConfigView : MvxWindow<VehicleConfigViewModel>, IMvxOverridePresentationAttribute
    {
        public VehicleConfigView()
        {
            InitializeComponent();
        }

        public MvxBasePresentationAttribute PresentationAttribute(MvxViewModelRequest request)
        {
            // The window identifier is built from the view model's Count, so a view model with
            // Count 3 gets "VehicleConfigView.3" and windows for different counts are kept apart.
            if (request is MvxViewModelInstanceRequest instanceRequest)
            {
                // We can customize the behavior based on the ViewModel instance that is to be used. Here we use a property on the ViewModel.

                if (instanceRequest.ViewModelInstance is VehicleConfigViewModel viewModel)
                {
                    return new MvxWindowPresentationAttribute()
                    {
                        Identifier = $"{nameof(VehicleConfigView)}.{viewModel.Count}"
                    };
                }
            }

            // Requests that carry no VehicleConfigViewModel instance all share this one
            // identifier.
            return new MvxWindowPresentationAttribute()
            {
                Identifier = $"{nameof(VehicleConfigView)}.Default",
            };
        }

        // Automatically scrolls to the newest line in the debug text area if no other line is selected/scrolled to
        bool autoScroll = true;
        private void sp_console_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;

            // User scroll event : set or unset autoscroll mode
            if (e.ExtentHeightChange == 0)
            {   // Content unchanged : user scroll event
                // ExtentHeightChange of 0 means the user scrolled, not that content grew.
                // autoScroll stays on only while the offset sits exactly at the bottom, so
                // scrolling up one step turns it off until the user scrolls back down.
                if (scrollViewer.VerticalOffset == scrollViewer.ScrollableHeight)
                {   // Scroll bar is in bottom
                    // Set autoscroll mode
                    autoScroll = true;
                }
                else
                {   // Scroll bar isn't in bottom
                    // Unset autoscroll mode
                    autoScroll = false;
                }
            }

            // Content scroll event : autoscroll eventually
            if (autoScroll && e.ExtentHeightChange != 0)
            {   // Content changed and autoscroll mode set
                // Autoscroll
                scrollViewer.ScrollToVerticalOffset(scrollViewer.ExtentHeight);
            }
        }

        /// <summary>
        /// Removes the toolbar's overflow area and its border margin. Both parts are looked up by
        /// name in the template, and a name that is missing is skipped.
        /// </summary>
        private void ToolBar_Loaded(object sender, RoutedEventArgs e)
        {

            ToolBar toolBar = sender as ToolBar;
            var overflowGrid = toolBar.Template.FindName("OverflowGrid", toolBar) as FrameworkElement;
            if (overflowGrid != null)
            {
                overflowGrid.Visibility = Visibility.Collapsed;
            }
            var mainPanelBorder = toolBar.Template.FindName("MainPanelBorder", toolBar) as FrameworkElement;
            if (mainPanelBorder != null)
            {
                mainPanelBorder.Margin = new Thickness();
            }
        }

        private void save_bn_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns a nullable bool, so comparing with true skips the save both on
            // cancel and on null.
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                RestoreDirectory = true,
                Filter = "csv Files: | *.csv",
                Title = "Save File As..."
            };

            // The DataContext must be a VehicleConfigViewModel, otherwise this cast throws before
            // any dialog opens.
            VehicleConfigViewModel viewModel = (VehicleConfigViewModel)DataContext;
            if (saveFileDialog.ShowDialog() == true)
            {
                viewModel.SaveCSV(saveFileDialog.FileName);
            }
        }

        private void saveXml_bn_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                RestoreDirectory = true,
                Filter = "xml Files: | *.xml",
                Title = "Save File As..."
            };

            VehicleConfigViewModel viewModel = (VehicleConfigViewModel)DataContext;
            if (saveFileDialog.ShowDialog() == true)
            {
                viewModel.SaveXML(saveFileDialog.FileName);
            }
        }

        private void up_bn_Click(object sender, RoutedEventArgs e)
        {
            var vehicle = (VehicleConfigViewModel)DataContext;
            int index = configs_dg.SelectedIndex;
            // Index 0 is skipped because the first row has nothing above it to swap with. Every
            // other index goes to the view model.
            switch (index)
            {
                case 0:                 // first element is selected, exit
                    break;
                case int.MaxValue:
                    break;
                default:
                    vehicle.SelectedEcuUp(index);
                    break;
            }
            
        }

        private void down_bn_Click(object sender, RoutedEventArgs e)
        {
            var vehicle = (VehicleConfigViewModel)DataContext;
            int index = configs_dg.SelectedIndex;
            // With 5 rows the last index is 4, and 4 < 4 is false, so the last row is never sent
            // down.
            if (index < configs_dg.Items.Count-1)   // on confirme l'element qui est selectionner n'est pas le dernier de la liste. Cela si nous voulons l'envoyer en downloading.
            {
                vehicle.SelectedEcuDown(index);
            }
        }

        private void Delete_Button_Click(object sender, RoutedEventArgs e)
        {
            VehicleConfigViewModel vehicleViewModel = (VehicleConfigViewModel)DataContext;
            // The button sits inside a row, so its DataContext is that row's ecu item and the
            // delete removes the row that was clicked, not the selected one.
            ecu data = (ecu)((Button)e.Source).DataContext;

            vehicleViewModel.RemoveModule(data);
        }

        private void DataGridCell_MouseDoubleClick(object sender, MouseButtonEventArgs e) 
        {
            if (sender != null)
            {
                int columIdx = 0;
                var dataGrid = (DataGrid)sender;                                   
                // With no current column, columIdx stays 0 and the double-click does nothing.
                if ( dataGrid.CurrentColumn != null)
                {
                // click on  column PATH HEX 
                    columIdx = dataGrid.CurrentColumn.DisplayIndex;
                }

                // DisplayIndex is the column's shown position, so if the user drags the columns
                // into a new order, a different column opens the file dialog.
                if (columIdx == 2)
                {
                    int index = dataGrid.SelectedIndex;
                    
                    Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
                    {
                        RestoreDirectory = true,
                        Filter = "s19 Files: | *.s19",
                        Title = "Select a File..."
                    };

                    VehicleConfigViewModel viewModel = (VehicleConfigViewModel)DataContext;
                    if (openFileDialog.ShowDialog() == true)
                    {
                       // The selected row's index tells the view model which module gets the new
                       // .s19 path.
                       viewModel.EditFilePath(openFileDialog.FileName, index);
                    }
                }
            }          
        }

        private void load_xml_pb_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                RestoreDirectory = true,
                Filter = "xml Files: | *.xml",
                Title = "Open..."
            };

            VehicleConfigViewModel viewModel = (VehicleConfigViewModel)DataContext;
            if (openFileDialog.ShowDialog() == true)
            {
                // The chosen file is read through the view model, which fills the module list.
                viewModel.ReadXML(openFileDialog.FileName);
            }
        }

        private void load_csv_pb_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                RestoreDirectory = true,
                Filter = "csv Files: | *.csv",
                Title = "Open..."
            };

            VehicleConfigViewModel viewModel = (VehicleConfigViewModel)DataContext;
            if (openFileDialog.ShowDialog() == true)
            {
                // This is the CSV counterpart of the XML load above and takes the same path
                // through the view model.
                viewModel.ReadCSV(openFileDialog.FileName);
            }
        }
    }
}
