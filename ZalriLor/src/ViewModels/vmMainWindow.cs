/*
 * View model for the main window that edits the logic lines held in the shared
 * Global.ActiveIOController. It also keeps a parallel collection, Logic, holding one LogicSequence
 * per line in the same order, and the two are linked by a common unique id. Hardware choice, IDs,
 * source address and baud rate are exposed to the view as hex strings or list indexes that convert
 * to and from the controller's configuration. Commands are RelayCommands paired with Can*
 * predicates. Unsaved changes are detected by comparing the active controller with
 * Global.LastSavedIOController. That snapshot is taken on load, open and save, and it guards
 * close, open and new.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows;

using System.Windows.Controls;
using System.Reflection;

using ZalriLor;
using ZalriLor.Models;
using FenleZa.Core.Models;
using FenleZa.Core.Models.XML;
using ZalriLor.Controls;
using System.Runtime.CompilerServices;
using ZalriLor.Interfaces;

namespace ZalriLor.ViewModels
{
    /// <summary>
    /// Implements IClosing and ILoaded so that MainWindow's Closing and Loaded handlers can call
    /// OnClosing and OnLoaded on it.
    /// </summary>
    public class vmMainWindow : INotifyPropertyChanged, IClosing, ILoaded
    {

        #region private vars

        string _activefilepath;
        string _statustext;

        /// <summary>
        /// Index into Logic, and also into Global.ActiveIOController.Logic, because every add,
        /// delete, copy and move changes both collections at the same position.
        /// </summary>
        int _selectedlogicseq;
        /// <summary>
        /// Starts true, becomes false once a line is added or a file is opened, and returns to true
        /// when the last line is deleted.
        /// </summary>
        bool _ChangeModuleAllowed = true;
        bool _AllowChangeAddress = true;
        bool _AllowChangeBaud = true;

        /// <summary>
        /// Initial title is the fixed prefix plus the executing assembly's major.minor.build
        /// version, with no file name.
        /// </summary>
        string _windowTitle = "Marlin IO XML Configurator - V" + Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + "." + Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString() + "." + Assembly.GetExecutingAssembly().GetName().Version.Build.ToString();

        ICommand _addCommand;
        ICommand _deleteCommand;
        ICommand _moveupCommand;
        ICommand _movedownCommand;
        ICommand _copyCommand;
        ICommand _savexmlCommand;
        ICommand _openxmlCommand;

        ICommand _createNewContext;


        #endregion


        /// <summary>
        /// Creating the view model replaces the shared Global.ActiveIOController with a fresh
        /// IOController, so every new instance discards the controller state. CreateNewContext
        /// relies on this to reset the editor.
        /// </summary>
        public vmMainWindow()
        {
            Global.ActiveIOController = new IOController();
            
            Logic = new ObservableCollection<LogicSequence>();

            Global.ActiveIOController = new IOController();

            // An empty status displays as "Status......Ready" through the getter's wrapping.
            StatusText = "";

        }


        #region Properties Exposed to View

        #region Alerts

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Alerts

        #region Properties

        public string ActiveFilePath
        {
            get
            {
                return _activefilepath;
            }
            set
            {
                _activefilepath = value;
                this.OnPropertyChanged("ActiveFilePath");

            }
        }

        public int MaxLines
        {
            // Read from the active hardware configuration; CanAdd and CanCopy compare the current
            // line count against it.
            get { return (int)Global.ActiveIOController.Configuration.NumMaxInstructions;}
        }

        public string StatusText
        {
            // Stored text is wrapped for display, e.g. setting "Save Complete" shows
            // "Status...Save Complete...Ready".
            get { return "Status..." + _statustext + "...Ready"; }
            set
            {
                _statustext = value;
                this.OnPropertyChanged("StatusText");
            }
        }

        public string HWIDAsString
        {
            get {
                // Formatted as at least four uppercase hex digits, e.g. 26 displays as "001A".
                return Global.ActiveIOController.Configuration.HWID.ToString("X4");
            }
            set {
                // Empty or null text resets the ID to 0. Otherwise the text is parsed as hex, and
                // Convert throws on non-hex characters or values beyond 32 bits.
                if (value == "" || value == null) { Global.ActiveIOController.Configuration.HWID = 0;}
                else {
                    Global.ActiveIOController.Configuration.HWID = Convert.ToUInt32(value, 16);
                    // Tries to load the hardware configuration matching the new ID. Any exception
                    // from that load is swallowed, so the typed ID stays stored even when nothing
                    // matched.
                    try { Global.ActiveIOController.LoadHWConfigFromXML(Global.ActiveIOController.Configuration.HWID); }
                    catch (Exception) {  }
                }
  
                // The EEPROM address is raised as well because loading a hardware configuration
                // can change it.
                this.OnPropertyChanged("EEPromStartAddressAsString");
                this.OnPropertyChanged("HWIDAsString");
            }
        }

        public string SWIDAsString
        {
            get
            {
                // SWID is nullable: null shows as an empty string, while typing an empty string
                // stores 0, which then shows as "0000".
                if (Global.ActiveIOController.Configuration.SWID == null) { return ""; }
                return Global.ActiveIOController.Configuration.SWID.Value.ToString("X4");
            }
            set
            {
                if (value == "" || value == null) { Global.ActiveIOController.Configuration.SWID = 0; }
                else { Global.ActiveIOController.Configuration.SWID = Convert.ToUInt32(value, 16); }
                this.OnPropertyChanged("SWIDAsString");
            }
        }

        public string EEPromStartAddressAsString
        {
            get
            {
                return Global.ActiveIOController.Configuration.EEPROMStartAddress.ToString("X4");
            }
            set
            {
                if (value == "" || value == null) { Global.ActiveIOController.Configuration.EEPROMStartAddress = 0; }
                else { Global.ActiveIOController.Configuration.EEPROMStartAddress = Convert.ToUInt32(value, 16); }
                this.OnPropertyChanged("EEPromStartAddressAsString");
            }
        }

        /// <summary>
        /// Rebuilds the name list on every read. Whenever the list is non-empty it also sets
        /// HardwareSelectedIndex to 0, which switches the active configuration to the first entry
        /// and raises change notices for everything that depends on it.
        /// </summary>
        public ObservableCollection<string> AvailableHardware
        {
            get
            {
                ObservableCollection<string> items = new ObservableCollection<string>();
                foreach (HardwareConfiguration hwconfig in Global.AllHWConfigs.AllHardwareConfigurations)
                {
                    items.Add(hwconfig.Name);
                }
                if (items.Count > 0) { this.HardwareSelectedIndex = 0; }
                return items;
            }
        }

        public string ChosenHardware
        {
            get
            {
                return Global.ActiveIOController.Configuration.Name;
            }
        }

        public int HardwareSelectedIndex
        {
            // Yields -1 when the active configuration is not found in the list of all
            // configurations.
            get { return Global.AllHWConfigs.AllHardwareConfigurations.IndexOf(Global.ActiveIOController.Configuration); }
            set
            {
                // The value must be a valid list index. After switching, every property derived
                // from the configuration is re-raised so the view re-reads IDs, address and baud
                // lists and their selections.
                Global.ActiveIOController.Configuration = Global.AllHWConfigs.AllHardwareConfigurations[value];

                this.OnPropertyChanged("HWIDAsString");
                this.OnPropertyChanged("SWIDAsString");
                this.OnPropertyChanged("EEPromStartAddressAsString");
                this.OnPropertyChanged("HardwareSelectedIndex");
                this.OnPropertyChanged("AvailableSourceAddresses");
                this.OnPropertyChanged("AvailableBaudRates");
                this.OnPropertyChanged("SourceAddressSelectedIndex");
                this.OnPropertyChanged("BaudRateSelectedIndex");
                this.OnPropertyChanged("ChosenHardware");
                this.OnPropertyChanged("MaxLines");
            }
        }

        public bool ChangeModuleAllowed
        {
            get
            {
                return _ChangeModuleAllowed;
            }
            set
            {
                _ChangeModuleAllowed = value;
                this.OnPropertyChanged("ChangeModuleAllowed");
            }
        }

        public bool AllowChangeAddress
        {
            get
            {
                return _AllowChangeAddress;
            }
            set
            {
                _AllowChangeAddress = value;
                this.OnPropertyChanged("AllowChangeAddress");
            }
        }

        public bool AllowChangeBaud
        {
            get
            {
                return _AllowChangeBaud;
            }
            set
            {
                _AllowChangeBaud = value;
                this.OnPropertyChanged("AllowChangeBaud");
            }
        }

        public ObservableCollection<string> AvailableSourceAddresses
        {
            get
            {
                ObservableCollection<string> items = new ObservableCollection<string>();
                uint min = Global.ActiveIOController.Configuration.SourceAddressMinimum;
                uint max = Global.ActiveIOController.Configuration.SourceAddressMaximum;
                // Inclusive range formatted as two hex digits, e.g. minimum 0x10 and maximum 0x12
                // give "10", "11", "12".
                for (uint i = min; i <= max; i++)
                {
                    items.Add(i.ToString("X2"));
                }
                return items;
            }
        }

        public int SourceAddressSelectedIndex
        {
            get
            {
              // Matches by the formatted string, so it returns -1 when the controller's current
              // address lies outside the configuration's range.
              return this.AvailableSourceAddresses.IndexOf(Global.ActiveIOController.SourceAddress.ToString("X2"));
            }
            set
            {
                // The index is mapped back through the same freshly built list and parsed from hex
                // into a byte.
                Global.ActiveIOController.SourceAddress = Convert.ToByte(this.AvailableSourceAddresses[value], 16);
                this.OnPropertyChanged("SourceAddressSelectedIndex");
            }
        }

        public ObservableCollection<string> AvailableBaudRates
        {
            get
            {
                ObservableCollection<string> items = new ObservableCollection<string>();
                foreach (BaudRate baudrate in Global.ActiveIOController.Configuration.SupportedBaudRates)
                {
                    items.Add(baudrate.DisplayName);
                }
                return items;
            }
        }

        public int BaudRateSelectedIndex
        {
            get
            {
                // Finds the supported rate whose Value equals the controller's baud rate. When
                // none matches, FirstOrDefault gives null and the result is -1.
                return Global.ActiveIOController.Configuration.SupportedBaudRates.IndexOf(Global.ActiveIOController.Configuration.SupportedBaudRates.FirstOrDefault(p => p.Value == Global.ActiveIOController.BaudRate));
            }
            set
            {
                // The index refers to the same order as AvailableBaudRates, since both come from
                // SupportedBaudRates.
                Global.ActiveIOController.BaudRate = Global.ActiveIOController.Configuration.SupportedBaudRates[value].Value;
                this.OnPropertyChanged("BaudRateSelectedIndex");
            }
        }

        public int SelectedLogicSeq
        {
            get { return _selectedlogicseq; }
            set
            {
                _selectedlogicseq = value;

                this.OnPropertyChanged("SelectedLogicSeq");
            }
        }

        public string WindowTitle
        {
            get { return _windowTitle; }
            set
            {
                // The assigned value is only the suffix: it is appended after the versioned prefix
                // and a dash, e.g. a file name.
                _windowTitle = "Marlin IO XML Configurator - V" + Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + "." + Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString() + "." + Assembly.GetExecutingAssembly().GetName().Version.Build.ToString() + " – " + value;
                this.OnPropertyChanged("WindowTitle");
            }
        }

        public int NumberOfTotalLogicLines
        {
            get
            {
                // Counts the model's lines rather than Logic; the two stay equal while every edit
                // changes both.
                return Global.ActiveIOController.Logic.Count;
            }
        }
        
        public ObservableCollection<LogicSequence> Logic { get; set; }
        #endregion Properties

        #region Commands

        public ICommand AddCommand
        {
            get
            {
                if (_addCommand == null)
                {
                    // Each command is built lazily on first access and then cached, so the view
                    // always binds to the same instance.
                    _addCommand = new RelayCommand(
                        para => this.AddLogicSeq(),
                        para => this.CanAdd());
                }
                return _addCommand;
            }
        }
        public ICommand DeleteCommand
        {
            get
            {
                if (_deleteCommand == null)
                {
                    _deleteCommand = new RelayCommand(
                        para => this.DeleteLogicSeq(),
                        para => this.CanDelete());
                }
                return _deleteCommand;
            }
        }
        public ICommand MoveUpCommand
        {
            get
            {
                if (_moveupCommand == null)
                {
                    _moveupCommand = new RelayCommand(
                        para => this.MoveUpLogicSeq(),
                        para => this.CanMoveUp());
                }
                return _moveupCommand;
            }
        }
        public ICommand MoveDownCommand
        {
            get
            {
                if (_movedownCommand == null)
                {
                    _movedownCommand = new RelayCommand(
                        para => this.MoveDownLogicSeq(),
                        para => this.CanMoveDown());
                }
                return _movedownCommand;
            }
        }
        public ICommand CopyCommand
        {
            get
            {
                if (_copyCommand == null)
                {
                    _copyCommand = new RelayCommand(
                        para => this.CopyLogicSeq(),
                        para => this.CanCopy());
                }
                return _copyCommand;
            }
        }

        public ICommand SaveXMLCommand
        {
            get
            {
                if (_savexmlCommand == null)
                {
                    _savexmlCommand = new RelayCommand(
                 para => this.SaveXML(),
                 para => this.CanSaveXML());
                }
                return _savexmlCommand;
            }
        }
        public ICommand OpenXMLCommand
        {
            get
            {
                if (_openxmlCommand == null)
                {

                    _openxmlCommand = new RelayCommand(
                        para => this.OpenXML(),
                        para => this.CanOpenXML());
                }
                return _openxmlCommand;
             }
        }


        //Only create a new context if we have logic defined
        public ICommand createNewContext
        {
            get
            {
                if (_createNewContext == null)
                {
                    _createNewContext = new RelayCommand(
                        para => CreateNewContext(),
                        para => CanCreateNewContext());
                }
                return _createNewContext;
            }
        }
        /// <summary>
        /// After confirmation, sets the saved snapshot to a fresh controller and empties the
        /// model's logic. It then replaces the window's DataContext with a new instance of this
        /// runtime type, whose constructor installs a new active controller.
        /// </summary>
        private void CreateNewContext()
        {
            if (AskToDiscardUserChanges())
            {
                Global.LastSavedIOController= new IOController();
                Global.ActiveIOController.Logic = new ObservableCollection<LogicLine>();
                Application.Current.MainWindow.DataContext = Activator.CreateInstance(this.GetType());
            }
        }

       private bool CanCreateNewContext()
        {
         if (NumberOfTotalLogicLines > 0) { return true; } else { return false;} 
       }

        #endregion


         #endregion //Properties Exposed to view



        #region ActionMethods and CanPerformAction Methods
        #region Open/Saving Methods

        private bool CanOpenXML()
        {
            return true;
        }

        //return true if we can add a new logic sequence to the logic.
        private bool CanAdd()
        {

            // For example, with MaxLines 10 and 10 existing lines adding is refused.
            if ((this.NumberOfTotalLogicLines < this.MaxLines)) { return true; }
            else { return false; }
        }




        //function to add a new logic sequence. creates the control and adds it to the global data and wpf view
        private void AddLogicSeq()
        {
            // Read once so that the model line's UniqueIndex and the LogicSequence share the same
            // id, which is how the view item finds its line.
            int uniqueid = Global.UniqueID;

            // The first line is built from the active configuration through the two-argument
            // constructor. Its creation also locks module selection until the list is emptied
            // again.
            if (Logic.Count == 0)
            {
                Global.ActiveIOController.Logic.Add(
                       new LogicLine(null, Global.ActiveIOController.Configuration)
                       { UniqueIndex = uniqueid });

                LogicSequence lseq = new LogicSequence(uniqueid);

                Logic.Add(lseq);

                this.SelectedLogicSeq = Logic.IndexOf(lseq);
                ChangeModuleAllowed = false;
                AllowChangeAddress = true;
                AllowChangeBaud = true;
            }
            else
            {
                // Selects at most the one item at SelectedLogicSeq, so the loop runs once, or not
                // at all if the selection is out of range. The new line goes directly after the
                // selection; with 3 lines and selection 1 it is inserted at 2, and selection moves
                // to it.
                var spos = (Logic
                    .Select((o, i) => new { Index = i, Obj = o })
                    .Where(p => p.Index == SelectedLogicSeq)
                    .OrderByDescending(p => p.Index)).ToList();

                foreach (var ss in spos)
                {
                    // With selection on the last line the new line is appended instead, e.g.
                    // selection 2 of 3 appends at index 3.
                    if (ss.Index + 1 == Logic.Count)
                    {
                        Global.ActiveIOController.Logic.Add(new LogicLine() { UniqueIndex = uniqueid });

                        LogicSequence lseq = new LogicSequence(uniqueid);

                        Logic.Add(lseq);

                        this.SelectedLogicSeq = Logic.IndexOf(lseq);


                    }
                    else
                    {
                        Global.ActiveIOController.Logic.Insert(ss.Index + 1,
                            new LogicLine() { UniqueIndex = uniqueid });

                        LogicSequence lseq = new LogicSequence(uniqueid);

                        Logic.Insert(ss.Index + 1, lseq);

                        this.SelectedLogicSeq = Logic.IndexOf(lseq);

                    }

                }
            }

            OnPropertyChanged("NumberOfTotalLogicLines");
            this.StatusText = "Add Complete";


            // Renumbers lines after every structural change so the displayed numbers follow the
            // new order.
            LogicLine.UpdateLineNumbers();
        }

        public void DeleteLogicSeq()
        {
            // Both removals use the current selection before it is changed, keeping the model and
            // Logic aligned.
            int origselseq =this.SelectedLogicSeq;

            Global.ActiveIOController.Logic.RemoveAt(SelectedLogicSeq);

            Logic.RemoveAt(SelectedLogicSeq);

            // Keeps the same index if it still exists, otherwise goes to 0. For example, deleting
            // index 2 of 3 leaves 2 lines, so the selection becomes 0.
            if (origselseq < this.Logic.Count)
            {
                this.SelectedLogicSeq = origselseq;
            }
            else
            {
                this.SelectedLogicSeq = 0;
            }

            // Once no lines remain, the hardware module may be changed again.
            if (Logic.Count == 0)
            {
                this.ChangeModuleAllowed = true;
                AllowChangeAddress = true;
                AllowChangeBaud = true;
            }

            OnPropertyChanged("NumberOfTotalLogicLines");
            this.StatusText = "Delete Complete";

            LogicLine.UpdateLineNumbers();
        }


        private bool CanDelete()
        {
            if ((this.SelectedLogicSeq >= 0) && (this.SelectedLogicSeq < Logic.Count)) { return true; }
            else { return false; }
        }


        private bool CanCopy()
        {
            // Needs a valid selection and room for one more line.
            if ((this.SelectedLogicSeq >= 0) && (this.SelectedLogicSeq < Logic.Count)
              &&  (this.NumberOfTotalLogicLines < this.MaxLines))
            {
                return true;
            }
            else { return false; }
        }

        private void CopyLogicSeq()
        {
            int copyofthisone = this.SelectedLogicSeq;
            int uniqueid = Global.UniqueID;

            // Builds the copy from the selected line and the active configuration, under a new
            // unique id.
            LogicLine line = new LogicLine(Global.ActiveIOController.Logic[copyofthisone], Global.ActiveIOController.Configuration)
            {UniqueIndex = uniqueid};
            // The copy is inserted at the selected index, so it sits before the original, which
            // shifts down by one. With selection 1, the copy lands at 1, the original moves to 2,
            // and selection stays on the copy at 1.
            Global.ActiveIOController.Logic.Insert(copyofthisone, line);

            LogicSequence lseq = new LogicSequence(uniqueid);

            Logic.Insert(copyofthisone, lseq);

            this.SelectedLogicSeq = Logic.IndexOf(lseq);

            OnPropertyChanged("NumberOfTotalLogicLines");
            this.StatusText = "Copy Complete";

            LogicLine.UpdateLineNumbers();
        }


        private bool CanMoveUp()
        {
            if ((this.SelectedLogicSeq > 0) && (this.SelectedLogicSeq < Logic.Count)) { return true; }
            else { return false; }
        }
        private void MoveUpLogicSeq()
        {
            int orig = this.SelectedLogicSeq;

            // Both collections are moved identically, so positions stay aligned. CanMoveUp
            // guarantees orig - 1 is at least 0.
            Global.ActiveIOController.Logic.Move(orig, (orig - 1));

            Logic.Move(orig, (orig - 1));

            this.StatusText = "Move Up Complete";

            LogicLine.UpdateLineNumbers();
        }

        private bool CanMoveDown()
        {
            // Excludes the last index, e.g. with 3 lines only selections 0 and 1 can move down.
            if ((this.SelectedLogicSeq >= 0) && (this.SelectedLogicSeq < (Logic.Count - 1))) { return true; }
            else { return false; }
        }

        private void MoveDownLogicSeq()
        {
            int orig = this.SelectedLogicSeq;

            Global.ActiveIOController.Logic.Move(orig, (orig + 1));

            Logic.Move(orig, (orig + 1));

            this.StatusText = "Move Down Complete";

            LogicLine.UpdateLineNumbers();
        }

        private bool CanSaveXML()
        {
            // Saving is enabled only while the controller reports itself as valid.
            if (!Global.ActiveIOController.ValidController) { return false; }
            else { return true; }
        }
        
        #endregion

        #endregion
        #region Open/Saving Methods 

        public void OpenXML()
        {
            bool userAborted = false;
            //ask to discard user changes

            ecu myxml = null;
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog() { Filter = "XML files (*.xml)|*.xml" };

            // Confirmation comes before the file dialog, so refusing to discard never shows the
            // dialog.
            if (!AskToDiscardUserChanges())
            {
                userAborted = true;
            }

            if (!userAborted)
            {
                // A cancelled dialog gives a null path, which the reader turns into null.
                myxml = MPTXMLReader.ReadOutputFile(dialog.ShowDialog() == true ? dialog.FileName : null);
                // A null result, from a cancelled dialog or an unreadable file, ends the open with
                // "Open Aborted" and leaves the current state untouched.
                if (myxml == null)
                {
                    userAborted = true;
                }
            }

            if (!userAborted)
            {
                myxml.fileName = dialog.FileName;
                // One specific hardware ID read from the file is replaced with another before
                // loading.
                if (myxml.hwid == "031A") { myxml.hwid = "031D"; }
                Global.ActiveIOController.OutputXML = myxml;
                // Loading rebuilds the model's lines from the XML. Logic is then rebuilt from
                // those lines' UniqueIndex values so both lists match in order and count.
                Global.ActiveIOController.LoadFromOutputXML();

                Logic.Clear();
                foreach (LogicLine line in Global.ActiveIOController.Logic)
                {
                    Logic.Add(new LogicSequence(line.UniqueIndex));
                }
                if (Logic.Count > 0) { this.SelectedLogicSeq = 0; }
                OnPropertyChanged("NumberOfTotalLogicLines");

                OnPropertyChanged("HWIDAsString");
                OnPropertyChanged("SWIDAsString");
                OnPropertyChanged("EEPromStartAddressAsString");
                OnPropertyChanged("HardwareSelectedIndex");
                OnPropertyChanged("AvailableSourceAddresses");
                OnPropertyChanged("SourceAddressSelectedIndex");
                    OnPropertyChanged("AvailableBaudRates");
                OnPropertyChanged("BaudRateSelectedIndex");
                OnPropertyChanged("MaxLines");

                // The snapshot is taken after loading, so a freshly opened file compares as
                // unchanged.
                Global.LastSavedIOController = new IOController(Global.ActiveIOController);

                this.ChangeModuleAllowed = false;
                AllowChangeAddress = true;
                AllowChangeBaud = true;


                this.StatusText = "Open Complete";

                // Uses the last path segment, splitting on either separator, e.g. "C:\dir\cfg.xml"
                // gives "cfg.xml".
                this.WindowTitle = myxml.fileName.Split(new char[] { '\\', '/' }).Last();

                LogicLine.UpdateLineNumbers();
            }
            else
            {
                this.StatusText = "Open Aborted";
            }
        }

        public void SaveXML()
        {
            // The output XML is refreshed from the current logic before the dialog, so it reflects
            // what is on screen.
            Global.ActiveIOController.UpdateOutputXML();
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog() { Filter = "XML files (*.xml)|*.xml" };
            // A cancelled dialog passes a null path. Only a true result from the writer updates
            // the file name, the snapshot and the title.
            string path = dialog.ShowDialog() == true ? dialog.FileName : null;
            if (MPTXMLWriter.WriteFile(Global.ActiveIOController.OutputXML, path))
            {
                Global.ActiveIOController.OutputXML.fileName = path;
                // Taking a new snapshot here makes the just-saved state count as unchanged for
                // later discard prompts.
                Global.LastSavedIOController = new IOController(Global.ActiveIOController);
                this.StatusText = "Save Complete";
                this.WindowTitle = Global.ActiveIOController.OutputXML.fileName.Split(new char[] { '\\', '/' }).Last();
            }
            else
            {
                this.StatusText = "Save Aborted";
            }
        }

        protected void OnPropertyChanged([CallerMemberName]string name = null)
        {
            // No event is raised when there are no subscribers. Callers in this class pass the
            // property name explicitly, so CallerMemberName only matters when it is omitted.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public bool OnClosing()
        {
            // Returning true lets the window close; false makes MainWindow cancel the close.
            return AskToDiscardUserChanges();
        }

        private bool AskToDiscardUserChanges()
        {
            return AskToDiscardUserChanges(Global.ActiveIOController, Global.LastSavedIOController);
        }

        private bool AskToDiscardUserChanges(IOController A, IOController B)
        {
            // No prompt is shown when the active controller equals the snapshot by
            // IOController.Equals, or when Logic is empty. Otherwise only an explicit Yes allows
            // discarding.
            if (A.Equals(B) || Logic.Count == 0)
            {
                return true;
            }
            else if (MessageBox.Show("Do you want to discard your changes?", "Discard Changes?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion Open/Saving Methods 

        public void OnLoaded()
        {
            // Runs after the window loads, making the initial controller state the baseline, so an
            // untouched editor counts as unchanged.
            Global.LastSavedIOController = new IOController(Global.ActiveIOController);
        }
    }
}
