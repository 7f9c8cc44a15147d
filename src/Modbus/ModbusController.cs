/*
 * Runs Modbus requests over a BLE link on a background worker thread. Callers queue requests with
 * Add. The worker takes them one at a time, scans for the named device and binds its GATT
 * characteristic through ConnectAscii whenever the link is down, and exchanges each packet through
 * the shared ModbusBase object. Failed exchanges go back onto the queue. Good answers are decoded
 * into the MBTable register lists before the request's own callback runs. Link status reaches
 * connectCB as 0 (no device, or repeated failures), 1 (an exchange succeeded), -2 (port closed) or
 * -1 (worker ended); StartModbusThreadASCII starts the worker, StopModbusThread asks it to end,
 * and Disconnect releases the BLE objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Windows.Foundation;
using Windows.Devices;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using Windows.Devices.Enumeration;
using System.Runtime.InteropServices.WindowsRuntime;

namespace CytaVel.Modbus
{
    public class ModbusController
    {
        /// <summary>
        /// Guards the connected flag and the start and stop sequence; the request queue has its own
        /// lock.
        /// </summary>
        object startStopSync = new object();
        /// <summary>
        /// Requests are served in FIFO order, and every access takes requestsLock. A failed request
        /// is put back at the tail, so it is retried only after the requests already queued behind
        /// it.
        /// </summary>
        Queue<MBRequest> requests = new Queue<MBRequest>();
        object requestsLock = new object();
        /// <summary>
        /// The device currently in use. ConnectAscii sets it, and the worker replaces it with a
        /// freshly found one when it is null or no longer connected.
        /// </summary>
        BluetoothLEDevice boundDevice;
        byte address;
        /// <summary>
        /// Chunk size passed to ModbusASCII; ConnectAscii lowers it to the session's MaxPduSize
        /// minus 5 when it is larger.
        /// </summary>
        int bleSendPartSize;

        bool connected;
        public bool getConnected()
        {
            lock (startStopSync)
            {
                return connected;
            }
        }
        public void setConnected(bool v)
        {
            lock (startStopSync)
            {
                connected = v;
            }
        }

        bool isStopped;
        /// <summary>
        /// When set, the worker empties the whole queue on its next pass and then clears the flag.
        /// The worker sets it right after a reconnect.
        /// </summary>
        bool clearMBQueueEvent;
        ModbusBase modbus;
        MBTable mbTable;
        /// <summary>
        /// Receives (null, null, status) calls on the thread pool, so a slow handler never holds up
        /// the worker.
        /// </summary>
        public MBRequest.handleAnswer connectCB;
        /// <summary>
        /// Reads through the modbus object, so it needs a start or a successful ConnectAscii first;
        /// while modbus is null it throws NullReferenceException.
        /// </summary>
        public int MaxRegs
        {
            get
            {
                return this.modbus.GetMaxRegs();
            }
        }


        /// <summary>
        /// Only stores the table and status callback; no thread starts and no device is touched
        /// until StartModbusThreadASCII.
        /// </summary>
        public ModbusController(MBTable table, MBRequest.handleAnswer cb)
        {
            this.connectCB = cb;
            this.mbTable = table;
            this.connected = false;
        }

        private Thread mbThread;
        private BluetoothLEDevice bleClient;
        private string bleDeviceName;
        public ModbusBase getModbus()
        {
            return modbus;
        }

        public bool getClearMBQueueEvent()
        {
            return clearMBQueueEvent;
        }

        /// <summary>
        /// Safe to call from any thread because the enqueue is under requestsLock; null requests
        /// are ignored.
        /// </summary>
        public void Add(MBRequest req)
        {
            if (req == null)
            {
                return;
            }
            lock (requestsLock)
            {

                requests.Enqueue(req);
            }
        }


        /// <summary>
        /// Blocks the calling thread for up to 5 seconds while an active scan runs. Each
        /// advertisement opens the device by its address, and the first device whose Name equals
        /// bleDevName is returned. If none matches in time, null is returned.
        /// </summary>
        static BluetoothLEDevice FindBleDevice(string bleDevName)
        {
            var tcs = new TaskCompletionSource<BluetoothLEDevice>();

            var watcher = new BluetoothLEAdvertisementWatcher
            {
                ScanningMode = BluetoothLEScanningMode.Active,
            };
            // Handlers can run concurrently for several advertisements; TrySetResult succeeds only
            // once, so just one device is kept and the scan stops there.
            watcher.Received += async (BluetoothLEAdvertisementWatcher w, BluetoothLEAdvertisementReceivedEventArgs eventArgs) =>
            {
                var device = await BluetoothLEDevice.FromBluetoothAddressAsync(eventArgs.BluetoothAddress);
                if ((device != null) && (String.IsNullOrEmpty(device.Name) == false))
                {
                    if (device.Name == bleDevName && tcs.TrySetResult(device))
                    {
                        watcher.Stop();
                        return;
                    }
                }
                // Any other device, or a later copy of the one found, is released.
                device?.Dispose();
            };
            watcher.Start();
            // Timeout is 5000 ms; once the task has completed, Result does not block.
            if (tcs.Task.Wait(5000))
            {
                return tcs.Task.Result;
            }

            if ((watcher.Status != BluetoothLEAdvertisementWatcherStatus.Stopped) || (watcher.Status != BluetoothLEAdvertisementWatcherStatus.Stopping))
            {
                watcher.Stop();
            }

            return null;
        }

        /// <summary>
        /// Worker loop started by StartModbusThreadASCII. Each pass clears the queue if asked,
        /// dequeues one request, reconnects if needed, sends it with a 4 s timeout, and then either
        /// requeues it or decodes the answer and runs its callback.
        /// </summary>
        void call()
        {
            try
            {
                // Counts consecutive failed exchanges, and is reset to 0 by any exchange that
                // returns mbOk.
                int connect_retry = 0;
                // A worker that a later start has replaced ends too, even if the stop flag was
                // cleared again before it looked.
                while (!isStopped && mbThread == Thread.CurrentThread)
                {
                    MBRequest current = null;
                    try
                    {
                        lock (requestsLock)
                        {
                            if (clearMBQueueEvent)
                            {
                                requests.Clear();
                                clearMBQueueEvent = false;
                            }
                        }

                        lock (requestsLock)
                        {
                            current = (requests.Count > 0) ? requests.Dequeue() : null;
                        }
                        if (current == null)
                        {
                            // Empty queue: poll again after 100 ms, so a new request waits at most
                            // about that long before it is picked up.
                            Thread.Sleep(100);
                            continue;
                        }

                        if ((boundDevice == null) || (boundDevice.ConnectionStatus != BluetoothConnectionStatus.Connected))
                        {
                            Console.WriteLine("Attempting to connect to BLE device...");
                            Logger.LogMessage("Attempting to connect to BLE device...");

                            // This can block the worker for up to 5 seconds per attempt, plus the
                            // timeouts inside ConnectAscii.
                            boundDevice = FindBleDevice(this.bleDeviceName);
                            // A device that is found but fails to connect is released and handled
                            // like a device not found, so it is searched for again.
                            if (boundDevice != null && !ConnectAscii(boundDevice, bleSendPartSize))
                            {
                                boundDevice.Dispose();
                                boundDevice = null;
                            }
                            if (boundDevice == null)
                            {
                                // Status 0 means no usable device was found; the search repeats
                                // about every second while requests keep arriving.
                                Task.Run(() =>
                                {
                                    connectCB(null, null, 0);
                                });

                                Console.WriteLine("No BLE devices found. Retrying in 1 second...");
                                Logger.LogMessage("No BLE devices found. Retrying in 1 second...");
                                Thread.Sleep(1000);
                                continue;
                            }
                            else
                            {
                                Console.WriteLine("Connected to device: " + boundDevice.Name);
                                Logger.LogMessage("Connected to device: " + boundDevice.Name);

                                // After a reconnect, the request just dequeued is still sent. On
                                // the next pass everything queued behind it is dropped.
                                clearMBQueueEvent = true;
                            }
                        }

                        MBPacket ans = new MBPacket();
                        // Waits up to 4000 ms for the answer, which is filled into ans.
                        ModbusBase.MBState result = modbus.SendAndReadSync(current.Packet, ans, 4000);
                        if (result != ModbusBase.MBState.mbOk)
                        {
                            // The post-increment means the first three failures in a row report
                            // nothing. The fourth sees 3 > 2 and reports 0, and so does every
                            // later failure until a success resets the count.
                            if (connect_retry++ > 2)
                            {
                                Task.Run(() =>
                                {
                                    connectCB(null, null, 0);
                                });
                            }

                            // A closed port ends the worker. Status -2 is sent here, and the exit
                            // block then clears the queue and sends -1; both run on the thread
                            // pool, so their order is not fixed.
                            if (result == ModbusBase.MBState.mbPortClosed)
                            {
                                Task.Run(() =>
                                {
                                    connectCB(null, null, -2);
                                });
                                isStopped = true;
                                break; // порт закрыт - выходим из потока
                            }

                            // перекладываем в очеред снова
                            current.answered = false;
                            lock (requestsLock)
                            {
                                requests.Enqueue(current);
                            }
                            Thread.Sleep(100);
                            continue;
                        }
                        // A successful exchange resets the failure count and reports status 1,
                        // even when the answer then turns out to carry an error.
                        connect_retry = 0;

                        Task.Run(() =>
                        {
                            connectCB(null, null, 1);
                        });


                        // The callback receives this clone and the ans object, not current.Packet
                        // itself.
                        MBPacket req = (MBPacket)current.Packet.Clone();
                        var cb = current.Callback;

                        // Answers with an error are requeued like failed exchanges, but they do
                        // not add to connect_retry, which was just reset.
                        if (ans.HasError())
                        {
                            // перекладываем в очеред снова
                            current.answered = false;
                            lock (requestsLock)
                            {
                                requests.Enqueue(current);
                            }
                            Thread.Sleep(100);
                            continue;
                        }

                        // The table is updated before the callback is scheduled, so the callback
                        // sees the new register values.
                        ProcessModbusRequest(req, ans);

                        current.answered = true;

                        if (cb != null)
                        {
                            Task.Run(() =>
                            {
                                cb(req, ans, current.user_data);
                            });
                        }
                    }
                    catch (Exception exc)
                    {
                        // An exception puts the request back only if one had already been
                        // dequeued; the loop then carries on.
                        if (current != null)
                        {
                            current.answered = false;
                            lock (requestsLock)
                            {
                                requests.Enqueue(current);
                            }
                            Thread.Sleep(100);
                        }

                        Console.WriteLine("ModbusController::call Error: " + exc.Message);
                        Logger.LogMessage("ModbusController::call Error: " + exc.Message);
                    }

                }

                // Requests left when the worker ends are dropped, and status -1 is then reported,
                // unless a newer worker has taken over the queue.
                if (mbThread == Thread.CurrentThread)
                {
                    lock (requestsLock)
                    {
                        requests.Clear();
                    }

                    Task.Run(() => { connectCB(null, null, -1); });
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("ModbusController::call1 Error: " + exc.Message);
            }
        }

        /// <summary>
        /// Disposes, in order, the service behind chWrite, every GATT service of the bound device
        /// together with its session, the stored session, and finally the device. It clears the
        /// fields too, so the next send makes the worker search again.
        /// </summary>
        public void CloseBleConnection()
        {
            // The device in use is the one the last connect bound, whether it was handed to the
            // start or found by the worker.
            if (boundDevice != null)
            {
                IReadOnlyList<GattDeviceService> services = boundDevice.GattServices;
                // Uses the first characteristic only; this is skipped when no characteristic was
                // bound.
                chWrite?.Characteristics[0].Service.Dispose();
                chWrite = null;
                chRead = null;
                foreach (var service in services)
                {
                    service.Session.MaintainConnection = false;
                    service.Session.Dispose();
                    service.Dispose();
                }
                if (session != null)
                {
                    session.Dispose();
                    session = null;
                }
                boundDevice.Dispose();
                boundDevice = null;
                GC.Collect();
            }
        }

        /// <summary>
        /// Reads the start register from request bytes 0–1 and a second field from bytes 2–3. Both
        /// are big-endian on the wire and are swapped into a little-endian buffer. Example: data 00
        /// 10 00 05 becomes buffer 10 00 05 00, giving StartReg 16 and 5 as the second field on a
        /// little-endian host.
        /// </summary>
        public void ProcessModbusRequest(MBPacket req, MBPacket ans)
        {
            ushort StartReg = 0;
            ushort Count = 0;
            short Value = 0;

            // An answer with bit 0x80 set in its function code, for example 0x83, is an exception
            // reply and leaves the table unchanged.
            bool mb_exception = (ans.CommandNo & 0x80) == 0x80;
            int command = ans.CommandNo;

            if (mb_exception)
            {
                return;
            }

            byte[] shortBuffer = new byte[4];
            // With fewer than four request bytes, the start register and the second field both
            // stay 0.
            if (req.data.Count > 3)
            {
                shortBuffer[0] = req.data[1];
                shortBuffer[1] = req.data[0];
                shortBuffer[2] = req.data[3];
                shortBuffer[3] = req.data[2];
                StartReg = BitConverter.ToUInt16(shortBuffer, 0);
            }
            // Read functions and multi-register presets treat the second field as a register
            // count, while single coil and single register writes treat it as the written value.
            switch (command)
            {
                case (int)ModbusFunction.mbReadCoilsStatus:
                case (int)ModbusFunction.mbReadInputDiscreteStatus:
                case (int)ModbusFunction.mbReadInputRegs:
                case (int)ModbusFunction.mbReadHoldRegs:
                case (int)ModbusFunction.mbPresetHoldRegs:
                    Count = BitConverter.ToUInt16(shortBuffer, 2);
                    break;

                case (int)ModbusFunction.mbForceCoil:
                case (int)ModbusFunction.mbPresetHoldReg:
                    Value = BitConverter.ToInt16(shortBuffer, 2);
                    break;
            }

            VichExecuteSlaveAnswer(command, ans.data, StartReg, Count, Value, mbTable);
        }

        /// <summary>
        /// Sends the answer to the handler for its function code, passing the matching MBTable
        /// list. Codes not listed are ignored, and only the read handlers write into the table.
        /// </summary>
        private void VichExecuteSlaveAnswer(int command, List<byte> inparams, UInt16 StartReg, UInt16 Count, Int16 Value, MBTable table)
        {
            switch (command)
            {
                case (int)ModbusFunction.mbReadHoldRegs:
                    VichReadHoldingRegistersSlaveAnswer(inparams, StartReg, Count, table.Holdings);
                    break;
                case (int)ModbusFunction.mbReadInputRegs:
                    VichReadInputRegistersSlaveAnswer(inparams, StartReg, Count, table.Inputs);
                    break;
                case (int)ModbusFunction.mbReadInputDiscreteStatus:
                    VichReadDiscreteRegisterSlaveAnswer(inparams, StartReg, Count, table.Discretes);
                    break;
                case (int)ModbusFunction.mbPresetHoldReg:
                    VichPresetSingleRegisterSlaveAnswer(inparams, StartReg, Value);
                    break;
                case (int)ModbusFunction.mbPresetHoldRegs:
                    VichPresetHoldRegistersSlaveAnswer(inparams, StartReg, Count);
                    break;
                case (int)ModbusFunction.mbForceCoil:
                    VichForceCoilRegisterSlaveAnswer(inparams, StartReg, Value);
                    break;
                case (int)ModbusFunction.mbReadCoilsStatus:
                    VichGetCoilRegisterSlaveAnswer(inparams, StartReg, Count, table.Coils);
                    break;
            }
        }

        /// <summary>
        /// Answer byte 0 holds the number of data bytes, and bits are read least significant first.
        /// The last byte gives only Count % 8 bits when that is nonzero. Example: Count 10 means 2
        /// bytes, with 8 bits from the first and 2 from the second, filling coils StartReg to
        /// StartReg+9.
        /// </summary>
        private void VichGetCoilRegisterSlaveAnswer(List<byte> inparams, ushort StartReg, ushort Count, List<TableEntry> Coils)
        {
            int numbytes = inparams[0];    //номер байт в поле ответа
            int numRegisters;
            int remainder = (Count % 8);
            for (numRegisters = 0; numRegisters < numbytes; numRegisters++)
            {
                int numBits = 8;
                if ((numRegisters == numbytes - 1) && (remainder != 0))
                {
                    numBits = remainder;
                }
                for (int j = 0; j < numBits; j++)
                {
                    int flag = ((inparams[numRegisters + 1] & (1 << j)) == 0) ? 0 : 1;
                    SetFlagFromData(StartReg++, flag, Coils, Coils.Count);
                }
            }
        }

        /// <summary>
        /// Finds the entry by regNum through List.BinarySearch, so the list must be sorted in the
        /// order TableEntry's default comparison uses. Flags for registers with no entry are
        /// skipped, and stored ones first pass through ModbusBase.ReverseWord.
        /// </summary>
        private void SetFlagFromData(ushort Reg, int Value, List<TableEntry> coils, int size)
        {
            TableEntry te = new TableEntry();
            te.regNum = Reg;
            int registerNum = coils.BinarySearch(te);
            if (registerNum >= 0)
            {
                SetRegFromData(coils[registerNum], ModbusBase.ReverseWord((Int16)Value));
            }
        }

        /// <summary>
        /// Reads the echoed address and value from the first four answer bytes, low byte first, so
        /// the answer must hold at least four bytes. The table is not changed.
        /// </summary>
        private void VichForceCoilRegisterSlaveAnswer(List<byte> inparams, UInt16 startReg, Int16 value)
        {
            int answAdr = (inparams[0] & 0xFF) | ((inparams[1] << 8) & 0xFF00);
            int answValue = (inparams[2] & 0xFF) | ((inparams[3] << 8) & 0xFF00);
            if (answAdr == startReg)// check answer correctly
            {

            }

        }

        /// <summary>
        /// Same four-byte echo decoding as the single-coil handler, low byte first; the table is
        /// not changed.
        /// </summary>
        private void VichPresetHoldRegistersSlaveAnswer(List<byte> inparams, ushort startReg, ushort count)
        {
            int answAdr = (inparams[0] & 0xFF) | ((inparams[1] << 8) & 0xFF00);
            int answValue = (inparams[2] & 0xFF) | ((inparams[3] << 8) & 0xFF00);
            if (answAdr == startReg)// check answer correctly
            {

            }

        }

        /// <summary>
        /// Same four-byte echo decoding as the single-coil handler; the table is not changed.
        /// </summary>
        private void VichPresetSingleRegisterSlaveAnswer(List<byte> inparams, ushort startReg, Int16 value)
        {
            int answAdr = (inparams[0] & 0xFF) | ((inparams[1] << 8) & 0xFF00);
            int answValue = (inparams[2] & 0xFF) | ((inparams[3] << 8) & 0xFF00);
            if (answAdr == startReg)// check answer correctly
            {

            }

        }

        /// <summary>
        /// Same bit unpacking as the coil handler, applied to the discrete inputs list.
        /// </summary>
        private void VichReadDiscreteRegisterSlaveAnswer(List<byte> inparams, ushort StartReg, ushort Count, List<TableEntry> discretes)
        {
            int numbytes = inparams[0];    //номер байт в поле ответа
            int numRegisters;
            int remainder = (Count % 8);
            for (numRegisters = 0; numRegisters < numbytes; numRegisters++)
            {
                int numBits = 8;
                if ((numRegisters == numbytes - 1) && (remainder != 0))
                {
                    numBits = remainder;
                }
                for (int j = 0; j < numBits; j++)
                {
                    int flag = ((inparams[numRegisters + 1] & (1 << j)) == 0) ? 0 : 1;
                    SetFlagFromData(StartReg++, flag, discretes, discretes.Count);
                }
            }
        }

        /// <summary>
        /// Drops the leading byte-count byte, so register data starts at buffer offset 0. The
        /// buffer is one byte longer than needed, and that last byte stays 0.
        /// </summary>
        private void VichReadInputRegistersSlaveAnswer(List<byte> inparams, ushort StartReg, ushort Count, List<TableEntry> inputs)
        {
            int i;
            byte[] shortBuffer = new byte[inparams.Count];
            for (i = 1; i < inparams.Count; i++)
            {
                shortBuffer[i - 1] = inparams[i];
            }
            SetRegisterValues(StartReg, Count, shortBuffer, inputs);
        }

        /// <summary>
        /// Same byte-count stripping as the input-register handler, applied to the holding
        /// registers.
        /// </summary>
        private void VichReadHoldingRegistersSlaveAnswer(List<byte> inparams, ushort StartReg, ushort Count, List<TableEntry> holdings)
        {
            int i;
            byte[] shortBuffer = new byte[inparams.Count];
            for (i = 1; i < inparams.Count; i++)
            {
                shortBuffer[i - 1] = inparams[i];
            }
            SetRegisterValues(StartReg, Count, shortBuffer, holdings);
        }

        /// <summary>
        /// Register BaseReg+k is read from buffer bytes 2k and 2k+1. The offset advances even for
        /// registers with no table entry, so later values stay aligned. endReg is an int, so
        /// BaseReg + Count does not wrap past 65535.
        /// </summary>
        private void SetRegisterValues(ushort BaseReg, ushort Count, byte[] shortBuffer, List<TableEntry> registers)
        {
            int endReg = BaseReg + Count;
            int offset = 0;
            for (int reg = BaseReg; reg < endReg; reg++)
            {
                TableEntry te = new TableEntry();
                te.regNum = (ushort)reg;
                int registerNum = registers.BinarySearch(te);
                if (registerNum >= 0)
                {
                    // BitConverter reads in host order, so on a little-endian host the wire bytes
                    // 12 34 give 0x3412.
                    SetRegFromData(registers[registerNum], BitConverter.ToInt16(shortBuffer, offset));
                }
                offset += 2;
            }
        }

        private void SetRegFromData(TableEntry tableEntry, short v)
        {
            // An entry's offset counts 16-bit words, so it is doubled to get the byte position in
            // its data buffer.
            tableEntry.data.PutShort(tableEntry.offset * 2, v);
        }

        /// <summary>
        /// After a successful ConnectAscii, read and write use the same characteristic result; when
        /// enabling notifications fails, both are null.
        /// </summary>
        public GattCharacteristicsResult chRead { get; private set; }
        public GattCharacteristicsResult chWrite { get; private set; }
        public GattSession session { get; private set; }

        #region public members

        public byte getAddress()
        {
            return this.address;
        }
        public void setAddress(byte address)
        {
            this.address = address;
        }

        /// <summary>
        /// Replaces mbThread with a new worker, and any older worker sees it is no longer current
        /// and exits. The modbus object is built here only if none exists yet. Always returns true.
        /// </summary>
        public bool StartModbusThreadASCII(BluetoothLEDevice bleClient, int bleSendPartSize, string bleDeviceName)
        {
            lock (startStopSync)
            {
                this.bleClient = bleClient;
                this.bleDeviceName = bleDeviceName;
                isStopped = false;
                if (this.modbus == null)
                {
                    // The protocol object is created only once here; ConnectAscii replaces it with
                    // one bound to the freshly found characteristics.
                    modbus = new ModbusASCII(this.chRead, this.chWrite, this.session, address, bleSendPartSize);
                }

                mbThread = new Thread(call);
                mbThread.Start();
                mbThread.IsBackground = true;
            }
            return true;
        }

        /// <summary>
        /// Only raises the flag. The worker exits after its current step, which can take up to the
        /// 4 s send timeout or a search. Nothing is joined or disconnected here.
        /// </summary>
        public bool StopModbusThread()
        {
            lock (startStopSync)
            {
                isStopped = true;
            }
            return true;
        }

        /// <summary>
        /// Binds the device, sets the Modbus address to 1, and then requests access, finds the
        /// service, finds the characteristic, reads its CCCD and enables notifications, each step
        /// under its own timeout. A timeout returns false at once. Each loop makes up to four
        /// attempts: after the fourth failure retry is 3, so 3 &lt; 3 ends the loop with retry at
        /// 4, and the code goes on to the next step.
        /// </summary>
        public bool ConnectAscii(BluetoothLEDevice client, int bleSendPartSize)
        {
            this.boundDevice = client;
            this.address = 1;
            this.bleSendPartSize = bleSendPartSize;

            try
            {
                Task<DeviceAccessStatus> accessRequestTask = boundDevice.RequestAccessAsync().AsTask();
                if (accessRequestTask.Wait(3000) == false)
                {
                    Logger.LogMessage($"boundDevice.RequestAccessAsync() failed by timeout");
                    return false;
                }

                var accessStatus = accessRequestTask.Result;
                Logger.LogMessage($"boundDevice.RequestAccessAsync() finished with result: {accessStatus.ToString()}");

                if (accessStatus == DeviceAccessStatus.Allowed)
                {
                    GattDeviceServicesResult cts = null;
                    int retry = 0;
                    do
                    {
                        // Only the first service returned for this fixed UUID is used from here
                        // on.
                        Task<GattDeviceServicesResult> task = boundDevice.GetGattServicesForUuidAsync(Guid.Parse("0000ffe0-0000-1000-8000-00805f9b34fb")).AsTask();
                        if (task.Wait(20000) == false)
                        {
                            Logger.LogMessage($"boundDevice.GetGattServicesForUuidAsync 0 failed by timeout");
                            return false;
                        }
                        cts = task.Result;
                        if (cts.Status == GattCommunicationStatus.Success)
                        {
                            break;
                        }

                    } while (retry++ < 3);
                    Logger.LogMessage($"boundDevice.GetGattServicesForUuidAsync 0 finished with result: {cts.Status} {cts.ProtocolError}, retry = {retry}");


                    retry = 0;
                    
                    do
                    {
                        Task<GattCharacteristicsResult> taska = cts.Services[0].GetCharacteristicsForUuidAsync(Guid.Parse("0000ffe1-0000-1000-8000-00805f9b34fb")).AsTask();
                        if (taska.Wait(20000) == false)
                        {
                            Logger.LogMessage($"service.Services[0].GetCharacteristicsForUuidAsync 1 failed by timeout");
                            return false;
                        }
                        chWrite = taska.Result;
                        
                        if (chWrite.Status == GattCommunicationStatus.Success)
                        {
                            break;
                        }

                    } while (retry++ < 3);
                    Logger.LogMessage($"service.Services[0].GetCharacteristicsForUuidAsync finished with result: {chWrite.Status} {chWrite.ProtocolError}, retry = {retry}");

                    retry = 0;
                    
                    GattReadClientCharacteristicConfigurationDescriptorResult cccd = null;
                    do
                    {
                        Task<GattReadClientCharacteristicConfigurationDescriptorResult> task = chWrite.Characteristics[0].ReadClientCharacteristicConfigurationDescriptorAsync().AsTask();
                        if (task.Wait(20000) == false)
                        {
                            Logger.LogMessage($"chWrite.Characteristics[0].ReadClientCharacteristicConfigurationDescriptorAsync failed by timeout");
                            return false;
                        }

                        cccd = task.Result;
                        if (cccd.Status == GattCommunicationStatus.Success)
                        {
                            break;
                        }

                    } while (retry++ < 3);

                    Logger.LogMessage($"chWrite.Characteristics[0].ReadClientCharacteristicConfigurationDescriptorAsync finished with result: {cccd.Status} {cccd.ProtocolError}, retry = {retry}");

                    retry = 0;

                    // These flags are only logged; the notify write below runs whatever they hold.
                    bool hasNotify = ((cccd.ClientCharacteristicConfigurationDescriptor & GattClientCharacteristicConfigurationDescriptorValue.Notify)
                                                == GattClientCharacteristicConfigurationDescriptorValue.Notify);
                    bool hasIndicate = ((cccd.ClientCharacteristicConfigurationDescriptor & GattClientCharacteristicConfigurationDescriptorValue.Indicate)
                                                == GattClientCharacteristicConfigurationDescriptorValue.Indicate);

                    Logger.LogMessage($"chWrite has notify = {hasNotify}, has indicate = {hasIndicate}, characteristicsCount = {chWrite.Characteristics.Count()}");


                    GattCommunicationStatus status = GattCommunicationStatus.Unreachable;
                    do
                    {
                        // Enables notifications on the same characteristic used for writing, which
                        // is why chRead becomes chWrite on success.
                        Task<GattCommunicationStatus> task = chWrite.Characteristics[0].WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify).AsTask();

                        if (task.Wait(6000) == false)
                        {
                            Logger.LogMessage($"chWrite.Characteristics[0].WriteClientCharacteristicConfigurationDescriptorAsync failed by timeout");
                            return false;
                        }
                        status = task.Result;
                        if (status == GattCommunicationStatus.Success)
                        {
                            break;
                        }
                    } while (retry++ < 3);
                    Logger.LogMessage($"chWrite.Characteristics[0].WriteClientCharacteristicConfigurationDescriptorAsync finished with result: {status}, retry = {retry}");
                    if (status == GattCommunicationStatus.Success)
                    {
                        Logger.LogMessage($"chWrite success");
                        chRead = chWrite;
                    }
                    else
                    {
                        Logger.LogMessage($"chWrite failed");
                        chRead = null;
                        chWrite = null;
                    }
                    session = cts.Services[0].Session;
                    int maxPduSize = cts.Services[0].Session.MaxPduSize;
                    Logger.LogMessage($"maxPduSize = {maxPduSize}, bleSendPartSize = {bleSendPartSize}");
                    Console.WriteLine($"maxPduSize = {maxPduSize}, bleSendPartSize = {bleSendPartSize}");
                    // Example: with MaxPduSize 23 the limit is 18, so a requested part size of 20
                    // is lowered to 18, while 15 is kept.
                    if (this.bleSendPartSize > cts.Services[0].Session.MaxPduSize - 5)
                    {
                        this.bleSendPartSize = maxPduSize - 5;

                        Logger.LogMessage($"bleSendPartSize forced to {bleSendPartSize}");
                        Console.WriteLine($"bleSendPartSize forced to {bleSendPartSize}");
                    }

                    // Each successful connect adds this handler to the session it has just bound.
                    cts.Services[0].Session.MaxPduSizeChanged += Session_MaxPduSizeChanged;

                    this.isStopped = false;
                    // Replaces the protocol object the worker uses, so the next send goes through
                    // the new characteristics and chunk size.
                    this.modbus = new ModbusASCII(chRead, chWrite, cts.Services[0].Session, address, this.bleSendPartSize);
                    return true;
                }
                else
                {
                    // Access denied: the worker loop is told to end, and the modbus object is
                    // dropped.
                    this.isStopped = true;
                    this.modbus = null;
                    return false;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("ble on try Connect open error:" + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Passes the new size on to the current protocol object; bleSendPartSize itself is not
        /// recomputed here.
        /// </summary>
        private void Session_MaxPduSizeChanged(GattSession sender, object args)
        {
            Logger.LogMessage("BLE MaxPduSize was changed to " + sender.MaxPduSize);
            Console.WriteLine("BLE MaxPduSize was changed to " + sender.MaxPduSize);
            if (this.modbus != null)
            {
                this.modbus.SetInitialMaxPduSize(sender.MaxPduSize);
            }
        }

        /// <summary>
        /// Does not stop the worker. If requests are still queued, it searches for the device again
        /// on its next send.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                // The protocol object, if any, is shut down before the GATT objects it uses are
                // disposed; any exception is logged and swallowed.
                this.modbus?.Disconnect();
                CloseBleConnection();
            }
            catch (Exception e)
            {
                Console.WriteLine("cp on try Disconnect close error:" + e.Message);
            }
        }
        #endregion



    }
}
