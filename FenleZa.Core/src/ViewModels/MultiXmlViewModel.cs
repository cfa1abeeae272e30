/*
 * Holds a multi-ECU EEPROM layout (a truck whose ECUs each have a list of locations). It reads
 * that layout from XML, reads or writes every listed location over CAN, and saves the layout back
 * to XML. The constructor seeds the ECU list from the devices the device manager has recognized,
 * encoding each source address and part number into text. EEPROMRead and EEPROMWrite later parse
 * that text back into a CANDeviceModel for each ECU. They hand every location to the static
 * ReadEEPROMLocation or WriteEEPROMLocation, which split byte, word and dword values into
 * single-byte EEPROM accesses. ReadXML and SaveXML each check the path against a locked directory
 * first, and ReadXML replaces LoadedTruck only when the file parses.
 */
using FenleZa.Core.Models;
using Microsoft.Extensions.Logging;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FenleZa.Core.Models.XML;

namespace FenleZa.Core.ViewModels
{
    public class MultiXmlViewModel : BaseViewModel
    {
        private const string XML_TEMPLATES_PATH = @"C:\Marlin Programs\myTemplateXMLs";

        /// <summary>
        /// Starts as an empty truck, so ECULoaded is true from construction onward.
        /// </summary>
        private truck _loadedTruck = new truck();

        /// <summary>
        /// The constructor sets this to the first ECU when the device list is not empty.
        /// </summary>
        private multiEcu _selectedECU;

        private ObservableCollection<LocationBase> _locations;

        private bool _writingEEPROM;

        private bool _readingEEPROM;

        private bool _hexChecked;

        public MultiXmlViewModel(ILoggerFactory logProvider, IMvxNavigationService navigationService) : base(logProvider, navigationService)
        {
            // Subscribe to event
            ProgToolViewModel.RaiseProgToolPropertyChanged += ProgToolPropertyChanged;

            EEPROMReadCommand = new MvxAsyncCommand(async () => await EEPROMRead());

            // The hwid text has the form " <ModulePn>  <HwId>"; for example, 1234 and "AB" give "
            // 1234  AB". When this text is split on spaces with empty entries removed, index 0 is
            // "1234" and index 1 is "AB". CAN_address uses "X", so address 10 becomes "A", and a
            // hex parse turns it back into 10.
            var addresses_hwids = new ObservableCollection<multiEcu>();

            // Add devices to a selectable list when DeviceManager recognizes devices.
            foreach (var device in Globals.SharedCANDeviceManager.DeviceManager.Devices)
                addresses_hwids.Add(new multiEcu
                {
                    CAN_address = device.SrcAddress.ToString("X"),
                    hwid = " " + device.ModulePn.ToString("D") + "  " + device.HwId
                });
            // Assigned straight onto the truck, so no property change is raised here.
            LoadedTruck.ECUs = addresses_hwids;
            if (LoadedTruck.ECUs.Count > 0) SelectedECU = LoadedTruck.ECUs[0];
        }

        public IMvxCommand LoadXMLTemplatesCommand { get; private set; }
        public IMvxAsyncCommand EEPROMReadCommand { get; private set; }

        public void ProgToolPropertyChanged(object sender, EventArgs e)
        {
            this.RaiseAllPropertiesChanged();
        }

        public truck LoadedTruck {
            get => _loadedTruck;
            set => SetProperty (ref _loadedTruck, value);
        }

        /// <summary>
        /// Reads and writes the ECUs member of the current truck. The setter also raises changes
        /// for Locations and ECULoaded.
        /// </summary>
        public ObservableCollection<multiEcu> LoadedECUs {
            get => _loadedTruck.ECUs;
            set {
                SetProperty (ref _loadedTruck.ECUs, value);
                RaisePropertyChanged(() => Locations);
                RaisePropertyChanged(() => ECULoaded);
            }
        }

