/*
 * Code-behind for the main window that passes window events on to whatever view model is set as
 * DataContext. On load it calls OnLoaded if that object implements ILoaded, and on closing it asks
 * IClosing.OnClosing, which can stop the window from closing. A generated settings class alongside
 * exposes one shared settings instance.
 */
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Resources;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;

using System.Xml.Schema;
using ZalriLor.ViewModels;
using ZalriLor.Models;
using ZalriLor.Interfaces;

namespace ZalriLor 
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
        
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (this.DataContext is IClosing)
            {
                // OnClosing returns true to allow closing, so its negation becomes Cancel. A
                // DataContext that does not implement IClosing never blocks the window from
                // closing.
                e.Cancel = !((IClosing)this.DataContext).OnClosing();
            }
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is ILoaded)
            {
                ((ILoaded)this.DataContext).OnLoaded();
            }
        }
    }
}


namespace ZalriLor.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        
        /// <summary>
        /// ApplicationSettingsBase.Synchronized wraps the instance so that settings reads and
        /// writes are thread-safe, and Default returns that single wrapper every time.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }
    }
}
