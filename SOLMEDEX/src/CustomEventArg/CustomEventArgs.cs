using System;
using SOLMEDEX.APILayers;
using SOLMEDEX.Interfaces;

namespace SOLMEDEX.CustomEventArg
{
    /// <summary>
    /// Error event args for adapter-level faults. The time stamp is taken when the args are built,
    /// not when the error is raised.
    /// </summary>
    public partial class AdapterErrorEventArgs : ProgToolErrorArgs
    {
        public AdapterErrorEventArgs()
        {
            TimeStamp = DateTime.Now;
        }

        /// <summary>
        ///     Retrieves a string containing the programming error that occured during programming. Includes the time of the error
        ///     and the type of error that occured
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Enum.GetName returns null for a value with no named member, so the brackets can come
            // out empty.
            return TimeStamp.ToShortTimeString() + ": CAN Adapter Error [" + Enum.GetName(typeof(AdapterError.Error), Error) + "]";
        }
    }

    /// <summary>
    /// Hides the base Error with a driver status code, so ToString names a CANFoxStatus member. The
    /// inherited AdapterError.Error stays unset.
    /// </summary>
    public class CanFoxErrorEventArgs : AdapterErrorEventArgs
    {
        public CanFoxErrorEventArgs()
        {
            TimeStamp = DateTime.Now;
        }

        /// <summary>
        /// 'new' hides rather than overrides: code holding this object as AdapterErrorEventArgs
        /// reads the base Error, not this one.
        /// </summary>
        public new CANFoxStatus Error { get; set; }

        /// <summary>
        ///     Retrieves a string containing the programming error that occured during programming. Includes the time of the error
        ///     and the type of error that occured
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return TimeStamp.ToShortTimeString() + ": CAN Adapter Error [" + Enum.GetName(typeof(CANFoxStatus), Error) + "]";
        }
    }

    /// <summary>
    /// TimeStamp is set to the construction time. Error is the base ProgramingError, unmapped.
    /// </summary>
    public class ProgErrorEventArgs : ProgToolErrorArgs
    {
        public ProgErrorEventArgs()
        {
            TimeStamp = DateTime.Now;
        }

        public Devices.CANDevice Source { get; set; }

        /// <summary>
        ///     Retrieves a string containing the programming error that occured during programming. Includes the time of the error
        ///     and the type of error that occured
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Reads Source.ModulePn and Source.SrcAddress, so Source must be set before ToString
            // is called. Example: address 0x17 prints as "0x17".
            return TimeStamp.ToShortTimeString() + ": " + string.Format("Programming Error for {0} 0x{1:X} ", Source.ModulePn, Source.SrcAddress) +
                   "[" + Enum.GetName(typeof(ProgramingError.Error), Error) + "]";
        }
    }

    /// <summary>
    /// ProgrammingProgress is compared against ProgramSize to report progress.
    /// </summary>
    public class ProgramProgressEventArgs : EventArgs
    {
        public int ProgrammingProgress { get; set; }
        public int ProgramSize { get; set; }
    }
}
