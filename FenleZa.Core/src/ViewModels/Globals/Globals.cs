using System;
using System.Collections.ObjectModel;
using System.IO;
using FenleZa.Core.Models;

namespace FenleZa.Core.ViewModels.Globals
{
    /// <summary>
    /// The tool's version, from the assembly, and its edition.
    /// </summary>
    public static class VersionInfo
    {
        public static string ToolVersion => typeof(VersionInfo).Assembly.GetName().Version.ToString(3);
        public static string ToolEdition => "Standard";
    }

    /// <summary>
    /// The adapters found on this PC and the one the user picked, shared by every window.
    /// </summary>
    public static class SharedCANAdapters
    {
        public static ObservableCollection<AdapterModel> Adapters { get; } = new ObservableCollection<AdapterModel>();
        public static AdapterModel SelectedAdapter { get; set; }
    }

    /// <summary>
    /// The devices found on the bus and the one the user picked, shared by every window.
    /// </summary>
    public static class SharedCANDeviceManager
    {
        public static DeviceManagerModel DeviceManager { get; } = new DeviceManagerModel();
        public static CANDeviceModel SelectedDevice { get; set; }
    }

    /// <summary>
    /// The settings kept between starts, in a file under the user's application data.
    /// </summary>
    public static class ProgToolSettings
    {
        private static ProgToolSettingsModel _storedAppSettings;

        public static string SettingsPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenleZa", "ProgToolSettings.xml");

        /// <summary>
        /// Read from the settings file on first use; a missing or unreadable file gives defaults.
        /// </summary>
        public static ProgToolSettingsModel StoredAppSettings
        {
            get
            {
                if (_storedAppSettings == null)
                {
                    _storedAppSettings = new ProgToolSettingsModel();
                    try
                    {
                        if (File.Exists(SettingsPath))
                        {
                            MPTXMLReader.ReadXML(ref _storedAppSettings, SettingsPath);
                        }
                    }
                    catch (Exception)
                    {
                        _storedAppSettings = new ProgToolSettingsModel();
                    }
                }
                return _storedAppSettings;
            }
            set { _storedAppSettings = value; }
        }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            MPTXMLWriter.WriteFile(StoredAppSettings, SettingsPath);
        }

        /// <summary>
        /// True when no directory is locked, or when the path lies inside the locked directory.
        /// </summary>
        public static bool CheckLockedDirectory(string path)
        {
            string locked = StoredAppSettings.LockedDirectory;
            if (string.IsNullOrEmpty(locked))
            {
                return true;
            }
            string directory = Path.GetFullPath(locked).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(directory, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The AES key and IV of dealer-encrypted ecu files.
    /// </summary>
    public static class DealerEncryptionKey
    {
        public static readonly byte[] Key =
        {
            0xD8, 0x6D, 0x58, 0xF3, 0x1F, 0x1C, 0x25, 0x5A, 0xFE, 0x50, 0xB8, 0x7F, 0x92, 0x01, 0x8F, 0x10,
            0x6C, 0x22, 0x4D, 0xC4, 0xA2, 0xBB, 0x81, 0x5F, 0x42, 0xB4, 0x23, 0xF8, 0x9C, 0x96, 0xBE, 0xC2
        };
        public static readonly byte[] IV = { 0xD9, 0x31, 0x7E, 0x5B, 0xCC, 0x55, 0x61, 0x70, 0x5D, 0x4E, 0x9A, 0x03, 0x1B, 0xA3, 0x26, 0xE4 };
    }
}
