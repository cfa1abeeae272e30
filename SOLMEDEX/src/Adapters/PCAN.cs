using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SOLMEDEX.CustomEventArg;
using SOLMEDEX.APILayers;
using SOLMEDEX.Interfaces;
using Peak.Can.Basic;
using static Peak.Can.Basic.PCANBasic;

namespace SOLMEDEX.Adapters
{
    /// <summary>
    /// Wraps one PCAN-Basic channel, identified by the channel handle that the manager passes in.
    /// </summary>
    public class PCAN : ICANAdapter
    {
        private const UInt16 NO_PNP_INTERRUPT = 0x03;
        private const Int32 NO_PNP_IO_PORT_1 = 0x100;

        #region STU_COMMUNICATION_CHANNEL_WORKERS
        private readonly BackgroundWorker Receiver;
        /// <summary>
        /// Delegate to be run async inside the receive loop
        /// </summary>
        private delegate void ReadDelegateHandler();
        #endregion

        #region STU_COMMUNICATION_CHANNEL_ELEMENTS
        /// <summary>
        /// Logging ojbect that can log every send and receive from the adapter
        /// </summary>
        public J1939Logger Logger { get; set; }

        /// <summary>
        /// Event called whenever message is recieved by the adapter.
        /// </summary>
        public event EventHandler<RXEventArgs> MessageRecieved;
        /// <summary>
        /// Event to be called whenever an error is encountered in the com channel.
        /// </summary>
        public event EventHandler<ProgToolErrorArgs> ErrorFound;
        /// <summary>
        /// The serial number of the adatper. Needs to be set to the same number as the bus master in order for the comm channel to work properly.
        /// 
        /// </summary>
        public int SerialNumber { get; set; }
        /// <summary>
        /// The baudrate of the communication channel.  When setting the baud in the communication class will set the baud on the device when on bus = true.
        /// PassThru devices can vary what baudrates they can be set to be valid options are 250kbs, 500kbs or 1000kbs in order to talk with LORRIRIA ECUs
        /// </summary>
        private J1939Helper.BaudRate _baudRate;

