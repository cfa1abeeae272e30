// Stand-in for Kvaser CANlib (Kvaser.CanLib), which no package registry serves: only the members
// SOLMEDEX calls, working on the in-process simulated CAN bus. It reports one Leaf channel.
using System.Collections.Generic;
using System.Diagnostics;
using SimulatedCan;

namespace Kvaser.CanLib
{
    public static class Canlib
    {
        public enum canStatus
        {
            canOK = 0,
            canERR_PARAM = -1,
            canERR_NOMSG = -2,
            canERR_NOTFOUND = -3,
            canERR_INVHANDLE = -10,
            canERR_HARDWARE = -15,
            canERR_NOT_IMPLEMENTED = -32
        }

        public const int canBITRATE_1M = -1;
        public const int canBITRATE_500K = -2;
        public const int canBITRATE_250K = -3;
        public const int canBITRATE_125K = -4;

        public const int canMSG_STD = 0x02;
        public const int canMSG_EXT = 0x04;
        public const int canMSG_ERROR_FRAME = 0x20;

        public const int canOPEN_ACCEPT_VIRTUAL = 0x20;

        public const int canCHANNELDATA_CARD_TYPE = 4;
        public const int canCHANNELDATA_CARD_SERIAL_NO = 7;

        /// <summary>The ioctl that sets local transmit echo; Kvaser.Open uses it to turn echo off.</summary>
        private const int canIOCTL_SET_LOCAL_TXECHO = 32;

        /// <summary>The one simulated channel: a Leaf (hardware type 48).</summary>
        private const uint LEAF_CARD_TYPE = 48;
        public const ulong SimulatedSerialNumber = 12345;

        private static readonly Dictionary<int, BusNode> handles = new Dictionary<int, BusNode>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static int nextHandle;
        /// <summary>The bit rate belongs to the channel: setting it on one handle sets it for all.</summary>
        private static int channelBitRate = 250000;

        /// <summary>
        /// Does nothing in this stub; in CANlib this call initializes the library and must come
        /// before the others.
        /// </summary>
        public static void canInitializeLibrary()
        {
        }

        /// <summary>Nothing is loaded in-process, so there is nothing to unload.</summary>
        public static void canUnloadLibrary()
        {
        }

        /// <summary>Version 5.8, major number in the high byte.</summary>
        public static short canGetVersion()
        {
            return 0x0508;
        }

        public static canStatus canEnumHardwareEx(out int channelCount)
        {
            channelCount = 1;
            return canStatus.canOK;
        }

        public static canStatus canGetChannelData(int channel, int item, out object buffer)
        {
            buffer = null;
            if (channel != 0)
            {
                return canStatus.canERR_NOTFOUND;
            }
            if (item == canCHANNELDATA_CARD_TYPE)
            {
                buffer = LEAF_CARD_TYPE;
            }
            else if (item == canCHANNELDATA_CARD_SERIAL_NO)
            {
                buffer = SimulatedSerialNumber;
            }
            else
            {
                return canStatus.canERR_PARAM;
            }
            return canStatus.canOK;
        }

        /// <summary>Returns a new handle, or a negative canStatus.</summary>
        public static int canOpenChannel(int channel, int flags)
        {
            // flags are ignored in this stub, whereas CANlib acts on them, for instance
            // canOPEN_ACCEPT_VIRTUAL to allow virtual channels.
            if (channel != 0)
            {
                return (int)canStatus.canERR_NOTFOUND;
            }
            lock (handles)
            {
                handles[nextHandle] = new BusNode("kvaser" + channel, channelBitRate);
                return nextHandle++;
            }
        }