        public multiEcu SelectedECU {
            get => _selectedECU;
            set {
                _selectedECU = value;
                RaisePropertyChanged(() => SelectedECU);
            }
        }

        public ObservableCollection<LocationBase> Locations {
            get => _locations;
            set => SetProperty (ref _locations, value);
        }

        /// <summary>
        /// Two hex digits with no prefix; "00" when no device is selected.
        /// </summary>
        public string SrcAddress =>
            Globals.SharedCANDeviceManager.SelectedDevice != null
                ? $"{Globals.SharedCANDeviceManager.SelectedDevice.SrcAddress:X2}"
                : "00";

        public bool WritingEEPROM {
            get => _writingEEPROM;
            set {
                _writingEEPROM = value;
                RaisePropertyChanged(() => IsNotWritingEEPROM);
            }
        }

        public bool ReadingEEPROM {
            get => _readingEEPROM;
            set {
                _readingEEPROM = value;
                RaisePropertyChanged(() => IsNotReadingEEPROM);
            }
        }

        public bool IsNotWritingEEPROM => !WritingEEPROM;
        public bool IsNotReadingEEPROM => !ReadingEEPROM;
        
        public bool ECULoaded => LoadedTruck != null;

        public bool HexChecked {
            get => _hexChecked;
            set {
                SetProperty (ref _hexChecked, value);
                RaisePropertyChanged(() => HexNotChecked);
            }
        }

        public bool HexNotChecked => !HexChecked;


		/// <summary>
		/// Rebuilds each ECU's locations from fresh reads. An exception, such as from a malformed
		/// CAN_address, stops the remaining ECUs and leaves this method after the finally block.
		/// </summary>
		public async Task EEPROMRead()
		{
			if (LoadedECUs != null)
			{
				try
				{
					foreach (var ecu in LoadedECUs)
					{
						// Set on every pass and cleared once after the loop, also after an exception.
						ReadingEEPROM = true;
						var newLocations = new ObservableCollection<LocationBase>();

						LocationBase newLoc;

						// The device is reconstructed from the list texts and not taken from the
						// device manager; SwPn and SwRev are left empty.
						var device = new CANDeviceModel
						{
							HwId = (ecu.hwid.Split(' ', StringSplitOptions.RemoveEmptyEntries))[1],
							SrcAddress = byte.Parse(ecu.CAN_address, NumberStyles.HexNumber),
							ModulePn = uint.Parse(ecu.hwid.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0]),
							SwPn = "",
							SwRev = ""
						};


						foreach (var loc in ecu.location)
						{
							// A location that is not readable is kept as it is.
							if (loc.access == "ReadWrite" || loc.access == "ReadOnly")
								newLoc = await ReadEEPROMLocation(device, loc);
							else
								newLoc = loc;

							// A null result from ReadEEPROMLocation marks a failed read or an
							// unknown location type.
							switch (newLoc)
							{
								case null:
									ConsoleWriteLine($"Error when reading address {loc.startAddress} from device {device.ModulePn}.", "Red");
									newLocations.Add(loc);
									break;
								default:
									newLocations.Add(newLoc);
									break;
							}
						}

						// A failed read keeps its location with the value it had, so a later save keeps
						// every location.
						ecu.location = newLocations;
					}

					ConsoleWriteLine("EEPROM Read Completed.", "Green");
				}
				finally
				{
					ReadingEEPROM = false;
				}
				// Runs only after a completed pass, so bindings show the updated location values.
				await this.RaiseAllPropertiesChanged();
			}
			else ConsoleWriteLine("No File Loaded.", "Red");
		}

