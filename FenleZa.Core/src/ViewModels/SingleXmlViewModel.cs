using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using FenleZa.Core.Models;
using FenleZa.Core.Models.XML;
using Microsoft.Extensions.Logging;
using MvvmCross.Commands;
using MvvmCross.Navigation;

namespace FenleZa.Core.ViewModels
{
    /// <summary>
    /// Reads and writes the locations of one ECU file on the device picked on the main screen, and
    /// loads and saves that file, plain or dealer-encrypted, within the locked folder.
    /// </summary>
    public class SingleXmlViewModel : BaseViewModel
    {
        private ProgToolViewModel _progTool;

        private ecu _loadedECU;

        private string _filePath;

        private bool _encrypted;

        private bool _writingEEPROM;

        private bool _readingEEPROM;

        private bool _hexChecked;

        public SingleXmlViewModel(ILoggerFactory logProvider, IMvxNavigationService navigationService) : base(logProvider, navigationService)
        {
            ProgToolViewModel.RaiseProgToolPropertyChanged += ProgToolPropertyChanged;

            EEPROMReadCommand = new MvxAsyncCommand(EEPROMRead);
        }

        public IMvxAsyncCommand EEPROMReadCommand { get; private set; }

        public void ProgToolPropertyChanged(object sender, EventArgs e)
        {
            this.RaiseAllPropertiesChanged();
        }

        public ecu LoadedECU
        {
            get => _loadedECU;
            private set => SetProperty(ref _loadedECU, value);
        }

        public ObservableCollection<LocationBase> Locations => LoadedECU?.location;

        public string FilePath
        {
            get => _filePath;
            private set => SetProperty(ref _filePath, value);
        }

        /// <summary>
        /// The device picked on the main screen whose view model was given to ReadXML.
        /// </summary>
        public CANDeviceModel Device => _progTool?.SelectedDevice;

        public string SrcAddress => Device != null ? $"{Device.SrcAddress:X2}" : "00";

        public bool WritingEEPROM
        {
            get => _writingEEPROM;
            set
            {
                _writingEEPROM = value;
                RaisePropertyChanged(() => IsNotWritingEEPROM);
            }
        }

        public bool ReadingEEPROM
        {
            get => _readingEEPROM;
            set
            {
                _readingEEPROM = value;
                RaisePropertyChanged(() => IsNotReadingEEPROM);
            }
        }

        public bool IsNotWritingEEPROM => !WritingEEPROM;
        public bool IsNotReadingEEPROM => !ReadingEEPROM;

        public bool HexChecked
        {
            get => _hexChecked;
            set
            {
                SetProperty(ref _hexChecked, value);
                RaisePropertyChanged(() => HexNotChecked);
            }
        }

        public bool HexNotChecked => !HexChecked;

        /// <summary>
        /// Reads each readable location from the device in place; a failed read leaves its
        /// location as it was.
        /// </summary>
        public async Task EEPROMRead()
        {
            if (!DeviceReady())
            {
                return;
            }
            ReadingEEPROM = true;
            foreach (var loc in LoadedECU.location.Where(l => l.access == "ReadWrite" || l.access == "ReadOnly"))
            {
                if (await MultiXmlViewModel.ReadEEPROMLocation(Device, loc) == null)
                    ConsoleWriteLine($"Error when reading address {loc.startAddress} from device {Device.ModulePn}.", "Red");
            }
            ConsoleWriteLine("EEPROM Read Completed.", "Green");
            ReadingEEPROM = false;
        }

        public async Task EEPROMWrite()
        {
            if (!DeviceReady())
            {
                return;
            }
            WritingEEPROM = true;
            foreach (var loc in LoadedECU.location.Where(l => l.access == "ReadWrite" && l.GetValue() != null))
            {
                if (!await MultiXmlViewModel.WriteEEPROMLocation(Device, loc))
                    ConsoleWriteLine($"Error when writing address {loc.startAddress} to device {Device.ModulePn}.", "Red");
            }
            ConsoleWriteLine("EEPROM Write Completed.", "Green");
            WritingEEPROM = false;
        }

        public void WriteCancelled()
        {
            ConsoleWriteLine("Write Attributes Request was cancelled.", "Black");
        }

        private bool DeviceReady()
        {
            if (LoadedECU == null)
                ConsoleWriteLine("No File Loaded.", "Red");
            else if (Device == null || _progTool.SelectedAdapter == null)
                ConsoleWriteLine("No device selected.", "Red");
            else
                return true;
            return false;
        }

        /// <summary>
        /// Loads a plain ecu file, or else a dealer-encrypted one; its locations are then read from
        /// and written to the device picked on progTool, the main screen.
        /// </summary>
        public void ReadXML(string path, ProgToolViewModel progTool)
        {
            _progTool = progTool;
            if (!FileAccessAllowed(path))
            {
                return;
            }

            ecu newECU;
            var encrypted = false;
            try
            {
                newECU = MPTXMLReader.ReadOutputFile(path);
            }
            catch (Exception)
            {
                // Not plain XML: an encrypted file, or one that cannot be read at all (null).
                newECU = MPTXMLReader.ReadEncryptedOutputFile(path);
                encrypted = true;
            }
            if (newECU == null)
            {
                ConsoleWriteLine("XML Read Failed", "Red");
                return;
            }

            foreach (var loc in newECU.location)
            {
                loc.index = newECU.location.IndexOf(loc) + 1;
            }
            _encrypted = encrypted;
            FilePath = path;
            LoadedECU = newECU;
            this.RaiseAllPropertiesChanged();
        }

        /// <summary>
        /// Saves in the form the file was read in: plain, or dealer-encrypted.
        /// </summary>
        public void SaveXML(string path)
        {
            if (!FileAccessAllowed(path))
            {
                return;
            }
            if (LoadedECU == null)
            {
                ConsoleWriteLine("No File Loaded.", "Red");
            }
            else if (_encrypted ? MPTXMLWriter.WriteFileEncrypted(LoadedECU, path) : MPTXMLWriter.WriteFile(LoadedECU, path))
            {
                ConsoleWriteLine("Save Success", "Green");
            }
            else
            {
                ConsoleWriteLine("Save Failure", "Red");
            }
        }
    }
}