        public static canStatus canSetBusParams(int handle, int freq, int tseg1, int tseg2, int sjw, int noSamp)
        {
            BusNode node = Node(handle);
            if (node == null)
            {
                return canStatus.canERR_INVHANDLE;
            }
            // tseg1, tseg2, sjw and noSamp are ignored in this stub, even for a custom freq, where
            // CANlib uses them to build the bit timing.
            switch (freq)
            {
                case canBITRATE_1M: channelBitRate = 1000000; break;
                case canBITRATE_500K: channelBitRate = 500000; break;
                case canBITRATE_250K: channelBitRate = 250000; break;
                case canBITRATE_125K: channelBitRate = 125000; break;
                default:
                    if (freq <= 0)
                    {
                        return canStatus.canERR_PARAM;
                    }
                    channelBitRate = freq;
                    break;
            }
            lock (handles)
            {
                foreach (BusNode open in handles.Values)
                {
                    open.BitRate = channelBitRate;
                }
            }
            return canStatus.canOK;
        }

        /// <summary>Only local transmit echo is supported; it is turned off.</summary>
        public static canStatus canIoCtl(int handle, int func, out int buffer)
        {
            buffer = 0;
            BusNode node = Node(handle);
            if (node == null)
            {
                return canStatus.canERR_INVHANDLE;
            }
            if (func != canIOCTL_SET_LOCAL_TXECHO)
            {
                return canStatus.canERR_NOT_IMPLEMENTED;
            }
            node.LocalEcho = false;
            return canStatus.canOK;
        }

        public static canStatus canBusOn(int handle)
        {
            BusNode node = Node(handle);
            if (node == null)
            {
                return canStatus.canERR_INVHANDLE;
            }
            node.BusOn();
            return canStatus.canOK;
        }

        public static canStatus canBusOff(int handle)
        {
            BusNode node = Node(handle);
            if (node == null)
            {
                return canStatus.canERR_INVHANDLE;
            }
            node.BusOff();
            return canStatus.canOK;
        }

        public static canStatus canClose(int handle)
        {
            BusNode node = Node(handle);
            if (node == null)
            {
                return canStatus.canERR_INVHANDLE;
            }
            node.BusOff();
            lock (handles)
            {
                handles.Remove(handle);
            }
            return canStatus.canOK;
        }

        public static canStatus canWrite(int handle, int id, byte[] msg, int dlc, int flag)
        {
            BusNode node = Node(handle);
            if (node == null)
            {
                return canStatus.canERR_INVHANDLE;
            }
            if (dlc < 0 || dlc > 8 || dlc > msg.Length)
            {
                return canStatus.canERR_PARAM;
            }
            byte[] data = new byte[dlc];
            System.Array.Copy(msg, data, dlc);
            bool written = node.Write(new CanFrame { Id = (uint)id, Extended = (flag & canMSG_EXT) != 0, Data = data });
            return written ? canStatus.canOK : canStatus.canERR_HARDWARE;
        }

        /// <summary>
        /// Returns as soon as a frame is there, else canERR_NOMSG after timeout milliseconds.
        /// time is in milliseconds since the library started.
        /// </summary>
        public static canStatus canReadWait(int handle, out int id, byte[] msg, out int dlc, out int flag, out long time, long timeout)
        {
            id = 0;
            dlc = 0;
            flag = 0;
            time = 0;
            BusNode node = Node(handle);
            if (node == null)
            {
                return canStatus.canERR_INVHANDLE;
            }
            CanFrame frame = node.Read((int)timeout);
            if (frame == null)
            {
                return canStatus.canERR_NOMSG;
            }
            id = (int)frame.Id;
            dlc = frame.Data.Length;
            frame.Data.CopyTo(msg, 0);
            flag = frame.Extended ? canMSG_EXT : canMSG_STD;
            // This stamps the time of the read, while CANlib gives the time the frame was
            // received.
            time = clock.ElapsedMilliseconds;
            return canStatus.canOK;
        }

        private static BusNode Node(int handle)
        {
            lock (handles)
            {
                BusNode node;
                return handles.TryGetValue(handle, out node) ? node : null;
            }
        }
    }
}
