/*
 * Records move from the device in three steps: LoadSection asks for chunks built by
 * CreateArchRequest, the Decode methods turn each answer into record objects, and AddRecords wraps
 * those records in grid rows and adds them through invoke. The shared state is the five
 * ObservableCollections and the settings snapshot. GetResults and SaveToTransportFile read that
 * state through invoke, and LoadFromTransportFile replaces it through invoke. StartLoad runs
 * synchronously on its caller's thread, so Stop can only take effect when it is called from
 * another thread. The transport file stores the raw records rather than the rows, so dates and
 * texts are rebuilt when a file is loaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using CytaVel.Modbus;
using CytaVel.Utils;
using Newtonsoft.Json.Linq;

namespace CytaVel
{
    /// <summary>
    /// Reads the device's hour, day and month archives and its event and change journals into the
    /// grids' collections, keeps them with a settings snapshot for the reports, and saves and
    /// opens them as a transport file (.neot).
    ///
    /// The archives are read with the device command 116 (CMD_READ_ARCHIVE), in the style of the
    /// certificate (115) and firmware (114) commands, values little-endian:
    ///   request  [section (LoadingContent), index of the first record (int16, 0 = newest), count]
    ///   answer   [status (0 = OK), count of records that follow, records...]
    /// Records, newest first:
    ///   archive  76 bytes: key (uint32, yyyymmddhh), events, magnetOvertime, flowOvertime,
    ///            tempOvertime (uint32), vstall, vst, v, t, p, ksgf, vsterr (double)
    ///   event    20 bytes: date (uint32, yyyymmdd), time (uint32, hhmmss), code (uint16, the
    ///            event's bit in ErrorCodes), status (uint16, 1 = set, 0 = cleared), old and new
    ///            value (int32)
    ///   change   18 bytes: date, time (uint32), holding register address (uint16), old and new
    ///            value (uint32, the register's bits)
    /// A load stops at the first request that fails, at the device's first error status, or when
    /// Stop is called; it ends early when the device returns no more records.
    /// </summary>
    public partial class ArchLoader
    {
        /// <summary>
        /// Each member's number is sent as the section byte of the request: hourData 0, dayData 1,
        /// monthData 2, eventData 3, changeData 4.
        /// </summary>
        public enum LoadingContent { hourData, dayData, monthData, eventData, changeData }
        // Orders of CBTOption, CBMagnetOption and CBFlowMinOption.
        public enum TOption { LogOnly, UseContractFlow, UseConstTemp }
        public enum MagnetOption { LogOnly, UseContractFlow }
        public enum FlowMinOption { None, UseMinFlow }

        public const byte CMD_READ_ARCHIVE = 116;
        /// <summary>
        /// These sizes must match the byte layouts the Decode methods read. They also set how many
        /// records a single request asks for.
        /// </summary>
        public const int ARCH_RECORD_SIZE = 76;
        public const int EVENT_RECORD_SIZE = 20;
        public const int CHANGE_RECORD_SIZE = 18;
        // Record bytes asked for at once, as the firmware and certificate chunks.
        const int MAX_ANSWER_BYTES = 500;
        /// <summary>
        /// Written into every transport file. LoadFromTransportFile refuses a file whose version
        /// differs, or that has no version, which reads as 0.
        /// </summary>
        const int TRANSPORT_VERSION = 1;

        /// <summary>
        /// Field order follows the record's byte layout. The public fields are serialized by name
        /// into the transport file, so renaming one makes older files load that field as its
        /// default value.
        /// </summary>
        public class storedata_t
        {
            public uint key;
            public uint events;
            public uint magnetOvertime;
            public uint flowOvertime;
            public uint tempOvertime;
            public double vstall;
            public double vst;
            public double v;
            public double t;
            public double p;
            public double ksgf;
            public double vsterr;
        }

        /// <summary>
        /// A decoded journal entry. Date and time stay as the device's yyyymmdd and hhmmss numbers
        /// until EventRow converts them.
        /// </summary>
        public class event_t
        {
            // Events that report a fault; the others tell of an action.
            static readonly uint ALARMS = ErrorCodes.EC_MAX_FLOW_EXCEEDED | ErrorCodes.EC_TEMPER_LIMIT_EXCEEDED |
                ErrorCodes.EC_MAGNETIC_ON | ErrorCodes.EC_CALIB_ERR | ErrorCodes.EC_BOX_OPENED | ErrorCodes.EC_TEMP_ADC_INVALID |
                ErrorCodes.EC_BOX2_OPENED | ErrorCodes.EC_MIN_FLOW_EXCEEDED | ErrorCodes.EC_MEMORY_FAILED |
                ErrorCodes.EC_GAS_DETECTED | ErrorCodes.EC_FLOW_ON_CLOSED_VALVE | ErrorCodes.EC_PRESS_BMP_INVALID;

            public uint date;
            public uint time;
            public ushort code;
            public ushort status;
            public int oldVal;
            public int newVal;

            /// <summary>
            /// Codes of 32 and above are never alarms. In C# a uint shift uses only the low five
            /// bits of the count, so without the guard code 33 would test bit 1. Code 3, for
            /// example, tests mask 8.
            /// </summary>
            public bool IsAlarm => code < 32 && (ALARMS & (1u << code)) != 0;

            public string CodeToStr(MBRegManager mbRegManager)
            {
                // The text is the first column of devicesErrors at the code's index. A code past
                // the end of the table is shown as its number.
                return code < MainViewModel.devicesErrors.Length ? MainViewModel.devicesErrors[code][0] : code.ToString();
            }
            public string GetOldVal(MBRegManager mbRegManager) => oldVal.ToString();
            public string GetNewVal(MBRegManager mbRegManager) => newVal.ToString();
            /// <summary>
            /// Any nonzero status counts as set.
            /// </summary>
            public string GetStatus() => status != 0 ? "Установлено" : "Снято";
        }

        public class change_t
        {
            public uint date;
            public uint time;
            public ushort reg;
            public uint oldVal;
            public uint newVal;

            /// <summary>
            /// BinarySearch with a probe that holds only regNum needs Holdings sorted in
            /// TableEntry's default order by register number. A miss gives a negative index, and
            /// the method then returns null.
            /// </summary>
            MBReg FindReg(MBRegManager mbRegManager)
            {
                List<TableEntry> holdings = mbRegManager.Table.Holdings;
                int idx = holdings.BinarySearch(new TableEntry { regNum = reg });
                return idx >= 0 ? holdings[idx].data : null;
            }
            string ValueToStr(MBRegManager mbRegManager, uint value)
            {
                // The bits are read according to the register's type. For dtFloat, 0x3F800000
                // becomes 1.000. For dtInt16 only the low 16 bits count, so 0x0000FFFF becomes -1.
                // Unknown registers and all other types print the unsigned number.
                switch (FindReg(mbRegManager)?.dataType)
                {
                    case MBReg.DataType.dtFloat: return BitConverter.Int32BitsToSingle((int)value).ToString("F3");
                    case MBReg.DataType.dtInt16: return ((short)value).ToString();
                    default: return value.ToString();
                }
            }
            /// <summary>
            /// Unknown addresses are shown as four hex digits, so register 300 appears as 0x012C.
            /// </summary>
            public string CodeToStr(MBRegManager mbRegManager) => FindReg(mbRegManager)?.tag ?? "0x" + reg.ToString("X4");
            public string GetOldVal(MBRegManager mbRegManager) => ValueToStr(mbRegManager, oldVal);
            public string GetNewVal(MBRegManager mbRegManager) => ValueToStr(mbRegManager, newVal);
        }

        /// <summary>
        /// A snapshot of the device settings, filled by LoadSettings and stored whole under
        /// "settings" in the transport file. Its strings start empty rather than null.
        /// </summary>
        public class saved_settings_t
        {
            public class limits_t
            {
                public float qcTerm, t_min, t_max, terr_min, terr_max;
                public TOption tOptionMin, tOptionMax;
                public MagnetOption magnetOption;
                public FlowMinOption flowMinOption;
            }
            public class gprs_t
            {
                public string host = "", pinCode = "", ussd = "", hostMqtt = "";
                public short gprsSignalLevelMin, gprsTempMin;
            }

            public limits_t limits = new limits_t();
            public gprs_t gprs = new gprs_t();
            public float[,] flowCalibcoefs = new float[7, 2];
            public string potreb = "", potrebAddr = "", regcode = "", userlic = "", iccid = "", mqtt_hostAndPort = "",
                mqtt_cid = "", mqtt_user = "", mqtt_pwd = "", balance = "", oper = "", dateTime = "";
            public uint dateiso, timeiso, fwVersion, fwDate, serialCPX, poverkaDate, electroPlomba, restartCount, errors,
                storedErrors, gprsSendCount, gprsSendErr, gprsSendOk, depassDate, totalTime, timeNewBat, timeBleActive,
                timeDispNewBat, timeGprsNewBat, timeBleActiveNewBat, timeDisp, timeGprs, timeBleSleep, timeBleSleepNewBat;
            public int ctrType, valveType, valvePolType;
            public ushort gprs_force_use_gprs;
            public short lcd_always_on, rotate_menu, showVrab, monitorGas, patm_meas, gprs_home_server_enabled, gprs_log_failed,
                gprs_log_success, gprs_mqtt_server_enabled, useFlowCalib, sup_pwd_change_limiter_enabled, contract_hour,
                contractDay, temperMeasTime, valveOpenTimerMax, licRegistered, mqtt_useTls, mqtt_authType, mqtt_certSize0,
                mqtt_certSize1, mqtt_certSize2, gprsMaxSendCount, sigLevel, ctxRetry, hwVersion, depassState, depassTime;
            public float p, ksgf, t, calResist, kimpA, kimpB, kimpC, tempInternalOffset, coef0, coef1, flowSense, flowMin,
                flowMax, vbat1MinDetect, vbat2MinDetect, uncalibTemp, tempInternalSaved, tempInternal, vdda, mainBatteryVolt,
                maxBatteryCap, tokBase, tokDisp, tokBleActive, tokBleSleep, rtcRealFreq, startBatSize, intBatteryVolt, batOst;
            public double vall, vstall, vst, vsterrall, vsterr;
        }

        /// <summary>
        /// What the Reports window makes its reports from.
        /// </summary>
        public class Results
        {
            /// <summary>
            /// GetResults fills these with copies of the collections, so later grid changes do not
            /// alter them; the row objects themselves are shared.
            /// </summary>
            public List<ArchGridViewModel> Hours, Days, Months;
            public List<EventGridViewModel> Events;
            public List<ChangeGridViewModel> Changes;
            public saved_settings_t Settings;
        }

        readonly ModbusController mbController;
        readonly MBRegManager mbRegManager;
        readonly ObservableCollection<ArchGridViewModel> hours, days, months;
        readonly ObservableCollection<EventGridViewModel> events;
        readonly ObservableCollection<ChangeGridViewModel> changes;
        // Runs the changes of the bound collections; the window part hands them to its dispatcher.
        Action<Action> invoke = action => action();
        /// <summary>
        /// Replaced only after a successful settings read or a transport file load. A failed read
        /// keeps the earlier snapshot.
        /// </summary>
        saved_settings_t settings = new saved_settings_t();
        /// <summary>
        /// Written by Stop and read by LoadSection and StartLoad. It is volatile so that a load
        /// running on another thread sees the write at its next check.
        /// </summary>
        volatile bool stopRequested;

        /// <summary>
        /// True only while StartLoad runs.
        /// </summary>
        public bool IsLoading { get; private set; }
        public bool StopMsgShown { get; set; }
        /// <summary>
        /// These flags choose the sections StartLoad reads. A false flag skips its section, and the
        /// skip counts as success.
        /// </summary>
        public bool DoLoadHour { get; set; }
        public bool DoLoadDay { get; set; }
        public bool DoLoadMonth { get; set; }
        public bool DoLoadEvents { get; set; }
        public bool DoLoadChanges { get; set; }

        public ArchLoader(ModbusController mbController, MBRegManager mbRegManager,
            ObservableCollection<ArchGridViewModel> hours, ObservableCollection<ArchGridViewModel> days,
            ObservableCollection<ArchGridViewModel> months, ObservableCollection<EventGridViewModel> events,
            ObservableCollection<ChangeGridViewModel> changes)
        {
            this.mbController = mbController;
            this.mbRegManager = mbRegManager;
            this.hours = hours;
            this.days = days;
            this.months = months;
            this.events = events;
            this.changes = changes;
        }

        /// <summary>
        /// Asks a running load to stop; it ends with onFinish(false, ...) at its next request.
        /// </summary>
        public void Stop(bool byUser)
        {
            // Only the flag is set here. StartLoad clears it on entry, so a Stop made before a
            // load starts has no effect on that load.
            stopRequested = true;
        }

        /// <summary>
        /// Reads the chosen sections, up to the given numbers of records, and then the settings,
        /// on the calling thread.
        /// </summary>
        public void StartLoad(Action onStart, Action<double, double, LoadingContent> onUpdate, Action<bool, int> onFinish,
            int hourCount, int dayCount, int monthCount, int eventCount, int changeCount)
        {
            IsLoading = true;
            stopRequested = false;
            onStart?.Invoke();
            // Stays 0 unless a section gets an error status or a short answer from the device.
            int status = 0;
            // Sections run in a fixed order: hour, day, month, events, changes. The && chain stops
            // at the first section that fails, so later sections and the settings are skipped.
            // Records are appended to whatever the collections already hold.
            bool ok = (!DoLoadHour || LoadSection(LoadingContent.hourData, hourCount, onUpdate, ref status))
                && (!DoLoadDay || LoadSection(LoadingContent.dayData, dayCount, onUpdate, ref status))
                && (!DoLoadMonth || LoadSection(LoadingContent.monthData, monthCount, onUpdate, ref status))
                && (!DoLoadEvents || LoadSection(LoadingContent.eventData, eventCount, onUpdate, ref status))
                && (!DoLoadChanges || LoadSection(LoadingContent.changeData, changeCount, onUpdate, ref status));
            if (ok && !stopRequested)
            {
                // Read into a new object so that a failed read leaves the previous snapshot
                // unchanged.
                saved_settings_t loaded = new saved_settings_t();
                ok = LoadSettings(loaded, mbController, mbRegManager, false, false, false, false, false);
                if (ok)
                    settings = loaded;
            }
            IsLoading = false;
            // onFinish gets true only when every step succeeded and Stop was never called,
            // including a stop that came after the last request.
            onFinish?.Invoke(ok && !stopRequested, status);
        }

        /// <summary>
        /// The three archive sections share the 76-byte layout; only events and changes use other
        /// sizes.
        /// </summary>
        static int RecordSize(LoadingContent section)
        {
            switch (section)
            {
                case LoadingContent.eventData: return EVENT_RECORD_SIZE;
                case LoadingContent.changeData: return CHANGE_RECORD_SIZE;
                default: return ARCH_RECORD_SIZE;
            }
        }

        /// <summary>
        /// The request data is four bytes: the section, the index as two bytes in BitConverter's
        /// machine order (little-endian on usual PCs), and the count as one byte. The count is
        /// therefore kept modulo 256, and the index is cut to 16 bits. Day records from index 6
        /// with count 6 give [1, 6, 0, 6].
        /// </summary>
        internal static MBRequest CreateArchRequest(byte addr, LoadingContent section, int index, int count)
        {
            MBRequest req = new MBRequest();
            req.packet.Addr = addr;
            req.packet.CommandNo = CMD_READ_ARCHIVE;
            req.packet.data.Add((byte)section);
            req.packet.data.AddRange(BitConverter.GetBytes((short)index));
            req.packet.data.Add((byte)count);
            return req;
        }

        /// <summary>
        /// Reads count records in chunks, asking for no more than fit in MAX_ANSWER_BYTES. For 20
        /// hour records, 500/76 = 6, so requests start at 0, 6, 12 and 18, and the last one asks
        /// for 2. Returns true when count is reached or when the device answers with zero records.
        /// </summary>
        bool LoadSection(LoadingContent section, int count, Action<double, double, LoadingContent> onUpdate, ref int status)
        {
            int index = 0;
            while (index < count)
            {
                if (stopRequested)
                    return false;
                int n = Math.Min(MAX_ANSWER_BYTES / RecordSize(section), count - index);
                MBPacket answer = new MBPacket();
                if (ModbusUtils.SendRequestSync(mbController, CreateArchRequest(mbController.getAddress(), section, index, n), answer) != ModbusBase.MBState.mbOk)
                    return false;
                // An answer shorter than two bytes, or one with a nonzero first byte, ends the
                // load. status gets that first byte, or -1 when the answer is empty.
                if (answer.data.Count < 2 || answer.data[0] != 0)
                {
                    status = answer.data.Count > 0 ? answer.data[0] : -1;
                    return false;
                }
                // Zero records means the archive holds no more, and this counts as success.
                if (answer.data[1] == 0)
                    break;
                AddRecords(section, answer.data);
                // index moves by the count the device reports, so after a shorter answer the next
                // request asks for the rest.
                index += answer.data[1];
                // onUpdate runs on the loading thread, not through invoke.
                onUpdate?.Invoke(index, count, section);
            }
            return true;
        }

        /// <summary>
        /// Decoding happens on the loading thread; only the adds to the bound collections go
        /// through invoke.
        /// </summary>
        void AddRecords(LoadingContent section, List<byte> answerData)
        {
            switch (section)
            {
                case LoadingContent.eventData:
                    List<event_t> evs = DecodeEvents(answerData);
                    invoke(() => evs.ForEach(e => events.Add(EventRow(e))));
                    break;
                case LoadingContent.changeData:
                    List<change_t> chs = DecodeChanges(answerData);
                    invoke(() => chs.ForEach(c => changes.Add(ChangeRow(c))));
                    break;
                default:
                    List<storedata_t> recs = DecodeArchive(answerData);
                    // Archive sections pick their collection here; any section that is neither
                    // hour nor day goes to months.
                    ObservableCollection<ArchGridViewModel> target = section == LoadingContent.hourData ? hours : section == LoadingContent.dayData ? days : months;
                    invoke(() => recs.ForEach(r => target.Add(ArchRow(r))));
                    break;
            }
        }

        /// <summary>
        /// Key 0 marks an unwritten slot. For that key, and for any key that IsoToDateTime rejects
        /// with ArgumentOutOfRangeException, the row keeps DateTime.MinValue as its date.
        /// </summary>
        static ArchGridViewModel ArchRow(storedata_t record)
        {
            DateTime date = DateTime.MinValue;
            try
            {
                if (record.key != 0)
                    date = DateTimeUtils.IsoToDateTime(record.key);
            }
            catch (ArgumentOutOfRangeException)
            {
            }
            return new ArchGridViewModel(date, record);
        }

        EventGridViewModel EventRow(event_t e)
        {
            // The row takes the date that TryIsoToDateTime writes to its out parameter, whether or
            // not the conversion succeeded.
            DateTimeUtils.TryIsoToDateTime(e.date, e.time, out DateTime date);
            return new EventGridViewModel(e, date, mbRegManager);
        }

        ChangeGridViewModel ChangeRow(change_t c)
        {
            DateTimeUtils.TryIsoToDateTime(c.date, c.time, out DateTime date);
            return new ChangeGridViewModel(c, date, mbRegManager);
        }

        // The records of an answer: [status, count, records...].
        static IEnumerable<int> RecordOffsets(List<byte> answerData, int size)
        {
            // Takes the smaller of the declared count and the number of whole records present. If
            // 6 archive records are declared in 300 bytes, (300 - 2) / 76 = 3 records are read, at
            // offsets 2, 78 and 154.
            int count = Math.Min(answerData[1], (answerData.Count - 2) / size);
            return Enumerable.Range(0, count).Select(i => 2 + i * size);
        }

        /// <summary>
        /// In each 76-byte record, the five uint32 fields take bytes 0-19 and the seven doubles
        /// take bytes 20-75, all in BitConverter's machine byte order.
        /// </summary>
        internal static List<storedata_t> DecodeArchive(List<byte> answerData)
        {
            byte[] d = answerData.ToArray();
            return RecordOffsets(answerData, ARCH_RECORD_SIZE).Select(o => new storedata_t
            {
                key = BitConverter.ToUInt32(d, o),
                events = BitConverter.ToUInt32(d, o + 4),
                magnetOvertime = BitConverter.ToUInt32(d, o + 8),
                flowOvertime = BitConverter.ToUInt32(d, o + 12),
                tempOvertime = BitConverter.ToUInt32(d, o + 16),
                vstall = BitConverter.ToDouble(d, o + 20),
                vst = BitConverter.ToDouble(d, o + 28),
                v = BitConverter.ToDouble(d, o + 36),
                t = BitConverter.ToDouble(d, o + 44),
                p = BitConverter.ToDouble(d, o + 52),
                ksgf = BitConverter.ToDouble(d, o + 60),
                vsterr = BitConverter.ToDouble(d, o + 68),
            }).ToList();
        }

        /// <summary>
        /// 4 + 4 + 2 + 2 + 4 + 4 = 20 bytes per event; the old and new values are signed.
        /// </summary>
        internal static List<event_t> DecodeEvents(List<byte> answerData)
        {
            byte[] d = answerData.ToArray();
            return RecordOffsets(answerData, EVENT_RECORD_SIZE).Select(o => new event_t
            {
                date = BitConverter.ToUInt32(d, o),
                time = BitConverter.ToUInt32(d, o + 4),
                code = BitConverter.ToUInt16(d, o + 8),
                status = BitConverter.ToUInt16(d, o + 10),
                oldVal = BitConverter.ToInt32(d, o + 12),
                newVal = BitConverter.ToInt32(d, o + 16),
            }).ToList();
        }

        /// <summary>
        /// 4 + 4 + 2 + 4 + 4 = 18 bytes per change. The values stay raw bits until ValueToStr reads
        /// them by register type.
        /// </summary>
        internal static List<change_t> DecodeChanges(List<byte> answerData)
        {
            byte[] d = answerData.ToArray();
            return RecordOffsets(answerData, CHANGE_RECORD_SIZE).Select(o => new change_t
            {
                date = BitConverter.ToUInt32(d, o),
                time = BitConverter.ToUInt32(d, o + 4),
                reg = BitConverter.ToUInt16(d, o + 8),
                oldVal = BitConverter.ToUInt32(d, o + 10),
                newVal = BitConverter.ToUInt32(d, o + 14),
            }).ToList();
        }

        /// <summary>
        /// The copies are made through invoke, so they are taken on the collections' thread.
        /// Settings is the live snapshot object, not a copy.
        /// </summary>
        public Results GetResults()
        {
            Results res = null;
            invoke(() => res = new Results
            {
                Hours = hours.ToList(),
                Days = days.ToList(),
                Months = months.ToList(),
                Events = events.ToList(),
                Changes = changes.ToList(),
                Settings = settings,
            });
            return res;
        }

        /// <summary>
        /// The token converted to T, or defaultValue when it is absent, null or of another type.
        /// </summary>
        public static T GetValue<T>(JToken token, T defaultValue)
        {
            // Missing tokens and JSON null give the default without trying a conversion; any
            // exception from ToObject also gives the default.
            if (token == null || token.Type == JTokenType.Null)
                return defaultValue;
            try
            {
                return token.ToObject<T>();
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Saves each row's Original record, so a loaded file rebuilds its rows from the same data.
        /// The JSON is built through invoke and written outside it; any failure is logged and
        /// returns false.
        /// </summary>
        public bool SaveToTransportFile(string file)
        {
            try
            {
                JObject root = null;
                invoke(() => root = new JObject
                {
                    ["version"] = TRANSPORT_VERSION,
                    ["settings"] = JObject.FromObject(settings),
                    ["hours"] = JArray.FromObject(hours.Select(r => r.Original)),
                    ["days"] = JArray.FromObject(days.Select(r => r.Original)),
                    ["months"] = JArray.FromObject(months.Select(r => r.Original)),
                    ["events"] = JArray.FromObject(events.Select(r => r.Original)),
                    ["changes"] = JArray.FromObject(changes.Select(r => r.Original)),
                });
                File.WriteAllText(file, root.ToString(), Encoding.UTF8);
                return true;
            }
            catch (Exception e)
            {
                Logger.LogMessage("SaveToTransportFile error: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The version and settings are checked before the grids are touched, so a refused file
        /// leaves them as they were. A missing record array loads as an empty list and clears its
        /// grid.
        /// </summary>
        public bool LoadFromTransportFile(string file, out saved_settings_t settings)
        {
            settings = null;
            try
            {
                JObject root = JObject.Parse(File.ReadAllText(file, Encoding.UTF8));
                saved_settings_t loaded = GetValue<saved_settings_t>(root["settings"], null);
                if (GetValue(root["version"], 0) != TRANSPORT_VERSION || loaded == null)
                    return false;
                List<storedata_t> h = GetValue(root["hours"], new List<storedata_t>());
                List<storedata_t> d = GetValue(root["days"], new List<storedata_t>());
                List<storedata_t> m = GetValue(root["months"], new List<storedata_t>());
                List<event_t> ev = GetValue(root["events"], new List<event_t>());
                List<change_t> ch = GetValue(root["changes"], new List<change_t>());
                invoke(() =>
                {
                    // All five collections are cleared first, so the file's records replace what
                    // was loaded instead of being added to it.
                    hours.Clear(); days.Clear(); months.Clear(); events.Clear(); changes.Clear();
                    h.ForEach(r => hours.Add(ArchRow(r)));
                    d.ForEach(r => days.Add(ArchRow(r)));
                    m.ForEach(r => months.Add(ArchRow(r)));
                    ev.ForEach(e => events.Add(EventRow(e)));
                    ch.ForEach(c => changes.Add(ChangeRow(c)));
                });
                // this.settings is the field. The out parameter of the same name hands the caller
                // the same object.
                this.settings = loaded;
                settings = loaded;
                return true;
            }
            catch (Exception e)
            {
                Logger.LogMessage("LoadFromTransportFile error: " + e.Message);
                return false;
            }
        }
    }
}
