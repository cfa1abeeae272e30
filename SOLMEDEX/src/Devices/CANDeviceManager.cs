/*
 * Finds devices on a CAN bus through an ICANAdapter and reads the HwId, SwRev and SwPn fields of
 * each one. PollDevicesAsync sends a fixed request ten times, and AddressClaim records each new
 * sender with one of two accepted ID values into NewCanDevices. SearchAsync polls and then queries
 * those devices one at a time, as UpdateDevicesAsync does with the last poll's devices. For each
 * device, a background task sends staged requests while collectData stores the replies and signals
 * the shared AutoResetEvent. Devices whose task ends within TASK_TIMEOUT go into CANDevices, and
 * currentDevice ties the handler to the device being queried.
 */
using System;
using SOLMEDEX.Interfaces;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using SOLMEDEX.CustomEventArg;
using System.Linq;

namespace SOLMEDEX.Devices
{
    public class CANDeviceManager
    {
        /// <summary>
        /// Static, so every instance shares it; SearchAsync and UpdateDevicesAsync recreate it
        /// signalled, and collectData sets it when a field is stored so the query loop stops
        /// waiting early.
        /// </summary>
        private static AutoResetEvent deviceInfoRead;
        /// <summary>
        /// Filled by the latest poll; the query loops fill fields on these same objects and copy
        /// those that qualify into CANDevices.
        /// </summary>
        public ObservableCollection<CANDevice> NewCanDevices;

        //General Settings and Objects
        //These can be viewed without the adaptor being open
        public bool DevicesChanged
        {
            get
            {
                if (NewCanDevices.Count != CANDevices.Count)
                {
                    return true;
                }
                else if (NewCanDevices.Count == 0 && CANDevices.Count == 0)
                {
                    //if both are empty, devices don't need to be reloaded
                    return false;
                }

                // Compares part numbers after sorting, so discovery order doesn't matter: new [B,
                // A] against old [A, B] gives false. Addresses are not compared, but duplicates
                // count, so [A, A] against [A, B] gives true.
                return !NewCanDevices.OrderBy(o => o.ModulePn).Select(o => o.ModulePn).ToList().SequenceEqual(CANDevices.OrderBy(o => o.ModulePn).Select(o => o.ModulePn).ToList());
            }
        }


        public ObservableCollection<CANDevice> CANDevices { get; set; }

        //Magic Numbers
        private int currentDevice;
        /// <summary>
        /// Milliseconds a device's query task may run before it is cancelled and the device left
        /// out.
        /// </summary>
        private const int TASK_TIMEOUT = 2000;
        /// <summary>
        /// Milliseconds between address claim sends; ten sends give about a 100 ms window for
        /// replies.
        /// </summary>
        private const int ADDRESS_CLAIM_TIMEOUT = 10;
        private const int ADDR_CLAIM_ATTEMPTS = 10;
        /// <summary>
        /// Longest wait in milliseconds for a reply before the query loop sends its next request.
        /// </summary>
        private const int RECEIVE_TIMEOUT = 80;

        public CANDeviceManager()
        {
            Initialize();
        }

        /// <summary>
        /// Sets all widely used member variables to their default values
        /// </summary>
        public void Initialize()
        {
            this.CANDevices = new ObservableCollection<CANDevice>();
            this.NewCanDevices = new ObservableCollection<CANDevice>();
        }

        /// <summary>
        /// Sends out address claim to find all of the device (Recommended to wait 10mS between each send out)
        /// </summary>
        public async Task PollDevicesAsync(ICANAdapter adapter)
        {
            //NewCanDevices are reset here because we want them to be reset every search
            NewCanDevices = new ObservableCollection<CANDevice>();

            // Subscribed before the first send so replies to it are not missed, and removed after
            // the last delay, so later replies are ignored.
            adapter.MessageRecieved += AddressClaim;

            for (int i = 0; i < ADDR_CLAIM_ATTEMPTS; i++)
            {
                adapter.Send(new J1939Msg
                {
                    CANID = 0x18EAFFF9,
                    isExtendedMsg = true,
                    Payload = new ObservableCollection<byte>(J1939Helper.addressClaimPacket)
                });

                await Task.Delay(ADDRESS_CLAIM_TIMEOUT);
            }

            adapter.MessageRecieved -= AddressClaim;
        }

