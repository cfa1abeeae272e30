/*
 * Wraps one SIECA132 device as an ICANAdapter. Setting OnBus true opens and configures a handle
 * and starts a BackgroundWorker that polls for frames, while setting it false cancels the worker
 * and closes the handle. Received frames become J1939Msg objects raised through MessageRecieved,
 * and driver failures become CanFoxErrorEventArgs raised through ErrorFound. The Receiver instance
 * also serves as the lock that orders starting, stopping and restarting the worker.
 */
using System.Collections.Generic;
using System.ComponentModel;
using SOLMEDEX.CustomEventArg;
using SOLMEDEX.Interfaces;
using System.Linq;
using SOLMEDEX.APILayers;
using System;

namespace SOLMEDEX.Adapters
{
    /// <summary>
    /// Drives the adapter through the SIECA132 driver. Going on bus opens the device and starts a
    /// polling worker. Going off bus cancels the worker and closes the handle.
    /// </summary>
    public class CANFox : ICANAdapter
    {
        /// <summary>
        /// Set true only inside Open after every configuration step succeeds, and false only inside
        /// Close after a successful close.
        /// </summary>
        private bool _onbus;
        public ushort Handle { get; set; }
        public int SerialNumber { get; set; }
        public J1939Logger Logger { get; set; }
        private J1939Helper.BaudRate _baudRate;
        public J1939Helper.BaudRate BaudRate
        {
            get
            {
                return _baudRate;
            }
            set
            {
                // Setting the same rate does nothing. On bus, the device is closed and reopened so
                // Open applies the new rate. If that close fails, _onbus stays true, and the
                // following OnBus = true then does not reopen.
                if (_baudRate != value)
                {
                    if (OnBus)
                    {
                        OnBus = false;

                        //change baud
                        _baudRate = value;

                        //back on bus
                        OnBus = true;
                    }
                    else
                    {
                        //change baud
                        _baudRate = value;
                    }
                }
            }
        }
        public bool OnBus
        {
            get
            {
                return _onbus;
            }
            set
            {
                if (value)
                {
                    //want to go on bus
                    if (!_onbus)
                    {
                        // Open sets _onbus itself and returns 0 on failure, so the OnBus check
                        // below starts the worker only when the device really opened.
                        Handle = Open();

                        //start receiver, unless a stopped one is still ending: it starts again
                        //when it ends (ReceiverStopped)
                        lock (Receiver)
                        {
                            if (OnBus && !Receiver.IsBusy)
                            {
                                Receiver.RunWorkerAsync();
                            }
                        }

                    }
                }
                else
                {
                    if (_onbus)
                    {
                        // The handle is closed here. The worker sees the cancellation and leaves
                        // its loop without closing it again. Under the lock, a worker that has
                        // ended sees both steps done or neither (ReceiverStopped).
                        lock (Receiver)
                        {
                            // Requesting cancellation first means a worker that ends after this
                            // point reports Cancelled, which ReceiverStopped relies on to decide
                            // on a restart.
                            Receiver.CancelAsync();
                            Close();
                        }
                    }


                }
            }
        }
        public event EventHandler<RXEventArgs> MessageRecieved;
        private readonly BackgroundWorker Receiver;
        public event EventHandler<ProgToolErrorArgs> ErrorFound;

        public CANFox()
        {
            _onbus = false;

            // Runs before Receiver is created; this works only because _onbus is still false, so
            // the setter never reaches the Receiver lock.
            BaudRate = J1939Helper.BaudRate.BAUD_250k;

            Receiver = new BackgroundWorker
            {
                WorkerSupportsCancellation = true
            };
            Receiver.DoWork += ReceiverLoop;
            Receiver.RunWorkerCompleted += ReceiverStopped;

            Logger = new J1939Logger();
        }

