/*
 * Code-behind for a window that edits a list of file-path entries shown in the configs_dg grid,
 * passing every change to the bound CreateMultiXmlViewModel. Button handlers read the DataContext
 * as that view model and hand it row indexes, a row's item or a file name picked in a standard
 * open or save dialog. Saving is gated on the view model's VerifyEcuList result. A scroll handler
 * keeps a log area pinned to its bottom while the user has not scrolled away, sharing that choice
 * across events through the autoScroll field.
 */
using Microsoft.Win32;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Presenters;
using System.Windows;
using System.Windows.Controls;
using FenleZa.Core.ViewModels;
using FenleZa.Core.Models.XmlConfig;

namespace FenleZa.Wpf.Views
{
    /// <summary>
    /// Interaktionslogik für CreateMultiXmlView.xaml
    /// </summary>
    public partial class CreateMultiXmlView : 
        MvxWindow<CreateMultiXmlViewModel>, IMvxOverridePresentationAttribute
    {
        /// <summary>
        /// Remembers between ScrollChanged events whether the view was at the bottom; starts true
        /// so the first output follows.
        /// </summary>
        private bool autoScroll = true;

        public CreateMultiXmlView()
        {
            InitializeComponent();
        }
        
        public MvvmCross.Presenters.Attributes.MvxBasePresentationAttribute PresentationAttribute(MvvmCross.ViewModels.MvxViewModelRequest request)
        {
            // cast the request to a MvxViewModelInstanceRequest
            var instanseRequest = request as MvvmCross.ViewModels.MvxViewModelInstanceRequest;

            // cast the instance to your ViewModel
            var vm = instanseRequest?.ViewModelInstance as CreateMultiXmlViewModel;
            // The identifier embeds the view model's Count, e.g. Count 2 gives
            // "CreateMultiXmlView.2", so view models with different Count values are presented
            // under different window identifiers.
            return new MvxWindowPresentationAttribute
            {
                Identifier = string.Format("{0}.{1}", nameof(CreateMultiXmlView), vm.Count)
            };
        }

        private void sp_console_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer sv = (ScrollViewer)sender;

            // A zero extent change means the user scrolled rather than content growing, so only
            // then is the follow-the-bottom choice re-read from the offset.
            if (e.ExtentHeightChange == 0)
            {
                if (sv.VerticalOffset == sv.ScrollableHeight)
                {
                    autoScroll = true;
                }
                else
                {
                    autoScroll = false;
                }
            }

            // Content grew: jump to the end only if the user was last at the bottom.
            if (autoScroll && e.ExtentHeightChange != 0)
            {
                sv.ScrollToVerticalOffset(sv.ExtentHeight);
            }
        }

        private void ToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ToolBar toolBar)
            {
                // Template parts are looked up by name and changed only if found, hiding the
                // overflow area and removing the main panel's margin.
                if (toolBar.Template.FindName("OverflowGrid", toolBar) is FrameworkElement overflowGrid)
                {
                    overflowGrid.Visibility = Visibility.Collapsed;
                }

                if (toolBar.Template.FindName("MainPanelBorder", toolBar) is FrameworkElement mainPanelBorder)
                {
                    mainPanelBorder.Margin = new Thickness();
                }
            }
        }

        private void save_bn_Click(object sender, RoutedEventArgs e)
        {
            CreateMultiXmlViewModel vm = (CreateMultiXmlViewModel)DataContext;

            // The save dialog is shown only when the view model accepts the current list.
            if (vm.VerifyEcuList())
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog
                {
                    RestoreDirectory = true,
                    Filter = "XML Files: | *.xml",
                    Title = "Save File As..."
                };
                if (saveFileDialog.ShowDialog() == true)
                {
                    vm.SaveFile(saveFileDialog.FileName);
                }
            }   
        }

        private void up_bn_Click(object sender, RoutedEventArgs e)
        {
            CreateMultiXmlViewModel vm = (CreateMultiXmlViewModel)DataContext;
            int index = configs_dg.SelectedIndex;

            // Row 0 is already at the top, so it is not moved up.
            switch(index)
            {
                case 0:
                    break;
                case int.MaxValue:
                    break;
                default:
                    vm.SelectedEcuUp(index);
                    break;
            }
        }

        private void down_bn_Click(object sender, RoutedEventArgs e)
        {
            CreateMultiXmlViewModel vm = (CreateMultiXmlViewModel)DataContext;
            int index = configs_dg.SelectedIndex;

            // Only rows above the last can move down, e.g. with 5 rows indexes 0 to 3 move and 4
            // does not.
            if (index < configs_dg.Items.Count - 1)
            {
                 vm.SelectedEcuDown(index);
            }
               
        }

        private void Delete_Button_Click(object sender, RoutedEventArgs e)
        {
            CreateMultiXmlViewModel vm = (CreateMultiXmlViewModel)DataContext;
            // The button sits inside a row, so its DataContext is that row's EcuPath item.
            Button senderButton = (Button)e.Source;

            vm.RemoveModule((EcuPath)senderButton.DataContext);
        }
        
        private void DataGridCell_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender != null)
            {
                int currentColumn = 0;
                DataGrid dataGrid = (DataGrid)sender;

                if (dataGrid.CurrentColumn != null)
                {
                    // DisplayIndex is the column's on-screen position, so reordering columns
                    // changes which one matches below.
                    currentColumn = dataGrid.CurrentColumn.DisplayIndex;
                }

                //column = PathFile
                if (currentColumn == 3)
                {
                    // The row index is taken before the dialog opens so the chosen path is applied
                    // to the row that was double-clicked.
                    int editItemIndex = dataGrid.SelectedIndex;

                    OpenFileDialog openFileDialog = new OpenFileDialog
                    {
                        RestoreDirectory = true,
                        Filter = "XML Files: | *.xml",
                        Title = "Select a File..."
                    };

                    CreateMultiXmlViewModel vm = (CreateMultiXmlViewModel)DataContext;

                    if (openFileDialog.ShowDialog() == true)
                    {
                        vm.EditFilePath(openFileDialog.FileName, editItemIndex);
                    }
                }
            }
        }

        private void load_xml_pb_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                RestoreDirectory = true,
                Filter = "xml Files: | *.xml",
                Title = "Open..."
            };

            CreateMultiXmlViewModel vm = (CreateMultiXmlViewModel)DataContext;

            if (openFileDialog.ShowDialog() == true)
            {
                // The chosen file is handed to the view model, which reads it into the list.
                vm.ReadMultiXML(openFileDialog.FileName);
            }
        }
    }
}
