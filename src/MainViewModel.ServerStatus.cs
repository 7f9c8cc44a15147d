/*
 * Builds a multi-line Russian status report about the LTE modem and server sending from values
 * held by mbRegManager. It also decodes modem error bit masks and MQTT connect result codes into
 * readable text, and asks the controller for the firmware update error so it can be shown on the
 * window. GetServerSendStatus first decides which sending channel to report on. It then reads that
 * channel's scheduler registers and joins them with modem, operator, balance and MQTT details into
 * one string. The MQTT details are decoded by GetMqttResultCode and then GetMqttResultMsg, in that
 * order. requestUpdateStatus works asynchronously and updates the window only from its callback.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CytaVel.Modbus;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Controls;

namespace CytaVel
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Maps one error flag to its name. Any value that matches no constant comes back as its
        /// decimal number, and that includes a mask with several bits set.
        /// </summary>
        string GetGprsErrorText(int error)
        {
            switch (error)
            {
                case GPRS_ERROR_PINCODE_REQ: return "LTE_ERROR_PINCODE_REQ";
                case GPRS_ERROR_NOSIM: return "LTE_ERROR_NOSIM";
                case GPRS_ERROR_LOWBAT: return "LTE_ERROR_LOWBAT";
                case GPRS_ERROR_PINCODE_INVALID: return "LTE_ERROR_PINCODE_INVALID";
                case GPRS_ERROR_SIM_ERROR: return "LTE_ERROR_SIM_ERROR";
                case GPRS_ERROR_DISABLED: return "LTE_ERROR_DISABLED";
                case GPRS_ERROR_NO_NETWORK_REG: return "LTE_ERROR_NO_NETWORK_REG";
                case GPRS_ERROR_LOW_SIGNAL: return "LTE_ERROR_LOW_SIGNAL";
                case GPRS_ERROR_BALANCE_TASK_NO_USSD: return "LTE_ERROR_BALANCE_TASK_NO_USSD";
                case GPRS_ERROR_SEND_MD: return "LTE_ERROR_SEND_MD";
                case GPRS_ERROR_MAX_RET: return "LTE_ERROR_MAX_RET";
                case GPRS_ERROR_SEND_PREP: return "LTE_ERROR_SEND_PREP";
                case GPRS_ERROR_SEND_DATA: return "LTE_ERROR_SEND_DATA";
                case GPRS_ERROR_SEND_FINISH: return "LTE_ERROR_SEND_FINISH";
                case GPRS_ERROR_START_FAIL: return "LTE_ERROR_START_FAIL";
                case GPRS_ERROR_BOOST_FAIL: return "LTE_ERROR_BOOST_FAIL";
            }
            return error.ToString();
        }

        /// <summary>
        /// Lists the names of the set bits, checking only bits 0 to maxCount-1 and joining them
        /// with delim. For example, errors = 5 with maxCount = 8 has bits 0 and 2 set, so flags 1
        /// and 4 are looked up in turn and two names are produced.
        /// </summary>
        string GprsErrorsToStr(int errors, string delim, int maxCount)
        {
            if (errors == 0) return "Нет";

            var sb = new StringBuilder();
            for (int i = 0; i < maxCount; i++)
            {
                if ((errors & (1 << i)) != 0)
                {
                    // flag keeps only the current bit, so GetGprsErrorText always receives a
                    // single power of two and never the whole mask.
                    int flag = errors & (1 << i);
                    sb.Append(GetGprsErrorText(flag) + delim);
                }
            }
            // Removes the trailing delimiter. Nothing was appended when every set bit is at or
            // above maxCount.
            if (sb.Length >= delim.Length)
                sb.Length -= delim.Length;
            return sb.ToString();
        }

        /// <summary>
        /// A channel counts as enabled only when its host string is non-empty and its enable
        /// register is non-zero. With neither MQTT nor GasCloud enabled, the default server
        /// registers are used with the " (НЕО) " label. MQTT replaces the default, and GasCloud
        /// replaces both.
        /// </summary>
        public string GetServerSendStatus()
        {
            string state_append = " (НЕО) ";
            bool send_mqtt = (mbRegManager.GetPString(ModbusConsts.P_STRING_MQTT_HOST).Length != 0) && (mbRegManager.GetReg("mb_gprs_mqtt_server_enabled").AsInt() != 0);
            bool send_gascloud = (mbRegManager.GetPString(ModbusConsts.P_STRING_GASCLOUD_HOST).Length != 0) && (mbRegManager.GetReg("mb_gprs_gascloud_enabled").AsInt() != 0);

            // These three ternaries pick either the MQTT or the default server registers. The
            // GasCloud block below may overwrite all three values.
            int send_state = send_mqtt ? mbRegManager.GetReg("mbr_mqtt_sendstate").AsInt() : mbRegManager.GetReg("mbr_srv_sendstate").AsInt();
            int send_retry = send_mqtt ? mbRegManager.GetReg("mbr_mqtt_retry").AsInt() : mbRegManager.GetReg("mbr_srv_retry").AsInt();
            uint next_ts = send_mqtt ? mbRegManager.GetReg("mbr_mqtt_nextts").AsLong() : mbRegManager.GetReg("mbr_srv_nextts").AsLong();

            if (send_mqtt)
                state_append = " (MQTT) ";

            // This block overwrites the values unconditionally, so GasCloud is reported whenever
            // it is enabled. The MQTT request and response lines below still appear if MQTT is
            // enabled too.
            if (send_gascloud)
            {
                send_state = mbRegManager.GetReg("mbr_gascloud_sendstate").AsInt();
                send_retry = mbRegManager.GetReg("mbr_gascloud_retry").AsInt();
                next_ts = mbRegManager.GetReg("mbr_gascloud_nextts").AsLong();
                state_append = " (GasCloud) ";
            }

            string mqttRequest = "";
            string mqttResponse = "";
            string mqttResponseRaw = "";

            // The raw reply is kept because GetMqttResultCode searches for CRLF line ends. The
            // cleaned copies replace CR and LF with spaces so that each one fits on a single
            // report line.
            if (send_mqtt)
            {
                mqttResponseRaw = mbRegManager.GetPString(ModbusConsts.P_STRING_MQTT_CONNECT_REASON);
                mqttResponse = mqttResponseRaw.Replace("\r", " ");
                mqttResponse = mqttResponse.Replace("\n", " ");
                mqttRequest = mbRegManager.GetPString(ModbusConsts.P_STRING_MQTT_CONNECT_STR);
                mqttRequest = mqttRequest.Replace("\r", " ");
                mqttRequest = mqttRequest.Replace("\n", " ");
            }

            // next_ts is in seconds since the Unix epoch. If the conversion fails, the failure is
            // logged and the epoch itself is shown.
            var next_dt = DateTimeOffset.UtcNow;

            try
            {
                next_dt = DateTimeOffset.FromUnixTimeSeconds(next_ts);
            }
            catch (Exception e)
            {
                Logger.LogMessage("GetServerSendStatus failed: " + e.Message);

                next_dt = DateTimeOffset.FromUnixTimeSeconds(0);
            }

            string res = "";

            // Any exception raised while building the text is logged and an empty string is
            // returned, so the caller gets either the whole report or nothing.
            try
            {
                string ip_str = mbRegManager.GetPString(ModbusConsts.P_STRING_OWN_IP_ADDR);
                string modem_stat_str = mbRegManager.GetPString(ModbusConsts.P_STRING_MODEM_STAT);                

                // The code is taken from the raw reply, and only when an MQTT reply exists, which
                // requires MQTT to be enabled.
                string mqttResultCode = mqttResponse.Length > 0 ? GetMqttResultCode(mqttResponseRaw) : "";

                modem_stat_str = modem_stat_str.Replace("\r", " ");
                modem_stat_str = modem_stat_str.Replace("\n", " ");

                // The send time is formatted in UTC as dd.MM.yyyy HH:mm:ss. A retry number is
                // appended only when it is above zero. The MQTT request line needs AuthLvl of at
                // least 4, while the response and its decoded meaning need only a non-empty
                // response.
                res =
                    "Статус LTE: " +
                    ((mbRegManager.GetReg("mbr_gprsWorking").AsInt() > 0) ? "работает" : "отключено") +
                    ((ip_str.Length > 0) ? ", ip-адрес: " + ip_str : "") +
                    "\r\nУровень сигнала: " +
                    mbRegManager.GetReg("mbr_gprsSignalLevelMid").AsInt() +
                    "\r\nОператор: " +
                    mbRegManager.GetPString(ModbusConsts.P_STRING_OPERATOR) +
                    "\r\nБаланс: " +
                    SmsEncoder.HexStr2UnicodeStr(mbRegManager.GetPString(ModbusConsts.P_STRING_BALANCE)) +
                    "\r\nСостояние отправки" + state_append + ": " + GetServerByServerStat(mbRegManager.GetReg("mbr_gprsState").AsInt()) +
                    "\r\nСтатус планировщика" + state_append + ": " + GprsSrvLog.GetSrvSchedState((GprsSrvLog.SrvSendState)send_state) + ((send_retry > 0) ? ", повтор №" + send_retry : "") +
                    "\r\nДата и время выхода на связь" + state_append + ": " + next_dt.UtcDateTime.ToString("dd.MM.yyyy HH:mm:ss") +
                    "\r\nСтатус операции" + state_append + ": " + GprsSrvLog.GetSrvCurrentStatus(gprsSrvLog) +
                    "\r\nПоследний статус модема: " + modem_stat_str +
                    ((mqttRequest.Length > 0 && AuthLvl >= 4) ? "\r\nЗапрос к серверу MQTT: " + mqttRequest : "") +
                    ((mqttResponse.Length > 0) ? "\r\nОтвет сервера MQTT: " + mqttResponse : "") +
                    ((mqttResponse.Length > 0) ? "\r\nРасшифровка: " + mqttResultCode + " " + GetMqttResultMsg(mqttResultCode) : "") +
                    "\r\nОшибка питания LTE: " + mbRegManager.GetReg("mbr_cur_powerboosterfailed").AsInt();
            }
            catch (Exception e)
            {
                Logger.LogMessage("GetServerSendStatus failed s1: " + e.Message);

                res = "";
            }

            return res;
        }

        /// <summary>
        /// Returns the text between the first comma after "+CMQTTCONNECT:" and the next CRLF, or an
        /// empty string if any part is missing. For example, "+CMQTTCONNECT: 0,3\r\n" yields "3".
        /// </summary>
        private string GetMqttResultCode(string mqttResp)
        {                     
            int c1_start = mqttResp.IndexOf("+CMQTTCONNECT:");

            if (c1_start < 0)
                return string.Empty;

            // 14 is the length of "+CMQTTCONNECT:", so the comma search starts just after the
            // prefix.
            c1_start += 14;

            int c1_end = mqttResp.IndexOf(',', c1_start);

            if (c1_end < 0)
                return string.Empty;

            // This step skips the comma, so the result starts at the first character after it.
            c1_end++;

            // Despite its name, s_len is the index of the CRLF. The substring length is computed
            // from it below.
            int s_len = mqttResp.IndexOf("\r\n", c1_end);

            if (s_len < 0)
                return string.Empty;

            return mqttResp.Substring(c1_end, s_len - c1_end);
        }

        /// <summary>
        /// Maps codes 0 to 35 to English descriptions. An empty code, or any number outside that
        /// range, gives an empty string.
        /// </summary>
        private string GetMqttResultMsg(string resCode)
        {
            if (resCode.Length == 0)
                return string.Empty;

            int res = -1;

            // Text that is not a number counts as a code with no text.
            if (!int.TryParse(resCode, out res))
                res = -1;

            switch (res)
            {
                case 0: return "operation succeeded";
                case 1: return "failed";
                case 2: return "bad UTF-8 string";
                case 3: return "sock connect fail";
                case 4: return "sock create fail";
                case 5: return "sock close fail";
                case 6: return "message receive fail";
                case 7: return "network open fail";
                case 8: return "network close fail";
                case 9: return "network not opened";
                case 10: return "client index error";
                case 11: return "no connection";
                case 12: return "invalid parameter";
                case 13: return "not supported operation";
                case 14: return "client is busy";
                case 15: return "require connection fail";
                case 16: return "sock sending fail";
                case 17: return "timeout";
                case 18: return "topic is empty";
                case 19: return "client is used";
                case 20: return "client not acquired";
                case 21: return "client not released";
                case 22: return "length out of range";
                case 23: return "network is opened";
                case 24: return "packet fail";
                case 25: return "DNS error";
                case 26: return "socket is closed by server";
                case 27: return "connection refused: unaccepted protocol version";
                case 28: return "connection refused: identifier rejected";
                case 29: return "connection refused: server unavailable";
                case 30: return "connection refused: bad user name or password";
                case 31: return "connection refused: not authorized";
                case 32: return "handshake fail";
                case 33: return "not set certificate";
                case 34: return "Open session failed";
                case 35: return "Disconnect from server failed";
            }

            return "";
        }

        /// <summary>
        /// Reads the firmware update error register from the controller as an input register. In
        /// the callback, the value is taken from mbRegManager and converted to text by
        /// FirmwareLoader.GetUpdateStatus.
        /// </summary>
        public void requestUpdateStatus()
        {
            List<MBReg> listARegs = new List<MBReg>();
            listARegs.AddRange(mbRegManager.GetRegs("mbr_fwupdate_error", 1));

            ModbusUtils.SendPackets(mbController, mbController.getAddress(), ModbusFunction.mbReadInputRegs, listARegs, delegate (MBPacket request, MBPacket answer, object user_data)
            {
                int err = mbRegManager.GetReg("mbr_fwupdate_error").AsInt();
                // Dispatcher.Invoke runs the control changes on the window's UI thread, which WPF
                // controls require.
                _win.Dispatcher.Invoke(() =>
                {
                    // The register value is narrowed to ushort before the lookup, so only its low
                    // 16 bits are used.
                    string err_msg = FirmwareLoader.GetUpdateStatus((ushort)err);
                    _win.tbUpdateProgressInfo.Text = "Статус обновления: " + err_msg;
                    _win.tbUpdateProgressInfo.Visibility = Visibility.Visible;
                });
            });
        }
    }
}