		/// <summary>
		/// Dispatches on the runtime type name of the location. On success it fills the same
		/// location instance through SetValue and returns it. On any failed byte read it returns
		/// null and leaves the value unchanged.
		/// </summary>
		internal static async Task<LocationBase> ReadEEPROMLocation(CANDeviceModel device, LocationBase loc)
		{
			LocationBase readLoc = loc;

			switch (loc.GetType().Name)
			{
				case nameof(ByteLocation):
					var readbyteresult = await device.ReadSingleEEPROM(
						Globals.SharedCANAdapters.SelectedAdapter.Adapter,
						(ushort)loc.startAddress);
					switch (readbyteresult.HasValue)
					{
						case true:
							readLoc.SetValue(readbyteresult.Value);
							break;
						default:
							return null;
					}

					break;
				case nameof(WordLocation):
					var wordBytesNullable = new byte?[2];
					// BitConverter uses the host's byte order. On a little-endian host, the byte
					// at startAddress is the low byte; for example, 0x12 at start and 0x34 at end
					// give 0x3412.
					wordBytesNullable[0] = await device.ReadSingleEEPROM(
						Globals.SharedCANAdapters.SelectedAdapter.Adapter,
						(ushort)loc.startAddress);
					wordBytesNullable[1] = await device.ReadSingleEEPROM(
						Globals.SharedCANAdapters.SelectedAdapter.Adapter,
						(ushort)loc.endAddress);
					switch (wordBytesNullable.All(t => t != null))
					{
						case true:
						{
							var byteconvertarr = Array.ConvertAll(wordBytesNullable, item => item.Value);
							readLoc.SetValue(BitConverter.ToUInt16(byteconvertarr, 0));
							break;
						}
						default:
							return null;
					}

					break;
				case nameof(DWordLocation):
					var dwordBytesNullable = new byte?[4];
					// Reads endAddress - startAddress + 1 consecutive bytes; for example, a span
					// from 0x10 to 0x13 gives i = 0 to 3. A shorter span leaves the remaining
					// slots null, so the check below returns null.
					for (long i = 0; i <= loc.endAddress - loc.startAddress; i++)
					{
						dwordBytesNullable[i] = await device.ReadSingleEEPROM(
							Globals.SharedCANAdapters.SelectedAdapter.Adapter,
							(ushort)(loc.startAddress + i));
					}

					switch (dwordBytesNullable.All(t => t != null))
					{
						case true:
						{
							var byteconvertarr = Array.ConvertAll(dwordBytesNullable, item => item.Value);
							readLoc.SetValue(BitConverter.ToUInt32(byteconvertarr, 0));
							break;
						}
						default:
							return null;
					}

					break;
				// An unrecognized location type counts as a failed read; the caller logs it and
				// keeps the location.
				default:
					return null;
			}

			return readLoc;
		}

        /// <summary>
        /// Unlike EEPROMRead, this raises the busy flag for each ECU but clears it once in finally.
        /// </summary>
        public async Task EEPROMWrite() {
            if (LoadedECUs != null) {
                try {
                    foreach (var ecu in LoadedECUs) {
                        WritingEEPROM = true;

                        var device = new CANDeviceModel {
                            HwId = (ecu.hwid.Split(' ', StringSplitOptions.RemoveEmptyEntries))[1],
                            SrcAddress = byte.Parse(ecu.CAN_address, NumberStyles.HexNumber),
                            ModulePn = uint.Parse(ecu.hwid.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0]),
                            SwPn = "",
                            SwRev = ""
                        };

                        foreach (var loc in ecu.location) {
                            // ok is set per location, so only a failed write logs an error.
                            var ok = true;
                            // Only ReadWrite locations that hold a value are written; the others
                            // keep ok true and log nothing.
                            if (loc.access == "ReadWrite" && loc.GetValue() != null) {
                                ok = await WriteEEPROMLocation(device, loc);
                            }
                            if (ok == false)
                                ConsoleWriteLine(
                                    $"Error when writing address {loc.startAddress} to device {device.ModulePn}.", "Red");
                        }
                    }

                    ConsoleWriteLine("EEPROM Write Completed.", "Green");
                } finally {
                    // Cleared only after all ECUs are done, also after an exception; the final refresh
                    // runs even when no layout is loaded.
                    WritingEEPROM = false;
                }
            } 
            else ConsoleWriteLine("No File Loaded.", "Red");

