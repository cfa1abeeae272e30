// Stand-in for PEAK's PCAN-Basic (Peak.Can.Basic), which no package registry serves: only the
// members SOLMEDEX calls, working on the in-process simulated CAN bus. It reports one USB channel.
using System.Collections.Generic;
using SimulatedCan;

namespace Peak.Can.Basic
{
    public enum TPCANStatus : uint
    {
        PCAN_ERROR_OK = 0x00000,
        PCAN_ERROR_QRCVEMPTY = 0x00020,
        PCAN_ERROR_CAUTION = 0x2000000,
        PCAN_ERROR_ILLHW = 0x01400,
        PCAN_ERROR_ILLPARAMTYPE = 0x04000,
        PCAN_ERROR_INITIALIZE = 0x4000000
    }

    public enum TPCANParameter : byte
    {
        PCAN_DEVICE_ID = 0x01,
        PCAN_ATTACHED_CHANNELS_COUNT = 0x2A,
        PCAN_ATTACHED_CHANNELS = 0x2B
    }

    public enum TPCANBaudrate : ushort
    {
        PCAN_BAUD_1M = 0x0014,
        PCAN_BAUD_500K = 0x001C,
        PCAN_BAUD_250K = 0x011C,
        PCAN_BAUD_125K = 0x031C
    }

    public enum TPCANType : byte
    {
        PCAN_TYPE_ISA = 0x01
    }

    public enum TPCANMessageType : byte
    {
        PCAN_MESSAGE_STANDARD = 0x00,
        PCAN_MESSAGE_EXTENDED = 0x02
    }

    public struct TPCANMsg
    {
        public uint ID;
        public TPCANMessageType MSGTYPE;
        public byte LEN;
        public byte[] DATA;
    }

    public struct TPCANTimestamp
    {
        public uint millis;
        public ushort millis_overflow;
        public ushort micros;
    }

    public struct TPCANChannelInformation
    {
        public ushort channel_handle;
        public string device_name;
        public uint channel_condition;
    }

    public static class PCANBasic
    {
        public const ushort PCAN_USBBUS1 = 0x51;
        public const uint PCAN_CHANNEL_AVAILABLE = 0x01;
        public const uint PCAN_CHANNEL_OCCUPIED = 0x02;

        private static readonly Dictionary<ushort, BusNode> initialized = new Dictionary<ushort, BusNode>();
        private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

        public static TPCANStatus Initialize(ushort Channel, TPCANBaudrate Btr0Btr1, TPCANType HwType, uint IOPort, ushort Interrupt)
        {
            if (Channel != PCAN_USBBUS1)
            {
                return TPCANStatus.PCAN_ERROR_ILLHW;
            }
            lock (initialized)
            {
                if (initialized.ContainsKey(Channel))
                {
                    return TPCANStatus.PCAN_ERROR_INITIALIZE;
                }
                BusNode node = new BusNode("pcan" + Channel, BitRate(Btr0Btr1));
                node.BusOn();
                initialized[Channel] = node;
            }
            return TPCANStatus.PCAN_ERROR_OK;
        }

