/*
 * Moves device settings between a Modbus-connected device and the controls of the main window and
 * the flow-calibration window. Download methods queue reads: string parameters through
 * mbController.Add and numeric registers through ModbusUtils.SendPackets. When the final callback
 * arrives, they copy the values held in mbRegManager into controls on the window's thread. Upload
 * methods do the reverse: they load control values into registers, send a write, then force a save
 * coil (fSaveSettings or fSaveFlowCalibCoefs) and pass that coil result to onFinished. The
 * register cache in mbRegManager is the shared state that both directions read and write.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using CytaVel.Modbus;

namespace CytaVel
{

    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Queues a read for each GPRS, modem and MQTT string parameter through
        /// StringsReadCallback, then reads eight GPRS numeric registers. Some strings read here,
        /// such as the modem firmware or balance, are not copied into a text box by this method.
        /// onFinished is tied only to the numeric register read, not to the string reads.
        /// </summary>
        internal void DownloadGprsSettings(Action onFinished)
        {
            mbController.Add(ModbusUtils.CreateReadStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_APN_NAME, PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback));
            mbController.Add(ModbusUtils.CreateReadStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_APN_USER, PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback));
            mbController.Add(ModbusUtils.CreateReadStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_APN_PWD, PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback));
            mbController.Add(ModbusUtils.CreateReadStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_PIN_CODE, PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback));
            mbController.Add(ModbusUtils.CreateReadStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_USSD, PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback));
            mbController.Add(ModbusUtils.CreateReadStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_MODEM_FW, PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback));
            mbController.Add(ModbusUtils.CreateReadStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_OWN_IP_ADDR, PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback));
            mbController.Add(ModbusUtils.CreateReadStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_MQTT_CONNECT_STR, PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback));
            mbController.Add(ModbusUtils.CreateReadStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_OPERATOR, PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback));
            mbController.Add(ModbusUtils.CreateReadStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_BALANCE, PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback));
            mbController.Add(ModbusUtils.CreateReadStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_MQTT_CONNECT_REASON, PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback));
            mbController.Add(ModbusUtils.CreateReadStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_MODEM_STAT, PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback));
            mbController.Add(ModbusUtils.CreateReadStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_MQTT_HOST, PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback));
            mbController.Add(ModbusUtils.CreateReadStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_MQTT_CLIENTID, PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback));
            mbController.Add(ModbusUtils.CreateReadStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_MQTT_USER, PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback));
            mbController.Add(ModbusUtils.CreateReadStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_MQTT_PWD, PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback));
            mbController.Add(ModbusUtils.CreateReadStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_GASCLOUD_HOST, PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback));
            mbController.Add(ModbusUtils.CreateReadStringPacket(mbController.getAddress(), ModbusConsts.CaptMessageSetts, PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback));

            // The HTTP host read is queued after every other string read. Its callback first runs
            // StringsReadCallback so its own value is handled like the others. It then fills the
            // string text boxes from the cache through GetPString.
            mbController.Add(ModbusUtils.CreateReadStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_HTTP_HOST, PriorityConsts.DEFAULT_PRIORITY_CB, 
                (request, answer, user_data) => 
                {
                    StringsReadCallback(request, answer, user_data);
                    // Dispatcher.Invoke runs the block on the window's thread and waits for it,
                    // because WPF controls may only be changed from the thread that owns them.
                    _win.Dispatcher.Invoke(() =>
                    {
                        _win.tbApnName.Text = mbRegManager.GetPString(ModbusConsts.P_STRING_APN_NAME);
                        _win.tbApnUser.Text = mbRegManager.GetPString(ModbusConsts.P_STRING_APN_USER);
                        _win.tbApnPwd.Text = mbRegManager.GetPString(ModbusConsts.P_STRING_APN_PWD);
                        _win.tbPinCode.Text = mbRegManager.GetPString(ModbusConsts.P_STRING_PIN_CODE);
                        _win.tbUssd.Text = mbRegManager.GetPString(ModbusConsts.P_STRING_USSD);
                        _win.tbServerAddrPort.Text = mbRegManager.GetPString(ModbusConsts.P_STRING_HTTP_HOST);
                        _win.tbServerAddrPortMqtt.Text = mbRegManager.GetPString(ModbusConsts.P_STRING_MQTT_HOST);
                        _win.tbServerAddrPortGasCloud.Text = mbRegManager.GetPString(ModbusConsts.P_STRING_GASCLOUD_HOST);
                        _win.UpdateGprsOperator();
                    });
                }));

            // Registers are looked up by name in mbRegManager. SendPackets reads them as holding
            // registers and calls the lambda when the answer is in.
            List<MBReg> regsToRead = new List<MBReg>();                
            regsToRead.Add(mbRegManager.GetReg("mb_gprsSignalMin"));
            regsToRead.Add(mbRegManager.GetReg("mb_gprsTempMin"));
            regsToRead.Add(mbRegManager.GetReg("mb_gprs_log_failed"));
            regsToRead.Add(mbRegManager.GetReg("mb_gprs_log_success"));
            regsToRead.Add(mbRegManager.GetReg("mb_gprs_home_server_enabled"));
            regsToRead.Add(mbRegManager.GetReg("mb_gprs_mqtt_server_enabled"));
            regsToRead.Add(mbRegManager.GetReg("mb_gprs_force_use_gprs"));
            regsToRead.Add(mbRegManager.GetReg("mb_gprs_gascloud_enabled"));
            ModbusUtils.SendPackets(mbController, mbController.getAddress(), ModbusFunction.mbReadHoldRegs, regsToRead, 
                (request, answer, user_data) => 
                {
                    _win.Dispatcher.Invoke(() =>
                    {
                        _win.tbGprsMinSignal.Text = mbRegManager.GetReg("mb_gprsSignalMin").AsInt().ToString();
                        _win.tbGprsMinTemp.Text = mbRegManager.GetReg("mb_gprsTempMin").AsInt().ToString();
                        // Only the value 1 counts as enabled for these GPRS flags; 0, 2 or any
                        // other value leaves the box unchecked.
                        _win.chBGprsLogFailed.IsChecked = (mbRegManager.GetReg("mb_gprs_log_failed").AsInt() == 1);
                        _win.chBGprsLogSuccess.IsChecked = (mbRegManager.GetReg("mb_gprs_log_success").AsInt() == 1);
                        _win.chBUseHomeServer.IsChecked = (mbRegManager.GetReg("mb_gprs_home_server_enabled").AsInt() == 1);
                        _win.chBUseMqttServer.IsChecked = (mbRegManager.GetReg("mb_gprs_mqtt_server_enabled").AsInt() == 1);
                        _win.chBUseGasCloudServer.IsChecked = (mbRegManager.GetReg("mb_gprs_gascloud_enabled").AsInt() == 1);
                                         
                        // Values above 3 fall back to index 0, so a stored 5 shows the first
                        // network mode. A negative value is passed to SelectedIndex unchanged.
                        int netmode = mbRegManager.GetReg("mb_gprs_force_use_gprs").AsInt();
                        if (netmode > 3)
                            netmode = 0;
                        _win.cbGprsNetMode.SelectedIndex = netmode;
                    });
                    // This runs after Invoke returns, so the controls are already filled when the
                    // caller is told. It is null-checked here, while the Upload methods call
                    // onFinished directly, so their callers must pass a delegate.
                    onFinished?.Invoke();
                });
        }

        /// <summary>
        /// Writes seven string parameters with StringsWriteCallback, then the HTTP host string. The
        /// numeric GPRS registers are sent only from the HTTP host write's callback, and the save
        /// coil is forced after those registers. That gives the order strings, numbers, save.
        /// </summary>
        internal void UploadGprsSettings(Action<bool> onFinished)
        {
            mbController.Add(ModbusUtils.CreateWriteStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_APN_NAME, _win.tbApnName.Text, PriorityConsts.DEFAULT_PRIORITY_CB, StringsWriteCallback));
            mbController.Add(ModbusUtils.CreateWriteStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_APN_USER, _win.tbApnUser.Text, PriorityConsts.DEFAULT_PRIORITY_CB, StringsWriteCallback));
            mbController.Add(ModbusUtils.CreateWriteStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_APN_PWD, _win.tbApnPwd.Text, PriorityConsts.DEFAULT_PRIORITY_CB, StringsWriteCallback));
            mbController.Add(ModbusUtils.CreateWriteStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_PIN_CODE, _win.tbPinCode.Text, PriorityConsts.DEFAULT_PRIORITY_CB, StringsWriteCallback));
            mbController.Add(ModbusUtils.CreateWriteStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_USSD, _win.tbUssd.Text, PriorityConsts.DEFAULT_PRIORITY_CB, StringsWriteCallback));
            mbController.Add(ModbusUtils.CreateWriteStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_MQTT_HOST, _win.tbServerAddrPortMqtt.Text, PriorityConsts.DEFAULT_PRIORITY_CB, StringsWriteCallback));
            mbController.Add(ModbusUtils.CreateWriteStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_GASCLOUD_HOST, _win.tbServerAddrPortGasCloud.Text, PriorityConsts.DEFAULT_PRIORITY_CB, StringsWriteCallback));
            mbController.Add(ModbusUtils.CreateWriteStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_HTTP_HOST, _win.tbServerAddrPort.Text, PriorityConsts.DEFAULT_PRIORITY_CB, 
                (request, answer, user_data)=> 
                {
                    // The register values are gathered inside Invoke because they come from
                    // controls, and controls can only be read on the window's thread.
                    _win.Dispatcher.Invoke(() =>
                    {
                        List<MBReg> regsToWrite = new List<MBReg>();
                        // SetInt16 returns the register itself, so each line stores the value and
                        // adds that register to the list. Text that is not a whole number in
                        // −32768..32767 makes Int16.Parse throw, and then no write or onFinished
                        // call follows from this path.
                        regsToWrite.Add(mbRegManager.GetReg("mb_gprsSignalMin").SetInt16(Int16.Parse(_win.tbGprsMinSignal.Text)));
                        regsToWrite.Add(mbRegManager.GetReg("mb_gprsTempMin").SetInt16(Int16.Parse(_win.tbGprsMinTemp.Text)));
                        regsToWrite.Add(mbRegManager.GetReg("mb_gprs_log_failed").SetInt16((_win.chBGprsLogFailed.IsChecked.Value)?1:0));
                        regsToWrite.Add(mbRegManager.GetReg("mb_gprs_log_success").SetInt16((_win.chBGprsLogSuccess.IsChecked.Value ) ? 1 : 0));
                        regsToWrite.Add(mbRegManager.GetReg("mb_gprs_home_server_enabled").SetInt16((_win.chBUseHomeServer.IsChecked.Value) ? 1 : 0));
                        regsToWrite.Add(mbRegManager.GetReg("mb_gprs_mqtt_server_enabled").SetInt16((_win.chBUseMqttServer.IsChecked.Value) ? 1 : 0));
                        // SelectedIndex is −1 when no network mode is selected, and that value is
                        // written as it is.
                        regsToWrite.Add(mbRegManager.GetReg("mb_gprs_force_use_gprs").SetInt16(_win.cbGprsNetMode.SelectedIndex));
                        regsToWrite.Add(mbRegManager.GetReg("mb_gprs_gascloud_enabled").SetInt16((_win.chBUseGasCloudServer.IsChecked.Value) ? 1 : 0));

                        ModbusUtils.SendPackets(mbController, mbController.getAddress(), ModbusFunction.mbPresetHoldRegs, regsToWrite,
                            (writeRequest, writeAnswer, writeData) =>
                            {
                                // Sets the fSaveSettings coil to true. The bool it returns goes
                                // straight to onFinished; the answer to the register write itself
                                // is not examined here.
                                bool res = ModbusUtils.ForceSingleCoilSync(mbController, (ushort)mbRegManager.GetReg("fSaveSettings").addr, true);
                                onFinished(res);
                            }
                        );
                    });
                }));
        }

        /// <summary>
        /// Reads the consumer and location strings, then every register in the named range from
        /// mb_p to user_lic_4 in one SendPackets call. Its callback fills the settings controls
        /// from the cache.
        /// </summary>
        internal void DownloadSettings(Action onFinished)
        {
            var request = ModbusUtils.CreateReadStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_CONSUMER, PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback);
            var request2 = ModbusUtils.CreateReadStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_LOCATION, PriorityConsts.DEFAULT_PRIORITY_CB, StringsReadCallback);
            mbController.Add(request);
            mbController.Add(request2);
            var regsToRead = new List<MBReg>();
            regsToRead.AddRange(mbRegManager.GetRegs("mb_p", "user_lic_4"));
            ModbusUtils.SendPackets(mbController, mbController.getAddress(), ModbusFunction.mbReadHoldRegs, regsToRead, (req, answer, user_data) => 
            {                
                _win.Dispatcher.Invoke(() =>
                {
                    // Any exception in the assignments is logged, and the assignments after it are
                    // skipped. Because the exception is caught, onFinished still runs.
                    try
                    {
                        // ToString uses the current culture, as does float.Parse in
                        // UploadSettings, so the decimal separator round-trips. F3 gives three
                        // decimals; for example, 101.3254 shows as "101.325".
                        _win.tbSetupPa.Text = mbRegManager.GetReg("mb_p").AsFloat().ToString("F3");
                        _win.tbSetupKsgf.Text = mbRegManager.GetReg("mb_ksgf").AsFloat().ToString("F4");
                        _win.tbSetupTmin.Text = mbRegManager.GetReg("mb_terrMin").AsFloat().ToString("F2");
                        _win.tbSetupTmax.Text = mbRegManager.GetReg("mb_terrMax").AsFloat().ToString("F2");
                        _win.tbSetupTLimMin.Text = mbRegManager.GetReg("mb_tMin").AsFloat().ToString("F2");
                        _win.tbSetupTLimMax.Text = mbRegManager.GetReg("mb_tMax").AsFloat().ToString("F2");
                        _win.tbSetupQc.Text = mbRegManager.GetReg("mb_qcTerm").AsFloat().ToString("F3");
                        // Unlike the GPRS flags, any non-zero value counts as on here.
                        _win.chbLcdAlwaysOn.IsChecked = (mbRegManager.GetReg("mb_lcdAlwaysOn").AsInt() != 0);
                        _win.chbLcdAutoRotate.IsChecked = (mbRegManager.GetReg("mb_lcdRotateOn").AsInt() != 0);
                        _win.chbShowVrab.IsChecked = (mbRegManager.GetReg("mb_showvrab").AsInt() != 0);
                        _win.chbMonitorGas.IsChecked = (mbRegManager.GetReg("mb_monitor_gas").AsInt() != 0);
                        _win.cbTOptMin.SelectedIndex = mbRegManager.GetReg("mb_tOptionMin").AsInt();
                        _win.cbTOptMax.SelectedIndex = mbRegManager.GetReg("mb_tOptionMax").AsInt();
                        _win.cbMagnetOpt.SelectedIndex = mbRegManager.GetReg("mb_magnetOption").AsInt();
                        _win.cbFlowMinOpt.SelectedIndex = mbRegManager.GetReg("mb_flowMinOption").AsInt();
                        _win.tbSetupConHour.Text = mbRegManager.GetReg("mb_contractHour").AsInt().ToString();
                        _win.tbSetupConDay.Text = mbRegManager.GetReg("mb_contractDay").AsInt().ToString();
                        // These strings come from the two separate string reads queued at the
                        // start of this method and are taken from the cache, not from this
                        // callback's answer.
                        _win.tbSetupPotreb.Text = mbRegManager.GetPString(ModbusConsts.P_STRING_CONSUMER);
                        _win.tbSetupLocation.Text = mbRegManager.GetPString(ModbusConsts.P_STRING_LOCATION);
                        // Maps the stored value to a list index: 40 gives 1, 60 gives 2, and
                        // anything else gives 0.
                        _win.cbTMeasTime.SelectedIndex = GetCbMeasTimeIdx(mbRegManager.GetReg("mb_temperMeasTime").AsInt());
                        _win.chbPAtmMeas.IsChecked = (mbRegManager.GetReg("mb_patm_meas").AsInt() != 0);
                        // Visibility follows the checkbox value that was just set.
                        _win.SetVolRabVisible(_win.chbShowVrab.IsChecked.Value);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogMessage("DownloadSettings failed:" + ex.Message);
                        Logger.LogMessage(ex.StackTrace);
                    }
                });
                onFinished?.Invoke();
            }
            );
        }

        /// <summary>
        /// Inverse of GetTemperMeasTime: 20↔0, 40↔1, 60↔2. An unlisted stored value such as 30
        /// shows index 0, and if uploaded again it is written back as 20.
        /// </summary>
        private int GetCbMeasTimeIdx(int v)
        {
            if (v == 40) return 1;
            if (v == 60) return 2;
            return 0;
        }

        /// <summary>
        /// Reads controls directly without Dispatcher, so it must be called on the window's thread.
        /// The two string writes are queued before any parsing. If float.Parse or Int16.Parse then
        /// throws, the exception reaches the caller after those strings are queued but before any
        /// register is sent.
        /// </summary>
        internal void UploadSettings(Action<bool> onFinished)
        {
            var request = ModbusUtils.CreateWriteStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_CONSUMER, _win.tbSetupPotreb.Text, PriorityConsts.DEFAULT_PRIORITY_CB, StringsWriteCallback);
            var request2 = ModbusUtils.CreateWriteStringPacket(mbController.getAddress(), ModbusConsts.P_STRING_LOCATION, _win.tbSetupLocation.Text, PriorityConsts.DEFAULT_PRIORITY_CB, StringsWriteCallback);
            mbController.Add(request);
            mbController.Add(request2);
            var regsToWrite = new List<MBReg>();
            regsToWrite.Add(mbRegManager.GetReg("mb_p").SetFloat(float.Parse(_win.tbSetupPa.Text)));
            regsToWrite.Add(mbRegManager.GetReg("mb_ksgf").SetFloat(float.Parse(_win.tbSetupKsgf.Text)));
            regsToWrite.Add(mbRegManager.GetReg("mb_terrMin").SetFloat(float.Parse(_win.tbSetupTmin.Text)));
            regsToWrite.Add(mbRegManager.GetReg("mb_terrMax").SetFloat(float.Parse(_win.tbSetupTmax.Text)));
            regsToWrite.Add(mbRegManager.GetReg("mb_tMin").SetFloat(float.Parse(_win.tbSetupTLimMin.Text)));
            regsToWrite.Add(mbRegManager.GetReg("mb_tMax").SetFloat(float.Parse(_win.tbSetupTLimMax.Text)));
            regsToWrite.Add(mbRegManager.GetReg("mb_qcTerm").SetFloat(float.Parse(_win.tbSetupQc.Text)));
            regsToWrite.Add(mbRegManager.GetReg("mb_lcdAlwaysOn").SetInt16((_win.chbLcdAlwaysOn.IsChecked.Value) ? 1 : 0));
            regsToWrite.Add(mbRegManager.GetReg("mb_lcdRotateOn").SetInt16((_win.chbLcdAutoRotate.IsChecked.Value) ? 1 : 0));
            regsToWrite.Add(mbRegManager.GetReg("mb_showvrab").SetInt16((_win.chbShowVrab.IsChecked.Value) ? 1 : 0));
            regsToWrite.Add(mbRegManager.GetReg("mb_monitor_gas").SetInt16((_win.chbMonitorGas.IsChecked.Value) ? 1 : 0));
            regsToWrite.Add(mbRegManager.GetReg("mb_tOptionMin").SetInt16(_win.cbTOptMin.SelectedIndex));
            regsToWrite.Add(mbRegManager.GetReg("mb_tOptionMax").SetInt16(_win.cbTOptMax.SelectedIndex));
            regsToWrite.Add(mbRegManager.GetReg("mb_magnetOption").SetInt16(_win.cbMagnetOpt.SelectedIndex));
            regsToWrite.Add(mbRegManager.GetReg("mb_flowMinOption").SetInt16(_win.cbFlowMinOpt.SelectedIndex));
            regsToWrite.Add(mbRegManager.GetReg("mb_contractHour").SetInt16(Int16.Parse(_win.tbSetupConHour.Text))); //contract start hour
            regsToWrite.Add(mbRegManager.GetReg("mb_contractDay").SetInt16(Int16.Parse(_win.tbSetupConDay.Text))); //contract start day
            // Converts the selected index back to the stored value through GetTemperMeasTime.
            regsToWrite.Add(mbRegManager.GetReg("mb_temperMeasTime").SetInt16(GetTemperMeasTime(_win.cbTMeasTime.SelectedIndex)));
            regsToWrite.Add(mbRegManager.GetReg("mb_patm_meas").SetInt16((_win.chbPAtmMeas.IsChecked.Value) ? 1 : 0));

            // After the register write, the save coil is forced and onFinished is called. The
            // section visibility is updated only after that, on the window's thread.
            ModbusUtils.SendPackets(mbController, mbController.getAddress(), ModbusFunction.mbPresetHoldRegs, regsToWrite, (req, answer, user_data) =>
            {
                bool res = ModbusUtils.ForceSingleCoilSync(mbController, (ushort)mbRegManager.GetReg("fSaveSettings").addr, true);
                onFinished(res);
                _win.Dispatcher.Invoke(() =>
                {                    
                    _win.SetVolRabVisible(_win.chbShowVrab.IsChecked.Value);
                });
            }
            );
        }

        /// <summary>
        /// The default case covers index 0, −1 when nothing is selected, and any other index, all
        /// giving 20.
        /// </summary>
        private UInt16 GetTemperMeasTime(int idx)
        {
            switch (idx)
            {
                default: return 20;
                case 1: return 40;
                case 2: return 60;
            }
        }

        /// <summary>
        /// Builds the 7×2 calibration table only from values already cached in mbRegManager; it
        /// sends nothing to the device. Rows are then sorted by column 0.
        /// </summary>
        public float[,] GetFlowCalibsFromRegs()
        {
            float[,] coefs = new float[7, 2];
            for (int i = 0; i < 7; i++)
            {
                coefs[i, 0] = mbRegManager.GetReg("mb_flowCalib_" + i + "_0").AsFloat();
                coefs[i, 1] = mbRegManager.GetReg("mb_flowCalib_" + i + "_1").AsFloat();
            }
            return FlowCalibWindow.Sort2DArrayByColumn(coefs, 0);
        }

        /// <summary>
        /// Reads the 14 calibration registers as one named range, mb_flowCalib_0_0 to
        /// mb_flowCalib_6_1. It then hands the sorted table to the calibration window.
        /// </summary>
        internal void DownloadFlowCalib(Action onFinished)
        {
            List<MBReg> regsToRead = new List<MBReg>();
            regsToRead.AddRange(mbRegManager.GetRegs("mb_flowCalib_0_0", "mb_flowCalib_6_1"));
            ModbusUtils.SendPackets(mbController, mbController.getAddress(), ModbusFunction.mbReadHoldRegs, regsToRead, (request, answer, user_data) =>
            {
                // If _winCalib is null, the whole UI block is skipped, but onFinished below still
                // runs.
                _winCalib?.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // Row i takes mb_flowCalib_i_0 and mb_flowCalib_i_1; for example, row 3
                        // reads mb_flowCalib_3_0 and mb_flowCalib_3_1.
                        float[,] coefs = new float[7, 2];
                        for (int i = 0; i < 7; i++)
                        {
                            coefs[i, 0] = mbRegManager.GetReg("mb_flowCalib_" + i + "_0").AsFloat();
                            coefs[i, 1] = mbRegManager.GetReg("mb_flowCalib_" + i + "_1").AsFloat();
                        }
                        var sortedCoefs = FlowCalibWindow.Sort2DArrayByColumn(coefs, 0);
                        _winCalib?.SetCoefs(sortedCoefs);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogMessage("DownloadFlowCalib failed: " + ex.Message);
                        Logger.LogMessage(ex.StackTrace);
                    }
                });
                onFinished?.Invoke();
            }
            );
        }

        /// <summary>
        /// coefs must have at least 7 rows and 2 columns, or indexing throws before anything is
        /// sent. Rows are written in the order given, not sorted: coefs[i, 0] and coefs[i, 1] go to
        /// mb_flowCalib_i_0 and mb_flowCalib_i_1.
        /// </summary>
        internal void UploadFlowCalib(Action<bool> onFinished, float[,] coefs)
        {
            List<MBReg> regsToWrite = new List<MBReg>();
            for (int i = 0; i < 7; i++)
            {
                regsToWrite.Add(mbRegManager.GetReg("mb_flowCalib_" + i + "_0").SetFloat(coefs[i, 0]));
                regsToWrite.Add(mbRegManager.GetReg("mb_flowCalib_" + i + "_1").SetFloat(coefs[i, 1]));
            }
            ModbusUtils.SendPackets(mbController, mbController.getAddress(), ModbusFunction.mbPresetHoldRegs, regsToWrite, (request, answer, user_data) =>
            {
                // Uses a separate save coil, fSaveFlowCalibCoefs, from the one the general
                // settings use. Its result is the only status reported.
                bool res = ModbusUtils.ForceSingleCoilSync(mbController, (ushort)mbRegManager.GetReg("fSaveFlowCalibCoefs").addr, true);
                onFinished(res);
            }
            );
        }
    }
}
