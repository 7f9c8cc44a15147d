/*
 * Loads a firmware image from a file or a byte array, reads its version, date and boot-loader flag
 * from a header at fixed offsets, and uploads it to the meter over Modbus. StartLoad stores the
 * callbacks, sets IsLoading and calls LoadFirmware, which blocks the calling thread on an
 * AutoResetEvent until the answer callback ends the transfer. The transfer first writes the image
 * size to a holding register. It then sends the image in chunks of up to 500 bytes with command
 * 114, queuing each chunk from the answer to the one before, and finally sets the update flag and
 * reads back the error and version registers. The fwpos counter and the result flag are shared
 * between LoadFirmware and that callback, and Open must come before GetInfo or loading.
 */
using CytaVel.Modbus;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;

namespace CytaVel
{
    public class FirmwareLoader
    {
        string path;
        byte[] data;
        /// <summary>
        /// ASCII copy of data, used only to search for the header markers; bytes above 127 become
        /// '?' in it, which does not affect the search.
        /// </summary>
        string sdata;
        /// <summary>
        /// Cached header info; GetInfo returns it until asked to invalidate.
        /// </summary>
        Info fwInfo;
        bool isValid;

        public bool IsLoading { get; private set; }

        public double Progress { get; private set; }
        public Window Owner { get; }
        bool isBoot;

        ModbusController mbController;
        MBRegManager mbRegManager;

        public bool IsValid => isValid;

        /// <summary>
        /// Header values decoded from an image: the version text, the raw date value and whether
        /// the image is for the boot loader.
        /// </summary>
        public class Info
        {
            public string fwversion { get; private set; }
            public uint date { get; private set; }
            public bool isBoot { get; private set; }
            public Info(uint fwver, uint date, bool isBoot)
            {
                this.date = date;
                // Each byte of the 32-bit version is taken on its own, top byte first, and the
                // bytes are then rejoined in pairs. Example: 0x0001000A gives v1=0, v2=1, v3=0,
                // v4=10, so fwversion is "1.10".
                ushort v1 = (ushort)((fwver >> 24) & 0xff);
                ushort v2 = (ushort)((fwver >> 16) & 0xff);
                ushort v3 = (ushort)((fwver >> 8) & 0xff);
                ushort v4 = (ushort)(fwver & 0xff);
                // High and low 16 bits, as FirmwareUtils.FirmwareToString shows the meter's own version.
                fwversion = ((v1 << 8) | v2).ToString() + "." + ((v3 << 8) | v4).ToString();
                this.isBoot = isBoot;
            }

            public override string ToString()
            {
                // Three display lines: the image kind, the version, and the date converted by
                // IsoDateToStr.
                return (isBoot ? "Прошивка загрузчика" : "Основная прошивка") + Environment.NewLine +
                    "Версия прошивки: " + fwversion + Environment.NewLine +
                    "Дата: " + Utils.DateTimeUtils.IsoDateToStr(date);
            }
        }

        /// <summary>
        /// Leaves the loader empty and not valid, with no controller, register manager or owner
        /// set, so an instance made this way can open and inspect an image but LoadFirmware cannot
        /// reach a device.
        /// </summary>
        public FirmwareLoader()
        {
            isValid = false;
            isBoot = false;
            sdata = "";
            path = "";
            data = null;
        }

        /// <summary>
        /// Used for uploading. The controller carries the packets, the register manager supplies
        /// registers by name, and the owner window's dispatcher shows error boxes raised from the
        /// answer callback.
        /// </summary>
        public FirmwareLoader(ModbusController mbController, MBRegManager mbRegManager, Window owner)
        {
            Owner = owner;
            this.mbController = mbController;
            this.mbRegManager = mbRegManager;
        }

        /// <summary>
        /// Parses the header on the first call or when invalidate is true, and otherwise returns
        /// the cached result.
        /// </summary>
        public Info GetInfo(bool invalidate = false)
        {
            if (fwInfo != null && !invalidate)
                return fwInfo;
            int sp = sdata.IndexOf("BTHDRS");
            int ep = sdata.IndexOf("BTHDRE");
            // The image counts as valid when both marker strings occur anywhere in it.
            isValid = (sp != -1) && (ep != -1);
            // Fixed offsets: header size at byte 6, version at 10 and issue date at 14, read by
            // BitConverter in the machine's byte order. An image shorter than 18 bytes makes these
            // reads throw.
            uint hdrSize = BitConverter.ToUInt32(data, 6);
            uint fwver = BitConverter.ToUInt32(data, 10);
            uint fwDateOfIssue = BitConverter.ToUInt32(data, 14);
            bool isBoot = false;
            // Only a header of at least 41 bytes carries the boot-loader flag, at byte 62; with a
            // shorter header the image is treated as main firmware.
            if (hdrSize >= 41)
                isBoot = (data[62] == 1);
            fwInfo = new Info(fwver, fwDateOfIssue, isBoot);
            return fwInfo;
        }