        public static TPCANStatus Uninitialize(ushort Channel)
        {
            lock (initialized)
            {
                BusNode node;
                if (!initialized.TryGetValue(Channel, out node))
                {
                    return TPCANStatus.PCAN_ERROR_INITIALIZE;
                }
                node.BusOff();
                initialized.Remove(Channel);
            }
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>Does not wait: PCAN_ERROR_QRCVEMPTY when no frame is queued.</summary>
        public static TPCANStatus Read(ushort Channel, out TPCANMsg MessageBuffer, out TPCANTimestamp TimestampBuffer)
        {
            MessageBuffer = new TPCANMsg { DATA = new byte[8] };
            TimestampBuffer = new TPCANTimestamp();
            BusNode node = Node(Channel);
            if (node == null)
            {
                return TPCANStatus.PCAN_ERROR_INITIALIZE;
            }
            CanFrame frame = node.Read(0);
            if (frame == null)
            {
                return TPCANStatus.PCAN_ERROR_QRCVEMPTY;
            }
            MessageBuffer.ID = frame.Id;
            MessageBuffer.MSGTYPE = frame.Extended ? TPCANMessageType.PCAN_MESSAGE_EXTENDED : TPCANMessageType.PCAN_MESSAGE_STANDARD;
            MessageBuffer.LEN = (byte)frame.Data.Length;
            frame.Data.CopyTo(MessageBuffer.DATA, 0);
            long ms = clock.ElapsedMilliseconds;
            // The stub leaves micros at 0 and counts milliseconds from its own first use, while
            // PCAN-Basic also fills in the microseconds of the reception time.
            TimestampBuffer.millis = (uint)ms;
            TimestampBuffer.millis_overflow = (ushort)(ms >> 32);
            return TPCANStatus.PCAN_ERROR_OK;
        }

        public static TPCANStatus Write(ushort Channel, ref TPCANMsg MessageBuffer)
        {
            BusNode node = Node(Channel);
            if (node == null)
            {
                return TPCANStatus.PCAN_ERROR_INITIALIZE;
            }
            byte[] data = new byte[MessageBuffer.LEN];
            System.Array.Copy(MessageBuffer.DATA, data, data.Length);
            node.Write(new CanFrame { Id = MessageBuffer.ID, Extended = MessageBuffer.MSGTYPE == TPCANMessageType.PCAN_MESSAGE_EXTENDED, Data = data });
            // Always reports success once the channel is initialized, since the stub ignores what
            // node.Write returns; PCAN-Basic reports bus and transmit errors.
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>PCAN_ATTACHED_CHANNELS_COUNT (channel 0), or PCAN_DEVICE_ID of an initialized channel.</summary>
        public static TPCANStatus GetValue(ushort Channel, TPCANParameter Parameter, out uint NumericBuffer, uint BufferLength)
        {
            NumericBuffer = 0;
            if (Parameter == TPCANParameter.PCAN_ATTACHED_CHANNELS_COUNT)
            {
                // A fixed 1 in this stub; PCAN-Basic counts the channels actually attached.
                NumericBuffer = 1;
                return TPCANStatus.PCAN_ERROR_OK;
            }
            if (Parameter == TPCANParameter.PCAN_DEVICE_ID)
            {
                // NumericBuffer stays 0 here, whereas PCAN-Basic returns the device ID stored in
                // the hardware.
                return Node(Channel) == null ? TPCANStatus.PCAN_ERROR_INITIALIZE : TPCANStatus.PCAN_ERROR_OK;
            }
            return TPCANStatus.PCAN_ERROR_ILLPARAMTYPE;
        }

        /// <summary>PCAN_ATTACHED_CHANNELS: the USB channel, occupied while it is initialized.</summary>
        public static TPCANStatus GetValue(ushort Channel, TPCANParameter Parameter, TPCANChannelInformation[] ChannelsBuffer)
        {
            if (Parameter != TPCANParameter.PCAN_ATTACHED_CHANNELS || ChannelsBuffer.Length < 1)
            {
                return TPCANStatus.PCAN_ERROR_ILLPARAMTYPE;
            }
            ChannelsBuffer[0] = new TPCANChannelInformation
            {
                channel_handle = PCAN_USBBUS1,
                device_name = "PCAN-USB",
                channel_condition = Node(PCAN_USBBUS1) == null ? PCAN_CHANNEL_AVAILABLE : PCAN_CHANNEL_OCCUPIED
            };
            return TPCANStatus.PCAN_ERROR_OK;
        }

        private static int BitRate(TPCANBaudrate baud)
        {
            switch (baud)
            {
                case TPCANBaudrate.PCAN_BAUD_1M: return 1000000;
                case TPCANBaudrate.PCAN_BAUD_500K: return 500000;
                case TPCANBaudrate.PCAN_BAUD_125K: return 125000;
                // Any other value runs at 250 kbit/s in this stub, while PCAN-Basic applies the
                // bit timing that the BTR0/BTR1 value encodes.
                default: return 250000;
            }
        }

        private static BusNode Node(ushort channel)
        {
            lock (initialized)
            {
                BusNode node;
                return initialized.TryGetValue(channel, out node) ? node : null;
            }
        }
    }
}
