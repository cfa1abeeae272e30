/*
 * Supplies the fixed text of the about screen as read-only properties for a view to bind to. Every
 * value is built in a getter, so nothing is stored. Only the version line is composed from other
 * code.
 */
using FenleZa.Core.ViewModels.Globals;
using Microsoft.Extensions.Logging;
using MvvmCross.Navigation;

namespace FenleZa.Core.ViewModels
{
    public class AboutViewModel : BaseViewModel
    {
        public string ProductName
        {
            get
            {
                return "Veltrane CAN USB Programmer";
            }
        }

        public string Version
        {
            get
            {
                // Joins the tool version and edition from VersionInfo with a space, after a
                // "Version: V" prefix.
                return "Version: V" + VersionInfo.ToolVersion + " " + VersionInfo.ToolEdition;
            }
        }

        public string Copyright
        {
            get
            {
                return "Copyright © 2017 - 2023";
            }
        }

        public string CompanyName
        {
            get
            {
                return "Veltrane Technologies, Inc";
            }
        }

        public string Description
        {
            get
            {
                return "This application allows Veltrane\r\nTechnologies\r\ncustomers to program .s19 files to their\r\nelectronic control assemblies based on\r\nMicrochip® and ST® microcontrollers.\r\n\r\n" +
                    "www.veltranetech.example";
            }
        }

        public AboutViewModel(ILoggerFactory logProvider, IMvxNavigationService navigationService) : base(logProvider, navigationService)
        {
            // Raises change notices for every property at once, so a view bound before
            // construction finishes still reads the fixed values.
            RaiseAllPropertiesChanged();
        }
    }
}
