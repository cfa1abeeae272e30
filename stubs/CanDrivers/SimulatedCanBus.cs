// Stand-in: an in-process simulated CAN bus shared by the Kvaser and PCAN driver stand-ins, the
// simulated ECU and tests. It is not part of any vendor's driver.
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace SimulatedCan
{
    /// <summary>
    /// One frame on the simulated bus.
    /// </summary>
    public class CanFrame
    {
        public uint Id { get; set; }
        public bool Extended { get; set; }
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// The bus that every node of this process joins. A frame one node writes reaches every other
    /// node that is on the bus at the same bit rate, in the order it was written.
    /// </summary>
    public static class SimulatedCanBus
    {
        private static readonly List<BusNode> nodes = new List<BusNode>();

        /// <summary>
        /// A run puts simulated ECUs on the bus through the environment variable SIMULATED_ECUS:
        /// entries "address:partNumber:hwId:swRev:swPartNumber" (address in hex) separated by ';',
        /// e.g. "17:123456:031D:1.00:SW123456".
        /// </summary>
        static SimulatedCanBus()
        {
            string ecus = System.Environment.GetEnvironmentVariable("SIMULATED_ECUS") ?? "";
            foreach (string entry in ecus.Split(';', System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = entry.Split(':');
                new SimulatedEcu(System.Convert.ToByte(f[0], 16), uint.Parse(f[1]), f[2], f[3], f[4]);
            }
        }

        internal static void Join(BusNode node)
        {
            lock (nodes)
            {
                if (!nodes.Contains(node))
                {
                    nodes.Add(node);
                }
            }
        }

        internal static void Leave(BusNode node)
        {
            lock (nodes)
            {
                nodes.Remove(node);
            }
        }

        /// <summary>
        /// Delivery happens under the bus lock, so every node sees the frames in one order.
        /// </summary>
        internal static void Send(BusNode sender, CanFrame frame)
        {
            lock (nodes)
            {
                foreach (BusNode node in nodes)
                {
                    bool sameChannel = node.Channel != null && node.Channel == sender.Channel;
                    if (node != sender && node.BitRate == sender.BitRate && (!sameChannel || sender.LocalEcho))
                    {
                        node.Received.Add(frame);
                    }
                }
            }
        }
    }

    /// <summary>
    /// One connection to the bus: an adapter handle, an ECU or a test. Channel names the adapter
    /// channel it belongs to (null for a device); with LocalEcho off, other handles of the same
    /// channel don't see what this one writes.
    /// </summary>
    public class BusNode
    {
        public BusNode(string channel, int bitRate)
        {
            Channel = channel;
            BitRate = bitRate;
        }

        public string Channel { get; }
        public int BitRate { get; set; }
        public bool LocalEcho { get; set; } = true;
        public bool OnBus { get; private set; }
        internal BlockingCollection<CanFrame> Received { get; } = new BlockingCollection<CanFrame>();

        public void BusOn()
        {
            OnBus = true;
            SimulatedCanBus.Join(this);
        }

        public void BusOff()
        {
            OnBus = false;
            SimulatedCanBus.Leave(this);
        }

        /// <summary>
        /// Returns false when the node is off the bus.
        /// </summary>
        public bool Write(CanFrame frame)
        {
            if (!OnBus)
            {
                return false;
            }
            SimulatedCanBus.Send(this, frame);
            return true;
        }

        /// <summary>
        /// The next received frame, waiting at most timeoutMs; null when none came.
        /// </summary>
        public CanFrame Read(int timeoutMs)
        {
            CanFrame frame;
            return Received.TryTake(out frame, timeoutMs) ? frame : null;
        }
    }
}