        public J1939Helper.BaudRate BaudRate
        {
            get { return _baudRate; }
            set
            {
                // A changed rate is applied only while on bus, by going off bus (uninitializing the
                // channel and stopping the receive worker) and on bus again at the new rate.
                if (_baudRate != value)
                {
                    if (OnBus == true)
                    {
                        OnBus = false;
                        _baudRate = value;
                        OnBus = true;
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
        /// <summary>
        /// Open and close the Receiver. When the OnBus is set, if it is not currently on the bus, the port will be opened, if it was already open
        /// will return and do nothing
        /// 
        /// </summary>
        private bool _onbus;

        public ushort Handle { get; set; }

        public bool OnBus
        {
            get { return _onbus; }
            set
            {
                if (value == true)
                {
                    if (_onbus == false)
                    {
                        Open();
                        // The worker starts only if Open succeeded. The IsBusy check keeps
                        // RunWorkerAsync from throwing when a stop is still pending; that worker
                        // starts again when it ends (ReceiverStopped).
                        lock (Receiver) { if (OnBus && !Receiver.IsBusy) { Receiver.RunWorkerAsync(); } }
                        return;
                    }
                    else
                        return;
                }
                else if (_onbus == true)
                {
                    // The channel is uninitialized here. The loop, stopped by the cancellation,
                    // leaves it alone. Under the lock, a worker that has ended sees both steps
                    // done or neither (ReceiverStopped).
                    lock (Receiver)
                    {
                        Receiver.CancelAsync();
                        Close();
                    }
                    return;
                }
                else
                    return;
            }
        }
        #endregion

        #region STU_COMMMUNICATION_CHANNEL_CONSTRUCTORS
        /// <summary>
        /// The Constructor of the class, takes in the channel handle and initializes the private variables.
        /// </summary>
        /// <param name="hndl"></param>
        public PCAN(ushort hndl)
        {
            Handle = hndl;
            _onbus = false;
            // The constructor only stores the rate. OnBus is false, so no channel is initialized.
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
        public void Send(J1939Msg TXMsg)
        {
            if (Logger.Logging == true)
                Logger.AddLog(TXMsg,"Tx");
            TPCANMsg MSGToSend;
            MSGToSend = new TPCANMsg();
            // The data array is always eight bytes; LEN tells the driver how many of them are
            // valid.
            MSGToSend.DATA = new byte[8];

            MSGToSend.ID = TXMsg.CANID;
            // A payload longer than eight bytes makes the copy loop below throw when it writes
            // past the array.
            MSGToSend.LEN = (byte)TXMsg.Payload.Count;
            MSGToSend.MSGTYPE = TXMsg.isExtendedMsg ? TPCANMessageType.PCAN_MESSAGE_EXTENDED : TPCANMessageType.PCAN_MESSAGE_STANDARD;
            
            for (int i = 0; i < MSGToSend.LEN; i++)
            {
                MSGToSend.DATA[i] = TXMsg.Payload[i];
            }
            if (Write(Handle, ref MSGToSend) != TPCANStatus.PCAN_ERROR_OK) { this.HandleErrorFound(AdapterError.Error.SEND_FAILURE); }
        }
        #endregion
        #region STU_COMMUNIACTION_CHANNEL_OTHERS_ONLINE


        private void ReceiverLoop(object sender, DoWorkEventArgs e)
        {
            // Handle is unsigned, so the Handle >= 0 test always passes.
            while ((OnBus == true) && (Handle >= 0) && (Receiver.CancellationPending == false))
            {
                TPCANStatus stat;
                TPCANMsg msg;
                TPCANTimestamp timeStamp;
                // The read does not block. When no frame is queued the loop continues immediately,
                // so it spins at full speed while idle.
                stat = PCANBasic.Read(Handle, out msg, out timeStamp);
                if (stat == TPCANStatus.PCAN_ERROR_OK)
                {
                    J1939Msg receivedMsg = new J1939Msg();
                    receivedMsg.CANID = msg.ID;
                    // The copy is capped at eight bytes so a bad length can never read past DATA.
                    for (int i = 0; i < ((msg.LEN <= 8) ? msg.LEN : 8); i++)
                    {
                        receivedMsg.Payload.Add(msg.DATA[i]);
                    }
                    if (msg.MSGTYPE == TPCANMessageType.PCAN_MESSAGE_EXTENDED) { receivedMsg.isExtendedMsg = true; }
                    else { receivedMsg.isStandardMsg = true; }
                    receivedMsg.Timestamp = DateTime.Now;
                    OnMessageRecieved(this, new RXEventArgs() { Msg = receivedMsg });

                }
                else { continue; }
            }
            // A stop request comes from a setter, which uninitializes the channel itself.
            e.Cancel = Receiver.CancellationPending;
            if (e.Cancel == false) { Close(); }
        }

        /// <summary>
        /// A worker that stopped on cancellation while the channel was opened again starts again.
        /// </summary>
        private void ReceiverStopped(object sender, RunWorkerCompletedEventArgs e)
        {
            lock (Receiver) { if (e.Cancelled && OnBus && !Receiver.IsBusy) { Receiver.RunWorkerAsync(); } }
        }

        private void Open()
        {
            // The ISA type, I/O port and interrupt arguments only matter for non plug-and-play
            // hardware.
            TPCANStatus result = PCANBasic.Initialize(Handle, GetPcanBaudFromSTDBaud(BaudRate), TPCANType.PCAN_TYPE_ISA, NO_PNP_IO_PORT_1, NO_PNP_INTERRUPT);
            UInt32 deviceNum = 8;
            // The device number read here is never used.
            GetValue(Handle, TPCANParameter.PCAN_DEVICE_ID, out deviceNum, 8);
            // PCAN_ERROR_CAUTION is treated as success, so the channel counts as on bus.
            if (result == TPCANStatus.PCAN_ERROR_OK) { _onbus = true; }
            else if (result == TPCANStatus.PCAN_ERROR_CAUTION) { _onbus = true; }
            else this.HandleErrorFound(AdapterError.Error.INITIALIZATION);

        }

        private void Close()
        {
            TPCANStatus result = PCANBasic.Uninitialize(Handle);
            // If Uninitialize fails, _onbus stays true.
            if (result == TPCANStatus.PCAN_ERROR_OK) { _onbus = false; }
        }

        private static TPCANBaudrate GetPcanBaudFromSTDBaud(J1939Helper.BaudRate baud)
        {
            switch (baud)
            {
                case J1939Helper.BaudRate.BAUD_125K: return TPCANBaudrate.PCAN_BAUD_125K;
                case J1939Helper.BaudRate.BAUD_500k: return TPCANBaudrate.PCAN_BAUD_500K;
                case J1939Helper.BaudRate.BAUD_1M: return TPCANBaudrate.PCAN_BAUD_1M;
                default: return TPCANBaudrate.PCAN_BAUD_250K;
            }
        }
        #endregion
        #region STU_JCETTA_ADAPTER_ERROR_HANDLER
        /// <summary>
        /// Handles errors that occur within the adapter
        /// </summary>
        /// <param name="error"></param>
        private void HandleErrorFound(AdapterError.Error error)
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
                handler(this, e);
            }
        }
        #endregion
        #region STU_COMMUNICATION_CHANNEL_OTHERS_UTILITY_LOGGING
        /// <summary>
        /// Called when message is received from the adapter class.
        /// Passes the message up to the communication channel.
        /// 
        /// </summary>
        /// <param name="sender">The sender should be the adapter object. Translates the adapter data into a message and passes it up to the comm channel by invoking the event</param>
        /// <param name="e">The message to be passed up to the comm channel</param>
        private void OnMessageRecieved(object sender, RXEventArgs e)
        {
            if (Logger.Logging == true)
                Logger.AddLog(e.Msg, "Rx");
            EventHandler<RXEventArgs> handler = MessageRecieved;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        public void StartLogging()
        {
            if (Logger.Logging == false)
                Logger.Logging = true;
        }

        public List<J1939Log> EndLogging()
        {
            if (Logger.Logging == true)
                Logger.Logging = false;
            return Logger.GetMessageLog();
        }
        #endregion
        #endregion
    }
}
