/*
 * Reads and writes one EEPROM byte on the selected CAN device through the selected adapter, using
 * an address and a byte entered as hex text. The two commands run WriteEEPROM and ReadEEPROM. Each
 * of them does nothing unless both a device and an adapter are selected, raises a busy flag that
 * the view sees as InactiveCAN, and reports each step with ConsoleWriteLine. A successful read is
 * stored in ReadByte and shown through ReadByteText. A static event from ProgToolViewModel
 * refreshes every binding, including the device's HWID and source address texts.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using FenleZa.Core.Models;
using Microsoft.Extensions.Logging;
using MvvmCross.Commands;
using MvvmCross.Navigation;

namespace FenleZa.Core.ViewModels
{
    public class EEPROMViewModel : BaseViewModel
    {
        /// <summary>
        /// Busy flag; it is true from the start of a read or write until that operation has logged
        /// its result.
        /// </summary>
        private bool _activeCAN;
        private string _eepromAddress = "0000";
        private string _writeByte = "00";
        /// <summary>
        /// Starts at zero, so ReadByteText shows "0x00" before any read; only a null here would
        /// show "NaN".
        /// </summary>
        private byte? _readByte = 0;

        public EEPROMViewModel(ILoggerFactory logProvider, IMvxNavigationService navigationService) : base(logProvider,
            navigationService)
        {
            // The event is static, so this handler is called whenever ProgToolViewModel raises it,
            // for as long as this instance is subscribed.
            ProgToolViewModel.RaiseProgToolPropertyChanged += ProgToolPropertyChanged;

            WriteEEPROMCommand = new MvxAsyncCommand(WriteEEPROM);
            ReadEEPROMCommand = new MvxAsyncCommand(ReadEEPROM);
        }

        /// <summary>
        /// Private, so bindings never see this flag directly; each set raises a change only for
        /// InactiveCAN, which is its negation.
        /// </summary>
        private bool activeCAN
        {
            get => _activeCAN;
            set
            {
                _activeCAN = value;
                RaisePropertyChanged(() => InactiveCAN);
            }
        }

        public MvxAsyncCommand WriteEEPROMCommand { get; set; }

        public MvxAsyncCommand ReadEEPROMCommand { get; set; }

        /// <summary>
        /// Refreshes all bindings, then raises the two device text properties by name as well.
        /// </summary>
        public void ProgToolPropertyChanged(object sender, EventArgs e)
        {
            this.RaiseAllPropertiesChanged();
            RaisePropertyChanged(() => HWIDText);
            RaisePropertyChanged(() => SourceAddressText);
        }

        /// <summary>
        /// When either the device or the adapter is missing, this returns without logging anything
        /// and without touching the busy flag.
        /// </summary>
        public async Task WriteEEPROM()
        {
            if (Globals.SharedCANDeviceManager.SelectedDevice != null &&
                Globals.SharedCANAdapters.SelectedAdapter != null)
            {
                activeCAN = true;
                ConsoleWriteLine("EEPROM Write Initiated.", "Blue");
                // Address and data are parsed as hex with no prefix, e.g. "01A0" gives 416 and
                // "FF" gives 255; text that does not parse is a failed write.
                if (ushort.TryParse(EEPROMAddress, NumberStyles.HexNumber, null, out var address) &&
                    byte.TryParse(WriteByte, NumberStyles.HexNumber, null, out var data) &&
                    await Task.Run(() => Globals.SharedCANDeviceManager.SelectedDevice
                        .WriteSingleEEPROM(Globals.SharedCANAdapters.SelectedAdapter.Adapter,
                            address, data)))
                    ConsoleWriteLine("EEPROM Write Successful", "Blue");
                else
                    ConsoleWriteLine("EEPROM Write Failure", "Red");

                activeCAN = false;
            }
        }

        public async Task ReadEEPROM()
        {
            if (Globals.SharedCANDeviceManager.SelectedDevice != null &&
                Globals.SharedCANAdapters.SelectedAdapter != null)
            {
                activeCAN = true;
                ConsoleWriteLine("EEPROM Read Initiated.", "Blue");
                // The read runs off the UI thread, and a null result (also for an address that is
                // not hex) means the read failed.
                var readbyteresult = ushort.TryParse(EEPROMAddress, NumberStyles.HexNumber, null, out var address)
                    ? await Task.Run(() => Globals.SharedCANDeviceManager.SelectedDevice
                        .ReadSingleEEPROM(Globals.SharedCANAdapters.SelectedAdapter.Adapter,
                            address))
                    : null;
                // On failure ReadByte keeps its previous value, so the shown byte stays as it was.
                if (readbyteresult.HasValue)
                {
                    ReadByte = readbyteresult;
                    ConsoleWriteLine("EEPROM Read Successful", "Blue");
                }
                else
                {
                    ConsoleWriteLine("EEPROM read has failed.", "Red");
                }

                activeCAN = false;
            }
        }

        public string EEPROMAddress
        {
            get => _eepromAddress;
            set => _eepromAddress = value;
        }

        public string WriteByte
        {
            get => _writeByte;
            set
            {
                _writeByte = value;
                RaisePropertyChanged(() => WriteByte);
            }
        }

        public byte? ReadByte
        {
            get => _readByte;
            set
            {
                _readByte = value;
                RaisePropertyChanged(() => ReadByteText);
            }
        }

        public bool InactiveCAN => !activeCAN;
        /// <summary>
        /// Formats as two uppercase hex digits with a prefix; for example, 10 gives "0x0A".
        /// </summary>
        public string ReadByteText => ReadByte != null ? $"0x{ReadByte:X2}" : "NaN";
        /// <summary>
        /// HwId is appended after "0x" as it is, with no number formatting.
        /// </summary>
        public string HWIDText => Globals.SharedCANDeviceManager.SelectedDevice != null
            ? "0x" + Globals.SharedCANDeviceManager.SelectedDevice.HwId
            : "NaN";

        /// <summary>
        /// The source address is padded to two hex digits; for example, 5 gives "0x05".
        /// </summary>
        public string SourceAddressText => Globals.SharedCANDeviceManager.SelectedDevice != null
            ? $"0x{Globals.SharedCANDeviceManager.SelectedDevice.SrcAddress:X2}"
            : "NaN";
    }
}
