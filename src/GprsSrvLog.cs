/*
 * Holds one status snapshot of the meter's server exchange: a stage, a code, a state, and a
 * position and total, and turns it into Russian text for display. The byte fields are cast to the
 * enums below. GetCodeDescription names a stage or code, GetSrvSchedState names a send-schedule
 * state, and GetSrvCurrentStatus combines code, state and progress into one line. Values with no
 * matching case are shown as their number in angle brackets.
 */
namespace CytaVel
{
    public class GprsSrvLog
    {
        /// <summary>
        /// The numbers match the stage and code bytes; values 11 to 18 have no name.
        /// </summary>
        public enum GprsStat
        {
            GPRS_STAT_NONE = 0,
            GPRS_STAT_READ_BUFFER = 1,
            GPRS_STAT_SEND_BUFFER = 2,
            GPRS_STAT_SEND_RESPONSE = 3,
            GPRS_STAT_CON_INIT = 4,       
            GPRS_STAT_CTX_INIT = 5,       //! Init packet data context
            GPRS_STAT_CTX_CLOSE = 6,      //! Close packet data context
            GPRS_STAT_CTX_INIT_2 = 7,     //! Init packet data context
            GPRS_STAT_CON_INIT_2 = 8,     
            GPRS_STAT_GET_SERVER_RESP_EX = 9,

            GPRS_STAT_SEND_ARCH = 10,		//! Отправка архивов
            GPRS_STAT_SEND_SERVER_RESP = 19, //! Отправка id-шников

            GPRS_STAT_LOAD_FW = 20,       //! Скачивание основной прошивки
            GPRS_STAT_LOAD_BOOT_FW = 21,  //! Скачивание прошивки загрузчика
            GPRS_STAT_START_C0 = 22,		  //! Скачивание сертификата сервера
            GPRS_STAT_START_C1 = 23,	    //! Скачивание сертификата клиента
            GPRS_STAT_START_C2 = 24,		  //! Скачивание приватного ключа клиента
        };

        /// <summary>
        /// Numbered from 0 in declaration order; GetSrvSchedState has a text for each value.
        /// </summary>
        public enum SrvSendState
        {
            srvNotSent,
            srvSentSuccess,
            srvSentFailedRetry,
            srvSendScheduled,
            srvSendScheduleStart,
            srvSendingNow,
        };

        /// <summary>
        /// Numbered 0 to 3 in declaration order, matching the state byte.
        /// </summary>
        public enum SrvGssState
        {
            gssNone,
            gssWorking,
            gssFinished,
            gssError
        };


        /// <summary>
        /// stage and code hold GprsStat values and state holds an SrvGssState value, stored as
        /// bytes. pos and total are progress counters, and on error pos carries the error number.
        /// </summary>
        public byte stage;
        public byte code;
        public byte state;
        public int pos;
        public int total;

        public GprsSrvLog()
        {
            stage = 0;
            code = 0;			// GPRS_STAT_NONE
            state = 0;			// gssNone
            // -1 marks both counters as unknown, which suppresses the progress suffix in
            // GetSrvCurrentStatus.
            pos = -1;
            total = -1;
        }

        public static string GetSrvSchedState(SrvSendState sched_state)
        {
            switch (sched_state)
            {
                case SrvSendState.srvNotSent:
                    return "не было отправки";
                case SrvSendState.srvSentSuccess:
                    return "отправка успешно завершена";
                case SrvSendState.srvSentFailedRetry:
                    return "отправка завершилась неудачей";
                case SrvSendState.srvSendScheduled:
                    return "отправка запланирована";
                case SrvSendState.srvSendScheduleStart:
                    return "старт отправки";
                case SrvSendState.srvSendingNow:
                    return "идет отправка";
            }
            // Values outside the enum fall through and show as their number; for example, 7 gives
            // "<7>".
            return "<" + sched_state.ToString() + ">";
        }