        /// <summary>
        /// Reads the whole file, recomputes validity and refreshes the cached header. It returns
        /// true whenever it returns, and a read failure comes out as an exception from
        /// File.ReadAllBytes.
        /// </summary>
        public bool Open(string path)
        {
            data = File.ReadAllBytes(path);
            sdata = Encoding.ASCII.GetString(data);
            IsLoading = false;
            isValid = (sdata.IndexOf("BTHDRS") != -1) && (sdata.IndexOf("BTHDRE") != -1);
            fwInfo = GetInfo(true);
            return true;
        }

        /// <summary>
        /// Same as the file overload, but it keeps the caller's array itself, so later changes to
        /// that array change what is uploaded.
        /// </summary>
        public bool Open(byte[] cdata)
        {
            data = cdata;
            sdata = Encoding.ASCII.GetString(data);
            IsLoading = false;
            isValid = (sdata.IndexOf("BTHDRS") != -1) && (sdata.IndexOf("BTHDRE") != -1);
            fwInfo = GetInfo(true);
            return true;
        }

        /// <summary>
        /// 100 and 101 both count as success; any other code is reported with its number.
        /// </summary>
        public static string GetUpdateStatus(ushort v)
        {
            if (v == 100 || v == 101)
                return "успешно";
            return "произошла ошибка. код " + v.ToString();
        }

        /// <summary>
        /// Only clears the flag. The next answer callback sees it, releases LoadFirmware with a
        /// false result and queues no further chunk.
        /// </summary>
        internal void Stop()
        {
            IsLoading = false;
        }

