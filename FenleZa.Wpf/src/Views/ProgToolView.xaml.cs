/*
 * Code-behind for the main programming view, bound to ProgToolViewModel, that turns button, menu,
 * toolbar and scroll events into dialogs and view-model calls. Handlers that need the view model
 * cast DataContext to ProgToolViewModel, so they rely on that binding being in place. File and
 * folder pickers return a path only when the user confirms, and only then is it passed on. The
 * autoScroll flag is shared across console scroll events so the console keeps following new output
 * until the user scrolls away from the bottom.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MvvmCross;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.ViewModels;
using MvvmCross.Platforms.Wpf.Views;
using Microsoft.Win32;
using System.Diagnostics;
using FenleZa.Core.ViewModels;
using System.Drawing.Printing;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using Ookii.Dialogs.Wpf;

namespace FenleZa.Wpf.Views
{
    [MvxContentPresentation]
    [MvxViewFor(typeof(ProgToolViewModel))]
    public partial class ProgToolView : MvxWpfView
    {
        #region Fields
        /// <summary>
        /// Used only as the starting folder of the configuration-file dialog; the user can still
        /// browse elsewhere.
        /// </summary>
        private readonly string XML_PATH = @"C:\Vendor Programs\myXMLs";
        #endregion

        #region Constructor
        public ProgToolView()
        {
            InitializeComponent();
        }
        #endregion


        #region Controls
        /// <summary>
        /// Cancelling or closing the dialog gives false, so the view model is called only with a
        /// chosen .s19 path.
        /// </summary>
        private void bn_Browse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog open_dialog = new OpenFileDialog();
            open_dialog.Filter = "SREC Files (*.s19)|*.s19";

            bool? result = open_dialog.ShowDialog();

            if (result == true)
            {
                ((ProgToolViewModel)DataContext).HandleFileSelected(open_dialog.FileName);
            }
        }

        /// <summary>
        /// Holds the console follow mode between ScrollChanged events; starting true makes the
        /// first output scroll into view.
        /// </summary>
        bool autoScroll = true;
        private void sp_console_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer _scrollViewer = (ScrollViewer)sender;
            // A zero extent change means the content size is unchanged, so the user moved the bar;
            // for example offset 300 of scrollable 300 turns follow mode on, while 250 turns it
            // off.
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

            // Passing ExtentHeight, which is larger than ScrollableHeight, is clamped to the
            // bottom; when follow mode is off, new output leaves the view where the user put it.
            if (autoScroll && e.ExtentHeightChange != 0)
            {   // Content scroll event : auto scroll eventuly
                                            // Autoscroll

                _scrollViewer.ScrollToVerticalOffset(_scrollViewer.ExtentHeight);
            }
        }

        /// <summary>
        /// Runs after the toolbar is loaded, when its template has been applied, so the named
        /// template parts can be found.
        /// </summary>
        private void ToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            ToolBar toolBar = sender as ToolBar;

            // Find the toolbars overflow panel, or null if it's not present.
            FrameworkElement overflowPanel = toolBar.Template.FindName("OverflowGrid", toolBar) as FrameworkElement;

            // Hide the overflow panel if we found it
            if (overflowPanel != null && overflowPanel is FrameworkElement)
            {
                overflowPanel.Visibility = Visibility.Collapsed;
            }

            // Find the template contains toolbar showing dotes for overloaded toolitems
            FrameworkElement mainPanelBorder = toolBar.Template.FindName("MainPanelBorder", toolBar) as FrameworkElement;

            // Set the margin to zero for avoiding, auto placement right where toolitems are out of toolbar
            if (mainPanelBorder != null)
            {
                // A default Thickness is zero on every side.
                mainPanelBorder.Margin = new Thickness();
            }
        }
        /// <summary>
        /// The cast throws if DataContext is not a ProgToolViewModel.
        /// </summary>
        public void USB_Event()
        {
            ((ProgToolViewModel)DataContext).CheckCANAdapters();
        }

        private void ProgAll_Button_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog open_dialog = new OpenFileDialog();
            open_dialog.InitialDirectory = XML_PATH;
            open_dialog.Filter = "CSV Files (*.csv)|*.csv";

            bool? result = open_dialog.ShowDialog();

            if (result == true)
            {
                // Only Yes leads to ProgramAll; No, Cancel, or closing the box falls through to
                // the default branch and nothing is programmed.
                var message_result = System.Windows.MessageBox.Show($"You are about to program the whole vehicle\n" +
                    $"based on the following configuration file:\n" +
                    $"{open_dialog.FileName}", "APPLICATION NOTIFICATION", MessageBoxButton.YesNoCancel);
                switch (message_result)
                {
                    case MessageBoxResult.Yes:
                        ProgToolViewModel vm = (ProgToolViewModel)DataContext;
                        vm.ProgramAll(open_dialog.FileName);
                        break;
                    case MessageBoxResult.No:
                    case MessageBoxResult.Cancel:
                    case MessageBoxResult.None:
                    case MessageBoxResult.OK:
                    default:
                        break;
                }
            }

        }
        #endregion

        #region Menu
        private void LockDirectory_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling returns false and leaves the locked directory as it was.
            VistaFolderBrowserDialog browser = new VistaFolderBrowserDialog();
            bool? result = browser.ShowDialog();

            if (result == true)
            {
                ProgToolViewModel vm = (ProgToolViewModel)DataContext;
                vm.LockDirectory(browser.SelectedPath);
            }
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // Shuts down the whole application, not just this view.
            System.Windows.Application.Current.Shutdown();
        }

        private void Resources_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://vendor.example/design-resources-downloads/");
        }

        /// <summary>
        /// Tries the URL directly first; if that throws, it retries per OS: on Windows it escapes
        /// &amp; as ^&amp; and uses shell execute, on Linux it uses xdg-open and on macOS open.
        /// </summary>
        void OpenUrl(string url)
        {
            try
            {
                Process.Start(url);
            }
            catch
            {
                // hack because of this: https://github.com/dotnet/corefx/issues/10361
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    url = url.Replace("&", "^&");
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    Process.Start("xdg-open", url);
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    Process.Start("open", url);
                }
                else
                {
                    // On any other platform the original exception is rethrown with its stack
                    // intact.
                    throw;
                }
            }
        }
        #endregion
    }
}
