using System;
using System.Runtime.CompilerServices;
using SOLMEDEX.APILayers;

namespace SOLMEDEX.CustomEventArg
{
    /// <summary>
    /// Event Args to be passed up when a message is received on the bus.  
    /// </summary>
    public class RXEventArgs : EventArgs
    {
        /// <summary>
        /// Carries one received frame, already converted from the vendor format.
        /// </summary>
        public J1939Msg Msg { get; set; } 
    }
}