            await this.RaiseAllPropertiesChanged();
        }

        public void WriteCancelled() {
            ConsoleWriteLine("Write Attributes Request was cancelled.", "Black");
        }

        /// <summary>
        /// Returns true when every byte write succeeded, and true for an unrecognized type. The
        /// word and dword cases combine results with &amp;=, so every byte is still attempted after
        /// an earlier failure.
        /// </summary>
        internal static async Task<bool> WriteEEPROMLocation(CANDeviceModel device, LocationBase loc) {
            var writesuccess = true;

            switch (loc.GetType().Name) {
                case nameof(ByteLocation):
                    writesuccess =
                        await device.WriteSingleEEPROM(Globals.SharedCANAdapters.SelectedAdapter.Adapter,
                            (ushort) loc.startAddress, (byte) loc.GetValue());
                    break;
                case nameof(WordLocation):
                    // With a little-endian host, bytes[0] is the low byte and goes to
                    // startAddress, which mirrors the read.
                    var bytes = BitConverter.GetBytes((ushort) loc.GetValue());
                    writesuccess &= await device.WriteSingleEEPROM(
                        Globals.SharedCANAdapters.SelectedAdapter.Adapter,
                        (ushort) loc.startAddress, bytes[0]);
                    writesuccess &= await device.WriteSingleEEPROM(
                        Globals.SharedCANAdapters.SelectedAdapter.Adapter,
                        (ushort) loc.endAddress, bytes[1]);
                    break;
                case nameof(DWordLocation):
                    var dwordbytes = BitConverter.GetBytes((uint) loc.GetValue());
                    // Writes span + 1 bytes taken in order from the four-byte array, starting at
                    // startAddress.
                    for (long i = 0; i <= loc.endAddress - loc.startAddress; i++) {
                        writesuccess &= await device.WriteSingleEEPROM(
                            Globals.SharedCANAdapters.SelectedAdapter.Adapter,
                            (ushort) (loc.startAddress + i), dwordbytes[i]);
                    }

                    break;
                default:
                    break;
            }

            return writesuccess;
        }


        /// <summary>
        /// When the path is outside the locked directory, this logs the allowed directory,
        /// refreshes bindings and reads nothing.
        /// </summary>
        public void ReadXML(string path)
        {
            if (!Globals.ProgToolSettings.CheckLockedDirectory(path))
            {
                ConsoleWriteLine($"File access is locked to {Globals.ProgToolSettings.StoredAppSettings.LockedDirectory}", "Red");
                this.RaiseAllPropertiesChanged();
                return;
            }

            var fileError = false;
            var newTruck = new truck();
            try
            {
                MPTXMLReader.ReadXML(ref newTruck, path);
            }
            catch (Exception)
            {
                ConsoleWriteLine("XML Read Failed", "Red");
                newTruck = null;
            }
            // A failed read leaves the truck null, so the loaded layout stays.
            if (newTruck == null) fileError = true;

            if (fileError == false)
            {
                foreach (var ecu in newTruck.ECUs)
                {
                    foreach (var loc in ecu.location)
                    {
                        // Numbers locations from 1 in list order; for example, the third location
                        // gets index 3.
                        loc.index = ecu.location.IndexOf(loc) + 1;
                    }
                }

                LoadedTruck = newTruck;
            }

            this.RaiseAllPropertiesChanged();
        }

        /// <summary>
        /// A locked path only logs the allowed directory; unlike ReadXML, it raises no property
        /// changes.
        /// </summary>
        public void SaveXML(string path)
        {
            if (!Globals.ProgToolSettings.CheckLockedDirectory(path))
            {
                ConsoleWriteLine($"File access is locked to {Globals.ProgToolSettings.StoredAppSettings.LockedDirectory}", "Red");
                return;
            }

            // Save just as is right now
            if (MPTXMLWriter.WriteFile(LoadedTruck, path))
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