        private void AddressClaim(object sender, RXEventArgs e)
        {
            byte srcAddress = (byte)e.Msg.CANID;
            // The ushort cast keeps bits 8 to 23: ID 0x18EEFF21 shifted gives 0x18EEFF, which is
            // cast to 0xEEFF, or 61183.
            UInt16 PF = (UInt16)(e.Msg.CANID >> 8);
            //No sense making duplicates
            if (NewCanDevices.Any(p => p.SrcAddress == srcAddress))
            {
                return;
            }

            // Only IDs whose bits 8 to 23 are 0xEEFF or 0xEEF9 (61177) are taken as devices, and
            // the first reply from an address wins.
            if (PF == 61183 || PF == 61177)
            {
                NewCanDevices.Add(new CANDevice
                {
                    SrcAddress = srcAddress,
                    ModulePn = J1939Helper.getModulePnFromAddrClaim(e.Msg)
                });
            }
        }

        /// <summary>
        /// Populate data for the devices found in the poll with their SwRev, PN, ID and more
        /// </summary>
        public async Task SearchAsync(ICANAdapter adapter)
        {
            // A new poll replaces NewCanDevices with new objects, so fields read by earlier runs
            // are not carried over here.
            await PollDevicesAsync(adapter);

            //Reset for this iteration
            this.CANDevices.Clear();

            // Starting signalled lets the first wait return at once, so the first request goes out
            // without delay.
            deviceInfoRead = new AutoResetEvent(true);
            foreach (CANDevice newCanDevice in NewCanDevices)
            {

                // Subscribed per device and removed after its task has ended, so replies are read
                // only while that device is queried.
                adapter.MessageRecieved += collectData;
                // The AND puts the device's address into bits 8 to 15: address 0x21 gives mask
                // 0xFFFF21FF and ID 0x18EA21F9.
                J1939Msg searchMsg = new J1939Msg
                {
                    CANID = 0x18EAFFF9 & (((uint)newCanDevice.SrcAddress << 8) | 0xFFFF00FF),
                    isExtendedMsg = true
                };

                currentDevice = NewCanDevices.IndexOf(newCanDevice);

                CancellationTokenSource source = new CancellationTokenSource();
                CancellationToken token = source.Token;

                // Each pass waits up to RECEIVE_TIMEOUT for a stored field or cancellation, moves
                // through stages 0, 1 and 2 (HwId, SwRev, SwPn), then sends the current stage's
                // request. A stage whose field is already set is skipped in the same pass, and an
                // unanswered stage gets five requests. A silent device gets 15 requests over about
                // 1.2 to 1.3 s, under TASK_TIMEOUT, and the loop then stops at the final stage.
                Task t = new Task(() =>
                {
                    int count = 0;
                    byte[][] infoRequests = new byte[][] { J1939Helper.requestHwIDPacket,
                        J1939Helper.requestSwIdPacket,
                        J1939Helper.requestSwPnPacket};
                    int infoRequestsIndex = 0;
                    byte[] infoRequest;

                    while (newCanDevice.SwRev == null || newCanDevice.HwId == null || newCanDevice.SwPn == null)
                    {
                        WaitHandle.WaitAny(new WaitHandle[] { deviceInfoRead, token.WaitHandle }, RECEIVE_TIMEOUT);

                        if (token.IsCancellationRequested)
                        {
                            break;
                        }

                        // Five tries at the final stage end the loop.
                        if (count >= 5 && infoRequestsIndex == infoRequests.Length - 1)
                        {
                            break;
                        }

                        if (count >= 5)
                        {
                            if (infoRequestsIndex == infoRequests.Length - 1)
                            {
                                break;
                            }
                            infoRequestsIndex++;
                            count = 0;
                        }

                        if (newCanDevice.HwId == null && infoRequestsIndex == 0)
                        {
                            count++;
                        }
                        else if (infoRequestsIndex == 0)
                        {
                            infoRequestsIndex++;
                            count = 0;
                        }

                        if (newCanDevice.SwRev == null && infoRequestsIndex == 1)
                        {
                            count++;
                        }
                        else if (infoRequestsIndex == 1)
                        {
                            infoRequestsIndex++;
                            count = 0;
                        }

                        // At the final stage, a missing HwId becomes empty so the while condition
                        // can be met once SwRev and SwPn are set; the pass still counts as a try.
                        if (newCanDevice.SwPn == null && infoRequestsIndex == 2)
                        {
                            count++;
                        }
                        else if (infoRequestsIndex == 2)
                        {
                            //Empty strings instead of null so percievably empty.
                            if (newCanDevice.HwId == null)
                            {
                                newCanDevice.HwId = "";
                            }
                            count++;
                        }

                        // Taken after the stage may have moved on, so the request is the new stage's.
                        infoRequest = infoRequests[infoRequestsIndex];
                        // The request bytes are appended, sent and cleared, so each pass sends
                        // exactly one request.
                        foreach (byte requestByte in infoRequest)
                        {
                            searchMsg.Payload.Add(requestByte);
                        }
                        
                        adapter.Send(searchMsg);
                        searchMsg.Payload.Clear();
                    }
                }, token);

                t.Start();

                // The token is passed to Task.Delay too, so cancelling here also ends the pending
                // delay.
                // The task also ends when its requests run out, so a device that answered none of
                // them is left out.
                if (await Task.WhenAny(t, Task.Delay(TASK_TIMEOUT, token)) == t && (newCanDevice.HwId ?? newCanDevice.SwRev ?? newCanDevice.SwPn) != null)
                {
                    //Task completing without timeout, with an answer, means this device is valid
                    this.CANDevices.Add(newCanDevice);
                }
                else
                {
                    // Cancelling signals the token's wait handle, so the pending wait returns and
                    // the loop breaks; awaiting the task ensures it has stopped sending before the
                    // handler is removed.
                    source.Cancel();
                    await t;
                }

                adapter.MessageRecieved -= collectData;
                t.Dispose();
                source.Dispose();
            }
            
        }

