/*
 * Holds the main window's view-model state for a device reached over Modbus. The constructor
 * builds the shared register table, the Modbus controller, and the archive and firmware loaders.
 * It also exposes the archive, event and change collections that the archive loader fills. Device
 * operations such as login, password change, clock setting and reading the pov settings follow one
 * pattern: write a batch of holding registers ending with an apply flag, then, in the write's
 * completion callback, read back a result register and pass its value to a caller-supplied
 * callback. Register values are kept in the MBRegManager instance, and callbacks fetch them from
 * it by name after a read completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using System.Windows.Media;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using CytaVel.Modbus;
using static CytaVel.ArchLoader;
using System.Windows.Controls;
using CytaVel.Utils;
using System.Linq.Expressions;
using System.IO;
using ClosedXML.Excel;
using System.Data;
using System.Management;
using MaterialDesignThemes.Wpf;
using System.Threading.Tasks;
using System.Security.Policy;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Threading;
using System.Reflection.Emit;

namespace CytaVel
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Sends and receives Modbus packets. It is created in the constructor over the register
        /// manager's table and shared by the archive loader, all three firmware loaders and every
        /// request method here.
        /// </summary>
        private ModbusController mbController;
        /// <summary>
        /// Holds the named registers and the PStrings table. Request methods take registers from it
        /// to build packets, and their callbacks read the returned values back from it by name.
        /// </summary>
        private MBRegManager mbRegManager;
        private MainWindow _win;
        public FlowCalibWindow _winCalib;
        public MqttSettings _winMqtt;

        public MBRegManager MbRegManager { get { return mbRegManager; } }

        ArchLoader archLoader;
        public ArchLoader ArchLoader { get { return archLoader; } }
        FirmwareLoader fwLoader;
        public FirmwareLoader FwLoader { get { return fwLoader; } }
        FirmwareLoader fwLoaderSrvMain;
        public FirmwareLoader FwLoaderSrvMain { get { return fwLoaderSrvMain; } }
        FirmwareLoader fwLoaderSrvBoot;
        public FirmwareLoader FwLoaderSrvBoot { get { return fwLoaderSrvBoot; } }

        public ObservableCollection<ArchGridViewModel> ItemsArchHour { get; }
        public ObservableCollection<ArchGridViewModel> ItemsArchDay { get; }
        public ObservableCollection<ArchGridViewModel> ItemsArchMonth { get; }
        public ObservableCollection<EventGridViewModel> ItemsEvent { get; }
        public ObservableCollection<ChangeGridViewModel> ItemsChange { get; }

        public TokenStorage.TokenInfo SwToken { get; set; }

        /// <summary>
        /// Creates an empty collection for the archive kind selected by type (0 for archHour, 1 for
        /// archDay, 2 for archMonth), stores it in the matching private field and returns that same
        /// instance. The public Items property and the field later passed to ArchLoader therefore
        /// refer to one collection, so rows the loader adds appear in what the property exposes.
        /// Any other type throws ArgumentException.
        /// </summary>
        private ObservableCollection<ArchGridViewModel> CreateArchs(int type)
        {
            switch (type)
            {
                case 0:
                    archHour = new ObservableCollection<ArchGridViewModel>(new List<ArchGridViewModel>());
                    return archHour;
                case 1:
                    archDay = new ObservableCollection<ArchGridViewModel>(new List<ArchGridViewModel>());
                    return archDay;
                case 2:
                    archMonth = new ObservableCollection<ArchGridViewModel>(new List<ArchGridViewModel>());
                    return archMonth;
                default:
                    throw new ArgumentException("Invalid argument", "type");
            }
        }
        /// <summary>
        /// Like CreateArchs, keeps the returned collection in the events field, so ItemsEvent and
        /// the collection handed to ArchLoader are one object; CreateChanges does the same for
        /// changes.
        /// </summary>
        private ObservableCollection<EventGridViewModel> CreateEvents()
        {
            events = new ObservableCollection<EventGridViewModel>(new List<EventGridViewModel>());
            return events;
        }
        private ObservableCollection<ChangeGridViewModel> CreateChanges()
        {
            changes = new ObservableCollection<ChangeGridViewModel>(new List<ChangeGridViewModel>());
            return changes;
        }

        int _authLvl = 1;
        private ObservableCollection<ArchGridViewModel> archHour;
        private ObservableCollection<ArchGridViewModel> archDay;
        private ObservableCollection<ArchGridViewModel> archMonth;
        private ObservableCollection<EventGridViewModel> events;
        private ObservableCollection<ChangeGridViewModel> changes;
        private int archHoursCount = 5000;
        private int archDaysCount = 400;
        private int archMonthsCount = 12;
        private int eventsCount = 2000;
        private int changesCount = 200;
        public int BleSendPartSize { get; set; } = 200;
        private string _connectStatus = "";
        private string _deviceDateTime = "";
        private string _deviceModelAndNum = "";
        private string _tbrVstall = "";
        private string _tbrVall = "";
        private string _tbrVsterrall = "";
        private string _tbrflow = "";
        private string _tbrTempCalib = "";
        private string _tbrPres = "";
        private string _tbrKsgf = "";
        private string _tbrElPlomba = "";
        private string _tbrValveState = "";
        private string _deviceErrors = "";
        private string _deviceBatOst = "";
        private string _deviceErrorsEx = "";
        private string _deviceErrorsTooltip = "";
        private string _serverSendStatus = "";
        private string _currentAuthLvl = "";
        /// <summary>
        /// Starts at local time when the view model is built; TimePickerTimer_Elapsed then moves it
        /// forward one second per tick.
        /// </summary>
        private DateTime _currentTime = DateTime.Now;
        private string _btnConnectName = "Подключиться";
        private string _cbport = "";
        private string _mainWindowBorderBrush = "Transparent";
        private string _cbauthUser = "";
        private string _cbauthChgUser = "";
        /// <summary>
        /// Order matters here: GetAuthType maps the entry at index i to the value 1 &lt;&lt; i, so
        /// these five names give 1, 2, 4, 8 and 16. AuthUser treats 8 and 16, the fourth and fifth
        /// names, differently from the rest.
        /// </summary>
        private IEnumerable<string> _cbauthUsers = new string[] { "Не авторизован", "Пользователь", "Поставщик", "Сервисный центр", "Производитель" };
        /// <summary>
        /// PwdChange looks each of these entries up by name in CBAuthUsers, so each must match a
        /// name there exactly; against the list above, these two give types 2 and 4.
        /// </summary>
        private IEnumerable<string> _cbauthChgUsers = new string[] { "Пользователь", "Поставщик" };
        private string _cbCpxType = "";
        private string _GPRSWorkingState = " - нет связи";
        private SolidColorBrush connectedColor = new SolidColorBrush(Color.FromRgb(1, 175, 233));
        private SolidColorBrush disconnectedColor = new SolidColorBrush(Color.FromRgb(255, 50, 50));
        private SolidColorBrush connectColor;
        private GprsSrvLog gprsSrvLog = new GprsSrvLog();

        public event ConnectionChangedEvent OnConnectionChangedEvent;
        public event InputRegsUpdatedEvent OnInputRegsUpdatedEvent;

        public MainViewModel(MainWindow win)
        {
            ItemsArchHour = CreateArchs(0);
            ItemsArchDay = CreateArchs(1);
            ItemsArchMonth = CreateArchs(2);
            ItemsEvent = CreateEvents();
            ItemsChange = CreateChanges();

            // The login choice starts at the first user name, whose GetAuthType value is 1.
            CBAuthUser = CBAuthUsers.First();
            _cbauthChgUser = _cbauthChgUsers.First();
            SelectedBleName = "";

            CBCpxTypeState = CBCpxTypeStates.First();

            // The register manager must exist before the controller, which is built over its
            // Table; every answer the controller reports is routed to ConnectionStatusCB.
            mbRegManager = new MBRegManager();
            mbController = new ModbusController(mbRegManager.Table, (request, answer, user_data) => ConnectionStatusCB(request, answer, user_data));
            _win = win;
            // ArchLoader receives the private fields set by CreateArchs, CreateEvents and
            // CreateChanges, which are the same instances as the public Items properties, so those
            // collections must be created before this line.
            archLoader = new ArchLoader(mbController, mbRegManager, archHour, archDay, archMonth, events, changes, win);
            // Three separate FirmwareLoader instances share one controller and one register
            // manager, so each works over the same connection and the same register table.
            fwLoader = new FirmwareLoader(mbController, mbRegManager, win);
            fwLoaderSrvMain = new FirmwareLoader(mbController, mbRegManager, win);
            fwLoaderSrvBoot = new FirmwareLoader(mbController, mbRegManager, win);

            CurrentAuthLvl = GetAuthLevel(1);

            // The date-time timer is configured to fire every 3 seconds with auto-reset but is not
            // enabled here; only the time-picker timer below is started. System.Timers.Timer
            // raises Elapsed on a thread-pool thread.
            dateTimeTimer = new System.Timers.Timer();
            dateTimeTimer.Interval = 3000;
            dateTimeTimer.AutoReset = true;
            dateTimeTimer.Elapsed += DateTimeTimer_Elapsed;

            timePickerTimer = new System.Timers.Timer();
            timePickerTimer.Interval = 1000;
            timePickerTimer.AutoReset = true;
            timePickerTimer.Elapsed += TimePickerTimer_Elapsed;
            timePickerTimer.Enabled = true;

            // SwToken starts as an empty TokenInfo so it is not null if the loads below do not
            // replace it. The network load gets up to 3 seconds. If it finishes in time and
            // reports success, its token is used; if it finishes but reports failure, the empty
            // token stays. Only on timeout is the token read from file instead. Wait rethrows as
            // AggregateException if the task faults.
            SwToken = new TokenStorage.TokenInfo();
            Task<Tuple<bool,TokenStorage.TokenInfo>> tokenTask = TokenStorage.LoadTokenFromNet(TokenStorage.GetAppId());
            if (tokenTask.Wait(3000))
            {
                if (tokenTask.Result.Item1 == true)
                {
                    SwToken = tokenTask.Result.Item2;
                }
            }
            else
            {
                SwToken = TokenStorage.LoadTokenFromFile();
            }

            if (SoftwareSettings.G_EnableLog)
            {
                // The log file goes in the user's temp folder, named neo_ plus a local timestamp
                // that uses dots instead of colons, so the name stays a valid file name and
                // differs for each start at least a second apart.
                string filename = Path.GetTempPath() + "neo_" + DateTime.Now.ToString("yyyy.MM.dd HH.mm.ss") + ".log";
                Logger.LogFileName = filename;
                Logger.LogMessage("NEO-Config started. Version: " + SoftwareSettings.G_ver + " " + SoftwareSettings.G_verDate.ToString());
            }
        }

        #region property
        /// <summary>
        /// Asks the controller on every read rather than caching, so this property raises no change
        /// notification of its own.
        /// </summary>
        public bool IsConnected { get { return mbController.getConnected(); } }
        public string ConnectStatus
        {
            get { return _connectStatus; }
            set { SetProperty(ref _connectStatus, value); }
        }

        public SolidColorBrush ConnectColor
        {
            get { return connectColor; }
            set { SetProperty(ref connectColor, value); }
        }
        /// <summary>
        /// The GPRS error codes are distinct powers of two, so several can be combined in one mask.
        /// For example, 2 | 128 = 130 carries both GPRS_ERROR_NOSIM and GPRS_ERROR_LOW_SIGNAL.
        /// </summary>
        public const int GPRS_ERROR_PINCODE_REQ = 1;
        public const int GPRS_ERROR_NOSIM = 2;
        public const int GPRS_ERROR_LOWBAT = 4;
        public const int GPRS_ERROR_PINCODE_INVALID = 8;
        public const int GPRS_ERROR_SIM_ERROR = 16;
        public const int GPRS_ERROR_DISABLED = 32;
        public const int GPRS_ERROR_NO_NETWORK_REG = 64;
        public const int GPRS_ERROR_LOW_SIGNAL = 128;
        public const int GPRS_ERROR_BALANCE_TASK_NO_USSD = 256;
        public const int GPRS_ERROR_SEND_MD = 512;
        public const int GPRS_ERROR_MAX_RET = 1024;
        public const int GPRS_ERROR_SEND_PREP = 2048;
        public const int GPRS_ERROR_SEND_DATA = 4096;
        public const int GPRS_ERROR_SEND_FINISH = 8192;
        public const int GPRS_ERROR_START_FAIL = 16384;
        public const int GPRS_ERROR_BOOST_FAIL = 32768;
        /// <summary>
        /// Parses a hex string two characters per byte, so "0A1F" gives { 0x0A, 0x1F } and an empty
        /// string gives an empty array. The length must be even: with an odd length, the last
        /// Substring runs past the end and throws ArgumentOutOfRangeException. Non-hex characters
        /// make Convert.ToByte throw FormatException.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            int count = hex.Length;
            byte[] array = new byte[count / 2];
            for (int i = 0; i < count; i += 2)
            {
                array[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            return array;
        }
        /// <summary>
        /// Logs in on the device. The password becomes 16 bytes, which are split into eight 16-bit
        /// words read in the platform's byte order at offsets 0, 2 … 14. These are written to
        /// auth_input_passw1 to auth_input_passw8 after the user type, with auth_apply_passw set to
        /// 1 as the last register of the batch. After the write completes, four registers starting
        /// at auth_input_result are read, and authCB receives the result and auth_user_group. The
        /// stored result register is then set back to 0, so a later look at it does not see the old
        /// outcome.
        /// </summary>
        internal void AuthUser(string authUser, string password, AuthResult authCB)
        {
            short auth_type = GetAuthType(authUser);
            List<MBReg> regs = new List<MBReg>();
            // By default the bytes are the MD5 digest of the password text; every branch below
            // reads offsets up to 15 from arr, so it must hold at least 16 bytes.
            byte[] arr = MD5.CreateMD5(password);
            regs.Add(mbRegManager.GetReg("auth_input_type").SetInt16(auth_type));
            // Types 8 and 16 accept a 32-character password as the raw 16-byte value in hex: 32
            // hex digits give 16 bytes that are written unchanged. Any other length falls back to
            // the MD5 digest computed above.
            if ((auth_type == 8) || (auth_type == 16))
            {
                if (password.Length == 32)
                {
                    arr = StringToByteArray(password);
                    regs.Add(mbRegManager.GetReg("auth_input_passw1").SetInt16(BitConverter.ToInt16(arr, 0)));
                    regs.Add(mbRegManager.GetReg("auth_input_passw2").SetInt16(BitConverter.ToInt16(arr, 2)));
                    regs.Add(mbRegManager.GetReg("auth_input_passw3").SetInt16(BitConverter.ToInt16(arr, 4)));
                    regs.Add(mbRegManager.GetReg("auth_input_passw4").SetInt16(BitConverter.ToInt16(arr, 6)));
                    regs.Add(mbRegManager.GetReg("auth_input_passw5").SetInt16(BitConverter.ToInt16(arr, 8)));
                    regs.Add(mbRegManager.GetReg("auth_input_passw6").SetInt16(BitConverter.ToInt16(arr, 10)));
                    regs.Add(mbRegManager.GetReg("auth_input_passw7").SetInt16(BitConverter.ToInt16(arr, 12)));
                    regs.Add(mbRegManager.GetReg("auth_input_passw8").SetInt16(BitConverter.ToInt16(arr, 14)));
                }
                else
                {
                    regs.Add(mbRegManager.GetReg("auth_input_passw1").SetInt16(BitConverter.ToInt16(arr, 0)));
                    regs.Add(mbRegManager.GetReg("auth_input_passw2").SetInt16(BitConverter.ToInt16(arr, 2)));
                    regs.Add(mbRegManager.GetReg("auth_input_passw3").SetInt16(BitConverter.ToInt16(arr, 4)));
                    regs.Add(mbRegManager.GetReg("auth_input_passw4").SetInt16(BitConverter.ToInt16(arr, 6)));
                    regs.Add(mbRegManager.GetReg("auth_input_passw5").SetInt16(BitConverter.ToInt16(arr, 8)));
                    regs.Add(mbRegManager.GetReg("auth_input_passw6").SetInt16(BitConverter.ToInt16(arr, 10)));
                    regs.Add(mbRegManager.GetReg("auth_input_passw7").SetInt16(BitConverter.ToInt16(arr, 12)));
                    regs.Add(mbRegManager.GetReg("auth_input_passw8").SetInt16(BitConverter.ToInt16(arr, 14)));
                }
            }
            else
            {
                regs.Add(mbRegManager.GetReg("auth_input_passw1").SetInt16(BitConverter.ToInt16(arr, 0)));
                regs.Add(mbRegManager.GetReg("auth_input_passw2").SetInt16(BitConverter.ToInt16(arr, 2)));
                regs.Add(mbRegManager.GetReg("auth_input_passw3").SetInt16(BitConverter.ToInt16(arr, 4)));
                regs.Add(mbRegManager.GetReg("auth_input_passw4").SetInt16(BitConverter.ToInt16(arr, 6)));
                regs.Add(mbRegManager.GetReg("auth_input_passw5").SetInt16(BitConverter.ToInt16(arr, 8)));
                regs.Add(mbRegManager.GetReg("auth_input_passw6").SetInt16(BitConverter.ToInt16(arr, 10)));
                regs.Add(mbRegManager.GetReg("auth_input_passw7").SetInt16(BitConverter.ToInt16(arr, 12)));
                regs.Add(mbRegManager.GetReg("auth_input_passw8").SetInt16(BitConverter.ToInt16(arr, 14)));
            }
            regs.Add(mbRegManager.GetReg("auth_apply_passw").SetInt16(1));
            ModbusUtils.SendPackets(mbController, mbController.getAddress(), ModbusFunction.mbPresetHoldRegs, regs, (request, answer, user_data) =>
            {
                List<MBReg> readRegs = new List<MBReg>();
                // The read-back starts only inside the write's completion callback, so the result
                // is requested after the write has been answered, not in parallel with it.
                readRegs.AddRange(mbRegManager.GetRegs("auth_input_result", 4));
                ModbusUtils.SendPackets(mbController, mbController.getAddress(), ModbusFunction.mbReadHoldRegs, readRegs, (readRequest, readAnswer, readData) =>
                {
                    authCB(mbRegManager.GetReg("auth_input_result").AsInt(), mbRegManager.GetReg("auth_user_group").AsInt());
                    mbRegManager.GetReg("auth_input_result").SetInt16(0);
                });
            });
        }
        #endregion
        /// <summary>
        /// Returns 1 &lt;&lt; i for the first name in CBAuthUsers that compares equal to authUser
        /// under string.CompareTo, which is culture-sensitive; the fourth name gives 8. If no name
        /// matches, the loop ends having shifted once per entry, so the result is 1 &lt;&lt; count,
        /// which is 32 for five names and is none of the listed types.
        /// </summary>
        private short GetAuthType(string authUser)
        {
            short res = 1;
            foreach (string at in CBAuthUsers)
            {
                if (at.CompareTo(authUser) == 0)
                {
                    return res;
                }
                res = (short)(res << 1);
            }
            return res;
        }

        /// <summary>
        /// Advances the displayed time by counting ticks rather than reading the system clock, so
        /// it runs on from whatever CurrentTime last held and falls behind if ticks are delayed.
        /// Runs on a thread-pool thread.
        /// </summary>
        private void TimePickerTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            CurrentTime = CurrentTime.AddSeconds(1.0);
        }

        /// <summary>
        /// Sets a new password for the user type at index authChgUser of CBAuthChgUsers; an
        /// out-of-range index makes ElementAt throw. Unlike AuthUser, there is no hex path: the new
        /// password is always sent as its MD5 digest in eight 16-bit words, with
        /// auth_apply_change_passw set to 1 last. After the write, only auth_change_result is read,
        /// and the register object itself is passed to authChgRes, which leaves the caller to read
        /// its value.
        /// </summary>
        internal void PwdChange(int authChgUser, string authNewPwd, Action<MBReg> authChgRes)
        {
            short auth_type = GetAuthType(CBAuthChgUsers.ElementAt(authChgUser));
            List<MBReg> regs = new List<MBReg>();
            byte[] arr = MD5.CreateMD5(authNewPwd);
            regs.Add(mbRegManager.GetReg("auth_change_type").SetInt16(auth_type));
            regs.Add(mbRegManager.GetReg("auth_change_passw1").SetInt16(BitConverter.ToInt16(arr, 0)));
            regs.Add(mbRegManager.GetReg("auth_change_passw2").SetInt16(BitConverter.ToInt16(arr, 2)));
            regs.Add(mbRegManager.GetReg("auth_change_passw3").SetInt16(BitConverter.ToInt16(arr, 4)));
            regs.Add(mbRegManager.GetReg("auth_change_passw4").SetInt16(BitConverter.ToInt16(arr, 6)));
            regs.Add(mbRegManager.GetReg("auth_change_passw5").SetInt16(BitConverter.ToInt16(arr, 8)));
            regs.Add(mbRegManager.GetReg("auth_change_passw6").SetInt16(BitConverter.ToInt16(arr, 10)));
            regs.Add(mbRegManager.GetReg("auth_change_passw7").SetInt16(BitConverter.ToInt16(arr, 12)));
            regs.Add(mbRegManager.GetReg("auth_change_passw8").SetInt16(BitConverter.ToInt16(arr, 14)));
            regs.Add(mbRegManager.GetReg("auth_apply_change_passw").SetInt16(1));
            ModbusUtils.SendPackets(mbController, mbController.getAddress(), ModbusFunction.mbPresetHoldRegs, regs, (request, answer, user_data) =>
            {
                List<MBReg> readRegs = new List<MBReg>();
                readRegs.Add(mbRegManager.GetReg("auth_change_result"));
                ModbusUtils.SendPackets(mbController, mbController.getAddress(), ModbusFunction.mbReadHoldRegs, readRegs, (readRequest, readAnswer, readData) =>
                {
                    authChgRes(mbRegManager.GetReg("auth_change_result"));
                });
            });
        }

        /// <summary>
        /// Sets the device clock from two separate values: year, month and day come from
        /// selectedDate, and hour, minute and second from selectedTime, so a time part of 14:07:09
        /// is taken only from selectedTime. Both arguments must have values, since .Value throws
        /// InvalidOperationException on null. dt_change_type is written as 0 and dt_change_apply as
        /// 1 last. After the write, dt_change_error is read and its integer value is passed to
        /// dateTimeChangeRes.
        /// </summary>
        internal void ChangeDateTime(DateTime? selectedDate, DateTime? selectedTime, Action<int> dateTimeChangeRes)
        {
            List<MBReg> regs = new List<MBReg>();
            regs.Add(mbRegManager.GetReg("dt_change_type").SetInt16(0));
            regs.Add(mbRegManager.GetReg("dt_change_year").SetInt16((short)selectedDate.Value.Year));
            regs.Add(mbRegManager.GetReg("dt_change_month").SetInt16((short)selectedDate.Value.Month));
            regs.Add(mbRegManager.GetReg("dt_change_day").SetInt16((short)selectedDate.Value.Day));
            regs.Add(mbRegManager.GetReg("dt_change_hour").SetInt16((short)selectedTime.Value.Hour));
            regs.Add(mbRegManager.GetReg("dt_change_minute").SetInt16((short)selectedTime.Value.Minute));
            regs.Add(mbRegManager.GetReg("dt_change_second").SetInt16((short)selectedTime.Value.Second));
            regs.Add(mbRegManager.GetReg("dt_change_apply").SetInt16(1));
            ModbusUtils.SendPackets(mbController, mbController.getAddress(), ModbusFunction.mbPresetHoldRegs, regs, (request, answer, user_data) =>
            {
                List<MBReg> readRegs = new List<MBReg>();
                readRegs.Add(mbRegManager.GetReg("dt_change_error"));
                ModbusUtils.SendPackets(mbController, mbController.getAddress(), ModbusFunction.mbReadHoldRegs, readRegs, (readRequest, readAnswer, readData) =>
                {
                    dateTimeChangeRes(mbRegManager.GetReg("dt_change_error").AsInt());
                });
            });
        }
        private void SendTokenCallback(MBPacket request, MBPacket answer, object user_data)
        {
            byte resp = answer.data[0];
        }
        /// <summary>
        /// Stores a string read from the device. The first request byte is the string id, and the
        /// answer text is written to PStrings at that same index. Ids not listed in the switch are
        /// ignored, and each listed id is used directly as an index, so PStrings must be large
        /// enough for the largest one.
        /// </summary>
        private void StringsReadCallback(MBPacket request, MBPacket answer, object user_data)
        {
            switch((ModbusConsts)request.data[0])
            {
                case ModbusConsts.P_STRING_APN_NAME:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_APN_NAME] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.P_STRING_APN_USER:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_APN_USER] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.P_STRING_APN_PWD:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_APN_PWD] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.P_STRING_CONSUMER:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_CONSUMER] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.P_STRING_PIN_CODE:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_PIN_CODE] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.P_STRING_LOCATION:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_LOCATION] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.P_STRING_OWN_IP_ADDR:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_OWN_IP_ADDR] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.P_STRING_MQTT_CONNECT_STR:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_MQTT_CONNECT_STR] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.P_STRING_OPERATOR:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_OPERATOR] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.P_STRING_BALANCE:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_BALANCE] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.P_STRING_MQTT_CONNECT_REASON:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_MQTT_CONNECT_REASON] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.P_STRING_HTTP_HOST:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_HTTP_HOST] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.P_STRING_MQTT_HOST:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_MQTT_HOST] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.P_STRING_GASCLOUD_HOST:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_GASCLOUD_HOST] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.CaptMessageSetts:
                    mbRegManager.PStrings[(int)ModbusConsts.CaptMessageSetts] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.P_STRING_MQTT_CLIENTID:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_MQTT_CLIENTID] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.P_STRING_MQTT_USER:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_MQTT_USER] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.P_STRING_MQTT_PWD:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_MQTT_PWD] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.WarningTempDepassCond:
                    mbRegManager.PStrings[(int)ModbusConsts.WarningTempDepassCond] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.WarningTempBelowCond:
                    mbRegManager.PStrings[(int)ModbusConsts.WarningTempBelowCond] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.P_STRING_IMEI:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_IMEI] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.P_STRING_IMEI2:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_IMEI2] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.P_STRING_USSD:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_USSD] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.P_STRING_MODEM_LOG:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_MODEM_LOG] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.P_STRING_MODEM_STAT:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_MODEM_STAT] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
                case ModbusConsts.P_STRING_MODEM_FW:
                    mbRegManager.PStrings[(int)ModbusConsts.P_STRING_MODEM_FW] = ModbusUtils.ConvertAnswerToString(answer.data);
                    break;
            }
        }

        /// <summary>
        /// Checks the answer to a string write. An empty answer, or a first answer byte other than
        /// MBError.OK, throws an exception naming the error code and the string id taken from the
        /// request's first byte. On success it returns without doing anything.
        /// </summary>
        private void StringsWriteCallback(MBPacket request, MBPacket answer, object user_data)
        {
            if (answer.data.Count < 1)
                throw new Exception("StringsWriteCallback count < 1");
            if (answer.data[0] != (int)MBError.OK)
            {
                throw new Exception("StringsWriteCallback error " + answer.data[0].ToString() + " for string id " + request.data[0].ToString());
            }
        }
        /// <summary>
        /// Last value of mb_pov_state, stored by DownloadPoverkaSettings each time its read
        /// completes.
        /// </summary>
        int poverkaState;

        /// <summary>
        /// Reads four registers starting at mb_pov_mode. When they arrive, it keeps mb_pov_state in
        /// poverkaState and fills cbPovMode, tbPovMinTime and tbPovMinVol. Dispatcher.Invoke runs
        /// the control updates on the window's UI thread, as WPF requires for control access.
        /// Because Invoke waits for them to finish, onFinished runs only after the controls are
        /// filled; a null onFinished is skipped.
        /// </summary>
        internal void DownloadPoverkaSettings(Action onFinished)
        {
            List<MBReg> readRegs = new List<MBReg>();
            readRegs.AddRange(mbRegManager.GetRegs("mb_pov_mode", 4));
            ModbusUtils.SendPackets(mbController, mbController.getAddress(), ModbusFunction.mbReadHoldRegs, readRegs, (readRequest, readAnswer, readData) =>
            {
                poverkaState = mbRegManager.GetReg("mb_pov_state").AsInt();
                _win.Dispatcher.Invoke(new Action(() =>
                {
                    _win.cbPovMode.SelectedIndex = mbRegManager.GetReg("mb_pov_mode").AsInt();
                    // The time is shown as a whole number from the register's integer value.
                    _win.tbPovMinTime.Text = mbRegManager.GetReg("mb_pov_timemax").AsInt().ToString();
                    // Shown with three decimals, so 1.5 becomes 1.500, using the current culture's
                    // decimal separator.
                    _win.tbPovMinVol.Text = mbRegManager.GetReg("mb_pov_vmax").AsFloat().ToString("F3");
                }));
                if (onFinished != null)
                    onFinished();
            });
        }
        /// <summary>
        /// Both timers are created and wired in the constructor, where only timePickerTimer is
        /// enabled; their Elapsed handlers run on thread-pool threads, not the UI thread.
        /// </summary>
        System.Timers.Timer dateTimeTimer;
        System.Timers.Timer timePickerTimer;
        bool povMode;
        internal bool PovMode => povMode;
        int lastPovMode;



        System.Windows.Controls.Image _imgConStat;
        /// <summary>
        /// Starts at 0, so the window border has no thickness until it is changed;
        /// _mainWindowBorderBrush likewise starts as Transparent.
        /// </summary>
        private int _mainWindowBorderThickness = 0;
        bool _blerefresh;
    }
}
