/*
 * Lets the user load an XML file into a MultiXmlViewModel, save it, and write its EEPROM data to
 * the controller after a confirmation. When the window is presented for an instance request, an
 * open-file dialog runs before the window appears and the chosen file is read into the view model.
 * The presentation identifier combines the view model name with its Count. Button handlers reach
 * the same view model through DataContext, and a console ScrollViewer follows new output with the
 * same auto-scroll rule as the EEPROM window.
 */
using Microsoft.Win32;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.Presenters;
using MvvmCross.Presenters.Attributes;
using MvvmCross.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FenleZa.Core.ViewModels;
using Serilog;

namespace FenleZa.Wpf.Views
{
    /// <summary>
    /// Interaction logic for MultiXmlView.xaml
    /// </summary>
    public partial class MultiXmlView : MvxWindow<MultiXmlViewModel>, IMvxOverridePresentationAttribute
    {
        /// <summary>
        /// Per-window flag read and updated by sp_console_ScrollChanged; it starts true so the
        /// console follows output before any user scroll.
        /// </summary>
        bool autoScroll = true;

        public MultiXmlView()
        {
            InitializeComponent();
        }
        #region IMvxOverridePresentationAttribute
        public MvxBasePresentationAttribute PresentationAttribute(MvxViewModelRequest request)
        {
            // The instance is only present for instance requests; otherwise it is null and no file
            // is asked for.
            MultiXmlViewModel instance = (request as MvxViewModelInstanceRequest)?.ViewModelInstance as MultiXmlViewModel;
            
            OpenFileDialog dialog = new OpenFileDialog()
            {
                RestoreDirectory = true,
                Filter = "xml Files: | *.xml",
                Title = "Open..."
            };

            // ShowDialog returns a nullable bool, so comparing to true treats Cancel and a closed
            // dialog alike: the view model keeps its current data and the window still opens.
            if (instance != null && dialog.ShowDialog() == true)
            {
                ProgToolViewModel mainContext = (ProgToolViewModel)((ProgToolView)Application.Current.MainWindow.Content).DataContext;
                instance.ReadXML(dialog.FileName);
            }

            // The identifier is "MultiXmlViewModel." plus Count, so a null instance yields
            // "MultiXmlViewModel." with nothing after the dot.
            return new MvxWindowPresentationAttribute()
            {
                Identifier = string.Format("{0}.{1}", nameof(MultiXmlViewModel), instance?.Count)
            };
        }
        #endregion IMvxOverridePresentationAttribute
        #region scrollviewer event handlers

        private void sp_console_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            // User scrolling only changes the offset, while content growth changes the extent, and
            // only then is the view scrolled to the end, which WPF clamps to the scrollable
            // height.
            if (e.ExtentHeightChange == 0)
            {   // Content unchanged : user scroll event
                if (scrollViewer.VerticalOffset == scrollViewer.ScrollableHeight)
                {   // Scroll bar is in bottom
                    // Set auto-scroll mode
                    autoScroll = true;
                }
                else
                {   // Scroll bar isn't in bottom
                    // Unset auto-scroll mode 
                    autoScroll = false;
                }
            }

            // Content scroll event : auto-scroll eventually
            if (autoScroll && e.ExtentHeightChange != 0)
            {   // Content changed and auto-scroll mode set
                // Autoscroll
                scrollViewer.ScrollToVerticalOffset(scrollViewer.ExtentHeight);
            }
        }
        #endregion
        private void openXml_bn_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog()
            {
                RestoreDirectory = true,
                Filter = "xml Files: | *.xml",
                Title = "Open..."
            };

            // DataContext is taken to be the MultiXmlViewModel; the cast throws if another object
            // was set.
            MultiXmlViewModel instance = (MultiXmlViewModel)DataContext;
            if (dialog.ShowDialog() == true)
            {
                instance.ReadXML(dialog.FileName);
            }
        }

        private void saveXml_bn_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog()
            {
                RestoreDirectory = true,
                Filter = "xml Files: | *.xml",
                Title = "Save File As..."
            };

            MultiXmlViewModel instance = (MultiXmlViewModel)DataContext;
            if (dialog.ShowDialog() == true)
            {
                instance.SaveXML(dialog.FileName);
            }
        }

        private void write_bn_Click(object sender, RoutedEventArgs e)
        {
            MultiXmlViewModel instance = (MultiXmlViewModel)DataContext;
            // Any answer other than Yes calls WriteCancelled instead of writing, so the view model
            // hears about both outcomes.
            if(MessageBox.Show("This will attempt to overwrite the controller's EEPROM data.\nProceed?", "WARNING",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                instance.EEPROMWrite();
            }
            else
            {
                instance.WriteCancelled();
            }
        }
    }
}