        /// <summary>
        /// Queries the last poll's devices again without polling. Fields are never reset, so a
        /// device that is already complete ends its task at once and is added without any request.
        /// </summary>
        public async Task UpdateDevicesAsync(ICANAdapter adapter)
        {
            //Reset for this iteration
            this.CANDevices.Clear();

            deviceInfoRead = new AutoResetEvent(true);
            foreach (CANDevice newCanDevice in NewCanDevices)
            {

                adapter.MessageRecieved += collectData;
                J1939Msg searchMsg = new J1939Msg
                {
                    CANID = 0x18EAFFF9 & (((uint)newCanDevice.SrcAddress << 8) | 0xFFFF00FF),
                    isExtendedMsg = true
                };

                currentDevice = NewCanDevices.IndexOf(newCanDevice);

                CancellationTokenSource source = new CancellationTokenSource();
                CancellationToken token = source.Token;

                Task t = new Task(() =>
                {
                    int count = 0;
                    byte[][] infoRequests = new byte[][] { J1939Helper.requestHwIDPacket,
                        J1939Helper.requestSwIdPacket,
                        J1939Helper.requestSwPnPacket};
                    int infoRequestsIndex = 0;
                    byte[] infoRequest;

                    // Unlike SearchAsync, a stage moves on only when its field is set, so a device
                    // that never answers HwId or SwRev stays in that stage until the timeout
                    // cancels it, and it is left out.
                    while (newCanDevice.SwRev == null || newCanDevice.HwId == null || newCanDevice.SwPn == null)
                    {
                        WaitHandle.WaitAny(new WaitHandle[] { deviceInfoRead, token.WaitHandle }, RECEIVE_TIMEOUT);

                        if (token.IsCancellationRequested)
                        {
                            break;
                        }

                        // Stages 0 and 1 are done by this point, so six missing SwPn replies end
                        // the task and the device is added if time remains.
                        if (count > 5 && infoRequestsIndex == infoRequests.Length - 1)
                        {
                            break;
                        }

                        if (newCanDevice.HwId != null && infoRequestsIndex == 0)
                        {
                            infoRequestsIndex++;
                            count = 0;
                        }
                        else if (infoRequestsIndex == 0)
                        {
                            count++;
                        }

                        if (newCanDevice.SwRev != null && infoRequestsIndex == 1)
                        {
                            infoRequestsIndex++;
                            count = 0;
                        }
                        else if (infoRequestsIndex == 1)
                        {
                            count++;
                        }

                        if (newCanDevice.SwPn != null && infoRequestsIndex == 2)
                        {
                            count = 0;
                        }
                        else if (infoRequestsIndex == 2)
                        {
                            count++;
                        }

                        infoRequest = infoRequests[infoRequestsIndex];
                        searchMsg.addPayload(infoRequest);
                        adapter.Send(searchMsg);
                        searchMsg.Payload.Clear();
                    }
                }, token);

                t.Start();

                if (await Task.WhenAny(t, Task.Delay(TASK_TIMEOUT, token)) == t)
                {
                    //Task completing without timeout means this device is valid
                    this.CANDevices.Add(newCanDevice);
                }
                else
                {
                    source.Cancel();
                    await t;
                }

                adapter.MessageRecieved -= collectData;
                t.Dispose();
                source.Dispose();
            }
        }

