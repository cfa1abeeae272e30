/*
 * Drives the main programming screen. The constructor builds one manager per adapter family, and
 * any manager whose driver fails to load stays null and is skipped. It then restores the baud,
 * wires the commands and lists the adapters. The chosen adapter and device live in the shared
 * SharedCANAdapters and SharedCANDeviceManager globals, so the setters here update those and also
 * raise the static RaiseProgToolPropertyChanged for other screens. Programming loads an S19 file
 * into a ProgFile, then ProgramDevice hooks the device's progress and error events, runs the
 * blocking Program call on the thread pool and unhooks them. Every file path passes
 * FileAccessAllowed before it is read, and the baud and locked directory persist through
 * ProgToolSettings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using FenleZa.Core.Models;
using FenleZa.Core.Models.TruckConfig;
using FenleZa.Core.ViewModels.Globals;
using Microsoft.Extensions.Logging;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using SOLMEDEX;
using SOLMEDEX.AdapterManagers;
using SOLMEDEX.Adapters;
using SOLMEDEX.Devices;
using SOLMEDEX.FileIO;
using SOLMEDEX.Interfaces;

namespace FenleZa.Core.ViewModels
{
    /// <summary>
    /// The main screen: adapters and baud, device search, programming from an S19 file (one device
    /// or a whole vehicle), the directory lock, recording and the transmit list.
    /// </summary>
    public class ProgToolViewModel : BaseViewModel
    {
        /// <summary>
        /// The only accepted baud strings: SetBaud ignores anything else, and the constructor falls
        /// back to 250k when the stored LastBaud is not one of them.
        /// </summary>
        private static readonly string[] BAUDS = { "125k", "250k", "500k", "1M" };

        /// <summary>
        /// Each manager may be null when its constructor threw (see CreateManager); Enumerate then
        /// yields no adapters for it.
        /// </summary>
        private readonly KvaserAdapterManager _kvaserManager;
        private readonly PCANAdapterManager _pcanManager;
        private readonly CanFoxAdapterManager _canFoxManager;

        /// <summary>
        /// Always one of BAUDS; BaudRate maps it to the J1939 enum.
        /// </summary>
        private string _baud;
        private string _filePath;
        private double _progress;
        private bool _programming;
        private bool _recording;
        private string _recordFilePath;

        /// <summary>
        /// Raised when the picked adapter, device or baud changes.
        /// </summary>
        public static event EventHandler RaiseProgToolPropertyChanged;

        public ProgToolViewModel(ILoggerFactory logProvider, IMvxNavigationService navigationService) : base(logProvider, navigationService)
        {
            _kvaserManager = CreateManager(() => new KvaserAdapterManager());
            _pcanManager = CreateManager(() => new PCANAdapterManager());
            _canFoxManager = CreateManager(() => new CanFoxAdapterManager());

            string lastBaud = ProgToolSettings.StoredAppSettings.LastBaud;
            _baud = BAUDS.Contains(lastBaud) ? lastBaud : "250k";
            // Thirteen entries, "None" then F1 to F12, all starting with IsMapped unset.
            FKeyMap = new ObservableCollection<FKeyPair>(new[] { "None" }.Concat(Enumerable.Range(1, 12).Select(i => "F" + i)).Select(k => new FKeyPair { FKey = k }));

            SearchCommand = new MvxAsyncCommand(Search);
            ProgramCommand = new MvxAsyncCommand(Program);
            RecordCommand = new MvxCommand(Record);
            BaudCommand = new MvxCommand<string>(SetBaud);
            AddMessageCommand = new MvxAsyncCommand(() => EditMessage(null));
            EditMessageCommand = new MvxCommand<TransmittingCANMessage>(async m => await EditMessage(m));
            DeleteMessageCommand = new MvxCommand<TransmittingCANMessage>(DeleteMessage);
            SendMessageCommand = new MvxCommand<TransmittingCANMessage>(SendMessage);
            FunctionKeyCommand = new MvxCommand<string>(FunctionKeyPressed);
            OpenEEPROMCommand = new MvxAsyncCommand(() => _navigationService.Navigate<EEPROMViewModel>());
            OpenSingleXmlCommand = new MvxAsyncCommand(() => _navigationService.Navigate<SingleXmlViewModel>());
            OpenMultiXmlCommand = new MvxAsyncCommand(() => _navigationService.Navigate<MultiXmlViewModel>());
            OpenCreateMultiXmlCommand = new MvxAsyncCommand(() => _navigationService.Navigate<CreateMultiXmlViewModel>());
            OpenVehicleConfigCommand = new MvxAsyncCommand(() => _navigationService.Navigate<VehicleConfigViewModel>());
            OpenAboutCommand = new MvxAsyncCommand(() => _navigationService.Navigate<AboutViewModel>());

            // Runs last because the SelectedAdapter setter it triggers reads BaudRate, which
            // depends on the _baud restored above.
            CheckCANAdapters();
        }

        public IMvxAsyncCommand SearchCommand { get; }
        public IMvxAsyncCommand ProgramCommand { get; }
        public IMvxCommand RecordCommand { get; }
        public IMvxCommand BaudCommand { get; }
        public IMvxAsyncCommand AddMessageCommand { get; }
        public IMvxCommand EditMessageCommand { get; }
        public IMvxCommand DeleteMessageCommand { get; }
        public IMvxCommand SendMessageCommand { get; }
        public IMvxCommand FunctionKeyCommand { get; }
        public IMvxAsyncCommand OpenEEPROMCommand { get; }
        public IMvxAsyncCommand OpenSingleXmlCommand { get; }
        public IMvxAsyncCommand OpenMultiXmlCommand { get; }
        public IMvxAsyncCommand OpenCreateMultiXmlCommand { get; }
        public IMvxAsyncCommand OpenVehicleConfigCommand { get; }
        public IMvxAsyncCommand OpenAboutCommand { get; }

        #region Adapters and baud
        public ObservableCollection<AdapterModel> Adapters => SharedCANAdapters.Adapters;

        /// <summary>
        /// Picking an adapter takes the old one off the bus and puts the new one on it at the
        /// chosen baud.
        /// </summary>
        public AdapterModel SelectedAdapter
        {
            get => SharedCANAdapters.SelectedAdapter;
            set
            {
                AdapterModel old = SharedCANAdapters.SelectedAdapter;
                // Picking the adapter already selected does nothing, so the adapter isn't bounced
                // off and back onto the bus.
                if (old == value)
                {
                    return;
                }
                if (old != null)
                {
                    // The old adapter is unhooked and taken off the bus before the new one goes
                    // on, so ErrorHandler is never attached to a deselected adapter.
                    old.Adapter.ErrorFound -= ErrorHandler;
                    old.Adapter.OnBus = false;
                }
                SharedCANAdapters.SelectedAdapter = value;
                if (value != null)
                {
                    value.Adapter.ErrorFound += ErrorHandler;
                    // The baud is set before OnBus, so the adapter joins the bus at the chosen
                    // rate.
                    value.Adapter.BaudRate = BaudRate;
                    value.Adapter.OnBus = true;
                }
                RaisePropertyChanged(() => SelectedAdapter);
                // The static event lets other screens react, since the selection lives in shared
                // globals rather than in this instance.
                OnProgToolPropertyChanged();
            }
        }

        public string Baud => _baud;

        /// <summary>
        /// Any string that isn't 125k, 500k or 1M, including 250k itself, maps to BAUD_250k.
        /// </summary>
        private J1939Helper.BaudRate BaudRate
        {
            get
            {
                switch (_baud)
                {
                    case "125k": return J1939Helper.BaudRate.BAUD_125K;
                    case "500k": return J1939Helper.BaudRate.BAUD_500k;
                    case "1M": return J1939Helper.BaudRate.BAUD_1M;
                    default: return J1939Helper.BaudRate.BAUD_250k;
                }
            }
        }

        /// <summary>
        /// 125k, 250k, 500k or 1M: set on the picked adapter and kept as LastBaud for the next
        /// start.
        /// </summary>
        public void SetBaud(string baud)
        {
            // An unknown string changes nothing and saves nothing.
            if (!BAUDS.Contains(baud))
            {
                return;
            }
            _baud = baud;
            if (SelectedAdapter != null)
            {
                // Applied at once, so an adapter already on the bus switches rate without being
                // reselected.
                SelectedAdapter.Adapter.BaudRate = BaudRate;
            }
            ProgToolSettings.StoredAppSettings.LastBaud = baud;
            ProgToolSettings.Save();
            RaisePropertyChanged(() => Baud);
            OnProgToolPropertyChanged();
        }

        /// <summary>
        /// Enumerates every manager's adapters (at start and when USB devices change) and lists
        /// them; adapters that went away leave the list. A manager whose driver is missing says so
        /// in the console.
        /// </summary>
        public void CheckCANAdapters()
        {
            // Adapters from all three managers in one list; a null or failing manager contributes
            // none.
            var found = Enumerate(_kvaserManager).Concat(Enumerate(_pcanManager)).Concat(Enumerate(_canFoxManager)).ToList();
            // ToList snapshots the vanished entries first, because removing from Adapters while
            // enumerating it would invalidate the enumeration. A vanished selected adapter is
            // deselected before removal, which takes it off the bus and unhooks ErrorHandler.
            foreach (AdapterModel gone in Adapters.Where(a => !found.Contains(a.Adapter)).ToList())
            {
                if (gone == SelectedAdapter)
                {
                    SelectedAdapter = null;
                }
                Adapters.Remove(gone);
            }
            // Only adapters not yet listed are added, so an existing AdapterModel, and with it the
            // current selection, survives a rescan.
            foreach (ICANAdapter adapter in found.Where(f => Adapters.All(a => a.Adapter != f)))
            {
                Adapters.Add(new AdapterModel { Adapter = adapter, AdapterText = AdapterText(adapter) });
            }
            // Falls back to the first adapter, or to null when none is left.
            if (SelectedAdapter == null || !Adapters.Contains(SelectedAdapter))
            {
                SelectedAdapter = Adapters.FirstOrDefault();
            }
        }

        /// <summary>
        /// Any exception from the manager's constructor is reported in red and becomes null, so one
        /// missing driver doesn't stop the screen from opening.
        /// </summary>
        private T CreateManager<T>(Func<T> create) where T : class
        {
            try
            {
                return create();
            }
            catch (Exception e)
            {
                ConsoleWriteLine($"{typeof(T).Name}: adapter driver not available ({e.Message})", "Red");
                return null;
            }
        }

        /// <summary>
        /// Refreshes the manager's channels and returns a copy of its device list; a null manager
        /// or any exception gives an empty sequence.
        /// </summary>
        private IEnumerable<ICANAdapter> Enumerate<T>(CANAdapterManager<T> manager) where T : class, ICANAdapter
        {
            if (manager == null)
            {
                return Enumerable.Empty<ICANAdapter>();
            }
            try
            {
                // Subscribed once, however often the adapters are looked for.
                manager.ErrorFound -= ErrorHandler;
                manager.ErrorFound += ErrorHandler;
                manager.EnumerateChannels();
                // ToList takes the devices as they stand now, so later changes to manager.Devices
                // don't alter this result.
                return manager.Devices.ToList();
            }
            catch (Exception e)
            {
                ConsoleWriteLine($"{manager.GetType().Name}: adapter driver not available ({e.Message})", "Red");
                return Enumerable.Empty<ICANAdapter>();
            }
        }

        /// <summary>
        /// A Kvaser shows its type and serial number, a PCAN its handle as at least two hex digits
        /// (handle 81 gives 0x51), and any other adapter its class name.
        /// </summary>
        private static string AdapterText(ICANAdapter adapter)
        {
            switch (adapter)
            {
                case SOLMEDEX.Adapters.Kvaser kvaser: return $"Kvaser {kvaser.getDeviceType()} {kvaser.SerialNumber}";
                case PCAN pcan: return $"PCAN 0x{pcan.Handle:X2}";
                default: return adapter.GetType().Name;
            }
        }
        #endregion

        #region Devices
        public ObservableCollection<CANDeviceModel> Devices => SharedCANDeviceManager.DeviceManager.Devices;

        public CANDeviceModel SelectedDevice
        {
            get => SharedCANDeviceManager.SelectedDevice;
            set
            {
                SharedCANDeviceManager.SelectedDevice = value;
                RaisePropertyChanged(() => SelectedDevice);
                OnProgToolPropertyChanged();
            }
        }

        public async Task Search()
        {
            if (SelectedAdapter == null)
            {
                ConsoleWriteLine("No CAN adapter selected.", "Red");
                return;
            }
            ConsoleWriteLine("Searching for devices...", "Blue");
            await SharedCANDeviceManager.DeviceManager.SearchAsync(SelectedAdapter.Adapter);
            // Selects the first device found, or null when the search found none.
            SelectedDevice = Devices.FirstOrDefault();
            ConsoleWriteLine($"{Devices.Count} device(s) found.", "Blue");
        }
        #endregion

        #region Programming
        public ProgFile ProgFile { get; private set; }

        public string FilePath
        {
            get => _filePath;
            private set => SetProperty(ref _filePath, value);
        }

        /// <summary>
        /// Null until a file has been loaded.
        /// </summary>
        public string HwIdText => ProgFile?.HwId;

        /// <summary>
        /// 0 to 100 %, for the progress bar.
        /// </summary>
        public double Progress
        {
            get => _progress;
            private set => SetProperty(ref _progress, value);
        }

        public bool Programming
        {
            get => _programming;
            private set
            {
                SetProperty(ref _programming, value);
                // NotProgramming has no backing field, so its change is raised by hand each time
                // Programming is set.
                RaisePropertyChanged(() => NotProgramming);
            }
        }

        public bool NotProgramming => !Programming;

        /// <summary>
        /// Loads the S19 file, if it lies inside the locked directory.
        /// </summary>
        public void HandleFileSelected(string path)
        {
            if (!FileAccessAllowed(path))
            {
                return;
            }
            try
            {
                // The file goes into a fresh ProgFile and is assigned only after LoadS19 returns,
                // so a failed load keeps the previous file, path and HwIdText.
                var progFile = new ProgFile();
                progFile.LoadS19(path);
                ProgFile = progFile;
                FilePath = path;
                RaisePropertyChanged(() => HwIdText);
            }
            catch (Exception e)
            {
                ConsoleWriteLine($"Could not read {path}: {e.Message}", "Red");
            }
        }

        public async Task Program()
        {
            // All three are required, because ProgramDevice reads SelectedAdapter.Adapter without
            // checking it.
            if (SelectedAdapter == null || SelectedDevice == null || ProgFile == null)
            {
                ConsoleWriteLine("Select an adapter, a device and a file first.", "Red");
                return;
            }
            await ProgramDevice(SelectedDevice, ProgFile);
        }

        /// <summary>
        /// Programs every ECU the vehicle CSV lists (sourceAddress in hex) with its file.
        /// </summary>
        public async Task ProgramAll(string csvPath)
        {
            if (SelectedAdapter == null)
            {
                ConsoleWriteLine("No CAN adapter selected.", "Red");
                return;
            }
            TruckConfig truckConfig;
            try
            {
                // A CSV that can't be read ends the run before any device is touched.
                truckConfig = TruckConfig.ReadCSV(csvPath);
            }
            catch (Exception e)
            {
                ConsoleWriteLine($"Could not read {csvPath}: {e.Message}", "Red");
                return;
            }
            // ECUs are programmed one after another, each awaited. A file outside the locked
            // directory, or one that can't be read, skips only that ECU. A failed programming run
            // doesn't stop the loop either, since the result is ignored.
            foreach (ecu ecu in truckConfig.ecus)
            {
                // sourceAddress is hex without a prefix: "F9" gives 249. Text that isn't hex, or
                // is above FF, throws out of ProgramAll and the remaining ECUs are not programmed.
                byte address = byte.Parse(ecu.sourceAddress, NumberStyles.HexNumber);
                ConsoleWriteLine($"{ecu.controller} 0x{address:X2}: {ecu.filename}", "Blue");
                if (!FileAccessAllowed(ecu.filename))
                {
                    continue;
                }
                var progFile = new ProgFile();
                try
                {
                    progFile.LoadS19(ecu.filename);
                }
                catch (Exception e)
                {
                    ConsoleWriteLine($"Could not read {ecu.filename}: {e.Message}", "Red");
                    continue;
                }
                // An ECU missing from the search results is programmed through a new
                // CANDeviceModel that holds only its address.
                CANDevice device = Devices.FirstOrDefault(d => d.SrcAddress == address) ?? new CANDeviceModel { SrcAddress = address };
                await ProgramDevice(device, progFile);
            }
        }

        /// <summary>
        /// Runs off the UI thread; progress, errors and the result come back through the dispatcher.
        /// </summary>
        private async Task<bool> ProgramDevice(CANDevice device, ProgFile progFile)
        {
            // The adapter is read once, so a change of selection during a run doesn't switch the
            // adapter the worker uses.
            ICANAdapter adapter = SelectedAdapter.Adapter;
            // Progress is a percentage: 30000 of 120000 gives 25, and Math.Min caps it at 100. The
            // event fires on the worker thread, so the value is set through the dispatcher.
            EventHandler<SOLMEDEX.CustomEventArg.ProgramProgressEventArgs> progress = (s, e) =>
                AsyncDispatcher.ExecuteOnMainThreadAsync(() => Progress = Math.Min(100, 100.0 * e.ProgrammingProgress / e.ProgramSize));
            device.ProgressUpdated += progress;
            device.ErrorFound += ErrorHandler;
            Programming = true;
            Progress = 0;
            ConsoleWriteLine($"Programming 0x{device.SrcAddress:X2}...", "Blue");
            // The blocking Program call runs on the thread pool, so the UI stays responsive while
            // the flash runs.
            bool success = await Task.Run(() => device.Program(adapter, progFile, true));
            // The handlers are removed after each run, so a device programmed again doesn't
            // receive duplicate progress and error handlers.
            device.ProgressUpdated -= progress;
            device.ErrorFound -= ErrorHandler;
            Programming = false;
            ConsoleWriteLine(success ? $"Programming 0x{device.SrcAddress:X2} Successful" : $"Programming 0x{device.SrcAddress:X2} Failed", success ? "Green" : "Red");
            return success;
        }

        /// <summary>
        /// Saved at once, so the lock holds across restarts; Record also writes its logs into this
        /// directory.
        /// </summary>
        public void LockDirectory(string path)
        {
            ProgToolSettings.StoredAppSettings.LockedDirectory = path;
            ProgToolSettings.Save();
            ConsoleWriteLine($"File access is locked to {path}", "Blue");
        }
        #endregion

        #region Recording
        public bool Recording
        {
            get => _recording;
            private set
            {
                SetProperty(ref _recording, value);
                // RecordButtonText is computed, so its change is raised by hand, like
                // NotProgramming.
                RaisePropertyChanged(() => RecordButtonText);
            }
        }

        public string RecordButtonText => Recording ? "Stop" : "Record";

        /// <summary>
        /// The text file the last recording was written to.
        /// </summary>
        public string RecordFilePath
        {
            get => _recordFilePath;
            private set => SetProperty(ref _recordFilePath, value);
        }

        /// <summary>
        /// Starts logging on the picked adapter; the next call stops it and writes the frames, one
        /// a line, to a text file in the locked directory (else in the user's documents).
        /// </summary>
        public void Record()
        {
            if (SelectedAdapter == null)
            {
                ConsoleWriteLine("No CAN adapter selected.", "Red");
                return;
            }
            if (!Recording)
            {
                // The first call only starts logging and returns; the frames are fetched on the
                // next call.
                SelectedAdapter.Adapter.StartLogging();
                Recording = true;
                return;
            }
            // Returns the frames collected since StartLogging; each is written out through its
            // ToString.
            List<J1939Log> log = SelectedAdapter.Adapter.EndLogging();
            Recording = false;
            string directory = ProgToolSettings.StoredAppSettings.LockedDirectory;
            if (string.IsNullOrEmpty(directory))
            {
                directory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
            // The name is a local timestamp to the second, so each recording gets its own file
            // unless two end within the same second.
            RecordFilePath = Path.Combine(directory, $"CANLog_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            File.WriteAllLines(RecordFilePath, log.Select(l => l.ToString()));
            ConsoleWriteLine($"{log.Count} frames written to {RecordFilePath}", "Blue");
        }
        #endregion

        #region Transmit
        public ObservableCollection<TransmittingCANMessage> TransmitMessages { get; } = new ObservableCollection<TransmittingCANMessage>();

        /// <summary>
        /// "None" and F1 to F12; IsMapped marks the keys a message uses.
        /// </summary>
        public ObservableCollection<FKeyPair> FKeyMap { get; }

        /// <summary>
        /// Opens the CAN message dialog for a new message (null) or to edit one. The message's own
        /// key is offered again while it is edited.
        /// </summary>
        public async Task EditMessage(TransmittingCANMessage message)
        {
            if (message != null && !message.CanEditOrDelete)
            {
                return;
            }
            // A new message starts with CANID 0x18FF00F9 and eight zero payload bytes.
            var start = message ?? new TransmittingCANMessage { CANID = 0x18FF00F9, Payload = new ObservableCollection<byte>(new byte[8]) };
            start.FKeyMap = FKeyMap;
            // Frees the key while the dialog is open; for a new message MappedFKey is unset, and
            // MapKey then changes nothing.
            MapKey(start.MappedFKey, false);
            CANDialogResult result = await _navigationService.Navigate<AddCANDialogViewModel, TransmittingCANMessage, CANDialogResult>(start);
            if (result == null || !result.isValid)
            {
                // On cancel or an invalid result the original key is marked as used again; a new
                // message has no key to restore.
                MapKey(message?.MappedFKey, true);
                return;
            }
            TransmittingCANMessage edited = result.TransmittingCANMessage;
            // Display text: CANID as eight hex digits (0x18FF00F9 gives 18FF00F9), and the payload
            // as space-separated pairs such as 00 1A FF.
            edited.TextCANID = edited.CANID.ToString("X8");
            edited.CanData = string.Join(" ", edited.Payload.Select(b => b.ToString("X2")));
            edited.FKeyMap = FKeyMap;
            // Marks the edited message's key as used. If the key changed, the old one stays freed
            // from before the dialog.
            MapKey(edited.MappedFKey, true);
            // IndexOf(null) is -1, so a new message is appended. An edited one replaces its own
            // row, which keeps the list order.
            int index = TransmitMessages.IndexOf(message);
            if (index >= 0)
            {
                TransmitMessages[index] = edited;
            }
            else
            {
                TransmitMessages.Add(edited);
            }
        }

        public void DeleteMessage(TransmittingCANMessage message)
        {
            // A message with CanEditOrDelete false is left in place, and its key stays marked.
            if (message == null || !message.CanEditOrDelete)
            {
                return;
            }
            // Frees the key first, so the key can be given to another message.
            MapKey(message.MappedFKey, false);
            TransmitMessages.Remove(message);
        }

        /// <summary>
        /// Sends a one-shot message once; starts or stops sending a periodic one every Period ms.
        /// </summary>
        public void SendMessage(TransmittingCANMessage message)
        {
            if (message == null || SelectedAdapter == null)
            {
                return;
            }
            ICANAdapter adapter = SelectedAdapter.Adapter;
            if (!message.IsPeriodic)
            {
                adapter.Send(message);
                // Count is the number of sends from this screen, one-shot and periodic alike.
                message.Count++;
            }
            else if (!message.SendingPeriodic)
            {
                // Period.Value throws when a periodic message has no Period. System.Timers.Timer
                // raises Elapsed on a thread-pool thread, so the periodic sends and Count++ run
                // off the UI thread, using the adapter captured at start even if the selection
                // changes later.
                message.PeriodicTimer = new Timer(message.Period.Value) { AutoReset = true };
                message.PeriodicTimer.Elapsed += (s, e) =>
                {
                    adapter.Send(message);
                    message.Count++;
                };
                message.SendingPeriodic = true;
                message.PeriodicTimer.Start();
            }
            else
            {
                // A second call on a periodic message stops and disposes its timer, so the command
                // toggles periodic sending on and off.
                message.PeriodicTimer.Stop();
                message.PeriodicTimer.Dispose();
                message.PeriodicTimer = null;
                message.SendingPeriodic = false;
            }
            // Replacing the row makes the list show the new button text and count.
            int index = TransmitMessages.IndexOf(message);
            if (index >= 0)
            {
                TransmitMessages[index] = message;
            }
        }

        /// <summary>
        /// Sends the message mapped to the function key, if any.
        /// </summary>
        public void FunctionKeyPressed(string key)
        {
            // The key != "None" test keeps the "None" entry from sending messages that have no
            // key. A key no message uses passes null, which SendMessage ignores.
            SendMessage(TransmitMessages.FirstOrDefault(m => m.MappedFKey == key && key != "None"));
        }

        private void MapKey(string key, bool mapped)
        {
            // A null key, or "None", matches no entry, so nothing changes.
            FKeyPair pair = FKeyMap.FirstOrDefault(k => k.FKey == key && key != "None");
            if (pair != null)
            {
                pair.IsMapped = mapped;
            }
        }
        #endregion

        private void OnProgToolPropertyChanged()
        {
            // A static event, so subscribers hear changes from any instance without holding a
            // reference to it.
            RaiseProgToolPropertyChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
