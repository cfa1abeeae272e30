using System;
using SOLMEDEX.CustomEventArg;
using SOLMEDEX.APILayers;
using System.Collections.Generic;

namespace SOLMEDEX.Interfaces{
    /// <summary>
    /// Interface that all adapters must implement to be able to work with the comm. channel.
    /// </summary>
    public interface ICANAdapter
    {
        void Send(J1939Msg TXMsg);
        /// <summary>
        /// Event to be called when received by a adapter manager.  Registered with all adapters in the comm. channel.
        /// </summary>
        event EventHandler<RXEventArgs> MessageRecieved;
        /// <summary>
        /// Event to be called when a error should be reported to the modular program tool.
        /// </summary>
        event EventHandler<ProgToolErrorArgs> ErrorFound;
        /// <summary>
        /// The serial number of the adapter that this object should represent.  Serial number must match the bus master in order to communicate with the ECU.
        /// </summary>
        int SerialNumber { get; set; }
        /// <summary>
        /// The baudrate of the communication channel.  When set, should set the baudrate of the interface device.
        /// The STU ONLY communicates BAUD_250k
        /// </summary>
        J1939Helper.BaudRate BaudRate { get; set; }
        /// <summary>
        /// Opening and closing the CanBusTX/Rx.  This actually calls the underlying communications module.
        /// To open the port OnBus=True to close OnBus=false
        /// </summary>
        bool OnBus { get; set; }
        /// <summary>
        /// Called by communication channel to start logging all the packets sent and received on the CAN bus.
        /// </summary>
        void StartLogging();
        /// <summary>
        /// Called to end the logging of packets on the CAN bus.  Passes back the log of the logger object as return from this function.
        /// </summary>
        /// <returns></returns>
        List<J1939Log> EndLogging();
    }
}
