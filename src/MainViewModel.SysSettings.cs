/*
 * Moves MQTT, system, registration and RTC calibration settings between the device and two WPF
 * windows over Modbus. Each download queues reads through mbController, and its completion
 * delegate copies the values then held by mbRegManager into controls, going through the window's
 * Dispatcher. Each upload reads the controls, stages register values with SetFloat or SetInt16 and
 * sends them in one preset-holding-registers write. It then forces a save or apply coil
 * synchronously and, where a callback is given, reports that coil's bool. The getter methods only
 * format values already held by mbRegManager and send no request, so an earlier read must have
 * filled them. GetMessageForRegCode fills a settings structure through ArchLoader.LoadSettings and
 * turns it into one URL-encoded tagged string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using static CytaVel.ArchLoader;

namespace CytaVel
{
    public partial class MainViewModel:ViewModelBase 
    {
        /// <summary>
        /// Queues three string reads for the MQTT client id, user and password, then one
        /// holding-register read. The string answers go to StringsReadCallback, and only the
        /// register read's delegate fills the window. onFinished may be null. It is called after
        /// the synchronous Dispatcher.Invoke returns, so the controls are already filled when it
        /// runs, even if the fill threw and the exception was only logged.
        /// </summary>
        internal void DownloadMqttSettings(Action onFinished)
        {
            //заполнить стрингреги
            mbController.Add(Modbus.ModbusUtils.CreateReadStringPacket(mbController.getAddress(),
               Modbus.ModbusConsts.P_STRING_MQTT_CLIENTID,
                Modbus.PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback));

            mbController.Add(Modbus.ModbusUtils.CreateReadStringPacket(mbController.getAddress(),
               Modbus.ModbusConsts.P_STRING_MQTT_USER,
                Modbus.PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback));

            mbController.Add(Modbus.ModbusUtils.CreateReadStringPacket(mbController.getAddress(),
              Modbus.ModbusConsts.P_STRING_MQTT_PWD,
               Modbus.PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback));

            var regs = new List<Modbus.MBReg>();
            // GetRegs is given a first and a last register name. The TLS flag, auth type and
            // certificate sizes used below are taken from mbRegManager after this read answers.
            regs.AddRange(mbRegManager.GetRegs("mb_mqtt_usetls", "mb_sup_pwd_change_limiter_enabled"));

            Modbus.ModbusUtils.SendPackets(mbController, mbController.getAddress(), Modbus.ModbusFunction.mbReadHoldRegs, regs, delegate (Modbus.MBPacket request, Modbus.MBPacket answer, object user_data)
            {
                // The answer delegate may run off the UI thread, and WPF allows control access
                // only on the owning thread, so all UI work goes through the MQTT window's
                // Dispatcher. Invoke waits until that work is done.
                _winMqtt.Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        // The three strings come from mbRegManager, where the string reads queued
                        // above place them.
                        _winMqtt.tbMqttClientId.Text = mbRegManager.GetPString(Modbus.ModbusConsts.P_STRING_MQTT_CLIENTID);
                        _winMqtt.tbMqttLogin.Text = mbRegManager.GetPString(Modbus.ModbusConsts.P_STRING_MQTT_USER);
                        _winMqtt.tbMqttPwd.Text = mbRegManager.GetPString(Modbus.ModbusConsts.P_STRING_MQTT_PWD);
                        // Any nonzero TLS register ticks the box. The auth type register is used
                        // directly as the combo box index, so a stored 2 selects the third item.
                        _winMqtt.chBMqttUseTls.IsChecked = mbRegManager.GetReg("mb_mqtt_usetls").AsInt() != 0;
                        _winMqtt.cbMqttAuthType.SelectedIndex = mbRegManager.GetReg("mb_mqtt_authtype").AsInt();

                        // Sizes are stored in the window's certSize array as short, and the labels
                        // below are built from those stored values.
                        _winMqtt.certSize[0] = (short)mbRegManager.GetReg("mb_mqtt_cert_size0").AsInt();
                        _winMqtt.certSize[1] = (short)mbRegManager.GetReg("mb_mqtt_cert_size1").AsInt();
                        _winMqtt.certSize[2] = (short)mbRegManager.GetReg("mb_mqtt_cert_size2").AsInt();

                        // Each label is its lblTxt prefix, then the size, then the closing "
                        // байт)". For a size of 1024 the label text ends in "1024 байт)".
                        _winMqtt.lblServerCert.Content = _winMqtt.lblTxt[0] + _winMqtt.certSize[0].ToString() + " байт)";
                        _winMqtt.lblClientCert.Content = _winMqtt.lblTxt[1] + _winMqtt.certSize[1].ToString() + " байт)";
                        _winMqtt.lblClientKey.Content = _winMqtt.lblTxt[2] + _winMqtt.certSize[2].ToString() + " байт)";
                    }
                    catch (Exception ex)
                    {
                        // Any exception in the fill is logged with its stack trace and does not
                        // leave the dispatcher call, so onFinished below still runs.
                        Logger.LogMessage("DownloadMqttSettings failed:" + ex.Message);
                        Logger.LogMessage(ex.StackTrace);
                    }
                }));
                onFinished?.Invoke();

            }
            );

        }



        /// <summary>
        /// Reads the MQTT window's controls directly, so it has to be called on that window's UI
        /// thread. The three strings are queued as separate write packets through
        /// StringsWriteCallback. The TLS flag and auth type then go out together in one
        /// holding-register write. onFinished is invoked without a null check, so callers must pass
        /// one. It receives the result of forcing the fSaveSettings coil.
        /// </summary>
        internal void UploadMqttSettings(Action<bool> onFinished)
        {


            mbController.Add(Modbus.ModbusUtils.CreateWriteStringPacket(mbController.getAddress(),
              Modbus.ModbusConsts.P_STRING_MQTT_CLIENTID, _winMqtt.tbMqttClientId.Text,
               Modbus.PriorityConsts.DEFAULT_PRIORITY_CB, StringsWriteCallback));

            mbController.Add(Modbus.ModbusUtils.CreateWriteStringPacket(mbController.getAddress(),
               Modbus.ModbusConsts.P_STRING_MQTT_USER, _winMqtt.tbMqttLogin.Text, 
               Modbus.PriorityConsts.DEFAULT_PRIORITY_CB, StringsWriteCallback));

            mbController.Add(Modbus.ModbusUtils.CreateWriteStringPacket(mbController.getAddress(),
              Modbus.ModbusConsts.P_STRING_MQTT_PWD, _winMqtt.tbMqttPwd.Text, 
              Modbus.PriorityConsts.DEFAULT_PRIORITY_CB, StringsWriteCallback));

            var regs = new List<Modbus.MBReg>();
            // IsChecked is a nullable bool, and .Value throws when it is null. A ticked box is
            // written as 1 and an unticked one as 0.
            regs.Add(mbRegManager.GetReg("mb_mqtt_usetls").SetInt16(_winMqtt.chBMqttUseTls.IsChecked.Value ? 1 : 0));
            // With no item selected, SelectedIndex is -1, and that value is what gets written.
            regs.Add(mbRegManager.GetReg("mb_mqtt_authtype").SetInt16(_winMqtt.cbMqttAuthType.SelectedIndex));
            Modbus.ModbusUtils.SendPackets(mbController, mbController.getAddress(), Modbus.ModbusFunction.mbPresetHoldRegs, regs, delegate (Modbus.MBPacket request, Modbus.MBPacket answer, object user_data)
            {
                // Runs only once the register write has answered. ForceSingleCoilSync returns its
                // outcome directly, and that bool is forwarded unchanged.
                bool saveResult = Modbus.ModbusUtils.ForceSingleCoilSync(mbController, (ushort)mbRegManager.GetReg("fSaveSettings").addr, true);
                onFinished.Invoke(saveResult);
            }
            );
        }

        ////////////////////////////

        internal void DownloadSysSettings(Action onFinished)
        {
            var regs = new List<Modbus.MBReg>();
            // The comment says the registers are requested as one block: everything from mb_p
            // through user_lic_4 is read together. Every value the delegate shows is taken from
            // mbRegManager after that answer.
            regs.AddRange(mbRegManager.GetRegs("mb_p", "user_lic_4"));      //запрос по слитку регистров


            Modbus.ModbusUtils.SendPackets(mbController, mbController.getAddress(), Modbus.ModbusFunction.mbReadHoldRegs, regs,
               delegate (Modbus.MBPacket request, Modbus.MBPacket answer, object user_data)
               {
                   // As in the MQTT download, the fill goes through the window's Dispatcher and
                   // Invoke waits for it to finish before onFinished is considered.
                   _win.Dispatcher.Invoke(new Action(() =>
                   {
                       try
                       {
                           // Format strings are built as "F" plus a digit count, so "F" + 4
                           // becomes "F4". A stored 12.5 shows as 12.5000, using the current
                           // culture's decimal separator.
                           _win.tbCalibResist.Text = mbRegManager.GetReg("mb_calResist").AsFloat().ToString("F" + 4);
                           _win.tbKimpA.Text = mbRegManager.GetReg("mb_kimpA").AsFloat().ToString("F" + 6);
                           _win.tbKimpB.Text = mbRegManager.GetReg("mb_kimpB").AsFloat().ToString("F" + 6);
                           _win.tbKimpC.Text = mbRegManager.GetReg("mb_kimpC").AsFloat().ToString("F" + 6);
                           _win.cbCtrType.SelectedIndex = mbRegManager.GetReg("mb_ctrType").AsInt();
                           _win.cbValveType.SelectedIndex = mbRegManager.GetReg("mb_valveType").AsInt();
                           // Any nonzero polarity value maps to index 1, so this combo box is only
                           // ever set to its first or second item.
                           _win.cbValvePolType.SelectedIndex = mbRegManager.GetReg("mb_valvePolType").AsInt() == 0 ? 0 : 1;
                           _win.tbSetupQcSense.Text = mbRegManager.GetReg("mb_flowSense").AsFloat().ToString("F" + 4);
                           _win.tbSetupQcMin.Text = mbRegManager.GetReg("mb_flowMin").AsFloat().ToString("F" + 3);
                           _win.tbSetupQcMax.Text = mbRegManager.GetReg("mb_flowMax").AsFloat().ToString("F" + 3);
                           _win.tbSetupQcSense.Text = mbRegManager.GetReg("mb_flowSense").AsFloat().ToString("F" + 4);
                           // The serial number is shown through AsLong in plain decimal.
                           _win.tbCtrSerialNum.Text = mbRegManager.GetReg("mb_serialNum").AsLong().ToString();
                           _win.tbTempInternalOffset.Text = mbRegManager.GetReg("mb_tempInternalOffset").AsFloat().ToString("F" + 3);

                           _win.tbSetupGprsSendMax.Text = mbRegManager.GetReg("mb_stats_gprsMaxSendCount").AsInt().ToString();
                           _win.tbSetupTokBase.Text = mbRegManager.GetReg("mb_stats_tokBase").AsFloat().ToString("F" + 1);
                           _win.tbSetupTokDisp.Text = mbRegManager.GetReg("mb_stats_tokDisp").AsFloat().ToString("F" + 1);
                           _win.tbSetupTokBleActive.Text = mbRegManager.GetReg("mb_stats_tokBleActive").AsFloat().ToString("F" + 1);
                           _win.tbSetupTokBleSleep.Text = mbRegManager.GetReg("mb_stats_tokBleSleep").AsFloat().ToString("F" + 1);
                           _win.tbSetupBatCap.Text = mbRegManager.GetReg("mb_stats_maxBatteryCap").AsFloat().ToString("F" + 1);
                           _win.tbRtcDiff.Text = mbRegManager.GetReg("mb_rtcDiff").AsFloat().ToString("F" + 6);
                           // Flow calibration use ticks on any nonzero value.
                           _win.chBUseFlowCalib.IsChecked = mbRegManager.GetReg("mb_sys_use_flowCalib").AsInt() != 0;

                           _win.tbSetupValveOpenTimerMax.Text = mbRegManager.GetReg("mb_sys_valve_open_timer_max").AsInt().ToString();
                           _win.tbSetupVBatMin1Detect.Text = mbRegManager.GetReg("mb_sys_vbat1_min_detect").AsFloat().ToString("F" + 1);
                           _win.tbSetupVBatMin2Detect.Text = mbRegManager.GetReg("mb_sys_vbat2_min_detect").AsFloat().ToString("F" + 1);
                           // This box ticks only on exactly 1, so a stored 2 would show unticked,
                           // unlike the nonzero checks above.
                           _win.chbSupPwdChangeLimiter.IsChecked = mbRegManager.GetReg("mb_sup_pwd_change_limiter_enabled").AsInt() == 1;
                       }
                       catch (Exception ex)
                       {
                           Logger.LogMessage("DownloadSysSettings failed: " + ex.Message);
                           Logger.LogMessage(ex.StackTrace);
                       }
                   }));

                   // Called after the UI fill, including when the fill failed and was logged. A
                   // null onFinished is skipped.
                   if (onFinished != null) onFinished();
               }
            );
        }


        /// <summary>
        /// All parsing happens while the list is built, before SendPackets. A FormatException or
        /// OverflowException from any text box therefore ends the upload with nothing sent.
        /// float.Parse and int.Parse use the current culture, the same one the download used to
        /// write the boxes. The method reads _win controls directly, so it must run on the UI
        /// thread. onFinished must not be null.
        /// </summary>
        internal void UploadSysSettings(Action<bool> onFinished)
        {
            // mb_rtcDiff is shown by the download but is not in this list. RtcCalibSendCoef writes
            // it on its own.
            var regs = new List<Modbus.MBReg>();
            regs.Add(mbRegManager.GetReg("mb_calResist").SetFloat(float.Parse(_win.tbCalibResist.Text)));
            regs.Add(mbRegManager.GetReg("mb_kimpA").SetFloat(float.Parse(_win.tbKimpA.Text)));
            regs.Add(mbRegManager.GetReg("mb_kimpB").SetFloat(float.Parse(_win.tbKimpB.Text)));
            regs.Add(mbRegManager.GetReg("mb_kimpC").SetFloat(float.Parse(_win.tbKimpC.Text)));
            // Combo indexes are written as they are. Valve polarity index 0 or 1 round-trips with
            // the download, which maps any nonzero value to 1.
            regs.Add(mbRegManager.GetReg("mb_ctrType").SetInt16(_win.cbCtrType.SelectedIndex));
            regs.Add(mbRegManager.GetReg("mb_valveType").SetInt16(_win.cbValveType.SelectedIndex));
            regs.Add(mbRegManager.GetReg("mb_valvePolType").SetInt16(_win.cbValvePolType.SelectedIndex));
            regs.Add(mbRegManager.GetReg("mb_flowSense").SetFloat(float.Parse(_win.tbSetupQcSense.Text)));
            regs.Add(mbRegManager.GetReg("mb_flowMin").SetFloat(float.Parse(_win.tbSetupQcMin.Text)));
            regs.Add(mbRegManager.GetReg("mb_flowMax").SetFloat(float.Parse(_win.tbSetupQcMax.Text)));
            // The serial number is parsed as int, so text above 2147483647 throws here, even
            // though the download shows the value through AsLong.
            regs.Add(mbRegManager.GetReg("mb_serialNum").SetInt32(int.Parse(_win.tbCtrSerialNum.Text)));
            regs.Add(mbRegManager.GetReg("mb_tempInternalOffset").SetFloat(float.Parse(_win.tbTempInternalOffset.Text)));
            // These four calibration registers get fixed values on every upload, 1 for each k and
            // 0 for each b, whatever the window shows.
            regs.Add(mbRegManager.GetReg("mb_sys_bmp280_calibP_k").SetFloat(1f));
            regs.Add(mbRegManager.GetReg("mb_sys_bmp280_calibP_b").SetFloat(0f));
            regs.Add(mbRegManager.GetReg("mb_sys_bmp280_calibT_k").SetFloat(1f));
            regs.Add(mbRegManager.GetReg("mb_sys_bmp280_calibT_b").SetFloat(0f));
            // Parsed as int and then stored through SetInt16.
            regs.Add(mbRegManager.GetReg("mb_sys_valve_open_timer_max").SetInt16(int.Parse(_win.tbSetupValveOpenTimerMax.Text)));
            regs.Add(mbRegManager.GetReg("mb_sys_vbat1_min_detect").SetFloat(float.Parse(_win.tbSetupVBatMin1Detect.Text)));
            regs.Add(mbRegManager.GetReg("mb_sys_vbat2_min_detect").SetFloat(float.Parse(_win.tbSetupVBatMin2Detect.Text)));

            // short.Parse limits this field to -32768 through 32767. Larger text throws before
            // anything is sent.
            regs.Add(mbRegManager.GetReg("mb_stats_gprsMaxSendCount").SetInt16(short.Parse(_win.tbSetupGprsSendMax.Text)));
            regs.Add(mbRegManager.GetReg("mb_stats_tokBase").SetFloat(float.Parse(_win.tbSetupTokBase.Text)));
            regs.Add(mbRegManager.GetReg("mb_stats_tokDisp").SetFloat(float.Parse(_win.tbSetupTokDisp.Text)));
            regs.Add(mbRegManager.GetReg("mb_stats_tokBleActive").SetFloat(float.Parse(_win.tbSetupTokBleActive.Text)));
            regs.Add(mbRegManager.GetReg("mb_stats_maxBatteryCap").SetFloat(float.Parse(_win.tbSetupBatCap.Text)));
            regs.Add(mbRegManager.GetReg("mb_stats_tokBleSleep").SetFloat(float.Parse(_win.tbSetupTokBleSleep.Text)));
            // Both checkboxes are written as 1 or 0 through IsChecked.Value, which needs a
            // definite checked state.
            regs.Add(mbRegManager.GetReg("mb_sys_use_flowCalib").SetInt16(_win.chBUseFlowCalib.IsChecked.Value ? 1 : 0));
            regs.Add(mbRegManager.GetReg("mb_sup_pwd_change_limiter_enabled").SetInt16(_win.chbSupPwdChangeLimiter.IsChecked.Value ? 1 : 0));

            Modbus.ModbusUtils.SendPackets(mbController,
                mbController.getAddress(),
                Modbus.ModbusFunction.mbPresetHoldRegs,
                regs,
                delegate (Modbus.MBPacket request, Modbus.MBPacket answer, object user_data)
           {
               // The save coil is forced only after the register write answers. Its bool result is
               // what onFinished receives.
               bool saveResult = Modbus.ModbusUtils.ForceSingleCoilSync(mbController, (ushort)mbRegManager.GetReg("fSaveSystemSettings").addr, true);
               onFinished.Invoke(saveResult);
           }
            );
        }


        ///////////////////

        public string GetRegKeyHex()
        {
            // Formats the five cached registration code registers as uppercase hex with at least
            // eight digits, joined by dashes; a value of 255 becomes 000000FF. No request is sent,
            // so the result reflects the last read of these registers, such as the one made by
            // DownloadRegCode.
            string key = "";
            key +=
                mbRegManager.GetReg("reg_code_0").AsLong().ToString("X8") + "-" +
                mbRegManager.GetReg("reg_code_1").AsLong().ToString("X8") + "-" +
                mbRegManager.GetReg("reg_code_2").AsLong().ToString("X8") + "-" +
                mbRegManager.GetReg("reg_code_3").AsLong().ToString("X8") + "-" +
                mbRegManager.GetReg("reg_code_4").AsLong().ToString("X8");
            return key;
        }

        /// <summary>
        /// Returns the cached IMEI string from mbRegManager without a device request. GetImei2 does
        /// the same for the second IMEI.
        /// </summary>
        public string GetImei()
        {
            return mbRegManager.GetPString(Modbus.ModbusConsts.P_STRING_IMEI);
        }
        public string GetImei2()
        {
            return mbRegManager.GetPString(Modbus.ModbusConsts.P_STRING_IMEI2);
        }

        public string GetProcId()
        {
            // Three processor id registers, each in decimal and joined with dashes; values 1, 2
            // and 3 give 1-2-3.
            return mbRegManager.GetReg("mbr_procId0").AsUInt32().ToString() + "-" +
                    mbRegManager.GetReg("mbr_procId1").AsUInt32().ToString() + "-" +
                    mbRegManager.GetReg("mbr_procId2").AsUInt32().ToString();
        }

        public string GetDeviceNum()
        {
            // Cached serial number register as unsigned decimal.
            return mbRegManager.GetReg("mbr_serialNum").AsUInt32().ToString();
        }

        public string GetDeviceType()
        {
            // Cached controller type register as a decimal integer string.
            return mbRegManager.GetReg("mbr_ctrType").AsInt().ToString();
        }


        /// <summary>
        /// для регистрации, дергает запрос
        /// </summary>
        public string GetMessageForRegCode()
        {
            // LoadSettings fills restored_data using mbController and mbRegManager, with the five
            // flags passed as false. Every field below comes from restored_data, except the
            // processor id and the IMEI, which come from cached registers through GetProcId and
            // GetImei.
            var restored_data = new saved_settings_t();
                ArchLoader.LoadSettings(restored_data, mbController, mbRegManager, false,false,false,false, false
                );

            StringBuilder sb = new StringBuilder();
            

            // Each field is written as ##tag##value##, and every field after the first begins with
            // a comma. The first two fields therefore read ##pam##value##,##hv##value##.
            sb.Append("##pam##").Append(restored_data.patm_meas).Append("##");
            // Numbers become text through + "" in the current culture, and any comma is replaced
            // by a dot. Under a comma-decimal culture, 1,5 is sent as 1.5. Fields without Replace
            // are sent in their default string form.
            sb.Append(",##hv##").Append((restored_data.hwVersion + "").Replace(',', '.')).Append("##");
            sb.Append(",##ic##").Append(restored_data.iccid).Append("##");
            // The flow calibration table is read as seven rows of two values. [row,0] is sent as
            // fpN and [row,1] as fcN, so flowCalibcoefs needs at least seven rows or the indexing
            // throws.
            sb.Append(",##fp1##").Append((restored_data.flowCalibcoefs[0, 0] + "").Replace(',', '.')).Append("##");
            sb.Append(",##fc1##").Append((restored_data.flowCalibcoefs[0, 1] + "").Replace(',', '.')).Append("##");
            sb.Append(",##fp2##").Append((restored_data.flowCalibcoefs[1, 0] + "").Replace(',', '.')).Append("##");
            sb.Append(",##fc2##").Append((restored_data.flowCalibcoefs[1, 1] + "").Replace(',', '.')).Append("##");
            sb.Append(",##fp3##").Append((restored_data.flowCalibcoefs[2, 0] + "").Replace(',', '.')).Append("##");
            sb.Append(",##fc3##").Append((restored_data.flowCalibcoefs[2, 1] + "").Replace(',', '.')).Append("##");
            sb.Append(",##fp4##").Append((restored_data.flowCalibcoefs[3, 0] + "").Replace(',', '.')).Append("##");
            sb.Append(",##fc4##").Append((restored_data.flowCalibcoefs[3, 1] + "").Replace(',', '.')).Append("##");
            sb.Append(",##fp5##").Append((restored_data.flowCalibcoefs[4, 0] + "").Replace(',', '.')).Append("##");
            sb.Append(",##fc5##").Append((restored_data.flowCalibcoefs[4, 1] + "").Replace(',', '.')).Append("##");
            sb.Append(",##fp6##").Append((restored_data.flowCalibcoefs[5, 0] + "").Replace(',', '.')).Append("##");
            sb.Append(",##fc6##").Append((restored_data.flowCalibcoefs[5, 1] + "").Replace(',', '.')).Append("##");
            sb.Append(",##fp7##").Append((restored_data.flowCalibcoefs[6, 0] + "").Replace(',', '.')).Append("##");
            sb.Append(",##fc7##").Append((restored_data.flowCalibcoefs[6, 1] + "").Replace(',', '.')).Append("##");

            // Processor id comes from the cached registers through GetProcId, not from
            // restored_data.
            sb.Append(",##pi##").Append(GetProcId()).Append("##");
            sb.Append(",##smrc##").Append(restored_data.restartCount).Append("##");
            sb.Append(",##ufc##").Append(restored_data.useFlowCalib).Append("##");
            sb.Append(",##cp##").Append((restored_data.p + "").Replace(',', '.')).Append("##");
            sb.Append(",##ka##").Append((restored_data.kimpA + "").Replace(',', '.')).Append("##");
            sb.Append(",##mbc##").Append((restored_data.maxBatteryCap + "").Replace(',', '.')).Append("##");
            sb.Append(",##cr##").Append((restored_data.calResist + "").Replace(',', '.')).Append("##");
            sb.Append(",##msc##").Append(restored_data.gprsMaxSendCount).Append("##");
            sb.Append(",##tio##").Append((restored_data.tempInternalOffset + "").Replace(',', '.')).Append("##");

            sb.Append(",##lics##").Append(restored_data.licRegistered).Append("##");
            sb.Append(",##sl##").Append(restored_data.sigLevel).Append("##");
            sb.Append(",##sprc##").Append(restored_data.ctxRetry).Append("##");
            sb.Append(",##lgfs##").Append(restored_data.gprs_log_failed).Append("##");
            sb.Append(",##lgss##").Append(restored_data.gprs_log_success).Append("##");
            sb.Append(",##ck##").Append((restored_data.ksgf + "").Replace(',', '.')).Append("##");
            sb.Append(",##kb##").Append((restored_data.kimpB + "").Replace(',', '.')).Append("##");
            sb.Append(",##tbe##").Append((restored_data.tokBase + "").Replace(',', '.')).Append("##");
            sb.Append(",##svw##").Append((restored_data.vall + "").Replace(',', '.')).Append("##");
            sb.Append(",##sesn##").Append(restored_data.gprs_home_server_enabled).Append("##");
            sb.Append(",##cdt##").Append((restored_data.limits.terr_min + "").Replace(',', '.')).Append("##");
            sb.Append(",##kc##").Append((restored_data.kimpC + "").Replace(',', '.')).Append("##");
            sb.Append(",##tdp##").Append((restored_data.tokDisp + "").Replace(',', '.')).Append("##");
            sb.Append(",##sesm##").Append(restored_data.gprs_mqtt_server_enabled).Append("##");
            sb.Append(",##cut##").Append((restored_data.limits.terr_max + "").Replace(',', '.')).Append("##");
            sb.Append(",##fl##").Append((restored_data.flowMin + "").Replace(',', '.')).Append("##");
            sb.Append(",##tba##").Append((restored_data.tokBleActive + "").Replace(',', '.')).Append("##");
            sb.Append(",##fs##").Append((restored_data.flowSense + "").Replace(',', '.')).Append("##");
            sb.Append(",##dtl##").Append((restored_data.limits.t_min + "").Replace(',', '.')).Append("##");
            sb.Append(",##fh##").Append((restored_data.flowMax + "").Replace(',', '.')).Append("##");
            sb.Append(",##rf##").Append((restored_data.rtcRealFreq + "").Replace(',', '.')).Append("##");
            sb.Append(",##tobs##").Append((restored_data.tokBleSleep + "").Replace(',', '.')).Append("##");
            // Host and port are appended without the comma-to-dot replacement.
            sb.Append(",##mqh##").Append((restored_data.mqtt_hostAndPort + "")).Append("##");
            sb.Append(",##utl##").Append((restored_data.limits.t_max + "").Replace(',', '.')).Append("##");
            sb.Append(",##cv##").Append((restored_data.limits.qcTerm + "").Replace(',', '.')).Append("##");
            // These limit options are cast to int, so their numeric value is sent.
            sb.Append(",##amag##").Append((int)restored_data.limits.magnetOption).Append("##");
            sb.Append(",##adt##").Append(((int)restored_data.limits.tOptionMin)).Append("##");
            sb.Append(",##efm##").Append((int)restored_data.limits.flowMinOption).Append("##");
            sb.Append(",##aut##").Append(((int)restored_data.limits.tOptionMax)).Append("##");
            sb.Append(",##f2g##").Append(((int)restored_data.gprs_force_use_gprs)).Append("##");
            sb.Append(",##lo##").Append(restored_data.lcd_always_on).Append("##");
            sb.Append(",##mqtls##").Append(restored_data.mqtt_useTls).Append("##");
            sb.Append(",##lr##").Append(restored_data.rotate_menu).Append("##");
            sb.Append(",##mqat##").Append(restored_data.mqtt_authType).Append("##");
            sb.Append(",##ch##").Append(restored_data.contract_hour).Append("##");
            sb.Append(",##mqcid##").Append(restored_data.mqtt_cid).Append("##");
            sb.Append(",##cd##").Append(restored_data.contractDay).Append("##");
            sb.Append(",##mqusr##").Append(restored_data.mqtt_user).Append("##");
            sb.Append(",##ptm##").Append(restored_data.temperMeasTime).Append("##");
            sb.Append(",##mqpwd##").Append(restored_data.mqtt_pwd).Append("##");
            sb.Append(",##s##").Append(restored_data.gprs.host).Append("##");
            sb.Append(",##mg##").Append((restored_data.monitorGas)).Append("##");
            sb.Append(",##mqsrvsz##").Append(restored_data.mqtt_certSize0).Append("##");
            sb.Append(",##shvw##").Append(restored_data.showVrab).Append("##");
            sb.Append(",##mqcltsz##").Append(restored_data.mqtt_certSize1).Append("##");
            sb.Append(",##ml##").Append((restored_data.gprs.gprsSignalLevelMin)).Append("##");
            sb.Append(",##mqprksz##").Append(restored_data.mqtt_certSize2).Append("##");
            sb.Append(",##mt##").Append((restored_data.gprs.gprsTempMin)).Append("##");
            ///////////////////////////////////////////


            sb.Append(",##dt##").Append((restored_data.ctrType)).Append("##");
            sb.Append(",##dn##").Append((restored_data.serialCPX)).Append("##");
            sb.Append(",##potreb##").Append((restored_data.potreb)).Append("##");
            sb.Append(",##sttl##").Append(((restored_data.startBatSize + "").Replace(',', '.'))).Append("##");
            sb.Append(",##address##").Append((restored_data.potrebAddr)).Append("##");
            sb.Append(",##t##").Append(((restored_data.t + "").Replace(',', '.'))).Append("##");
            sb.Append(",##p##").Append(((restored_data.p + "").Replace(',', '.'))).Append("##");
            sb.Append(",##k##").Append(((restored_data.ksgf + "").Replace(',', '.'))).Append("##");
            sb.Append(",##svs##").Append(((restored_data.vstall + "").Replace(',', '.'))).Append("##");
            sb.Append(",##vs##").Append(((restored_data.vst + "").Replace(',', '.'))).Append("##");
            sb.Append(",##sves##").Append(((restored_data.vsterrall + "").Replace(',', '.'))).Append("##");
            sb.Append(",##ves##").Append(((restored_data.vsterr + "").Replace(',', '.'))).Append("##");
            sb.Append(",##ev##").Append((restored_data.errors)).Append("##");
            sb.Append(",##evm##").Append((restored_data.storedErrors)).Append("##");
            // Date and time are joined with a literal plus, which the final URL encoding turns
            // into %2b.
            sb.Append(",##ctdt##").Append(restored_data.dateiso + "+" + restored_data.timeiso).Append("##");
            sb.Append(",##vb##").Append((restored_data.mainBatteryVolt + "").Replace(',', '.')).Append("##");
            sb.Append(",##vr##").Append((restored_data.intBatteryVolt + "").Replace(',', '.')).Append("##");
            sb.Append(",##vp##").Append((restored_data.vdda + "").Replace(',', '.')).Append("##");
            sb.Append(",##tp##").Append((restored_data.tempInternal + "").Replace(',', '.')).Append("##");
            sb.Append(",##tnb##").Append((restored_data.timeNewBat + "").Replace(',', '.')).Append("##");
            sb.Append(",##tb##").Append((restored_data.timeBleActive + "").Replace(',', '.')).Append("##");
            sb.Append(",##tt##").Append((restored_data.totalTime)).Append("##");
            sb.Append(",##tl##").Append((restored_data.batOst + "").Replace(',', '.')).Append("##");
            sb.Append(",##gsc##").Append(restored_data.gprsSendCount).Append("##");
            sb.Append(",##tdnb##").Append((restored_data.timeDispNewBat + "").Replace(',', '.')).Append("##");
            sb.Append(",##tgnb##").Append((restored_data.timeGprsNewBat + "").Replace(',', '.')).Append("##");
            sb.Append(",##tbnb##").Append((restored_data.timeBleActiveNewBat + "").Replace(',', '.')).Append("##");
            sb.Append(",##gse##").Append(restored_data.gprsSendErr).Append("##");
            sb.Append(",##gso##").Append(restored_data.gprsSendOk).Append("##");
            sb.Append(",##td##").Append((restored_data.timeDisp + "").Replace(',', '.')).Append("##");
            sb.Append(",##tg##").Append((restored_data.timeGprs + "").Replace(',', '.')).Append("##");
            sb.Append(",##tbs##").Append((restored_data.timeBleSleep + "").Replace(',', '.')).Append("##");
            sb.Append(",##tbsnb##").Append((restored_data.timeBleSleepNewBat + "").Replace(',', '.')).Append("##");
            sb.Append(",##pn##").Append(restored_data.electroPlomba).Append("##");
            sb.Append(",##fv##").Append(restored_data.fwVersion).Append("##");
            sb.Append(",##fvd##").Append(restored_data.fwDate).Append("##");
            sb.Append(",##depd##").Append(restored_data.depassDate).Append("##");
            sb.Append(",##dept##").Append(restored_data.depassTime).Append("##");
            sb.Append(",##depr##").Append(restored_data.depassState).Append("##");
            // IMEI comes from the cached string through GetImei, not from restored_data.
            sb.Append(",##im##").Append(GetImei()).Append("##");
            sb.Append(",##pc##").Append(restored_data.gprs.pinCode).Append("##");
            sb.Append(",##us##").Append(restored_data.gprs.ussd).Append("##");
            sb.Append(",##b##").Append(restored_data.balance).Append("##");
            sb.Append(",##o##").Append(restored_data.oper).Append("##");

            // HttpUtility.UrlEncode turns # into %23, a comma into %2c and a space into +. The
            // whole tagged message can then travel as one URL component.
            return System.Web.HttpUtility.UrlEncode(sb.ToString());
        }


        /// <summary>
        /// Clears both code boxes through the dispatcher before the read is queued, so earlier
        /// codes are gone while the request is pending.
        /// </summary>
        internal void DownloadRegCode(Action <bool> onFinished)
        {
            _win.Dispatcher.Invoke(new Action(() => { _win.tbRegCode.Clear(); _win.tbLicCode.Clear(); }));

            var regs = new List<Modbus.MBReg>();
            // Ten input registers starting at reg_code_0 are requested with mbReadInputRegs, not
            // the holding-register read used by the other downloads.
            regs.AddRange(mbRegManager.GetRegs("reg_code_0", 10));


            Modbus.ModbusUtils.SendPackets(mbController, mbController.getAddress(), Modbus.ModbusFunction.mbReadInputRegs, regs, delegate (Modbus.MBPacket request, Modbus.MBPacket answer, object user_data)
            {
                _win.Dispatcher.Invoke(new Action(() =>
                {
                    var s = "";
                    // Codes are shown in decimal with dashes, unlike GetRegKeyHex. A register
                    // holding 255 shows as 255 here and as 000000FF there.
                    s += mbRegManager.GetReg("reg_code_0").AsLong().ToString() + "-";
                    s += mbRegManager.GetReg("reg_code_1").AsLong().ToString() + "-";
                    s += mbRegManager.GetReg("reg_code_2").AsLong().ToString() + "-";
                    s += mbRegManager.GetReg("reg_code_3").AsLong().ToString() + "-";
                    s += mbRegManager.GetReg("reg_code_4").AsLong().ToString();
                    _win.tbRegCode.Text = s;


                    s = "";
                    // The licence code line is built the same way from the five mbr_user_lic
                    // registers.
                    s += mbRegManager.GetReg("mbr_user_lic_0").AsLong().ToString() + "-";
                    s += mbRegManager.GetReg("mbr_user_lic_1").AsLong().ToString() + "-";
                    s += mbRegManager.GetReg("mbr_user_lic_2").AsLong().ToString() + "-";
                    s += mbRegManager.GetReg("mbr_user_lic_3").AsLong().ToString() + "-";
                    s += mbRegManager.GetReg("mbr_user_lic_4").AsLong().ToString();
                    _win.tbLicCode.Text = s;
                }));
                // onFinished receives true whenever the answer delegate runs, after the boxes are
                // filled. A null onFinished is skipped.
                if (onFinished!=null) onFinished(true);
            });
        }
        ///////////////////////////

        internal void RtcCalibSendCoef()
        {
            // Parses the RTC difference from the window, so the method must run on the UI thread.
            // Only mb_rtcDiff is written, and a bad text throws before anything is sent.
            var regs = new List<Modbus.MBReg>();
            regs.Add(mbRegManager.GetReg("mb_rtcDiff").SetFloat(float.Parse(_win.tbRtcDiff.Text)));


            Modbus.ModbusUtils.SendPackets(mbController,
                mbController.getAddress(),
                Modbus.ModbusFunction.mbPresetHoldRegs,
                regs,
                delegate (Modbus.MBPacket request, Modbus.MBPacket answer, object user_data)
                {
                    // The comment says to write to the processor. After the register write
                    // answers, the fRtcCalibApply coil is forced. Its result is not used, and the
                    // method has no completion callback.
                    Modbus.ModbusUtils.ForceSingleCoilSync(mbController,
                    (ushort)mbRegManager.GetReg("fRtcCalibApply").addr, true);  //записать в проц

                });
        }
    }
}
