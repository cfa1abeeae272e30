/*
 * Hosts the EEPROM window for an EEPROMViewModel and gives each window a presentation identifier
 * built from the view model's Count. It also keeps a console ScrollViewer pinned to its bottom
 * while new content arrives, unless the user has scrolled away.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.Presenters;
using MvvmCross.Presenters.Attributes;
using MvvmCross.ViewModels;
using FenleZa.Core.ViewModels;

namespace FenleZa.Wpf.Views
{
    public partial class EEPROMView : MvxWindow<EEPROMViewModel>, IMvxOverridePresentationAttribute
    {
        /// <summary>
        /// Shared between ScrollChanged calls: it is cleared when the user scrolls off the bottom,
        /// set again when they return, and read when content grows.
        /// </summary>
        bool autoScroll = true;

        public EEPROMView()
        {
            InitializeComponent();
        }

        #region IMvxOverridePresentationAttribute
        public MvxBasePresentationAttribute PresentationAttribute(MvxViewModelRequest request)
        {
            // Only instance requests carry a view model; for other requests instance is null and
            // the identifier ends in a bare dot, as in "EEPROMView.".
            var instance = (request as MvxViewModelInstanceRequest)?.ViewModelInstance as EEPROMViewModel;
            return new MvxWindowPresentationAttribute
            {
                Identifier = string.Format("{0}.{1}", nameof(EEPROMView), instance?.Count)
            };
        }
        #endregion IMvxOverridePresentationAttribute
        #region scrollviewer event handlers

        private void sp_console_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            // A zero extent change means the content height stayed the same, so the offset moved
            // because of the user, not because of new output.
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
    }
}
