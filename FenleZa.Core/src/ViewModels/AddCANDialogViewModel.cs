/*
 * Edits one CAN message to be transmitted, in a dialog that takes the starting message and closes
 * with a CANDialogResult. Prepare copies the message's ID, payload bytes, comment, count, period
 * and function-key choice into editable hex strings and flags. ConfirmAsync parses those strings
 * back into a new TransmittingCANMessage. The data-byte collection always holds eight strings.
 * SelectedLength decides how many of them are shown and how many are read back. Any parse failure,
 * like cancelling, closes the dialog with isValid false.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using FenleZa.Core.Models;
using Microsoft.Extensions.Logging;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;

namespace FenleZa.Core.ViewModels
{
    public class AddCANDialogViewModel : BaseViewModel<TransmittingCANMessage, CANDialogResult>
    {
        /// <summary>
        /// Count of the starting message, kept unedited so the returned message carries it on.
        /// </summary>
        private int savedCount;

        /// <summary>
        /// The payload must hold at most eight bytes, the size of DataBytes. An empty payload gives
        /// a length of zero, which hides every byte field.
        /// </summary>
        public override void Prepare(TransmittingCANMessage startingCANMessage)
        {
            ReturnID = startingCANMessage.CANID.ToString("X8");
            int i = 0;
            foreach (var dataByte in startingCANMessage.Payload)
            {
                DataBytes[i] = dataByte.ToString("X2");
                i++;
            }
            SelectedLength = i;
            Comment = startingCANMessage.Comment;
            savedCount = startingCANMessage.Count;
            if (startingCANMessage.Period != null)
            {
                IsPeriodic = true;
                Period = startingCANMessage.Period;
            }
            // Only function keys not yet mapped are offered. The message's own mapped key must
            // still be in this filtered list, or First throws. When no key is mapped, the list
            // needs at least one entry for the index to succeed.
            FKeyMap = new ObservableCollection<FKeyPair>(startingCANMessage.FKeyMap.Where(t => t.IsMapped == false).ToList());
            if(startingCANMessage.MappedFKey != null)
            {
                SelectedFKeyPair = FKeyMap.First(t => t.FKey == startingCANMessage.MappedFKey);
            }
            else
            {
                SelectedFKeyPair = FKeyMap[0];
            }
            // Also runs the base view model's parameterless prepare step.
            base.Prepare();
        }
        private ObservableCollection<string> _dataBytes = new ObservableCollection<String> { "00", "00", "00", "00", "00", "00", "00", "00" };
        private ObservableCollection<FKeyPair> _fKeyMap = new ObservableCollection<FKeyPair>();
        private ObservableCollection<bool> _dataVisibilityMatrix = new ObservableCollection<bool>() { true, true, true, true, true, true, true, true };

        public AddCANDialogViewModel(ILoggerFactory logProvider, IMvxNavigationService navigationService) : base(logProvider, navigationService)
        {
            // Length[7] is 8, so a new dialog starts with all eight byte fields visible.
            this.SelectedLength = Length[7];
            ConfirmCommand = new MvxAsyncCommand(ConfirmAsync);
            CancelCommand = new MvxAsyncCommand(CancelAsync);
        }

        public IMvxAsyncCommand ConfirmCommand { get; private set; }
        public IMvxAsyncCommand CancelCommand { get; private set; }

        public string ReturnID { get; set; }
        public ObservableCollection<string> DataBytes
        {
            get { return _dataBytes; }
            set { _dataBytes = value; }
        }

        public string Comment { get; set; }

        public ObservableCollection<int> Length
        {
            // Each read builds a new list of the allowed lengths, one to eight.
            get { return new ObservableCollection<int> { 1, 2, 3, 4, 5, 6, 7, 8 }; }
        }
        private int _selectedLength;
        public int SelectedLength
        {
            get { return _selectedLength; }
            set
            {
                // Sets one visibility flag per byte field. For example, a value of 3 shows fields
                // 0–2 and hides 3–7. Setting the flags through the indexer raises the collection's
                // change notices, so no property notice is raised here.
                for (int i = 0; i < 8; i++)
                {
                    if (i < value)
                    {
                        DataVisibilityMatrix[i] = true;
                    }
                    else
                    {
                        DataVisibilityMatrix[i] = false;
                    }
                }
                _selectedLength = value;
            }
        }

        public ObservableCollection<FKeyPair> FKeyMap
        {
            get
            { return _fKeyMap; }
            set
            {
                SetProperty(ref _fKeyMap, value);
            }
        }

        private FKeyPair _selectedFKeyPair;
        public FKeyPair SelectedFKeyPair
        {
            get { return _selectedFKeyPair; }
            set { SetProperty(ref _selectedFKeyPair, value); }
        }

        public ObservableCollection<bool> DataVisibilityMatrix
        {
            get { return _dataVisibilityMatrix; }
            set { _dataVisibilityMatrix = value; }
        }

        private bool _isPeriodic;
        public bool IsPeriodic
        {
            get { return _isPeriodic; }
            set
            {
                _isPeriodic = value;
                // IsPeriodicChecked only mirrors IsPeriodic, so the notice goes out under that
                // name.
                RaisePropertyChanged(() => IsPeriodicChecked);
            }
        }

        private uint? _period;
        public uint? Period
        {
            get { return _period; }
            set
            {
                _period = value;
                RaisePropertyChanged(() => Period);
            }
        }


        public async Task ConfirmAsync()
        {
            try
            {
                ObservableCollection<byte> payload = new ObservableCollection <byte>();

                // Reads only the visible fields. For example, with a length of 2 and fields "1A"
                // and "FF", the payload becomes {0x1A, 0xFF}. A value such as "100" overflows a
                // byte and throws, which the catch below turns into an invalid result.
                for (int i = 0; i < SelectedLength; i++)
                {
                    payload.Add(byte.Parse(DataBytes[i], NumberStyles.HexNumber));
                }
                // The ID string is parsed as hex, so "18FF0001" becomes 0x18FF0001. A null
                // selected key also throws inside this try, which yields the same invalid result.
                var msg = (new TransmittingCANMessage
                {
                    CanData = "",
                    CANID = uint.Parse(ReturnID, NumberStyles.HexNumber),
                    Payload = payload,
                    isExtendedMsg = true,
                    Comment = Comment,
                    Count = savedCount,
                    MappedFKey = SelectedFKeyPair.FKey
                });
                // The period is copied only while periodic sending is checked. Otherwise the
                // returned message keeps its default period.
                if (IsPeriodic == true)
                {
                    msg.Period = Period;
                }
                await _navigationService.Close(this, new CANDialogResult { TransmittingCANMessage = msg, isValid = true });
            }
            catch (Exception)
            {
                await _navigationService.Close(this, new CANDialogResult { isValid = false });
            }
        }
        public async Task CancelAsync()
        {
            // Closes with no message at all, so callers must check isValid before reading
            // TransmittingCANMessage.
            await _navigationService.Close(this, new CANDialogResult { isValid = false });
        }
        public bool IsPeriodicChecked
        {
            get { return IsPeriodic; }
        }
    }
}
