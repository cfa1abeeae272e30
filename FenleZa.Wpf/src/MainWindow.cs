using System;
using System.Windows;
using System.Windows.Interop;
using FenleZa.Wpf.Views;

namespace FenleZa.Wpf
{
    /// <summary>
    /// The main window. Its content is the start view; when Windows reports a device change
    /// (WM_DEVICECHANGE) the view looks for the CAN adapters again.
    /// </summary>
    public class MainWindow : Window
    {
        private const int WM_DEVICECHANGE = 0x0219;

        public MainWindow()
        {
            Title = "CAN USB Programmer";
            Width = 1000;
            Height = 750;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                (Content as ProgToolView)?.USB_Event();
            }
            return IntPtr.Zero;
        }
    }
}