        public void Send(J1939Msg TXMsg)
        {
            //log
            if (Logger.Logging)
            {
                Logger.AddLog(TXMsg, "Tx");
            }

            var data = TXMsg.Payload.ToArray();

            var length = 1;
            var status = CANFoxStatus.NTCAN_SUCCESS;
            // One-element array that the length of 1 above matches; both are passed by ref to the
            // driver.
            var msgs = new CANFoxMsg[1];
            msgs[0].aby_data = data;
            msgs[0].by_extended = 2;
            msgs[0].by_len = (byte)data.Length;
            msgs[0].int_id = (int)TXMsg.CANID;

            // If the call throws, status becomes NTCAN_NOSUCCESS, so an error event is raised.
            try
            {
                //transmit
                status = CANFoxAPI.txCANFoxMsg(Handle, ref msgs[0], ref length);

            }
            catch (Exception)
            {
                status = CANFoxStatus.NTCAN_NOSUCCESS;
            }

            //if status returns error send error
            if (status != CANFoxStatus.NTCAN_SUCCESS)
            {
                HandleErrorFound(status);
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread, so MessageRecieved and ErrorFound handlers raised from
        /// here run off the caller's thread. The loop ends when OnBus turns false or a cancellation
        /// is requested.
        /// </summary>
        private void ReceiverLoop(object sender, DoWorkEventArgs e)
        {
            CANFoxStatus status;
            // The same buffer is reused for every read; only the first by_len bytes of the current
            // frame are copied out.
            var msgs = new CANFoxMsg[1];
            var length = 1;

            while (OnBus)
            {
                //check if handle good and cancellation pending
                if (Handle < 0 || Receiver.CancellationPending)
                {
                    break;
                }

                //attempt to read message. Should not time out
                status = CANFoxAPI.readCANFoxNoWait(Handle, ref msgs[0], ref length);

                //handle result
                if (status == CANFoxStatus.NTCAN_SUCCESS)
                {
                    //fill in message
                    var j1939msg = new J1939Msg();

                    j1939msg.CANID = (uint)msgs[0].int_id;
                    for (var i = 0; i < msgs[0].by_len; i++)
                    {
                        j1939msg.Payload.Add(msgs[0].aby_data[i]);
                    }

                    // Host time at the moment of handling, not the driver's uint_tstamp.
                    j1939msg.Timestamp = DateTime.Now;

                    OnMessageRecieved(this, new RXEventArgs
                    {
                        Msg = j1939msg
                    });
                }

                else if (status != CANFoxStatus.NTCAN_RX_TIMEOUT)
                {
                    // Any status other than success or NTCAN_RX_TIMEOUT is reported, and polling
                    // continues.
                    HandleErrorFound(status);
                }
            }

            // A stop request comes from the OnBus setter, which closes the handle itself.
            e.Cancel = Receiver.CancellationPending;
            // Without a stop request the loop ended because _onbus became false, and the worker
            // then closes the handle itself.
            if (!e.Cancel)
            {
                Close();
            }
        }

        /// <summary>
        /// A worker that stopped on cancellation while the device was opened again starts again.
        /// </summary>
        private void ReceiverStopped(object sender, RunWorkerCompletedEventArgs e)
        {
            lock (Receiver)
            {
                // For example, OnBus goes false and then true while the worker is still ending.
                // The setter skips RunWorkerAsync because IsBusy is true, the worker then reports
                // Cancelled, and this handler starts it again under the same lock. A worker that
                // ended without cancellation is not restarted.
                if (e.Cancelled && OnBus && !Receiver.IsBusy)
                {
                    Receiver.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Each step runs only after the previous one returned success: open in extended mode with
        /// echo on and 1000 for both timeouts, set the baud rate, select extended filter mode, then
        /// add ID 0x200. The first failing status goes to ErrorFound and 0 is returned with _onbus
        /// left false. An exception at any step is reported as NTCAN_NOSUCCESS.
        /// </summary>
        private ushort Open()
        {
            var status = CANFoxStatus.NTCAN_NOSUCCESS;

            //open device
            try
            {
                ushort handle = 0;
                status = CANFoxAPI.openCANFox((byte)CANFoxDevice.CAN_FOX_DEVICE_ID, (byte)CANFoxID.CANFOX_MODE__EXTENDED, (int)CANFoxEcho.ECHO_ON, 1000, 1000, "FenleZa.Core", "R2", "E2", ref handle);

                if (status != CANFoxStatus.NTCAN_SUCCESS)
                {
                    HandleErrorFound(status);
                }
                else
                {
                    // Stays 0 if _baudRate matches none of the four rates, and 0 is then passed to
                    // the driver.
                    var CANFoxBaud = 0;

                    if (_baudRate == J1939Helper.BaudRate.BAUD_250k)
                    {
                        CANFoxBaud = (int)CANFoxBaudrate._250K;
                    }
                    else if (_baudRate == J1939Helper.BaudRate.BAUD_500k)
                    {
                        CANFoxBaud = (int)CANFoxBaudrate._500K;
                    }
                    else if (_baudRate == J1939Helper.BaudRate.BAUD_1M)
                    {
                        CANFoxBaud = (int)CANFoxBaudrate._1M;
                    }
                    else if (_baudRate == J1939Helper.BaudRate.BAUD_125K)
                    {
                        CANFoxBaud = (int)CANFoxBaudrate._125K;
                    }

                    status = CANFoxAPI.setBaudRateCANFox(handle, CANFoxBaud);
                    if (status != CANFoxStatus.NTCAN_SUCCESS)
                    {
                        HandleErrorFound(status);
                    }
                    else
                    {
                        status = CANFoxAPI.setFilterMode(handle, T_FILTER_MODE.filterMode_extended);
                        if (status != CANFoxStatus.NTCAN_SUCCESS)
                        {
                            HandleErrorFound(status);
                        }
                        else
                        {
                            status = CANFoxAPI.addCanId(handle, 0x200);
                            if (status != CANFoxStatus.NTCAN_SUCCESS)
                            {
                                HandleErrorFound(status);
                            }
                            else
                            {
                                _onbus = true;

                                return handle;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                HandleErrorFound(CANFoxStatus.NTCAN_NOSUCCESS);
            }

            return 0;
        }
        /// <summary>
        /// Closes whatever handle Open last returned through the Handle property. _onbus turns
        /// false only on success; otherwise the error is raised and the adapter still reads as on
        /// bus.
        /// </summary>
        private void Close()
        {
            var status = CANFoxAPI.closeCANFox(Handle);

            if (status == CANFoxStatus.NTCAN_SUCCESS)
            {
                _onbus = false;
            }
            else
            {
                HandleErrorFound(status);
            }
        }

        /// <summary>
        /// Raised synchronously on the calling thread, which is the worker thread for read errors.
        /// </summary>
        private void HandleErrorFound(CANFoxStatus error)
        {
            var args = new CanFoxErrorEventArgs();
            args.Error = error;
            args.Source = this;
            args.TimeStamp = DateTime.Now;

            OnErrorFound(this, args);
        }
        public void OnErrorFound(object sender, CanFoxErrorEventArgs e)
        {
            ErrorFound?.Invoke(this, e);
        }

        private void OnMessageRecieved(object sender, RXEventArgs e)
        {
            //log
            if (Logger.Logging)
            {
                Logger.AddLog(e.Msg, "Rx");
            }

            MessageRecieved?.Invoke(this, e);
        }

        public void StartLogging()
        {
            if (!Logger.Logging)
            {
                Logger.Logging = true;
            }
        }
        /// <summary>
        /// Returns the logger's message log even when logging was already off.
        /// </summary>
        public List<J1939Log> EndLogging()
        {
            if (Logger.Logging)
            {
                Logger.Logging = false;
            }
            return Logger.GetMessageLog();
        }
    }
}
