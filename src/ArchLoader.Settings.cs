/*
 * Fills a saved_settings_t snapshot from the device in two stages: three synchronous block reads
 * of input and holding registers, then one request per device string. Once the blocks are read,
 * every numeric field is taken from mbRegManager by tag, so the small local helpers only convert
 * register contents and send nothing themselves. A failed block read returns false at once and
 * leaves target untouched. A failed string read only marks the result false; the remaining strings
 * and all register fields are still written. StartLoad passes a fresh object and keeps it only
 * when the result is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CytaVel.Modbus;

namespace CytaVel
{
    public partial class ArchLoader
    {
        /// <summary>
        /// Reads the settings registers and device strings into target, on the calling thread,
        /// and says whether every read succeeded. The five flags are the caller's; their meaning is
        /// not known and they change nothing here.
        /// </summary>
        public static bool LoadSettings(saved_settings_t target, ModbusController mbController, MBRegManager mbRegManager,
            bool flag1, bool flag2, bool flag3, bool flag4, bool flag5)
        {
            List<MBPacket> answers = new List<MBPacket>();
            byte addr = mbController.getAddress();
            // The && chain stops at the first block whose state is not mbOk, so later blocks are
            // never sent. Each block is given by a first and a last tag. The first two blocks are
            // input registers and the third is holding registers.
            bool ok = ModbusUtils.SendPacketsSync(mbController, addr, ModbusFunction.mbReadInputRegs, mbRegManager.GetRegs("reg_code_0", "mbr_fwupdate_set").ToList(), answers) == ModbusBase.MBState.mbOk
                && ModbusUtils.SendPacketsSync(mbController, addr, ModbusFunction.mbReadInputRegs, mbRegManager.GetRegs("cd_day", "mbr_sup_pwd_retry_ctr").ToList(), answers) == ModbusBase.MBState.mbOk
                && ModbusUtils.SendPacketsSync(mbController, addr, ModbusFunction.mbReadHoldRegs, mbRegManager.GetRegs("mb_p", "mb_gprs_log_success").ToList(), answers) == ModbusBase.MBState.mbOk;
            if (!ok)
                return false;

            // Local function that captures ok and addr. Each call is its own synchronous string
            // request. On failure it clears ok and yields an empty string, so the caller stores ""
            // and carries on with the next field instead of stopping.
            string ReadString(ModbusConsts id)
            {
                MBPacket answer = new MBPacket();
                if (ModbusUtils.SendRequestSync(mbController, ModbusUtils.CreateReadStringPacket(addr, id, PriorityConsts.DEFAULT_PRIORITY_CB, null), answer) != ModbusBase.MBState.mbOk)
                {
                    ok = false;
                    return "";
                }
                return ModbusUtils.ConvertAnswerToString(answer.data);
            }
            // I16 keeps only the low 16 bits of AsInt and reads them as signed, so a register
            // value of 65535 becomes -1. U32, F and D pass the register through the matching
            // converter.
            short I16(string tag) => (short)mbRegManager.GetReg(tag).AsInt();
            uint U32(string tag) => mbRegManager.GetReg(tag).AsUInt32();
            float F(string tag) => mbRegManager.GetReg(tag).AsFloat();
            double D(string tag) => mbRegManager.GetReg(tag).AsDouble();
            // Joins five consecutive registers, starting at firstTag, as decimal numbers separated
            // by dashes; register values 12, 0, 7, 3, 9 give "12-0-7-3-9".
            string Codes(string firstTag) => string.Join("-", mbRegManager.GetRegs(firstTag, 5).Select(r => r.AsLong().ToString()));

            target.potreb = ReadString(ModbusConsts.P_STRING_CONSUMER);
            target.potrebAddr = ReadString(ModbusConsts.P_STRING_LOCATION);
            target.gprs.host = ReadString(ModbusConsts.P_STRING_HTTP_HOST);
            target.gprs.pinCode = ReadString(ModbusConsts.P_STRING_PIN_CODE);
            target.gprs.ussd = ReadString(ModbusConsts.P_STRING_USSD);
            // A single device string fills both gprs.hostMqtt and mqtt_hostAndPort, so after this
            // method the two always hold the same text.
            target.gprs.hostMqtt = target.mqtt_hostAndPort = ReadString(ModbusConsts.P_STRING_MQTT_HOST);
            target.mqtt_cid = ReadString(ModbusConsts.P_STRING_MQTT_CLIENTID);
            target.mqtt_user = ReadString(ModbusConsts.P_STRING_MQTT_USER);
            target.mqtt_pwd = ReadString(ModbusConsts.P_STRING_MQTT_PWD);
            target.oper = ReadString(ModbusConsts.P_STRING_OPERATOR);
            // Only the balance string is passed through SmsEncoder.HexStr2UnicodeStr before it is
            // stored; every other string is kept as received.
            target.balance = SmsEncoder.HexStr2UnicodeStr(ReadString(ModbusConsts.P_STRING_BALANCE));

            target.regcode = Codes("reg_code_0");
            target.userlic = Codes("mbr_user_lic_0");
            // The date and time parts are 16-bit registers, read as signed values and widened to
            // int before they are combined below.
            int year = I16("cd_year"), month = I16("cd_month"), day = I16("cd_day");
            int hour = I16("cd_hour"), minute = I16("cd_minute"), second = I16("cd_second");
            target.dateiso = Utils.DateTimeUtils.DateTimeToIso(year, month, day);
            // Packs the time as a decimal hhmmss number: 14:05:09 gives 14*10000 + 5*100 + 9 =
            // 140509.
            target.timeiso = (uint)(hour * 10000 + minute * 100 + second);
            // The display text pads each part to two digits and the year to four. The parts are
            // shown exactly as read; nothing checks that they form a valid date.
            target.dateTime = string.Format("{0:D2}.{1:D2}.{2:D4} {3:D2}:{4:D2}:{5:D2}", day, month, year, hour, minute, second);

            // 32-bit counters and stamps, each kept as the raw unsigned register value.
            target.fwVersion = U32("mbr_fullVersion");
            target.fwDate = U32("mbr_verionDate");
            target.serialCPX = U32("mb_serialNum");
            target.poverkaDate = U32("mb_poverkaDate");
            target.electroPlomba = U32("mbr_electroPlomba");
            target.restartCount = U32("mbr_restartCount");
            target.errors = U32("iv_errors");
            target.storedErrors = U32("mbr_storeErrorsSaved");
            target.gprsSendCount = U32("mbr_stats_gprsSendCount");
            target.gprsSendErr = U32("mbr_stats_gprsSendErr");
            target.gprsSendOk = U32("mbr_stats_gprsSendOk");
            target.depassDate = U32("mbr_depassDate");
            target.totalTime = U32("mbr_stats_timeTotal");
            target.timeNewBat = U32("mbr_stats_timeNewBat");
            target.timeBleActive = U32("mbr_stats_timeBleActive");
            target.timeDispNewBat = U32("mbr_stats_timeDispNewBat");
            target.timeGprsNewBat = U32("mbr_stats_timeGprsNewBat");
            target.timeBleActiveNewBat = U32("mbr_stats_timeBleActiveNewBat");
            target.timeDisp = U32("mbr_stats_timeDisp");
            target.timeGprs = U32("mbr_stats_timeGprs");
            target.timeBleSleep = U32("mbr_stats_timeBleSleep");
            target.timeBleSleepNewBat = U32("mbr_stats_timeBleSleepNewBat");

            // The int fields among these, such as ctrType, get the sign-extended 16-bit value, not
            // the raw register.
            target.ctrType = I16("mb_ctrType");
            target.valveType = I16("mb_valveType");
            target.valvePolType = I16("mb_valvePolType");
            // Cast back to unsigned, so a raw -1 from I16 is stored here as 65535.
            target.gprs_force_use_gprs = (ushort)I16("mb_gprs_force_use_gprs");
            target.lcd_always_on = I16("mb_lcdAlwaysOn");
            target.rotate_menu = I16("mb_lcdRotateOn");
            target.showVrab = I16("mb_showvrab");
            target.monitorGas = I16("mb_monitor_gas");
            target.patm_meas = I16("mb_patm_meas");
            target.gprs_home_server_enabled = I16("mb_gprs_home_server_enabled");
            target.gprs_log_failed = I16("mb_gprs_log_failed");
            target.gprs_log_success = I16("mb_gprs_log_success");
            target.gprs_mqtt_server_enabled = I16("mb_gprs_mqtt_server_enabled");
            target.useFlowCalib = I16("mb_sys_use_flowCalib");
            target.sup_pwd_change_limiter_enabled = I16("mb_sup_pwd_change_limiter_enabled");
            target.contract_hour = I16("mb_contractHour");
            target.contractDay = I16("mb_contractDay");
            target.temperMeasTime = I16("mb_temperMeasTime");
            target.valveOpenTimerMax = I16("mb_sys_valve_open_timer_max");
            target.licRegistered = I16("mbr_licRegistered");
            target.mqtt_useTls = I16("mb_mqtt_usetls");
            target.mqtt_authType = I16("mb_mqtt_authtype");
            target.mqtt_certSize0 = I16("mb_mqtt_cert_size0");
            target.mqtt_certSize1 = I16("mb_mqtt_cert_size1");
            target.mqtt_certSize2 = I16("mb_mqtt_cert_size2");
            target.gprsMaxSendCount = I16("mb_stats_gprsMaxSendCount");
            target.sigLevel = I16("mbr_gprsSignalLevelMid");
            target.ctxRetry = I16("mbr_srv_retry");
            target.hwVersion = I16("mbr_hwversion");
            target.depassState = I16("mbr_depassState");
            target.depassTime = I16("mbr_depassTime");

            target.p = F("mb_p");
            target.ksgf = F("mb_ksgf");
            target.t = F("iv_t");
            target.calResist = F("mb_calResist");
            target.kimpA = F("mb_kimpA");
            target.kimpB = F("mb_kimpB");
            target.kimpC = F("mb_kimpC");
            target.tempInternalOffset = F("mb_tempInternalOffset");
            target.coef0 = F("mbr_calibpt0");
            target.coef1 = F("mbr_calibpt1");
            target.flowSense = F("mb_flowSense");
            target.flowMin = F("mb_flowMin");
            target.flowMax = F("mb_flowMax");
            target.vbat1MinDetect = F("mb_sys_vbat1_min_detect");
            target.vbat2MinDetect = F("mb_sys_vbat2_min_detect");
            target.uncalibTemp = F("mbr_uncalibratedTemp");
            target.tempInternalSaved = F("mbr_tempInternalSaved");
            target.tempInternal = F("mbr_tempInternal");
            target.vdda = F("mbr_vdda");
            target.mainBatteryVolt = F("mbr_mainBatteryVolt");
            target.maxBatteryCap = F("mb_stats_maxBatteryCap");
            target.tokBase = F("mb_stats_tokBase");
            target.tokDisp = F("mb_stats_tokDisp");
            target.tokBleActive = F("mb_stats_tokBleActive");
            target.tokBleSleep = F("mb_stats_tokBleSleep");
            target.rtcRealFreq = F("mb_rtcDiff");
            target.startBatSize = F("mbr_startBatSize");
            target.intBatteryVolt = F("mbr_vbatReserve");
            target.batOst = F("mbr_vbatOst");

            // These five counters are read through D and kept as doubles.
            target.vall = D("vall_ctr");
            target.vstall = D("vstall_ctr");
            target.vsterrall = D("vsterrall_ctr");
            target.vst = D("iv_vst");
            target.vsterr = D("iv_vsterr");

            target.limits.qcTerm = F("mb_qcTerm");
            target.limits.t_min = F("mb_tMin");
            target.limits.t_max = F("mb_tMax");
            target.limits.terr_min = F("mb_terrMin");
            target.limits.terr_max = F("mb_terrMax");
            // The option enums are cast from the raw number with no range check. A value beyond
            // the enum's members, such as 5 for TOption, is kept as that number.
            target.limits.tOptionMin = (TOption)I16("mb_tOptionMin");
            target.limits.tOptionMax = (TOption)I16("mb_tOptionMax");
            target.limits.magnetOption = (MagnetOption)I16("mb_magnetOption");
            target.limits.flowMinOption = (FlowMinOption)I16("mb_flowMinOption");
            target.gprs.gprsSignalLevelMin = I16("mb_gprsSignalMin");
            target.gprs.gprsTempMin = I16("mb_gprsTempMin");
            // Seven rows of two coefficients, matching the 7x2 flowCalibcoefs array. The tags are
            // built from row and column, so row 3, column 1 reads mb_flowCalib_3_1.
            for (int i = 0; i < 7; i++)
            {
                target.flowCalibcoefs[i, 0] = F("mb_flowCalib_" + i + "_0");
                target.flowCalibcoefs[i, 1] = F("mb_flowCalib_" + i + "_1");
            }
            // True only when all three blocks and every string read succeeded. Once the blocks
            // have succeeded, target is fully written in either case.
            return ok;
        }
    }
}