        /// <summary>
        /// Returns false at once for an empty image. Otherwise it blocks the caller on waitHandle
        /// until the answer callback sets it.
        /// </summary>
        internal bool LoadFirmware()
        {
            if (data == null || data.Length <= 0)
                return false;
            // The device is told the total image length through mb_fwUpdateSize, written
            // synchronously before any chunk is sent.
            MBReg fwUpdateSize = mbRegManager.GetReg("mb_fwUpdateSize");
            fwUpdateSize.SetInt32(data.Length);
            List<MBReg> sizeRegs = new List<MBReg>();
            sizeRegs.Add(fwUpdateSize);
            List<MBPacket> sizeAnswers = new List<MBPacket>();
            ModbusUtils.SendPacketsSync(mbController, mbController.getAddress(),
                ModbusFunction.mbPresetHoldRegs, sizeRegs, sizeAnswers);

            // fwpos is the next byte to send. The lambda captures it, so each chunk built in the
            // callback continues where the previous one stopped.
            int fwpos = 0;
            int size = data.Length;

            bool result = false;
            AutoResetEvent waitHandle = new AutoResetEvent(false);
            MBRequest firstRequest = new MBRequest();
            firstRequest.packet.Addr = mbController.getAddress();
            firstRequest.packet.CommandNo = 114;

            // Chunks carry at most 500 image bytes. Example: a 1200-byte image goes as 500, 500
            // and 200 bytes at offsets 0, 500 and 1000.
            int bufsize = size - fwpos;
            if (bufsize > 500)
                bufsize = 500;

            firstRequest.packet.data.Clear();
            // Each packet starts with the 4-byte offset of its chunk in the image, followed by the
            // chunk bytes.
            firstRequest.packet.data.AddRange(BitConverter.GetBytes(fwpos));
            for (int i = 0; i < bufsize; i++)
                firstRequest.packet.data.Add(data[fwpos++]);

            firstRequest.priority = PriorityConsts.HOLDING_PRIORITY;
            result = false;

            // Declared as null first so that the lambda can refer to itself and be attached as the
            // callback of every following request.
            MBRequest.handleAnswer onAnswer = null;
            onAnswer = (request, answer, user_data) =>
            {
                // Checked on every answer, so Stop takes effect between chunks.
                if (!IsLoading)
                {
                    result = false;
                    waitHandle.Set();
                    return;
                }
                // The first data byte of each answer is the device status for that chunk; a
                // nonzero value aborts the transfer with a message box.
                byte err = answer.data[0];
                if (err != 0)
                {
                    String serr = "Ошибка загрузки прошивки. Код ошибки: " + err.ToString();
                    Owner.Dispatcher.Invoke(() => MsgBox.Show(Owner, serr, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error));
                    result = false;
                    waitHandle.Set();
                }
                else
                {
                    // fwpos reaching size means this answer is for the last chunk.
                    if (fwpos >= size)
                    {
                        onUpdate?.Invoke(fwpos, size);

                        List<MBReg> regs = new List<MBReg>();
                        // Writing 1 to mb_fwUpdateFlag is repeated after a 3-second pause.
                        MBReg reg = mbRegManager.GetReg("mb_fwUpdateFlag");
                        reg.SetInt16(1);
                        regs.Add(reg);
                        List<MBPacket> packets = new List<MBPacket>();
                        ModbusUtils.SendPacketsSync(mbController, mbController.getAddress(),
                            ModbusFunction.mbPresetHoldRegs, regs, packets);

                        Thread.Sleep(3000);
                        regs.Clear();
                        reg.SetInt16(1);
                        regs.Add(reg);
                        ModbusUtils.SendPacketsSync(mbController, mbController.getAddress(),
                            ModbusFunction.mbPresetHoldRegs, regs, packets);

                        regs.Clear();
                        // mbr_fwupdate_error is cleared locally and then read back together with
                        // the version registers, without waiting. onAfterFinish gets its value
                        // when that read answers, which can be after LoadFirmware has returned.
                        reg = mbRegManager.GetReg("mbr_fwupdate_error");
                        reg.SetInt16(0);
                        regs.Add(reg);
                        regs.Add(mbRegManager.GetReg("mbr_fullVersion"));
                        regs.Add(mbRegManager.GetReg("mbr_verionDate"));
                        regs.Add(mbRegManager.GetReg("mbr_bootVer"));
                        regs.Add(mbRegManager.GetReg("mbr_bootDate"));
                        ModbusUtils.SendPackets(mbController, mbController.getAddress(),
                            ModbusFunction.mbReadInputRegs, regs, (errRequest, errAnswer, errUserData) =>
                            {
                                MBReg errReg = mbRegManager.GetReg("mbr_fwupdate_error");
                                onAfterFinish?.Invoke(errReg.AsInt());
                            });

                        result = true;
                        waitHandle.Set();
                    }
                    else
                    {
                        // Reports the bytes sent so far, then queues the next chunk, whose answer
                        // comes back to this same callback.
                        onUpdate?.Invoke(fwpos, size);

                        MBRequest next = new MBRequest();
                        next.packet.Addr = mbController.getAddress();
                        next.packet.CommandNo = 114;

                        int chunkSize = size - fwpos;
                        if (chunkSize > 500)
                            chunkSize = 500;

                        next.packet.data.Clear();
                        next.packet.data.AddRange(BitConverter.GetBytes(fwpos));
                        for (int i = 0; i < chunkSize; i++)
                            next.packet.data.Add(data[fwpos++]);

                        next.priority = PriorityConsts.HOLDING_PRIORITY;
                        next.callback = onAnswer;

                        mbController.Add(next);
                    }
                }
            };
            firstRequest.callback = onAnswer;

            // Only the first request is queued here; the rest are chained from the callback, and
            // WaitOne returns once a callback sets the event.
            mbController.Add(firstRequest);
            waitHandle.WaitOne();
            return result;
        }

        /// <summary>
        /// Stored by StartLoad so that the answer callback inside LoadFirmware can reach them.
        /// </summary>
        Action onStart;
        Action<double, double> onUpdate;
        Action<bool, int> onFinish;
        Action<int> onAfterFinish;
        /// <summary>
        /// Calling this while a load is running only stops that load. Otherwise it runs the whole
        /// upload on the calling thread: onStart, then LoadFirmware, then onFinish with the result
        /// and a zero code.
        /// </summary>
        internal void StartLoad(Action onStart, Action<double, double> onUpdate, Action<bool, int> onFinish, Action<int> onAfterFinish)
        {
            if (IsLoading)
            {
                Stop();
                return;
            }
            if (data == null || data.Length <= 0)
                return;
            Progress = 0;
            this.onStart = onStart;
            this.onUpdate = onUpdate;
            this.onFinish = onFinish;
            this.onAfterFinish = onAfterFinish;
            IsLoading = true;
            onStart?.Invoke();
            bool res = LoadFirmware();
            IsLoading = false;
            onFinish?.Invoke(res, 0);
        }
    }
}
