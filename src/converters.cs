using CytaVel.Modbus;
using System;
using System.Linq;


namespace CytaVel
{
    /// <summary>
    /// Each code is its own bit, so several can be OR-ed into one status word; e.g. 1 | 16 = 17
    /// means max flow exceeded and box opened.
    /// </summary>
    internal class ErrorCodes
    {
        public static readonly uint EC_MAX_FLOW_EXCEEDED            = 1;            ///< flow value more than WrkMaxFlow setting
        public static readonly uint EC_TEMPER_LIMIT_EXCEEDED        = 2;            ///< t1 or t2 less than WrkTMin and FrzTMax setings
        public static readonly uint EC_MAGNETIC_ON                  = 4;            ///< magnetic field detected during MAX_NO_MAGNETIC_TIME
        public static readonly uint EC_CALIB_ERR                    = 8;            ///< calibration verification failed
        public static readonly uint EC_BOX_OPENED                   = 16;           ///< box opened
        public static readonly uint EC_TEMP_ADC_INVALID             = 32;           ///< temperature adc invalid value. hardware failured
        public static readonly uint EC_BOX2_OPENED                  = 64;           ///< box2 opened
        public static readonly uint EC_MIN_FLOW_EXCEEDED            = 128;          ///< flow less than WrkMinFlow setting
        public static readonly uint EC_MEMORY_FAILED                = 256;          ///< CRC memory failed. wrong value from memory
        public static readonly uint EC_VICH_RESTART                 = 512;          ///< cannot lead status word to nul. vich restart done
        public static readonly uint EC_SETTINGS_CHANGED             = 1024;         ///< mod bus settings changed
        public static readonly uint EC_PASSWORD_CHANGED             = 2048;         ///< mod bus password changed
        public static readonly uint EC_DATETIME_CHANGE              = 4096;         ///< time modbus settings changed
        public static readonly uint EC_LOWBATTERY                   = 8192;         ///< low battery
        public static readonly uint EC_RESTART_FROM_WATCHDOG        = 16384;        ///< system restart because hardware watchdog
        public static readonly uint EC_SYS_SETTINGS_CHANGED         = 32768;        ///< system mode changed
        public static readonly uint EC_AUTH_CHANGED_LVL0            = 65536;        ///< configuration auth lvl0 changed
        public static readonly uint EC_AUTH_CHANGED_LVL1            = 131072;       ///< configuration auth lvl1 changed
        public static readonly uint EC_AUTH_CHANGED_LVL2            = 262144;       ///< configuration auth lvl2 changed
        public static readonly uint EC_AUTH_CHANGED_LVL3            = 524288;       ///< configuration auth lvl3 changed
        public static readonly uint EC_AUTH_CHANGED_LVL4            = 1048576;      ///< configuration auth lvl4 changed
        public static readonly uint EC_LIC_CHANGED                  = 2097152;      ///< license changed
        public static readonly uint EC_FW_UPGRADE_STARTED           = 4194304;      ///< fw upgrade begin
        public static readonly uint EC_FW_UPGRADE_FINISHED          = 8388608;      ///< fw upgrade end
        public static readonly uint EC_VALVE_OPENED_ACTION          = 16777216;     ///< flag only
        public static readonly uint EC_VALVE_CLOSED_ACTION          = 33554432;     ///< flag only
        public static readonly uint EC_GAS_DETECTED                 = 67108864;
        public static readonly uint EC_FLOW_CALIB_COEFS_CHANGED     = 134217728;    ///< c20 <= 1.0 or c20 >= 2.0 or c80 <= 0.5 or c80 >= 2.0
        public static readonly uint EC_FLOW_ON_CLOSED_VALVE         = 268435456;    ///< flow on closed valve
        public static readonly uint EC_PRESS_BMP_INVALID            = 536870912;
    }

    /// <summary>
    /// One read-only row for a settings-change entry; the setters are empty so grid edits are
    /// discarded.
    /// </summary>
    public class ChangeGridViewModel:ViewModelBase
    {
        private ArchLoader.change_t _original;
        private DateTime    _date;
        private string      _code;
        private string      _oldval;
        private string      _newval;

        public ArchLoader.change_t Original {
            get{ return _original; }
        }

        /// <summary>
        /// Fixed day-first, 24-hour format, e.g. 05.03.2021 14:07:09.
        /// </summary>
        public string Date {
            get{
                return this._date.ToString("dd.MM.yyyy HH:mm:ss");
            }
            set{}
        }

        public string Code {
            get{return this._code;}
            set{}
        }

        public string OldVal {
            get{return this._oldval;}
            set{}
        }

        public string NewVal {
            get{return this._newval;}
            set{}
        }


        /// <summary>
        /// All texts are built once here from mbRegManager; later changes to the register set do
        /// not refresh the row.
        /// </summary>
        public ChangeGridViewModel(ArchLoader.change_t ch, DateTime dt, MBRegManager mbRegManager)
        {
            _original   = ch;
            _date       = dt;
            _code       = ch.CodeToStr(  mbRegManager );
            _oldval     = ch.GetOldVal(  mbRegManager );
            _newval     = ch.GetNewVal(  mbRegManager );
        }
    }

    /// <summary>
    /// One read-only row for an event entry, with the same fixed-format date and empty setters as
    /// ChangeGridViewModel, plus a status column.
    /// </summary>
    public class EventGridViewModel:ViewModelBase
    {
        private ArchLoader.event_t  _original;
        private DateTime    _date;
        private string      _code;
        private string      _oldval;
        private string      _newval;
        private string      _status;

        public ArchLoader.event_t Original {
            get{return _original;}
        }

        public string Date {
            get{
                return this._date.ToString("dd.MM.yyyy HH:mm:ss");
            }
            set{}
        }

        public string Code {
            get{return this._code;}
            set{}
        }

        public string OldVal {
            get{return this._oldval;}
            set{}
        }

        public string NewVal {
            get{return this._newval;}
            set{}
        }

        public string Status {
                  get{return this._status;}
                  set{}
        }


        /// <summary>
        /// Code, values and status are computed once at construction, so a row never changes after
        /// it is created.
        /// </summary>
        public EventGridViewModel(ArchLoader.event_t ev, DateTime dt, MBRegManager mbRegManager)
        {
            _original = ev;
            _date   = dt;
            _code   = ev.CodeToStr(mbRegManager);
            _oldval = ev.GetOldVal(mbRegManager);
            _newval = ev.GetNewVal(mbRegManager);
            _status = ev.GetStatus();
        }
    }
}
