using System;
using System.Collections.Generic;
using static SOLMEDEX.APILayers.KvaserBasics;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SOLMEDEX.CustomEventArg;
using static SOLMEDEX.APILayers.AdapterError;
using SOLMEDEX.APILayers;
using SOLMEDEX.Interfaces;
using Kvaser.CanLib;

namespace SOLMEDEX.Adapters
{
    /// <summary>
    /// Wraps one Kvaser CANlib channel as an ICANAdapter. A handle below zero means the channel is
    /// not open.
    /// </summary>
    public class Kvaser : ICANAdapter
    {
        #region STU_COMMUNICATION_CHANNEL_ELEMENTS
        J1939Helper.BaudRate _baudRate;

        bool _onbus;

        int TXHandle;

        #endregion

        #region STU_COMMUNICATION_CHANNEL_METHODS
        public event EventHandler<RXEventArgs> MessageRecieved;
        public event EventHandler<ProgToolErrorArgs> ErrorFound;
        #endregion

        #region STU_COMMUNICATION_CHANNEL_PROPERTIES
        public J1939Logger Logger { get; set; }

        public int ChannelNum { get; set; }

        public J1939Helper.BaudRate BaudRate
        {
            get { return _baudRate; }
            set
            {
                // Setting the same rate again does nothing, so the channel is not reopened
                // needlessly.
                if (_baudRate != value)
                {
                    if (OnBus == true)
                    {
                        // While on bus, the channel is closed and reopened so the new rate reaches
                        // the device through Open, which reads BaudRate.
                        Close(ref TXHandle);
                        _baudRate = value;
                        TXHandle = Open();
                        return;
                    }
                    else
                    {
                        _baudRate = value;
                        return;
                    }
                }
            }
        }
        public int SerialNumber { get; set; }
        public KvaserHWType HWType { get; set; }
        /// <summary>
        /// Setting true opens a transmit handle and starts the receive worker; setting false
        /// cancels the worker and closes the transmit handle. Repeated sets with the current state
        /// return without doing anything.
        /// </summary>
        public bool OnBus
        {
            get { return _onbus; }
            set
            {
                bool devOpened;
                if (value == true)
                {
                    if (_onbus == false)
                    {
                        TXHandle = Open();
                        devOpened = TXHandle >= 0;
                        if (devOpened)
                        {
                            // The worker opens its own handle for reading, so when on bus two
                            // handles are open on the same channel. A worker still stopping from
                            // an OnBus = false starts again when it ends (ReceiverStopped).
                            lock (Receiver) { if (!Receiver.IsBusy) { Receiver.RunWorkerAsync(); } }
                            return;

                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    { return; }
                }
                else if (_onbus == true)
                {
                    // CancelAsync only requests a stop. The loop sees it within one 50 ms read
                    // timeout and then closes its own handle. Under the lock, a worker that has
                    // ended sees both steps done or neither (ReceiverStopped).
                    lock (Receiver)
                    {
                        Receiver.CancelAsync();
                        Close(ref TXHandle);
                    }
                    return;
                }
                else
                { return; }

            }
        }
        #endregion

        #region STU_COMMMUNICATION_CHANNEL_CONSTRUCTORS
        /// <summary>
        /// Constructor for the Kvaser Adapter
        /// </summary>
        public Kvaser()
        {
            // TXHandle must be negative before BaudRate is set below, because OnBus is still false
            // and no channel is opened yet.
            TXHandle = -1;
            _onbus = false;
            BaudRate = J1939Helper.BaudRate.BAUD_250k;
            Receiver = new BackgroundWorker();
            Receiver.DoWork += ReceiverLoop;
            Receiver.RunWorkerCompleted += ReceiverStopped;
            Receiver.WorkerSupportsCancellation = true;
            Logger = new J1939Logger();
        }
        #endregion

        #region STU_COMMMUNICATION_CHANNEL_OTHERS


        #region STU_COMMUNICATION_CHANNEL_OTHERS_OFFLINE
        //PUBLIC
        public void Send( J1939Msg TXMsg)
        {
            // The frame is logged before it is written, so the log holds frames whose send failed
            // as well.
            if (Logger.Logging == true) { Logger.AddLog(TXMsg, "Tx"); }
            int id = (int)TXMsg.CANID;
            byte[] data = TXMsg.Payload.ToArray();
            // A failed write raises SEND_FAILURE and does not throw, so the caller gets no return
            // value to check.
            if (Canlib.canWrite(TXHandle, id, data, data.Length, ConvertSTDMessageTypeToKvaserMessageType(TXMsg.isExtendedMsg)) != Canlib.canStatus.canOK)
                { HandleErrorFound(Error.SEND_FAILURE); }
            else { return; }
        }
        #endregion
        #region STU_COMMUNIACTION_CHANNEL_OTHERS_ONLINE
        /// <summary>
        /// Opens the channel, sets the bit rate, issues an ioctl and goes bus on, in that order. It
        /// returns the handle, or -1 after raising INITIALIZATION at the first failing step. A
        /// handle opened before a failing step is closed again.
        /// </summary>
        private int Open()
        {
            int Handle = -1;
            int flags, tempOut;
            // This flag also accepts virtual channels, so opening does not depend on a physical
            // adapter.
            flags = Canlib.canOPEN_ACCEPT_VIRTUAL;

            Handle = Canlib.canOpenChannel(ChannelNum, flags);
            if (Handle < 0)
            {
                HandleErrorFound(Error.INITIALIZATION);
                return -1;
            }
            if (Canlib.canSetBusParams(Handle, GetKvaserBaudFromSTDBaud(BaudRate), 0, 0, 0, 0) != Canlib.canStatus.canOK)
            {
                HandleErrorFound(Error.INITIALIZATION);
                Canlib.canClose(Handle);
                return -1;
            }
            if (Canlib.canIoCtl(Handle, 32, out tempOut) != Canlib.canStatus.canOK)
            {
                HandleErrorFound(Error.INITIALIZATION);
                Canlib.canClose(Handle);
                return -1;
            }
            if (Canlib.canBusOn(Handle) != Canlib.canStatus.canOK)
            {
                HandleErrorFound(Error.INITIALIZATION);
                Canlib.canClose(Handle);
                return -1;
            }
            // This is the only place _onbus becomes true, so the OnBus setter depends on Open
            // succeeding.
            _onbus = true;
            return Handle;
        }
       
        /// <summary>
        /// Goes bus off and then closes. canERR_HARDWARE counts as success, so an unplugged adapter
        /// still ends in the closed state. Any other failure returns early and leaves both Handle
        /// and _onbus unchanged. Closing the worker's own handle leaves _onbus as the transmit
        /// handle has it.
        /// </summary>
        private void Close(ref int Handle)
        {
            Canlib.canStatus stat = Canlib.canStatus.canOK;
            if ((stat = Canlib.canBusOff(Handle)) != Canlib.canStatus.canOK && stat != Canlib.canStatus.canERR_HARDWARE)
            { this.HandleErrorFound(Error.DEINITIALIZATION); return; }
            if ((stat = Canlib.canClose(Handle)) != Canlib.canStatus.canOK && stat != Canlib.canStatus.canERR_HARDWARE)
            { this.HandleErrorFound(Error.DEINITIALIZATION); return; }
            Handle = -1;
            _onbus = TXHandle >= 0;
        }
        /// <summary>
        /// Called when message is received from the KVaser AIR-2-CAN Bridge.  Convert to LORRIRIA specific message object type 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMessageRecieved(object sender, RXEventArgs e)
        {
            EventHandler<RXEventArgs> handler = MessageRecieved;
            if (Logger.Logging == true) { Logger.AddLog(e.Msg, "Rx"); }

            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Runs on the worker thread. It exits when its own Open fails or when cancellation is
        /// requested (OnBus set false); a baud change, which closes and reopens only the transmit
        /// handle, leaves it reading. MessageRecieved is raised on this thread.
        /// </summary>
        private void ReceiverLoop(object sender, DoWorkEventArgs e)
        {
            J1939Msg receivedMsg;
            Canlib.canStatus stat;
            int localHandle = -1;
            int readId;
            // The buffer holds eight bytes, the maximum for a classic CAN frame, and is reused for
            // every read.
            byte[] msgData = new byte[8];
            int dlc, flag;
            long rxts;
            localHandle = Open();

            while (localHandle >= 0 && Receiver.CancellationPending == false)
            {
                // Waits at most 50 ms, which bounds how long a stop request takes to be noticed.
                stat = Canlib.canReadWait(localHandle, out readId, msgData, out dlc, out flag, out rxts, 50);
                switch (stat)
                {
                    case Canlib.canStatus.canOK:
                        {
                            // Error frames are dropped and not passed up as messages.
                            if ((flag & Canlib.canMSG_ERROR_FRAME) != Canlib.canMSG_ERROR_FRAME)
                            {
                                receivedMsg = new J1939Msg();
                                // The extended flag is not copied from the received frame, so
                                // received messages leave isExtendedMsg unset.
                                receivedMsg.CANID = (uint)readId;

                                for (int i = 0; i < dlc; i++) { receivedMsg.Payload.Add(msgData[i]); }
                                receivedMsg.Timestamp = DateTime.Now;
                                OnMessageRecieved(this, new RXEventArgs() { Msg = receivedMsg });
                            }

                            break;
                        }
                    case Canlib.canStatus.canERR_NOMSG: { break; }
                    // Hardware errors and empty reads are ignored so that a missing adapter does
                    // not flood the tool with RX_ERROR reports.
                    case Canlib.canStatus.canERR_HARDWARE: { break; }
                    default:
                        {
                            HandleErrorFound(Error.RX_ERROR);
                            break;
                        }

                }
            }
            Close(ref localHandle);
            e.Cancel = Receiver.CancellationPending;
        }

        /// <summary>
        /// A worker that stopped on cancellation while the adapter went back on bus starts again.
        /// </summary>
        private void ReceiverStopped(object sender, RunWorkerCompletedEventArgs e)
        {
            lock (Receiver) { if (e.Cancelled && OnBus && !Receiver.IsBusy) { Receiver.RunWorkerAsync(); } }
        }
        #endregion
        #region STU_COMMUNICATION_CHANNEL_OTHERS_UTILITY



        public string getDeviceType()
        {
            return Enum.GetName(typeof(KvaserHWType), HWType);
        }

        #endregion
        #region STU_JCETTA_ADAPTER_ERROR_HANDLER
        /// <summary>
        /// Handles errors that occur within the adapter
        /// </summary>
        /// <param name="error"></param>
        private void HandleErrorFound(Error error)
        {
            AdapterErrorEventArgs Args = new AdapterErrorEventArgs();
            Args.Error = error;
            Args.Source = this;
            Args.TimeStamp = DateTime.Now;
            OnErrorFound(this, Args);
        }

        /// <summary>
        /// The on event error found. Maps to the program tool.
        /// 
        /// </summary>
        /// <param name="sender">The sender of the adapter error</param>
        /// <param name="e">The error with all the needed information contained in the event args.</param>
        public void OnErrorFound(object sender, AdapterErrorEventArgs e)
        {
            EventHandler<ProgToolErrorArgs> handler = ErrorFound;
            if (handler != null)
            {
                // The handler receives AdapterErrorEventArgs typed as ProgToolErrorArgs, so its
                // Error reads as the mapped ProgramingError.
                handler(this, e);
            }
        }
        #endregion

        #region STU_COMMUNICATION_CHANNEL_OTHERS_UTILITY_LOGGING
        public void StartLogging()
        {
            Logger.Logging = true;
        }

        public List<J1939Log> EndLogging()
        {
            if (Logger.Logging == true) { Logger.Logging = false; }

            return Logger.GetMessageLog();
        }
        #endregion
        #endregion


        #region STU_COMMUNICATION_CHANNEL_WORKERS
        private readonly BackgroundWorker Receiver;
        #endregion
    }


}