        public static string GetCodeDescription(GprsStat code)
        {
            switch (code)
            {
                case GprsStat.GPRS_STAT_NONE:
                    return "не определено";
                case GprsStat.GPRS_STAT_READ_BUFFER:
                    return "считывание данных";
                case GprsStat.GPRS_STAT_SEND_BUFFER:
                    return "отправка данных";
                case GprsStat.GPRS_STAT_SEND_RESPONSE:
                    return "---";
                case GprsStat.GPRS_STAT_CON_INIT:
                    return "подключение к серверу";
                case GprsStat.GPRS_STAT_CTX_INIT:
                    return "инициализация LTE, подключение к интернету";
                case GprsStat.GPRS_STAT_CTX_CLOSE:
                    return "закрытие соединения";
                case GprsStat.GPRS_STAT_CTX_INIT_2:
                    return "инициализация LTE, подключение к интернету";
                case GprsStat.GPRS_STAT_CON_INIT_2:
                    return "подключение к серверу";
                case GprsStat.GPRS_STAT_GET_SERVER_RESP_EX:
                    return "получение ответа от сервера";
                case GprsStat.GPRS_STAT_SEND_ARCH:
                    return "отправка архивов на сервер";
                case GprsStat.GPRS_STAT_SEND_SERVER_RESP:
                    return "отправка идентификационных данных на сервер";
                case GprsStat.GPRS_STAT_LOAD_FW:
                    return "скачивание основной прошивки";
                case GprsStat.GPRS_STAT_LOAD_BOOT_FW:
                    return "скачивание прошивки загрузчика";
                case GprsStat.GPRS_STAT_START_C0:
                    return "скачивание сертификата сервера";
                case GprsStat.GPRS_STAT_START_C1:
                    return "скачивание сертификата клиента";
                case GprsStat.GPRS_STAT_START_C2:
                    return "скачивание приватного ключа клиента";
                default:
                    return "<" + code.ToString() + ">";
            }
        }

        /// <summary>
        /// Describes the stage byte alone, with no state or progress.
        /// </summary>
        public static string GetSrvCurrentStage(GprsSrvLog srvLog)
        {
            return GetCodeDescription((GprsStat)srvLog.stage);
        }

        public static string GetSrvCurrentStatus(GprsSrvLog srvLog)
        {
            string st = "";
            // The code is named only when it differs from the stage or the state is an error. When
            // code equals stage and there is no error, the text holds only the state word, with a
            // leading space.
            if (srvLog.stage != srvLog.code || srvLog.state == (int)SrvGssState.gssError)
            {
                st = GetCodeDescription((GprsStat)srvLog.code);
            }
            switch ((SrvGssState)srvLog.state)
            {
                case SrvGssState.gssNone:
                    st += " ---";
                    break;
                case SrvGssState.gssError:
                    // In the error state pos is shown as the error number.
                    st += " ошибка " + srvLog.pos.ToString();
                    break;
                case SrvGssState.gssWorking:
                    st += " выполняется";
                    break;
                case SrvGssState.gssFinished:
                    st += " завершено";
                    break;
            }
            // Progress is appended only for the read-buffer and send-buffer codes and for codes 20
            // to 24, and only when both counters are non-negative. Example: code 20, working, pos
            // 512, total 4096 ends with " выполняется (512, 4096)".
            if (srvLog.code == (byte)GprsStat.GPRS_STAT_READ_BUFFER || srvLog.code == (byte)GprsStat.GPRS_STAT_SEND_BUFFER ||
                srvLog.code >= (byte)GprsStat.GPRS_STAT_LOAD_FW && srvLog.code <= (byte)GprsStat.GPRS_STAT_START_C2)
            {
                if (srvLog.pos >= 0 && srvLog.total >= 0)
                {
                    st += " (" + srvLog.pos.ToString() + ", " + srvLog.total.ToString() + ")";
                }
            }
            return st;
        }
    }
}