        /// <summary>
        /// Stores a reply only in the device at currentDevice, only if its sender address matches
        /// that device, and only if that field is still null.
        /// </summary>
        private void collectData(object sender, RXEventArgs e)
        {
            byte srcAddress = (byte)e.Msg.CANID;
            ushort PF = (ushort)(e.Msg.CANID >> 8);

            if (NewCanDevices[currentDevice].SrcAddress != srcAddress)
            {
                return;
            }

            switch (PF)
            {
                // The PF constants are shifted and cast the same way as the received ID, so both
                // compare as bits 8 to 23.
                case ((ushort)(J1939Helper.PF.sdp1 >> 8)):
                case ((ushort)(J1939Helper.PF.sdp2 >> 8)):
                case ((ushort)(J1939Helper.PF.sdp3 >> 8)):
                    //These are ignore-able
                    break;
                case ((ushort)(J1939Helper.PF.swRev >> 8)):
                    // Only the first reply for a field is kept, and the event is set only when
                    // something is stored, so repeated replies do not cut the loop's wait short.
                    if (NewCanDevices[currentDevice].SwRev == null)
                    {
                        NewCanDevices[currentDevice].SwRev = J1939Helper.getSwRevFromMsg(e.Msg);
                        deviceInfoRead.Set();
                    }
                    break;
                case ((ushort)(J1939Helper.PF.hwID >> 8)):
                    if (NewCanDevices[currentDevice].HwId == null)
                    {
                        NewCanDevices[currentDevice].HwId = J1939Helper.getHwIdFromMsg(e.Msg);
                        deviceInfoRead.Set();
                    }
                    break;
                case ((ushort)(J1939Helper.PF.sw >> 8)):
                    if (NewCanDevices[currentDevice].SwPn == null)
                    {
                        NewCanDevices[currentDevice].SwPn = J1939Helper.getSwPnFromMsg(e.Msg);
                        deviceInfoRead.Set();
                    }
                    break;
                default:
                    //NOP
                    break;
            }
        }
    }
}
