/*
 * A System.Timers.Timer that also carries a CAN adapter and a J1939 message.
 */
using SOLMEDEX.Interfaces;
using System.Timers;

namespace SOLMEDEX.Programming
{
    public class PeriodicMessageTimer : Timer
    {
        public ICANAdapter Adapter { get; set; }
        public J1939Msg Msg { get; set; }
    }
}
